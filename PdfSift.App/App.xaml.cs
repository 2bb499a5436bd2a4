/*
 * Starts the application in one of three ways chosen from the command-line arguments. OnStartup
 * checks `--shot-feedback` first, then `--shot`, and only if neither applies does it show
 * MainWindow and load any `.pdf` arguments. Both capture paths work the same way: they set
 * explicit shutdown, show a window, and wait for the dispatcher to go idle plus a fixed delay so
 * layout settles. They then render the window to a PNG, log the outcome to a temp file and kill
 * the process. A startup exception is logged and ends the app with exit code 1.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfSift.Core.Licensing;

namespace PdfSift.App;

public partial class App : Application
{
    /// <summary>
    /// 标准启动逻辑；--shot 系列开关走离屏渲染路径（内部自检用）。
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // `--shot-feedback` wins over `--shot` and needs a following PNG path;
            // `["--shot-feedback"]` alone gives index 0, 0+1<1 fails, so startup falls through to
            // the other checks.
            var fbIndex = Array.IndexOf(e.Args, "--shot-feedback");
            if (fbIndex >= 0 && fbIndex + 1 < e.Args.Length)
            {
                await ShotFeedbackAsync(e.Args[fbIndex + 1]);
                return;
            }
            var shotIndex = Array.IndexOf(e.Args, "--shot");
            // `--shot` needs two following arguments, the PDF path then the PNG path;
            // `["--shot","a.pdf","b.png"]` passes because 0+2<3.
            if (shotIndex >= 0 && shotIndex + 2 < e.Args.Length)
            {
                var actionArg = e.Args.FirstOrDefault(a => a.StartsWith("--action=", StringComparison.Ordinal));
                var action = actionArg?["--action=".Length..];
                var run = e.Args.Contains("--run");
                // 授权验证辅助（内部自检）：--license=<授权码> 先写入本机授权
                var licArg = e.Args.FirstOrDefault(a => a.StartsWith("--license=", StringComparison.Ordinal));
                if (licArg != null)
                {
                    // The import runs before the capture so the rendered window reflects it; a
                    // failed import is only logged and the capture still proceeds.
                    var info = LicenseManager.Import(licArg["--license=".Length..], out var err);
                    Log(info != null ? $"LIC {info.EditionText} {info.Name}" : "LIC FAILED " + err);
                }
                // --load-dir=<目录>：改为加载该目录下的多个 PDF（内部自检辅助）
                var loadDirArg = e.Args.FirstOrDefault(a => a.StartsWith("--load-dir=", StringComparison.Ordinal));
                await RunShotAsync(e.Args[shotIndex + 1], e.Args[shotIndex + 2], action, run,
                    loadDirArg?["--load-dir=".Length..]);
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            // Only arguments ending in `.pdf` (any case) are loaded; all other arguments are
            // ignored in normal startup.
            var pdfArgs = e.Args.Where(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (pdfArgs.Length > 0)
                await window.LoadFilesAsync(pdfArgs);
        }
        catch (Exception ex)
        {
            Log("STARTUP-ERROR " + ex);
            // The dialog is suppressed when either capture switch is present, so an unattended run
            // is not blocked by a modal box.
            if (!e.Args.Contains("--shot") && !e.Args.Contains("--shot-feedback"))
                MessageBox.Show(ex.Message, "启动失败");
            Shutdown(1);
        }
    }

    /// <summary>内部自检：渲染反馈面板 PNG 后退出（验证文案与连接，不起邮件客户端）。</summary>
    private async Task ShotFeedbackAsync(string pngPath)
    {
        // Shutdown is left to this method, so the app ends only at the explicit Shutdown after the
        // PNG has been written.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var win = new FeedbackWindow { Width = 540 };
        win.Show();
        // Awaiting an empty callback at ApplicationIdle priority yields until queued layout and
        // render work has run; the extra 300 ms gives the window more time to settle.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(300);
        var w = (int)Math.Round(win.ActualWidth);
        var h = (int)Math.Round(win.ActualHeight);
        // The window may not have measured to a usable size; it then falls back to the size it was
        // created with.
        if (w < 200 || h < 200) { w = 540; h = 460; }
        // At 96 DPI one device-independent unit maps to one pixel, so the bitmap matches the
        // window's logical size.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(win);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using (var fs = File.Create(pngPath))
            encoder.Save(fs);
        Log($"SHOT-FEEDBACK-OK {w}x{h} {pngPath}");
        win.Close();
        Shutdown();
        Environment.Exit(0);
    }

    /// <summary>
    /// 内部自检：加载文件、可选执行一项操作，再离屏渲染主窗口为 PNG 后退出。
    /// </summary>
    private async Task RunShotAsync(string pdfPath, string pngPath, string? action = null, bool run = false, string? loadDir = null)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var win = new MainWindow { Width = 1360, Height = 880 };
        // Warnings go to the log with newlines flattened to " / ", keeping each warning on one log
        // line instead of showing a dialog.
        win.WarningSink = (message, title) => Log($"WARN [{title}] {message.Replace("\n", " / ")}");
        win.Show();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var files = loadDir == null ? (IEnumerable<string>)new[] { pdfPath }
            : Directory.GetFiles(loadDir, "*.pdf", SearchOption.TopDirectoryOnly).Take(8);
        await win.LoadForShotAsync(files, action);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(500);
        if (run)
        {
            // The run happens before capture, so the PNG shows the state after the run.
            var runResult = win.RunAllCore();
            Log("RUN-RESULT " + runResult);
        }
        var w = (int)Math.Round(win.ActualWidth);
        var h = (int)Math.Round(win.ActualHeight);
        if (w < 200 || h < 200) { w = 1360; h = 880; }
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(win);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using (var fs = File.Create(pngPath))
            encoder.Save(fs);
        Log($"SHOT-OK {w}x{h} {pngPath}");
        win.Close();
        Shutdown();
        Environment.Exit(0);
    }

    /// <summary>
    /// Appends a time-stamped line to a log file in the temp directory; write errors are swallowed
    /// so logging never throws inside startup or its catch block.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "pdfsift-shot.log"),
                DateTime.Now.ToString("HH:mm:ss ") + message + Environment.NewLine);
        }
        catch { }
    }
}
