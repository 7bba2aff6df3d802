/*
 * Appends timestamped lines to jvlink.log under the data root, serialised by one lock, and
 * swallows every failure so logging never interrupts the caller. Before each write it checks how
 * many lines the file holds, recounting only when needed. Once MaxLines is reached it shifts the
 * file into numbered generations and starts a fresh one.
 */
using System.Globalization;
using System.Text;

namespace JvMlKeiba.Store;

/// <summary>
/// JVLink を呼んだときに何が返ったかの記録。
/// <see cref="MaxLines"/> 行を超えたら <see cref="Generations"/> 世代まで古いファイルを残して切り替える。
/// </summary>
public static class JvLog
{
    public const int MaxLines = 10000;
    public const int Generations = 3;

    private static readonly object Gate = new();
    private static readonly UTF8Encoding Utf8Bom = new(true);
    private static int _lines = -1;       // 数えていない印
    /// <summary>
    /// The file that _lines describes and its size after the last write, so a deletion or
    /// truncation by someone else is noticed.
    /// </summary>
    private static string _countedPath = "";
    private static long _countedLength = -1L;

    /// <summary>
    /// Read on every call, so a change of DataRoot moves the log and triggers a recount.
    /// </summary>
    public static string Dir => Path.Combine(AppConfig.Instance.DataRoot, "jvlink-log");
    public static string LogPath => Path.Combine(Dir, "jvlink.log");

    /// <summary>一行。本線を止めない（失敗しても捨てる）。</summary>
    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                if (NeedsRecount()) _lines = CountLines(LogPath);
                // Rotation happens before appending, so once the count reaches MaxLines the next
                // line starts a new file with a count of 1.
                if (_lines >= MaxLines)
                {
                    Rotate();
                    _lines = 0;
                    Remember();
                }
                // The timestamp uses the invariant culture, and each line ends in CR LF.
                var line = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff",
                               CultureInfo.InvariantCulture) + "  " + message + "\r\n";
                // ファイルを開けなかったときは捨てる
                File.AppendAllText(LogPath, line, Utf8Bom);
                _lines++;
                Remember();
            }
        }
        catch (Exception)
        {
            // 行の記録は本線を止めない
        }
    }

    /// <summary>JVLink を一回呼んだぶんを一行にまとめて書く。</summary>
    public static void Write(string operation, string detail, int code, TimeSpan elapsed, string result = "")
    {
        // For example, operation "Open" with no detail, code 0 and 1.234 s gives "Open" padded to
        // 10 characters, then "  rc=0  1.23s".
        var line = new StringBuilder();
        line.Append(operation.PadRight(10));
        if (detail != "") line.Append("  ").Append(detail);
        line.Append("  rc=").Append(code.ToString(CultureInfo.InvariantCulture));
        line.Append("  ").Append(elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture)).Append('s');
        if (result != "") line.Append("  ").Append(result);
        Write(line.ToString());
    }

    /// <summary>数え直すのは最初に書くとき・パスが変わったとき・ファイルが縮んだときだけ。</summary>
    private static bool NeedsRecount()
    {
        if (_lines < 0) return true;
        if (LogPath != _countedPath) return true;
        // A missing file reads as -1, below any remembered length, so a deleted log is recounted
        // as 0 lines.
        var length = File.Exists(LogPath) ? new FileInfo(LogPath).Length : -1L;
        return length < _countedLength;
    }

    private static void Remember()
    {
        _countedPath = LogPath;
        _countedLength = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0L;
    }

    private static int CountLines(string path)
    {
        if (!File.Exists(path)) return 0;
        var n = 0;
        using var sr = new StreamReader(path, Utf8Bom);
        while (sr.ReadLine() != null) n++;
        return n;
    }

    private static void Rotate()
    {
        // With Generations = 3, jvlink-3 is deleted, jvlink-2 becomes jvlink-3, jvlink-1 becomes
        // jvlink-2, and the current log becomes jvlink-1.
        string Gen(int n) => Path.Combine(Dir, $"jvlink-{n}.log");
        try { if (File.Exists(Gen(Generations))) File.Delete(Gen(Generations)); }
        catch (Exception) { return; }                     // 最古の世代を消せなければ切り替えない
        for (int n = Generations - 1; n >= 1; n--)
        {
            // A failed move leaves that file where it is and the shifting carries on.
            try { if (File.Exists(Gen(n))) File.Move(Gen(n), Gen(n + 1)); }
            catch (Exception) { }
        }
        try { if (File.Exists(LogPath)) File.Move(LogPath, Gen(1)); }
        catch (Exception) { }
    }
}
