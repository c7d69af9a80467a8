using System.Diagnostics;
using System.Net.Sockets;

namespace CylaLio.Tests;

public sealed class LauncherTests
{
    // The launcher in a copy of bin/: it starts the driver (on its default port 7010) and the main
    // application's stand-in, and once that ends, it ends the driver and itself.
    [Fact]
    public void LauncherStartsDriverAndAppAndEndsDriverWithApp()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cylalio-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(Built.Bin, "*", SearchOption.AllDirectories))
        {
            string copy = dir + file.Substring(Built.Bin.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        var launcher = Built.Start(Path.Combine(dir, "CylaLioLauncher.exe"), launchedLine: "--launched");
        try
        {
            using (var driver = Retry(() => new DriverClient(7010)))
                Assert.StartsWith("OK", driver.Call("SCAN"));

            Process.Start("pkill", $"-f {dir}/CylaLio-V1.95.exe")!.WaitForExit();
            Assert.True(launcher.WaitForExit(20000), "the launcher outlived the main application");
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7010));
        }
        finally
        {
            if (!launcher.HasExited) launcher.Kill();
            Directory.Delete(dir, true);
        }
    }

    private static T Retry<T>(Func<T> attempt)
    {
        for (int i = 0; ; i++)
        {
            try { return attempt(); }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }
}
