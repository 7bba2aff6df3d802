/*
 * Hard-wraps text into chunks of a fixed number of characters, ignoring word boundaries: line
 * endings are normalised to '\n', each line is cut every width characters, and the chunks are
 * joined with '\n'.
 */
using System.Text;

namespace JvMlKeiba.Controls;

/// <summary>
/// ツールチップ等の本文を、指定した幅（文字数）で右端まで詰めて折り返した文字列にする。
/// 既存の改行は尊重する。
/// </summary>
internal static class TipWrap
{
    public static string Wrap(string text, int width)
    {
        var sb = new StringBuilder();
        // Null text is treated as empty and gives an empty string.
        foreach (var line in (text ?? "").ReplaceLineEndings("\n").Split('\n'))
        {
            // Example: with width 4, "abcdefghij" becomes "abcd", "efgh" and "ij".
            for (var i = 0; i < line.Length; i += width)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line, i, Math.Min(width, line.Length - i));
            }
            // An empty line adds one extra newline, but only once some text has been written, so
            // empty lines at the very start produce nothing.
            if (line.Length == 0 && sb.Length > 0) sb.Append('\n'); // 空行は保持する
        }
        return sb.ToString();
    }
}
