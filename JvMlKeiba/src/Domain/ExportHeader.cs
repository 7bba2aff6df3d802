/*
 * Builds the three header rows placed above an export: the first condition alone, then the other
 * conditions and the note joined by " / ", then an empty row. NoWidthRows names the first two rows
 * so that width calculation skips them.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// エクスポートのヘッダ（3 行）:
/// 1 行目条件の先頭 / 2 行目残りの条件と注記 / 3 行目空。
/// </summary>
public static class ExportHeader
{
    public const int RowCount = 3;
    public const string Separator = " / ";

    /// <summary>幅計算から外す行（1・2 行目）。</summary>
    public static HashSet<int> NoWidthRows => new() { 0, 1 };

    /// <summary>条件の先頭要素を 1 行目に、残りの条件と注記を連結した 2 行目、空の 3 行目を返す。</summary>
    public static List<string[]> Rows(IReadOnlyList<string> condition, string? note = null)
    {
        var head = condition.Count > 0 ? condition[0] : "";
        // Empty and null items drop out, so ["A", "B"] with note "N" gives row two "B / N", and
        // ["A"] with no note gives an empty row two.
        var rest = condition.Skip(1).Append(note).Where(s => !string.IsNullOrEmpty(s)).ToList();
        var rows = new List<string[]>();
        rows.Add(new[] { head });
        rows.Add(rest.Count > 0 ? new[] { string.Join(Separator, rest) } : Array.Empty<string>());
        rows.Add(Array.Empty<string>()); // 空行（3 行目は常に空）
        return rows;
    }
}
