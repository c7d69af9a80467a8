/*
 * Starts a main program from a splash screen and ties an optional driver process to its lifetime.
 * Main checks that the main executable exists and shows the splash. A background task then starts
 * the driver if present, starts the main program with "--launched", and polls until that program
 * shows a window before closing the splash. Closing the splash ends Application.Run. The
 * _appLaunched flag, set by the task, then decides whether Main waits for the program to exit
 * before killing the driver, or kills both at once. SplashForm marshals the task's status and
 * close calls onto the UI thread.
 */
using System.Diagnostics;
using System.Reflection;

namespace CylaLio.Launcher;

internal static class Program
{
    // 驱动程序子程序相对路径
    private const string DriverRelPath = "ObdeBex\\ObdeBex.exe";
    // 主应用程序相对路径
    private const string AppRelPath = "CylaLio-V1.95.exe";

    // 标记主应用是否已启动完成
    private static volatile bool _appLaunched;

    /// <summary>
    /// Stays null when the driver executable is missing. The background task assigns it, and Main
    /// reads it only after Application.Run returns.
    /// </summary>
    private static Process? _driverProc;
    private static Process? _appProc;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // Both calls must run before any form is created; SetCompatibleTextRenderingDefault throws
        // once a window exists.
        Application.SetCompatibleTextRenderingDefault(false);

        // Paths resolve against the launcher's own folder, so starting it from another working
        // directory still finds both executables.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string driverExe = Path.Combine(baseDir, DriverRelPath);
        string appExe = Path.Combine(baseDir, AppRelPath);

        // ── 1. 检查关键文件 ──
        if (!File.Exists(appExe))
        {
            // Only the main program is required here; a missing driver is skipped later with a
            // status message.
            MessageBox.Show(
                $"找不到主程序：\n{appExe}\n\n请确认文件完整。",
                "CylaLio-V1.95 — 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // ── 2. 显示启动画面（非阻塞）──
        var splash = new SplashForm();
        splash.Show();
        // Pumps pending messages so the splash paints before the worker starts and before
        // Application.Run begins the loop.
        Application.DoEvents();

        // ── 3. 异步启动驱动 → 主应用 → 等待窗口就绪 ──
        _ = Task.Run(() =>
        {
            // Any exception thrown here, including a failed Start, goes to the catch block and
            // leaves _appLaunched false, so Main kills whatever did start.
            try
            {
                // ① 启动光谱仪驱动
                if (File.Exists(driverExe))
                {
                    splash.SetStatus("正在启动光谱仪驱动...");
                    // The driver starts minimized through the shell, with its own folder as
                    // working directory.
                    _driverProc = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = driverExe,
                            WorkingDirectory = Path.GetDirectoryName(driverExe)!,
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Minimized,
                        }
                    };
                    _driverProc.Start();
                }
                else
                {
                    splash.SetStatus("未找到驱动，跳过...");
                }

                // ② 立即启动主应用
                splash.SetStatus("正在加载主程序...");
                // Runs in the launcher's base directory; the returned Process object is later used
                // for HasExited, ExitCode and WaitForExit.
                _appProc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = appExe,
                        Arguments = "--launched",
                        WorkingDirectory = baseDir,
                        UseShellExecute = false,
                    }
                };
                _appProc.Start();

                // ③ 等待主窗口就绪（最长 25 秒），启动画面保持可见
                splash.SetStatus("正在初始化界面...");
                // A main program that exits before its window shows has failed to start, and goes
                // down the failure path. One still running when the wait ends counts as started.
                if (!WaitForMainWindow(_appProc, timeoutMs: 25000) && _appProc.HasExited)
                    throw new InvalidOperationException($"主程序已退出（退出码 {_appProc.ExitCode}）");

                // 标记启动完成
                _appLaunched = true;

                // 短暂延迟后再关闭启动画面
                Thread.Sleep(120);

                // 到这里为止才关闭启动画面
                splash.CloseFromThread();
            }
            catch (Exception ex)
            {
                // Keeps the error visible for two seconds, then closes the splash so Main reaches
                // the failure branch.
                splash.SetStatus($"启动失败：{ex.Message}");
                Thread.Sleep(2000);
                splash.CloseFromThread();
            }
        });

        // Blocks until CloseFromThread closes the splash, on success or failure.
        Application.Run(splash);

        // ── 4. 退出路径 ──
        if (_appLaunched)
        {
            // Holding here keeps the driver alive for as long as the main program runs; wait
            // errors are ignored so the driver is still killed.
            try { _appProc?.WaitForExit(); } catch { }
            KillProcess(_driverProc);
        }
        else
        {
            // KillProcess ignores null, so a process that was never started is skipped.
            KillProcess(_appProc);
            KillProcess(_driverProc);
        }
    }

    /// <summary>
    /// 轮询等待新进程的主窗口句柄出现，超时或进程退出时返回 false。
    /// </summary>
    private static bool WaitForMainWindow(Process proc, int timeoutMs)
    {
        // Polls every 50 ms until a main window handle appears (true), or until the process exits
        // or the time runs out (both false). With 25000 ms that is about 500 polls, and the caller
        // tells the two false cases apart by checking HasExited.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            // Process caches MainWindowHandle and HasExited, so without Refresh the loop would
            // keep seeing stale values.
            proc.Refresh();
            if (proc.MainWindowHandle != IntPtr.Zero)
                return true;
            if (proc.HasExited)
                return false;
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>
    /// Kills the whole process tree. A null or already exited process is left alone, and a failed
    /// kill is swallowed.
    /// </summary>
    private static void KillProcess(Process? proc)
    {
        try
        {
            if (proc != null && !proc.HasExited)
                proc.Kill(entireProcessTree: true);
        }
        catch { }
    }
}

// ── 启动画面窗体 ──

public class SplashForm : Form
{
    private readonly Label _lblStatus;
    private readonly Label _lblVersion;
    private readonly Label _lblCopyright;
    private readonly ProgressBar _progressBar;
    private readonly PictureBox _logo;

    /// <summary>
    /// Borderless, centred, topmost 520×340 window; controls are positioned absolutely, and each
    /// full-width label centres its text.
    /// </summary>
    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(520, 340);
        BackColor = Color.FromArgb(30, 30, 30);
        ShowInTaskbar = true;
        TopMost = true;

        // 设置窗口/任务栏图标（使用嵌入的 logo.ico）
        try
        {
            // A missing "logo.ico" resource gives a null stream and keeps the default icon.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.ico");
            if (s != null)
                Icon = new Icon(s);
        }
        catch { }

        // Logo 图片
        _logo = new PictureBox
        {
            Size = new Size(96, 96),
            Location = new Point(212, 30),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        try
        {
            // The resource is opened again because the first stream was disposed; a 96×96 image at
            // x 212 centres in the 520-pixel width.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.ico");
            if (s != null)
                _logo.Image = new Icon(s, 96, 96).ToBitmap();
        }
        catch { }
        Controls.Add(_logo);

        // 软件名称
        _lblVersion = new Label
        {
            Text = "CylaLio-V1.95",
            Font = new Font("Microsoft YaHei", 18, FontStyle.Bold),
            ForeColor = Color.FromArgb(220, 220, 220),
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(520, 36),
            Location = new Point(0, 136),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        Controls.Add(_lblVersion);

        // 进度条
        _progressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Size = new Size(360, 6),
            Location = new Point(80, 200),
        };
        Controls.Add(_progressBar);

        // 状态文本
        _lblStatus = new Label
        {
            Text = "正在启动...",
            Font = new Font("Microsoft YaHei", 10),
            ForeColor = Color.FromArgb(170, 170, 170),
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(520, 24),
            Location = new Point(0, 218),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        Controls.Add(_lblStatus);

        // 版权信息
        _lblCopyright = new Label
        {
            Text = "© 示例光学仪器有限公司  联系人 000-0000-0000 / 000-0000-0001\ncontact@vendor.example    www.vendor.example",
            Font = new Font("Microsoft YaHei", 8.5f),
            ForeColor = Color.FromArgb(120, 120, 120),
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(520, 48),
            Location = new Point(0, 278),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        Controls.Add(_lblCopyright);
    }

    /// <summary>
    /// Invoke is synchronous, so the worker thread waits until the label has been updated.
    /// </summary>
    public void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => _lblStatus.Text = text));
        }
        else
        {
            _lblStatus.Text = text;
        }
    }

    /// <summary>
    /// Closing this form ends the loop started by Application.Run, and Main then continues to its
    /// exit path.
    /// </summary>
    public void CloseFromThread()
    {
        if (InvokeRequired)
        {
            Invoke(new Action(Close));
        }
        else
        {
            Close();
        }
    }
}
