/*
 * Turns an import's multi-line result text into a one-line status with the title and time, capped
 * at 50 characters. Result adds up every trailing "N 件" count and falls back to the first line
 * when there is none, and Failed shows the last line of an error text.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JvMlKeiba.Domain;

/// <summary>
/// 取込の画面表示に出すステータス文言を組み立てる純関数。
/// 結果テキストの「N 件」を合計し、無ければ先頭行を使って 1 行にまとめる。
/// </summary>
public static class FetchStatusText
{
    private const int MaxLength = 50;

    /// <summary>
    /// Matches a count only at the very end of a line, with commas allowed, as in "1,200 件".
    /// </summary>
    private static readonly Regex Count = new(@"([\d,]+) 件$", RegexOptions.Compiled);

    /// <summary>取込結果文字列から、ステータス文言を作る。</summary>
    /// <param name="title">画面表示名</param>
    /// <param name="time">ステータスに添える時刻</param>
    /// <param name="result">取込結果文字列（複数行）</param>
    /// <returns>ステータス文言</returns>
    public static string Result(string title, DateTime time, string result)
    {
        var text = result ?? "";
        // Parts joined by " / " are split apart too, so each one's count is read, and parts
        // mentioning 見送り or 不一致 are left out of the total.
        var lines = text.Split(new[] { "\r\n", "\n", " / " }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !s.Contains("見送り", StringComparison.Ordinal) && !s.Contains("不一致", StringComparison.Ordinal))
            .ToList();
        // For "A 1,200 件" and "B 30 件" the detail becomes "1230 件", with no thousands separator.
        var counted = lines.Select(s => Count.Match(s)).Where(m => m.Success).ToList();
        var detail = counted.Count > 0
            ? $"{counted.Sum(m => long.Parse(m.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture))} 件"
            : FirstLine(text);
        // Looks at the whole raw text, so 中止 counts even in a line dropped above.
        var stopped = text.Contains("中止", StringComparison.Ordinal) ? "（中止）" : "";
        return Cut($"{title} {time:HH:mm:ss} {detail}{stopped}");
    }

    /// <summary>失敗（エラー）結果から、ステータス文言を作る。</summary>
    public static string Failed(string title, string? result)
    {
        var lines = (result ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        // Uses the last non-empty line, with nothing after the colon when there are no lines.
        return Cut(title + "に失敗: " + (lines.Length > 0 ? lines[^1].Trim() : ""));
    }

    private static string FirstLine(string text) =>
        text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? "";

    private static string Cut(string text) =>
        text.Length > MaxLength ? text.Substring(0, MaxLength) + "…" : text;
}
