/*
 * Runs a line-based TCP command server on loopback in front of two spectrometer drivers, one for
 * USB devices and one for network devices. Main subscribes Broadcast to each driver's frame and
 * error events, then accepts clients forever and gives each one a background thread that runs
 * Serve. Serve reads one line at a time and splits it into words. Execute turns those words into a
 * reply, and any exception it throws becomes an ERR line. Replies and pushed FRAME or ERROR lines
 * share each client's writer, and a lock on that writer keeps their lines whole.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObdeBex;

// 驱动进程入口：在 127.0.0.1 上监听命令（每行一条，回复一行 OK … 或 ERR …），并把两个驱动的事件推送给所有客户端
internal static class Program
{
    private static readonly SpectrometerDriver Usb = new();
    private static readonly SpectrometerNetDriver Net = new();
    private static readonly List<StreamWriter> Clients = new();

    static void Main(string[] args)
    {
        // A first argument that is not an integer makes int.Parse throw, so the process ends
        // before it listens.
        int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 7010;

        // These handlers run on the drivers' own threads, so a FRAME line can reach a client
        // between a command and its reply. Clients must tell pushed lines apart from OK or ERR
        // replies.
        Usb.FrameArrived += (ch, s) => Broadcast($"FRAME {ch} {Join(s)}");
        Net.FrameArrived += (ch, s) => Broadcast($"FRAME {ch} {Join(s)}");
        Usb.ErrorOccurred += msg => Broadcast("ERROR " + msg);
        Net.ErrorOccurred += msg => Broadcast("ERROR " + msg);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"[ObdeBex] 正在监听 127.0.0.1:{port}");

        // 每个客户端一个线程：驱动内部的锁按并发调用设计
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        // The writer is registered before the first read, so this client gets pushed lines from
        // the moment it connects. The finally block removes it, so Broadcast stops writing to it
        // after disconnect.
        lock (Clients) Clients.Add(writer);
        try
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string reply;
                // RemoveEmptyEntries makes "SETIT  5" give the words SETIT and 5. An empty line
                // gives no words, and Execute then answers with the unknown-command error.
                try { reply = Execute(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception ex) { reply = "ERR " + ex.Message; }
                Send(writer, reply);
            }
        }
        catch (IOException) { /* 客户端断开 */ }
        finally
        {
            lock (Clients) Clients.Remove(writer);
            client.Close();
        }
    }

    private static string Execute(string[] w)
    {
        // The channel's position depends on the command: SETIT takes it from the third word
        // ("SETIT 42.5 3" sets 42.5 ms on channel 3), the listed commands from the second. A
        // channel word that is not an integer throws, and Serve answers ERR.
        string cmd = w.Length > 0 ? w[0].ToUpperInvariant() : "";
        // 通道号 ≥ ChannelOffset 属于网口驱动，更小的或未给出的属于 USB 驱动
        int? ch = cmd switch
        {
            "SETIT" => Arg(w, 2),
            "INFO" or "DISCONNECT" or "GETIT" or "ACQ" or "START" or "STOP" or "TEC" or "TEMP" or "PRESET" => Arg(w, 1),
            _ => null,
        };
        // A null channel compares false with >=, so a command without a channel always goes to the
        // USB driver.
        bool net = ch >= SpectrometerNetDriver.ChannelOffset;

        switch (cmd)
        {
            case "SCAN":
                return Ok(Usb.ScanDevices());
            case "CONNECT":
                // A missing argument indexes past the word array, and Serve turns that exception
                // into an ERR reply. The same holds for every w[n] below.
                Usb.Connect(Int(w[1]));
                return Ok(Int(w[1]));
            case "NETIPS":
                return Ok(SpectrometerNetDriver.GetLocalIPv4Addresses());
            case "DISCOVER":
                return Ok(Net.Discover(w[1]).Select(d =>
                    string.Join(",", d.PcIp, Int(d.PcPort), d.SpectrometerIp, Int(d.SpectrometerPort), d.SerialNumber, d.Status)));
            case "NETCONNECT":
                return Ok(Net.Connect(w[1], Int(w[2]), w[3], Int(w[4])));
            case "STATUS":
                // The USB part is serial, model, pixel count, first and last wavelength, or
                // "none". The NET part lists connected channel ids, so with none it reads "NET=".
                string usb = Usb.IsConnected
                    ? string.Join(",", Usb.SerialNumber, Usb.ModelName, Int(Usb.PixelCount), Num(Usb.Wavelengths[0]), Num(Usb.Wavelengths[^1]))
                    : "none";
                return Ok($"USB={usb}", "NET=" + string.Join(",", Net.ConnectedChannelIds.Select(Int)));
            case "INFO":
                // Without a channel, ch!.Value throws and the reply is ERR.
                var (sn, model, pixels, wl) = net ? Net.GetDeviceInfo(ch!.Value) : Usb.GetDeviceInfo(ch!.Value);
                return Ok(sn, model, Int(pixels), Num(wl[0]), Num(wl[^1]));
            case "DISCONNECT":
                // A bare DISCONNECT releases the USB device and every network channel.
                if (ch == null) { Usb.Disconnect(); Net.DisconnectAll(); }
                else if (net) Net.Disconnect(ch.Value);
                else Usb.Disconnect();
                return "OK";
            case "SETIT":
                double ms = Num(w[1]);
                // Without a channel, the USB overload that takes no channel is called. A USB
                // channel number selects the overload that takes one.
                if (ch == null) Usb.SetIntegrationTime(ms);
                else if (net) Net.SetIntegrationTime(ch.Value, ms);
                else Usb.SetIntegrationTime(ch.Value, ms);
                return "OK";
            case "GETIT":
                return Ok(Num(net ? Net.GetIntegrationTime(ch!.Value) : Usb.GetIntegrationTime()));
            case "TRIGGER":
                // Trigger mode is set on the USB driver only.
                Usb.SetTriggerMode(Int(w[1]));
                return "OK";
            case "ACQ":
                // ACQ without a channel reads USB channel 0. The reply looks like "OK
                // 0:1000,1003,...".
                int acqCh = ch ?? 0;
                return Ok($"{acqCh}:{Join(net ? Net.AcquireSingle(acqCh) : Usb.AcquireSingle(acqCh))}");
            case "ACQALL":
                // USB channels are read only while the USB driver is connected, network channels
                // always. Each frame becomes one "id:values" field.
                var frames = (Usb.IsConnected ? Usb.AcquireSingleAll() : new()).Concat(Net.AcquireSingleAll());
                return Ok(frames.Select(f => $"{f.ChannelId}:{Join(f.Item2)}"));
            case "START":
                // A bare START runs USB, if it is connected, and every network channel.
                if (ch == null) { if (Usb.IsConnected) Usb.StartContinuous(); Net.StartContinuousAll(); }
                else if (net) Net.StartContinuous(ch.Value);
                else Usb.StartContinuous();
                return "OK";
            case "STOP":
                if (ch == null) { if (Usb.IsConnected) Usb.Stop(); Net.Stop(); }
                else if (net) Net.StopContinuous(ch.Value);
                else Usb.Stop();
                return "OK";
            case "POLL":
                // Takes at most one buffered USB frame and answers a bare OK when there is none.
                return Usb.TryGetFrame(out var frame) ? Ok(Join(frame)) : "OK";
            case "TEC":
                // "TEC ch" asks whether the TEC is supported; "TEC ch on" or "off" switches it, in
                // any letter case. Any other word throws and becomes ERR.
                string? sw = w.Length > 2 ? w[2].ToUpperInvariant() : null;
                return Check(sw switch
                {
                    null => net ? Net.TECSupported(ch!.Value) : Usb.TECSupported,
                    "ON" => net ? Net.EnableTEC(ch!.Value) : Usb.EnableTEC(),
                    "OFF" => net ? Net.DisableTEC(ch!.Value) : Usb.DisableTEC(),
                    _ => throw new ArgumentException($"未知的 TEC 操作：{sw}"),
                });
            case "TEMP":
            {
                double c;
                bool ok = net ? Net.TryGetCurrentTemp(ch!.Value, out c) : Usb.TryGetCurrentTemp(out c);
                return ok ? Ok(Num(c)) : Check(false);
            }
            case "PRESET":
            {
                // With a value, PRESET sets the preset temperature. Without one, it reads the
                // preset back.
                if (w.Length > 2)
                    return Check(net ? Net.SetPresetTemp(ch!.Value, Num(w[2])) : Usb.SetPresetTemp(Num(w[2])));
                double c;
                bool ok = net ? Net.TryGetPresetTemp(ch!.Value, out c) : Usb.TryGetPresetTemp(out c);
                return ok ? Ok(Num(c)) : Check(false);
            }
            default:
                return $"ERR 未知命令：{string.Join(" ", w)}";
        }
    }

    // ------------------------------------------------------------------ 回复格式

    private static string Ok(params object[] fields) => Ok((IEnumerable<object>)fields);
    /// <summary>
    /// Joins "OK" and the fields with single spaces, so Ok("a", "b") gives "OK a b" and no fields
    /// gives "OK".
    /// </summary>
    private static string Ok(IEnumerable<object> fields) => string.Join(" ", new object[] { "OK" }.Concat(fields));
    private static string Check(bool ok) => ok ? "OK" : "ERR 操作失败";

    /// <summary>
    /// Gives null when the word is absent. It throws FormatException when the word is not an
    /// integer.
    /// </summary>
    private static int? Arg(string[] w, int i) => w.Length > i ? Int(w[i]) : null;
    /// <summary>
    /// Invariant culture keeps '.' as the decimal point whatever the machine's locale: "42.5"
    /// parses as 42.5 and prints back as "42.5".
    /// </summary>
    private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
    private static string Int(int i) => i.ToString(CultureInfo.InvariantCulture);
    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    private static string Num(double d) => d.ToString(CultureInfo.InvariantCulture);
    private static string Join(double[] s) => string.Join(",", s.Select(Num));

    private static void Broadcast(string line)
    {
        StreamWriter[] all;
        // Writers are copied under the lock and written outside it, so a slow client never holds
        // the lock that Serve needs to add or remove writers.
        lock (Clients) all = Clients.ToArray();
        foreach (var writer in all)
            Send(writer, line);
    }

    private static void Send(StreamWriter writer, string line)
    {
        // The writer lock stops a reply and a broadcast from interleaving on one stream. Failures
        // from a closed client are dropped, and other exceptions propagate.
        try { lock (writer) writer.WriteLine(line); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { /* 客户端已断开 */ }
    }
}
