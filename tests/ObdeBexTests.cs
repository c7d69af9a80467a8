/*
 * xUnit builds a new instance for each test and calls Dispose afterwards, so each test gets its
 * own driver process and connection. Tests send commands through DriverClient and compare exact
 * reply strings with what the simulated devices produce. The last test uses ChannelBuffer
 * in-process, without the driver.
 */
using System.Diagnostics;
using System.Globalization;
using ObdeBex;

namespace CylaLio.Tests;

// Each test runs the built ObdeBex.exe on a port of its own, with the SDK stand-in's defaults:
// two simulated USB spectrometers and one Ethernet spectrometer at 127.0.0.1:5000.
public sealed class ObdeBexTests : IDisposable
{
    private readonly Process _driver;
    private readonly DriverClient _client;

    public ObdeBexTests()
    {
        int port = Built.FreePort();
        // The awaited text matches the address in the driver's listening message, so the client
        // connects only once the listener has started.
        _driver = Built.Start(Path.Combine(Built.Bin, "ObdeBex", "ObdeBex.exe"), port.ToString(), "127.0.0.1:" + port);
        _client = new DriverClient(port);
    }

    public void Dispose()
    {
        _client.Dispose();
        _driver.Kill();
    }

    private string Call(string command) => _client.Call(command);

    /// <summary>
    /// Takes the text after the last space or colon and splits it on commas. "OK 0:1000,1002" gives
    /// 1000 and 1002, and "OK -10" gives -10.
    /// </summary>
    private static double[] Values(string field) =>
        field.Substring(field.LastIndexOfAny(new[] { ' ', ':' }) + 1).Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void ScanConnectThenInfo()
    {
        Assert.Equal("OK USB0001 USB0002", Call("SCAN"));
        // The device index is zero-based, so "CONNECT 1" selects USB0002.
        Assert.Equal("OK 1", Call("CONNECT 1"));
        Assert.Equal("OK USB0002 SIM-USB2048 2048 200 1100", Call("INFO 1"));
        Assert.Equal("OK USB=USB0002,SIM-USB2048,2048,200,1100 NET=", Call("STATUS"));
    }

    [Fact]
    public void IntegrationTimeReadsBack()
    {
        Call("CONNECT 0");
        Assert.Equal("OK", Call("SETIT 42.5"));
        Assert.Equal("OK 42.5", Call("GETIT"));
    }

    [Fact]
    public void SingleAcquisitionHasOneValueAPixelAndGrowsWithIntegrationTime()
    {
        Call("CONNECT 0");
        Call("SETIT 10");
        string shortRead = Call("ACQ 0");
        Assert.StartsWith("OK 0:", shortRead);
        Assert.Equal(2048, Values(shortRead).Length);
        Call("SETIT 100");
        // A longer integration time gives a larger summed signal: 100 ms against 10 ms.
        Assert.True(Values(Call("ACQ 0")).Sum() > Values(shortRead).Sum());
    }

    [Fact]
    public void ContinuousAcquisitionSendsFramesUntilStop()
    {
        Call("CONNECT 0");
        Call("SETIT 5");
        Assert.Equal("OK", Call("START"));
        // No command is pending, so the next line must be a pushed frame. Substring(8) skips
        // "FRAME 0 ".
        string frame = _client.ReadLine();
        Assert.StartsWith("FRAME 0 ", frame);
        Assert.Equal(2048, frame.Substring(8).Split(',').Length);
        Assert.Equal("OK", Call("STOP"));
        // Frames pushed before STOP's reply are discarded. After 200 ms the STATUS call queues any
        // later pushed lines, so an empty queue shows the frames stopped.
        _client.Pushed.Clear();
        Thread.Sleep(200);
        Call("STATUS");
        Assert.Empty(_client.Pushed);
    }

    [Fact]
    public void PollTakesBufferedFrames()
    {
        Call("CONNECT 0");
        // Before START the buffer is empty, so POLL answers a bare OK.
        Assert.Equal("OK", Call("POLL"));
        Call("SETIT 5");
        Call("START");
        // The test waits for one pushed frame before POLL and relies on that frame being buffered.
        _client.ReadLine();
        Assert.Equal(2048, Values(Call("POLL")).Length);
    }

    [Fact]
    public void TecDrivesTemperatureTowardPreset()
    {
        Call("CONNECT 0");
        Assert.Equal("OK", Call("TEC 0"));
        Assert.Equal("OK", Call("PRESET 0 -10"));
        Assert.Equal("OK -10", Call("PRESET 0"));
        Assert.Equal("OK", Call("TEC 0 ON"));
        double before = Values(Call("TEMP 0"))[0];
        Thread.Sleep(300);
        Assert.True(Values(Call("TEMP 0"))[0] < before);
    }

    [Fact]
    public void DiscoverAndConnectEthernetDevice()
    {
        Assert.Equal("OK 127.0.0.1,5000,127.0.0.1,5000,NET127001P5000,Idle", Call("DISCOVER 127.0.0.1"));
        Assert.Equal("OK 100", Call("NETCONNECT 127.0.0.1 5000 127.0.0.1 5000"));
        // Connecting the same endpoint a second time answers the same channel, 100.
        Assert.Equal("OK 100", Call("NETCONNECT 127.0.0.1 5000 127.0.0.1 5000"));
        Assert.Equal("OK NET127001P5000 SIM-NET1024 1024 350 1050", Call("INFO 100"));
        Assert.Equal(1024, Values(Call("ACQ 100")).Length);
    }

    [Fact]
    public void DisconnectReleasesEveryDevice()
    {
        Call("CONNECT 0");
        Call("NETCONNECT 127.0.0.1 5000 127.0.0.1 5000");
        Assert.Equal("OK", Call("DISCONNECT"));
        Assert.Equal("OK USB=none NET=", Call("STATUS"));
    }

    [Fact]
    public void FailuresAnswerErr()
    {
        Assert.Equal("ERR 设备未连接", Call("ACQ"));
        Assert.Equal("ERR 设备索引 5 超出范围（共 2 台）", Call("CONNECT 5"));
        // Port 5001 is not among the configured endpoints, so the connection fails.
        Assert.StartsWith("ERR 连接 127.0.0.1:5001 失败", Call("NETCONNECT 127.0.0.1 5000 127.0.0.1 5001"));
        // Discover reports through ErrorOccurred and answers an empty list.
        Assert.Equal("OK", Call("DISCOVER not-an-ip"));
        // The ERROR line reached the client before DISCOVER's reply, so Call queued it in Pushed.
        Assert.StartsWith("ERROR 网口设备发现失败", _client.Pushed.Dequeue());
    }

    [Fact]
    public void ChannelBufferKeepsOrderAndDropsOldestWhenFull()
    {
        // With capacity 2, the third push drops frame 1.
        var buffer = new ChannelBuffer(2);
        buffer.Push(new[] { 1.0 });
        buffer.Push(new[] { 2.0 });
        buffer.Push(new[] { 3.0 });
        Assert.True(buffer.TryPop(out var first));
        Assert.True(buffer.TryPop(out var second));
        Assert.False(buffer.TryPop(out _));
        Assert.Equal(new[] { 2.0, 3.0 }, first.Concat(second));
    }
}
