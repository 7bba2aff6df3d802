/*
 * Routes the process by its arguments: a request for the training-data export or the backtest
 * worker runs that worker and returns its exit code, and no window code runs. Otherwise it sets up
 * error handling and settings and applies any pending restore. It then exits with 0 when the
 * single-instance handle is null or when the main form declines to open.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>起動。背景の作業（学習データの書き出し・予想ロジックの検証）はアプリの 2 つ目のプロセスとして走る。</summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (TrainingDataExportWorker.IsRequested(args)) return TrainingDataExportWorker.Run(args);
        if (YosouBacktestWorker.IsRequested(args)) return YosouBacktestWorker.Run(args);

        ErrorHandler.Install();
        AppConfig.Args = args;
        var config = AppConfig.Instance;
        BackupRestore.ApplyPending(config.DataRoot, AppConfig.SettingsPath);
        using var instance = SingleInstance.Acquire(config.DataRoot);
        if (instance == null) return 0;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) TabShortcut.Install(); // user32 の GetFocus を使う
        SplashScreen.Show();
        var main = new FormMain();
        if (!main.OpenAtStartup()) return 0;
        instance.ActivateOnRequest(main);
        Application.Run(main);
        return 0;
    }
}
