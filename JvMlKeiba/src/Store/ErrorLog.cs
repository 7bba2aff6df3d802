using System.Globalization;
using System.Text;

namespace JvMlKeiba.Store;

/// <summary>予期しない例外の記録（{データフォルダ}/logs/error.log）。記録に失敗しても本線を止めない。</summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    public static string Dir => Path.Combine(AppConfig.Instance.DataRoot, "logs");
    public static string LogPath => Path.Combine(Dir, "error.log");

    public static void Write(string title, Exception ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(LogPath,
                    DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + title + "\r\n" + ex + "\r\n\r\n",
                    new UTF8Encoding(true));
            }
        }
        catch (Exception)
        {
            // 記録は本線を止めない
        }
    }
}

/// <summary>
/// 起動や画面を開く時間の記録（{データフォルダ}/logs/timing.log）。
/// 環境変数 JVMLKEIBA_TIMING が空でないときだけ書く。
/// </summary>
public static class TimingLog
{
    private static readonly object Gate = new();
    private static readonly System.Diagnostics.Stopwatch Since = System.Diagnostics.Stopwatch.StartNew();

    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("JVMLKEIBA_TIMING") is { Length: > 0 };

    public static void Write(string message)
    {
        if (!Enabled) return;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(ErrorLog.Dir);
                File.AppendAllText(Path.Combine(ErrorLog.Dir, "timing.log"),
                    FormattableString.Invariant($"{DateTime.Now:HH:mm:ss.fff} +{Since.Elapsed.TotalMilliseconds:F0}ms  {message}\r\n"));
            }
        }
        catch (Exception)
        {
            // 記録は本線を止めない
        }
    }
}
