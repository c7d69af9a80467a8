/*
 * Wraps a vendor spectrometer SDK so that several devices can be scanned, opened and driven
 * together, with each device's position in the scan list serving as its channel id. ScanDevices
 * fills the device list that Connect indexes into, and Connect appends to the connected list that
 * every configuration, acquisition and TEC method walks, so at least one Connect must succeed
 * before those calls. StartContinuous runs one polling task per connected device; each task pushes
 * frames into one shared buffer and raises FrameArrived. Stop cancels, finishes and waits for
 * those tasks, then clears the buffer. The single-device properties mirror whichever device was
 * connected last.
 */
using System.Runtime.InteropServices;
using Ideaoptics.SDK;
using Ideaoptics.Common.Data;

namespace ObdeBex;

public sealed class SpectrometerDriver : IDisposable
{
    // ------------------------------------------------------------------ 字段

    private Spectrometers? _spectrometers;
    /// <summary>
    /// Replaced wholesale by each probing scan; Connect indexes into it, so its order defines the
    /// channel ids.
    /// </summary>
    private List<ISpectrometer> _deviceList = new();

    // 串行化所有 ScanDevices 调用——防止并发建两个 Spectrometers 实例
    private readonly object _scanLock = new();

    // 已连接设备：索引 → (通道ID=设备索引, ISpectrometer实例, 波长数组)
    private readonly List<(int ChannelId, ISpectrometer Dev, double[] Wavelengths)> _connectedDevices = new();

    // 每台采集设备一个任务 + CancellationTokenSource
    private readonly List<(int ChannelId, ISpectrometer Dev, CancellationTokenSource Cts, Task Task)> _acqContexts = new();

    // 单一设备兼容属性（保留现有代码调用方不变）
    public bool IsConnected => _connectedDevices.Count > 0;
    /// <summary>
    /// These four are set only by Connect and are not reset by Disconnect, so they keep the last
    /// connected device's values.
    /// </summary>
    public string SerialNumber { get; private set; } = "";
    public string ModelName   { get; private set; } = "";
    public int    PixelCount  { get; private set; }
    public double[] Wavelengths { get; private set; } = Array.Empty<double>();

    /// <summary>
    /// Shared by every channel's task; frames are pushed without a channel id, so consumers that
    /// need the channel use FrameArrived instead of TryGetFrame.
    /// </summary>
    private readonly ChannelBuffer _buffer = new();
    /// <summary>
    /// Written by StartContinuous and Stop, and read by ScanDevices outside any lock.
    /// </summary>
    private volatile bool _isAcquiring;

    // 每帧到达：(ChannelId, IntensityArr)
    public event Action<int, double[]>? FrameArrived;  // (channelId, intensityArr)
    /// <summary>
    /// Raised on a task thread when a non-cancellation exception ends that channel's acquisition
    /// loop.
    /// </summary>
    public event Action<string>? ErrorOccurred;

    // ------------------------------------------------------------------ 扫描

    public List<string> ScanDevices()
    {
        // 已连接或正在采集时直接返回缓存，避免重新探测
        if (_isAcquiring || _connectedDevices.Count > 0)
        {
            // The cached path never touches the SDK, so devices plugged in after a connect stay
            // invisible until everything is disconnected.
            Console.WriteLine("[Driver] 设备已连接或采集中，返回缓存设备列表");
            return _deviceList.Select(d => d.GetSerialNumber()).ToList();
        }

        // The cache check sits outside the lock, so two concurrent first scans run one after the
        // other here; ??= keeps them on a single Spectrometers instance.
        lock (_scanLock)
        {
            _spectrometers ??= new Spectrometers();
            _deviceList = _spectrometers.LoadAllSpectrometers();
            Console.WriteLine($"[Driver] 发现设备数：{_deviceList.Count}");
            for (int i = 0; i < _deviceList.Count; i++)
            {
                var d = _deviceList[i];
                Console.WriteLine($"  [{i}] SN={d.GetSerialNumber()}  型号={d.GetTypeName()}");
            }
            return _deviceList.Select(d => d.GetSerialNumber()).ToList();
        }
    }

    // ------------------------------------------------------------------ 连接

    // index：扫描结果中的设备索引，同时作为通道ID
    public void Connect(int index)
    {
        // The scan runs only when the list is empty; if it finds nothing, the range check below
        // throws.
        if (_deviceList.Count == 0)
            ScanDevices();  // 懒加载：CONNECT 前没有 SCAN 时自动扫描

        // With 2 devices found, index 2 or -1 throws an IOException reporting 2 devices.
        if (index < 0 || index >= _deviceList.Count)
            throw new IOException($"设备索引 {index} 超出范围（共 {_deviceList.Count} 台）");

        // 防止重复连接
        if (_connectedDevices.Any(d => d.ChannelId == index))
        {
            // A repeated Connect for the same index is a no-op and does not refresh the
            // single-device properties.
            Console.WriteLine($"[Driver] 设备 {index} 已连接，跳过");
            return;
        }

        var dev = _deviceList[index];
        Console.WriteLine($"[Driver] 正在连接设备 {index}（{dev.GetSerialNumber()}）...");

        // A failed Open throws before any state changes, so the device is not recorded as
        // connected.
        if (!dev.Open())
            throw new IOException($"连接设备 {index} 失败（Open 返回 false）");

        // Wavelengths are copied once here and reused by GetDeviceInfo without re-querying the
        // device.
        double[] wl     = dev.GetWavelength().ToArray();
        int    pixels   = dev.GetPixelNumber();

        _connectedDevices.Add((index, dev, wl));

        // 单设备兼容属性更新（最后一台已连接的设备作为"主设备"）
        SerialNumber = dev.GetSerialNumber();
        ModelName    = dev.GetTypeName();
        PixelCount   = pixels;
        Wavelengths  = wl;

        Console.WriteLine($"[Driver] 已连接：{dev.GetTypeName()}  SN={dev.GetSerialNumber()}  " +
            $"像素={pixels}  波长={wl[0]:F1}~{wl[^1]:F1} nm ({wl.Length}点)  通道={index}");
    }

    // 获取指定索引设备的描述（波长等）
    public (string Sn, string Model, int Pixels, double[] Wl) GetDeviceInfo(int index)
    {
        // On a value-tuple list FirstOrDefault returns a default tuple with a null Dev when
        // nothing matches, hence the null check instead of a null result.
        var d = _connectedDevices.FirstOrDefault(d => d.ChannelId == index);
        if (d.Dev == null)
            throw new InvalidOperationException($"设备 {index} 未连接");
        return (d.Dev.GetSerialNumber(), d.Dev.GetTypeName(), d.Dev.GetPixelNumber(), d.Wavelengths);
    }

    public void Disconnect()
    {
        // Acquisition is stopped first so no task is polling a device while it closes; Close
        // failures are swallowed so every device gets a close attempt and the list is cleared
        // regardless.
        Stop();
        foreach (var (_, dev, _) in _connectedDevices)
            try { dev.Close(); } catch { /* 忽略 */ }
        _connectedDevices.Clear();
        Console.WriteLine("[Driver] 已断开所有连接");
    }

    // ------------------------------------------------------------------ 参数配置

    // 向所有已连接设备设置积分时间（推荐：多设备时统一设置）
    public void SetIntegrationTime(double ms)
    {
        EnsureConnected();
        foreach (var (channelId, dev, _) in _connectedDevices)
        {
            // A device that rejects the value is only logged, so one bad channel does not stop the
            // others and the caller sees no error.
            if (!dev.SetIntegrationTime(ms))
                Console.WriteLine($"[Driver] 通道{channelId} 积分时间设置失败（{ms} ms）");
            else
                Console.WriteLine($"[Driver] 通道{channelId} 积分时间已设为 {ms} ms");
        }
    }

    // 单通道设置积分时间（保留，兼容指定通道调用）
    public void SetIntegrationTime(int channelId, double ms)
    {
        EnsureConnected();
        var d = _connectedDevices.FirstOrDefault(d => d.ChannelId == channelId);
        if (d.Dev == null)
            throw new InvalidOperationException($"通道 {channelId} 未连接");
        // An unknown channel throws, but a rejected value only logs.
        if (!d.Dev.SetIntegrationTime(ms))
            Console.WriteLine($"[Driver] 通道{channelId} 积分时间设置失败（{ms} ms）");
        else
            Console.WriteLine($"[Driver] 通道{channelId} 积分时间已设为 {ms} ms");
    }

    public double GetIntegrationTime()
    {
        EnsureConnected();
        // Reads from the first device in connection order, not necessarily channel 0.
        return _connectedDevices[0].Dev.GetIntegrationTime();
    }

    public void SetTriggerMode(int mode)
    {
        EnsureConnected();
        // The int is cast straight to the SDK enum, and N is fixed at 1 for every device.
        var tm = new TriggerMode
        {
            Mode = (Ideaoptics.Common.Data.AcquisitionMode)mode,
            N    = 1,
        };
        foreach (var (channelId, dev, _) in _connectedDevices)
        {
            if (!dev.SetTriggerMode(tm))
                Console.WriteLine($"[Driver] 通道{channelId} 触发模式设置失败（mode={mode}）");
        }
    }

    // ------------------------------------------------------------------ 单次采集

    // 指定通道的单次采集（保留兼容）
    public double[] AcquireSingle(int channelId = 0)
    {
        EnsureConnected();
        var d = _connectedDevices.FirstOrDefault(d => d.ChannelId == channelId);
        // Unlike the single-channel integration setter, an unknown channel falls back to the first
        // connected device, and the log and exception report the channel actually used.
        if (d.Dev == null)
            d = _connectedDevices[0];  // 无效通道回退到第一个

        if (!d.Dev.GetSpectrum(out SpectrumData? result) || result == null)
            throw new IOException($"通道{d.ChannelId} 单次采集失败");

        double[] arr = result.Spectrum.ToArray();
        Console.WriteLine($"[Driver] 通道{d.ChannelId} 单次采集完成，数据点={arr.Length}，范围={arr.Min():F1}~{arr.Max():F1}");
        return arr;
    }

    // 多通道批量单次采集：返回 (ChannelId, IntensityArr) 列表
    public List<(int ChannelId, double[] IntensityArr)> AcquireSingleAll()
    {
        EnsureConnected();
        var results = new List<(int, double[])>();
        foreach (var (channelId, dev, _) in _connectedDevices)
        {
            // Failed channels are simply left out, so the result can be shorter than the connected
            // count or empty.
            if (dev.GetSpectrum(out SpectrumData? result) && result != null)
            {
                double[] arr = result.Spectrum.ToArray();
                Console.WriteLine($"[Driver] 通道{channelId} 采集完成，数据点={arr.Length}，范围={arr.Min():F1}~{arr.Max():F1}");
                results.Add((channelId, arr));
            }
            else
            {
                Console.WriteLine($"[Driver] 通道{channelId} 采集失败");
            }
        }
        return results;
    }

    // ------------------------------------------------------------------ 连续采集（多设备线程）

    public void StartContinuous()
    {
        EnsureConnected();
        // Returns silently while any task from an earlier start is still running; once all have
        // completed, restarting is allowed.
        if (_acqContexts.Any(c => !c.Task.IsCompleted))
            return;   // 本进程任务正在运行

        _buffer.Clear();
        _acqContexts.Clear();
        _isAcquiring = true;

        foreach (var entry in _connectedDevices)
        {
            // Copied per iteration so each task's lambda captures its own channel and device.
            int cid       = entry.ChannelId;    // 闭包捕获，避免循环变量问题
            ISpectrometer sp = entry.Dev;       // 直接复用 Connect 时获取的实例
            var cts       = new CancellationTokenSource();
            var token     = cts.Token;

            // 清空积分缓冲，确保第一帧数据完整
            try { sp.ClearSpectrumBuffer(500); } catch { /* 不影响采集 */ }

            // Passing the token means a task cancelled before it starts never runs its body.
            var task = Task.Run(() =>
            {
                Console.WriteLine($"[Driver] 通道{cid} 连续采集开始");
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Polls back to back with no delay; a false return just retries, while any
                        // exception other than cancellation ends this channel only.
                        if (sp.GetSpectrum(out SpectrumData? result) && result != null)
                        {
                            double[] intensity = result.Spectrum.ToArray();
                            // The same array instance goes to the buffer and to FrameArrived
                            // handlers.
                            _buffer.Push(intensity);
                            FrameArrived?.Invoke(cid, intensity);
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        ErrorOccurred?.Invoke($"通道{cid}采集异常：{ex.Message}");
                        break;
                    }
                }
                Console.WriteLine($"[Driver] 通道{cid} 连续采集已停止");
            }, token);

            _acqContexts.Add((cid, sp, cts, task));
        }
    }

    /// <summary>
    /// Each step runs over all contexts before the next begins: cancel every token, finish every
    /// device, then wait at most 3000 ms per task, so two stuck channels can hold Stop for about 6
    /// seconds.
    /// </summary>
    public void Stop()
    {
        if (_acqContexts.Count == 0)
        {
            _isAcquiring = false;
            return;
        }

        // 1. 所有采集任务的取消标志置位
        foreach (var (_, _, cts, _) in _acqContexts)
            try { cts.Cancel(); } catch { }

        // 2. 逐设备结束采集
        foreach (var (channelId, dev, _, _) in _acqContexts)
        {
            try   { dev.FinishAcquire(); }
            catch (Exception ex)
            { Console.WriteLine($"[Driver] 通道{channelId} FinishAcquire 异常：{ex.Message}"); }
        }

        // 3. 等待所有 continuous task 退出
        foreach (var (_, _, _, task) in _acqContexts)
            try { task.Wait(3000); } catch { }

        // 4. 释放资源
        foreach (var (_, _, cts, _) in _acqContexts)
            try { cts.Dispose(); } catch { }

        // Contexts are dropped even if a wait timed out, so a task still running is no longer
        // tracked.
        _acqContexts.Clear();
        _buffer.Clear();
        _isAcquiring = false;
    }

    // ------------------------------------------------------------------ 缓冲区读取

    public bool TryGetFrame(out double[] frame) => _buffer.TryPop(out frame);

    // ------------------------------------------------------------------ TEC 控制

    // 返回第一台能成功读取 TEC 当前温度的已连接设备
    private ISpectrometer? FindTecCapableDevice()
    {
        // A device counts as TEC-capable when reading its current temperature returns true; the
        // first one in connection order wins, and exceptions mean not capable. Every TEC method
        // probes again.
        foreach (var (idx, dev, _) in _connectedDevices)
        {
            try
            {
                double temp = 0.0;
                if (dev.ReadTECCurrentTemperature(ref temp))
                {
                    Console.WriteLine($"[Driver] TEC 能力设备：通道{idx}");
                    return dev;
                }
            }
            catch { /* 忽略 stub 设备或无 TEC 硬件的设备 */ }
        }
        return null;
    }

    public bool TECSupported
    {
        get
        {
            // Reading this property performs a hardware probe on each access.
            if (_connectedDevices.Count == 0) return false;
            return FindTecCapableDevice() != null;
        }
    }

    public bool EnableTEC()
    {
        var dev = FindTecCapableDevice();
        if (dev == null) return false;
        // Exceptions are logged and reported as false, so callers cannot tell a failure from an
        // unsupported device.
        try   { return dev.EnableTEC(); }
        catch (Exception ex) { Console.WriteLine($"[Driver] EnableTEC 异常：{ex.Message}"); return false; }
    }

    public bool DisableTEC()
    {
        var dev = FindTecCapableDevice();
        if (dev == null) return false;
        try   { return dev.DisableTEC(); }
        catch (Exception ex) { Console.WriteLine($"[Driver] DisableTEC 异常：{ex.Message}"); return false; }
    }

    public bool TryGetPresetTemp(out double celsius)
    {
        // The output is zeroed first, so a false return always leaves 0.0.
        celsius = 0.0;
        var dev = FindTecCapableDevice();
        if (dev == null) return false;
        try   { return dev.ReadTECPresetTemperature(ref celsius); }
        catch (Exception ex) { Console.WriteLine($"[Driver] ReadTECPresetTemperature 异常：{ex.Message}"); return false; }
    }

    public bool SetPresetTemp(double celsius)
    {
        var dev = FindTecCapableDevice();
        if (dev == null) return false;
        try   { return dev.SetTECPresetTemperature(celsius); }
        catch (Exception ex) { Console.WriteLine($"[Driver] SetTECPresetTemperature 异常：{ex.Message}"); return false; }
    }

    public bool TryGetCurrentTemp(out double celsius)
    {
        celsius = 0.0;
        var dev = FindTecCapableDevice();
        if (dev == null) return false;
        try   { return dev.ReadTECCurrentTemperature(ref celsius); }
        catch (Exception ex) { Console.WriteLine($"[Driver] ReadTECCurrentTemperature 异常：{ex.Message}"); return false; }
    }

    // ------------------------------------------------------------------ 工具

    private void EnsureConnected()
    {
        // Guards every method that indexes or walks the connected list.
        if (_connectedDevices.Count == 0)
            throw new InvalidOperationException("设备未连接");
    }

    public void Dispose()
    {
        // Disconnect stops acquisition before the SDK root is disposed; nulling it lets a later
        // ScanDevices create a fresh instance through ??=.
        Disconnect();
        _spectrometers?.Dispose();
        _spectrometers = null;
    }
}
