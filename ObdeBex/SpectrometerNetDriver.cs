/*
 * Drives Ethernet spectrometers through the SDK and gives each connected device an integer channel
 * ID, starting at ChannelOffset. Discover lists devices found from a local IP, Connect opens one
 * device and stores it, and every other call looks the device up again by channel ID. Spectra come
 * from single blocking reads, or from a continuous loop per device that raises FrameArrived on a
 * thread-pool thread. Stop, Disconnect, DisconnectAll and Dispose end those loops before closing
 * devices. _connectLock guards the device list and the ID counter, and SDK calls are made outside
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeBex
{
    /// <summary>
    /// Wrapper around the Ideaoptics.NET.SDK for Ethernet devices.
    /// </summary>
    public sealed class SpectrometerNetDriver : IDisposable
    {
        /// <summary>
        /// Per-device state, created only by Connect. Cts and Task are both null when no continuous
        /// loop has been started, and StopContinuousInternal sets them back to null.
        /// </summary>
        private sealed class NetDevice
        {
            public int ChannelId;
            public Ideaoptics.NET.SDK.ISpectrometer Spectrometer = null!;
            public string LocalIp = "";
            public int LocalPort;
            public string SpIp = "";
            public int SpPort;
            public string Serial = "";
            public string Model = "";
            public int Pixels;
            /// <summary>
            /// Holds the array copied in Connect. GetDeviceInfo returns this same array and does
            /// not copy it again, so a caller that writes to it changes the stored values.
            /// </summary>
            public double[] Wavelengths = Array.Empty<double>();
            public CancellationTokenSource? Cts;
            public Task? Task;
        }

        /// <summary>
        /// Holds at most one entry per (SpIp, SpPort) pair, because Connect checks for a duplicate
        /// and adds the device under _connectLock.
        /// </summary>
        private readonly List<NetDevice> _connected = new List<NetDevice>();
        private readonly object _connectLock = new object();
        /// <summary>
        /// Only increments, so IDs are never reused. Connects that get 100 and 101, then a
        /// disconnect of 100, mean the next Connect gets 102.
        /// </summary>
        private int _nextChannelId = ChannelOffset;

        /// <summary>Net-device channel IDs start at this offset.</summary>
        public const int ChannelOffset = 100;

        public bool IsConnected
        {
            // Reads the count under the lock. The result may already be stale when the caller uses
            // it.
            get { lock (_connectLock) { return _connected.Count > 0; } }
        }

        public IReadOnlyList<int> ConnectedChannelIds
        {
            // Returns a new list, so callers can enumerate it while devices connect or disconnect.
            get { lock (_connectLock) { return _connected.Select(d => d.ChannelId).ToList(); } }
        }

        // ---------------- events ----------------

        public event Action<int, double[]>? FrameArrived;   // channelId, spectrum
        /// <summary>
        /// Raised from Discover on the caller's thread and from the continuous loop on its pool
        /// thread. Handlers that touch UI must marshal back themselves.
        /// </summary>
        public event Action<string>? ErrorOccurred;          // message

        // ---------------- static helpers ----------------

        /// <summary>Returns all local IPv4 addresses of active, non-loopback interfaces.</summary>
        public static IReadOnlyList<string> GetLocalIPv4Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .OrderBy(ip => ip)
                .ToList();
        }

        // ---------------- lifecycle ----------------

        /// <summary>
        /// Discovers spectrometers reachable via the given local IP (broadcast).
        /// Returns the list found; on SDK error raises ErrorOccurred and returns an empty list.
        /// </summary>
        public IReadOnlyList<NetDeviceInfo> Discover(string localIp)
        {
            try
            {
                var list = Ideaoptics.NET.SDK.Wrapper.DiscoverSpectrometers(localIp);
                // A null or empty SDK result gives an empty array, so callers do not need a null
                // check.
                if (list == null || list.Count == 0)
                    return Array.Empty<NetDeviceInfo>();

                // Null strings from the SDK become "", and Status is stored as the SDK value's
                // ToString text.
                return list.Select(d => new NetDeviceInfo
                {
                    PcIp       = d.PCIP       ?? "",
                    PcPort     = d.PCPort,
                    SpectrometerIp   = d.SpectrometerIP   ?? "",
                    SpectrometerPort = d.SpectrometerPort,
                    SerialNumber     = d.SerialNumber    ?? "",
                    Status           = d.Status.ToString(),
                }).ToList();
            }
            catch (Exception ex)
            {
                // Reports the failure through the event instead of throwing. Callers see only an
                // empty list, so they cannot tell a failure from finding no devices except by
                // subscribing.
                ErrorOccurred?.Invoke("网口设备发现失败：" + ex.Message);
                return Array.Empty<NetDeviceInfo>();
            }
        }

        /// <summary>
        /// Connects to a spectrometer at (spIp, spPort) from local (localIp, localPort).
        /// Returns the assigned channelId (>= ChannelOffset).
        /// Throws <see cref="IOException"/> with a user-readable message on failure.
        /// </summary>
        public int Connect(string localIp, int localPort, string spIp, int spPort)
        {
            // The SDK instance is created and connected before the lock is taken, so slow network
            // I/O never blocks other channel lookups.
            var sp = Ideaoptics.NET.SDK.Wrapper.GetSpectrometer(localIp, localPort, spIp, spPort)
                     ?? throw new IOException($"获取光谱仪实例失败 ({spIp}:{spPort})");

            string serial, model;
            int pixels;
            double[] wl;
            try
            {
                // A false return becomes an IOException that carries the SDK's last error text.
                // The catch below closes the instance and then rethrows the exception.
                if (!sp.Connect())
                {
                    throw new IOException($"连接 {spIp}:{spPort} 失败：{GetSdkError(sp)}");
                }

                serial = sp.GetSerialNumber() ?? "";
                model  = sp.GetTypeName() ?? "";
                pixels = sp.GetPixelNumber();
                // Copies the wavelength data into a new array, or uses an empty array when the SDK
                // returns null.
                wl     = sp.GetWavelength()?.ToArray() ?? Array.Empty<double>();
            }
            catch
            {
                // A failed Connect or info query closes sp before the exception goes on, so its
                // socket is not left open.
                try { sp.Close(); } catch { }
                throw;
            }

            lock (_connectLock)
            {
                // Don't reconnect an already-connected TCP device.
                var existing = _connected.FirstOrDefault(d => d.SpIp == spIp && d.SpPort == spPort);
                // Two concurrent Connects to the same endpoint can both get this far. Whichever
                // takes the lock second closes its own new instance and returns the channel ID
                // already stored.
                if (existing != null)
                {
                    try { sp.Close(); } catch { }
                    Console.WriteLine($"[NetDriver] {spIp}:{spPort} 已存在（通道 {existing.ChannelId}），跳过重连");
                    return existing.ChannelId;
                }

                var dev = new NetDevice
                {
                    ChannelId   = _nextChannelId++,
                    Spectrometer = sp,
                    LocalIp  = localIp,
                    LocalPort = localPort,
                    SpIp     = spIp,
                    SpPort   = spPort,
                    Serial   = serial,
                    Model    = model,
                    Pixels   = pixels,
                    Wavelengths = wl,
                };
                _connected.Add(dev);

                // When there are no wavelengths, both band ends print as 0.0.
                Console.WriteLine($"[NetDriver] 已连接 {model}  SN={serial}  像素={pixels}  波段={(wl.Length > 0 ? wl[0] : 0):F1}~{(wl.Length > 0 ? wl[wl.Length-1] : 0):F1} nm  通道={dev.ChannelId}");
                return dev.ChannelId;
            }
        }

        /// <summary>Disconnects a single channel.</summary>
        public void Disconnect(int channelId)
        {
            NetDevice? dev;
            // Only removal from the list happens under the lock. Stopping the loop can wait up to
            // 3 seconds, and that wait happens outside the lock so other calls are not blocked.
            lock (_connectLock)
            {
                dev = _connected.FirstOrDefault(d => d.ChannelId == channelId);
                // An unknown or already disconnected ID is ignored silently, so calling Disconnect
                // twice is harmless.
                if (dev == null) return;
                _connected.Remove(dev);
            }
            StopContinuousInternal(dev);
            try { dev.Spectrometer.Close(); } catch { }
            Console.WriteLine($"[NetDriver] 通道 {channelId} 已断开");
        }

        /// <summary>Disconnects all connected network devices.</summary>
        public void DisconnectAll()
        {
            List<NetDevice> copy;
            // Takes a snapshot and clears the list in one locked step. Devices are then stopped
            // and closed outside the lock.
            lock (_connectLock) { copy = new List<NetDevice>(_connected); _connected.Clear(); }
            foreach (var dev in copy)
            {
                StopContinuousInternal(dev);
                try { dev.Spectrometer.Close(); } catch { }
            }
            // Nothing is logged when nothing was connected, so repeated Dispose calls stay quiet.
            if (copy.Count > 0)
                Console.WriteLine($"[NetDriver] 已断开全部 {copy.Count} 台网口设备");
        }

        // ---------------- info ----------------

        public (string Serial, string Model, int Pixels, double[] Wavelengths) GetDeviceInfo(int channelId)
        {
            // Throws InvalidOperationException for an unknown channel, as every FindDevice caller
            // does.
            var dev = FindDevice(channelId);
            return (dev.Serial, dev.Model, dev.Pixels, dev.Wavelengths);
        }

        /// <summary>
        /// Sets the spectrometer integration time in milliseconds.
        /// </summary>
        public void SetIntegrationTime(int channelId, double ms)
        {
            var dev = FindDevice(channelId);
            // An SDK failure here is only logged and never thrown. Callers that need to confirm
            // the value can read it back with GetIntegrationTime.
            if (!dev.Spectrometer.SetIntegrationTime(ms))
            {
                Console.WriteLine($"[NetDriver] 通道{channelId} 积分时间设置失败（{ms} ms）：{GetSdkError(dev.Spectrometer)}");
            }
            else
            {
                Console.WriteLine($"[NetDriver] 通道{channelId} 积分时间已设为 {ms} ms");
            }
        }

        public double GetIntegrationTime(int channelId)
        {
            var dev = FindDevice(channelId);
            double ms = 0;
            // The SDK's return value is ignored. If the read does not write ms, the method returns
            // 0.
            dev.Spectrometer.ReadIntegrationTime(ref ms);
            return ms;
        }

        // ---------------- acquisition ----------------

        /// <summary>Acquires one spectrum from the specified channel (sync).</summary>
        public double[] AcquireSingle(int channelId)
        {
            var dev = FindDevice(channelId);

            // Starts at 100 so that a read that does not write the value still selects
            // GetSpectrum.
            double itMs = 100;
            dev.Spectrometer.ReadIntegrationTime(ref itMs);

            bool ok;
            Ideaoptics.Common.Data.SpectrumData? sd;
            // Uses a strict comparison. For example, 250 ms selects GetAllPixels, while exactly
            // 200 ms selects GetSpectrum. The same rule is repeated in AcquireSingleAll and in the
            // continuous loop.
            if (itMs > 200)
                ok = dev.Spectrometer.GetAllPixels(out sd, false);
            else
                ok = dev.Spectrometer.GetSpectrum(out sd, false);

            // Unlike the batch and continuous paths, a failed read here throws an IOException.
            if (!ok || sd == null || sd.Spectrum == null)
            {
                throw new IOException($"通道 {channelId} 单次采集失败：{GetSdkError(dev.Spectrometer)}");
            }

            // The samples are copied into a new array, so callers do not share SDK buffers.
            return sd.Spectrum.ToArray();
        }

        /// <summary>
        /// Acquires one spectrum per device for all connected channels (sequential).
        /// Returns tuples of (channelId, spectrum). Devices with errors are skipped.
        /// </summary>
        public List<(int ChannelId, double[] Spectrum)> AcquireSingleAll()
        {
            List<NetDevice> copy;
            // Works on a snapshot, so devices disconnected meanwhile may still be read. Any
            // exception from them is caught below.
            lock (_connectLock) { copy = new List<NetDevice>(_connected); }

            var results = new List<(int, double[])>();
            foreach (var dev in copy)
            {
                try
                {
                    double itMs = 100;
                    dev.Spectrometer.ReadIntegrationTime(ref itMs);

                    bool ok;
                    Ideaoptics.Common.Data.SpectrumData? sd;
                    if (itMs > 200)
                        ok = dev.Spectrometer.GetAllPixels(out sd, false);
                    else
                        ok = dev.Spectrometer.GetSpectrum(out sd, false);

                    // A device whose read fails is left out without a log line. The result can
                    // therefore be shorter than the connected list, so callers should match
                    // entries by ChannelId, not by position.
                    if (ok && sd?.Spectrum != null)
                        results.Add((dev.ChannelId, sd.Spectrum.ToArray()));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[NetDriver] 通道{dev.ChannelId} 单次采集异常：{ex.Message}");
                }
            }
            return results;
        }

        public void StartContinuous(int channelId)
        {
            var dev = FindDevice(channelId);
            // A live, uncancelled token on an unfinished task means the loop is already running, so
            // the call is a no-op. After StopContinuousInternal, or once the loop has ended on an
            // error, a new loop can start.
            if (dev.Cts != null && !dev.Cts.IsCancellationRequested && dev.Task?.IsCompleted == false)
                return;

            var cts   = new CancellationTokenSource();
            var token = cts.Token;
            dev.Cts   = cts;
            // The token is also passed to Task.Run. If the loop is cancelled before it starts, the
            // task ends as cancelled, and the later Wait in StopContinuousInternal throws, which
            // is caught there.
            dev.Task  = Task.Run(() =>
            {
                Console.WriteLine($"[NetDriver] 通道 {channelId} 连续采集开始");
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        double itMs = 100;
                        dev.Spectrometer.ReadIntegrationTime(ref itMs);

                        bool ok;
                        Ideaoptics.Common.Data.SpectrumData? sd;
                        if (itMs > 200)
                            ok = dev.Spectrometer.GetAllPixels(out sd, false);
                        else
                            ok = dev.Spectrometer.GetSpectrum(out sd, false);

                        // A failed read is retried at once with no delay, so the loop keeps
                        // polling the SDK until cancellation or an exception.
                        if (ok && sd?.Spectrum != null)
                        {
                            // Each event gets a fresh copy of the spectrum. Handlers run on this
                            // loop thread, and a slow handler delays the next read.
                            FrameArrived?.Invoke(channelId, sd.Spectrum.ToArray());
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        ErrorOccurred?.Invoke($"通道 {channelId} 采集异常：{ex.Message}");
                        // Any exception ends the loop after one ErrorOccurred, until StartContinuous
                        // is called again.
                        break;
                    }
                }
                Console.WriteLine($"[NetDriver] 通道 {channelId} 连续采集已停止");
            }, token);
        }

        public void StartContinuousAll()
        {
            List<int> ids;
            // Collects IDs under the lock, then starts each loop outside it. A device removed in
            // between makes StartContinuous throw from FindDevice, and the remaining IDs are not
            // started.
            lock (_connectLock) { ids = _connected.Select(d => d.ChannelId).ToList(); }
            foreach (var id in ids)
                StartContinuous(id);
        }

        public void StopContinuous(int channelId)
        {
            // Throws for an unknown channel, whereas Disconnect ignores an unknown one.
            var dev = FindDevice(channelId);
            StopContinuousInternal(dev);
        }

        /// <summary>Stop all continuous acquisitions.</summary>
        public void Stop()
        {
            List<NetDevice> copy;
            // Stops loops on a snapshot but leaves the devices connected, so StartContinuous can
            // be called on them again.
            lock (_connectLock) { copy = new List<NetDevice>(_connected); }
            foreach (var dev in copy)
                StopContinuousInternal(dev);
        }

        /// <summary>
        /// Order matters. Cancel first so the loop's while check fails. Then call the SDK's
        /// FinishAcquire while a read may be in progress. Then wait up to 3000 ms, and only after
        /// that dispose the source. Each step swallows its own exception, so one failure does not
        /// skip the steps after it.
        /// </summary>
        private static void StopContinuousInternal(NetDevice dev)
        {
            try { dev.Cts?.Cancel(); } catch { }
            try { dev.Spectrometer?.FinishAcquire(); } catch { }
            // If the loop does not end within 3 seconds, its fields are still cleared. The old
            // task may keep running, and a new StartContinuous would start a second loop alongside
            // it.
            try { dev.Task?.Wait(3000); } catch { }
            try { dev.Cts?.Dispose(); } catch { }
            dev.Cts  = null;
            dev.Task = null;
        }

        // ---------------- TEC ----------------
        //
        // Errors (e.g., no TEC hardware) return false and are not raised as exceptions.

        public bool TECSupported(int channelId)
        {
            var dev = TryFindDevice(channelId);
            if (dev == null) return false;
            // Support is judged by whether reading the current temperature succeeds. The
            // temperature value itself is discarded.
            try { double c = 0.0; return dev.Spectrometer.GetTECCurrentTemperature(ref c); }
            catch { return false; }
        }

        public bool EnableTEC(int channelId)
        {
            var dev = TryFindDevice(channelId);
            if (dev == null) return false;
            try { return dev.Spectrometer.EnableTEC(); }
            catch (Exception e) { Console.WriteLine("[NetDriver] EnableTEC 异常：" + e.Message); return false; }
        }

        public bool DisableTEC(int channelId)
        {
            var dev = TryFindDevice(channelId);
            if (dev == null) return false;
            try { return dev.Spectrometer.DisableTEC(); }
            catch (Exception e) { Console.WriteLine("[NetDriver] DisableTEC 异常：" + e.Message); return false; }
        }

        public bool TryGetPresetTemp(int channelId, out double celsius)
        {
            // Set before the lookup, so the out value is 0.0 on every false path, including an
            // unknown channel.
            celsius = 0.0;
            var dev = TryFindDevice(channelId);
            if (dev == null) return false;
            try { return dev.Spectrometer.GetTECPresetTemperature(ref celsius); }
            catch (Exception e) { Console.WriteLine("[NetDriver] GetTECPresetTemperature 异常：" + e.Message); return false; }
        }

        public bool SetPresetTemp(int channelId, double celsius)
        {
            var dev = TryFindDevice(channelId);
            if (dev == null) return false;
            try { return dev.Spectrometer.SetTECPresetTemperature(celsius); }
            catch (Exception e) { Console.WriteLine("[NetDriver] SetTECPresetTemperature 异常：" + e.Message); return false; }
        }

        public bool TryGetCurrentTemp(int channelId, out double celsius)
        {
            // As in TryGetPresetTemp, the out value is assigned before any path that can return.
            celsius = 0.0;
            var dev = TryFindDevice(channelId);
            if (dev == null) return false;
            try { return dev.Spectrometer.GetTECCurrentTemperature(ref celsius); }
            catch (Exception e) { Console.WriteLine("[NetDriver] GetTECCurrentTemperature 异常：" + e.Message); return false; }
        }

        // ---------------- helpers ----------------

        private NetDevice FindDevice(int channelId)
        {
            var dev = TryFindDevice(channelId);
            if (dev == null)
                throw new InvalidOperationException($"网口通道 {channelId} 未连接");
            return dev;
        }

        /// <summary>
        /// Returns null instead of throwing, which the TEC methods rely on to report false for
        /// unknown channels.
        /// </summary>
        private NetDevice? TryFindDevice(int channelId)
        {
            lock (_connectLock)
                return _connected.FirstOrDefault(d => d.ChannelId == channelId);
        }

        private static string GetSdkError(Ideaoptics.NET.SDK.ISpectrometer sp)
        {
            try
            {
                // A blank message, or an exception from the SDK itself, falls back to a fixed
                // generic text. This means error messages built from this call are never empty.
                sp.GetLastError(out string msg);
                return string.IsNullOrWhiteSpace(msg) ? "SDK 调用失败" : msg;
            }
            catch { return "SDK 调用失败"; }
        }

        /// <summary>
        /// Calling Dispose more than once is harmless, because the second DisconnectAll finds an
        /// empty list.
        /// </summary>
        public void Dispose() { DisconnectAll(); }
    }

    /// <summary>Lightweight descriptor for a discovered network device (no SDK dependency in callers).</summary>
    public sealed class NetDeviceInfo
    {
        /// <summary>
        /// Filled only by Discover. Every string property is non-null, defaulting to "" when the
        /// SDK gives null.
        /// </summary>
        public string PcIp               { get; set; } = "";
        public int    PcPort             { get; set; }
        public string SpectrometerIp    { get; set; } = "";
        public int    SpectrometerPort  { get; set; }
        public string SerialNumber       { get; set; } = "";
        /// <summary>
        /// Holds the SDK status value's ToString text, not an enum, so callers do not need a
        /// reference to the SDK.
        /// </summary>
        public string Status             { get; set; } = "";
    }
}
