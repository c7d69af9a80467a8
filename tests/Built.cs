/*
 * Shared test helpers. One finds bin/ by climbing from the test assembly's folder to the folder
 * that holds CylaLio.slnx. Another starts a built program and can wait for a given text on its
 * standard output, and a third picks a free loopback port. DriverClient speaks the driver's line
 * protocol: Call sends one command, then reads until a reply line, queuing pushed lines in Pushed
 * along the way.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CylaLio.Tests;

// The built programs in bin/ at the repository's root, and a text client for the driver's port.
internal static class Built
{
    public static readonly string Bin = Path.Combine(FindRoot(AppDomain.CurrentDomain.BaseDirectory), "bin");

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "CylaLio.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!);

    public static Process Start(string exe, string args = "", string? launchedLine = null)
    {
        var proc = new Process
        {
            StartInfo = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                EnvironmentVariables = { ["MONO_IOMAP"] = "all" },
            },
        };
        // The event starts set when no line is awaited, so Wait returns at once.
        var seen = new ManualResetEventSlim(launchedLine == null);
        proc.OutputDataReceived += (_, e) => { if (e.Data?.Contains(launchedLine!) == true) seen.Set(); };
        proc.Start();
        proc.BeginOutputReadLine();
        // The output handler runs on a reader thread and sets the event once any line contains the
        // awaited text. This thread waits at most 20 seconds.
        Assert.True(seen.Wait(20000), $"{exe} never wrote {launchedLine}");
        return proc;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

internal sealed class DriverClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    // FRAME and ERROR lines that came while a reply was awaited.
    public readonly Queue<string> Pushed = new();

    public DriverClient(int port)
    {
        // The 10-second receive timeout makes a read with no data throw instead of blocking the
        // test.
        _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
        _reader = new StreamReader(_tcp.GetStream());
        _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    public string Call(string command)
    {
        _writer.WriteLine(command);
        while (true)
        {
            string line = ReadLine();
            // Only "OK", "OK …" and "ERR …" count as replies. "ERROR …" does not match "ERR " with
            // its space, so pushed errors go to Pushed with the frames.
            if (line == "OK" || line.StartsWith("OK ") || line.StartsWith("ERR "))
                return line;
            Pushed.Enqueue(line);
        }
    }

    public string ReadLine() => _reader.ReadLine() ?? throw new IOException("the driver closed the connection");

    public void Dispose() => _tcp.Close();
}
