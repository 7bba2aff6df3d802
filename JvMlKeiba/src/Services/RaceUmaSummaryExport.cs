/*
 * Turns summary sections into one grid of cells that both outputs share. BuildRows places two
 * condition header rows first. Then, for each section, it adds a blank row, a caption row with the
 * fixed column names, and one row per summary row. SaveExcel writes that grid with bold caption
 * rows and one-decimal formats on the ratio columns. SaveCsv converts each cell to
 * invariant-culture text instead.
 */
using System.Linq;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 成績集計の結果を Excel or CSV へ出力するサービス。
/// </summary>
public static class RaceUmaSummaryExport
{
    /// <summary>
    /// 集計内容を Excel（.xlsx）ファイルに出力する。
    /// condition は出力条件ヘッダー行として先頭に付ける。
    /// sections はセクション見出しと行のリスト。
    /// </summary>
    /// <param name="path">保存先のファイルパス（.xlsx）。</param>
    /// <param name="sheetName">シート名。</param>
    /// <param name="condition">条件ヘッダー行のリスト（ExportHeader.Rows）。</param>
    /// <param name="sections">セクション見出しと行のリスト。</param>
    public static void SaveExcel(string path, string sheetName,
        IReadOnlyList<string> condition,
        IReadOnlyList<Section> sections)
    {
        (List<IReadOnlyList<object?>> rows, HashSet<int> boldRows) = BuildRows(condition, sections);
        // Index 0 is the first condition header row, because BuildRows marks only the section
        // caption rows.
        boldRows.Add(0);
        // Columns 6 to 11 hold the six rounded values from ValuesOf: win, rentai and fukusho
        // ratios as percentages, tansho return, average popularity and average finish. Columns 0
        // to 5 hold the label and the counts.
        Dictionary<int, string> columnFormats = new Dictionary<int, string>
        {
            [6] = "0.0", [7] = "0.0", [8] = "0.0", [9] = "0.0", [10] = "0.0", [11] = "0.0"
        };
        ExcelBook.Write(path,
            new ExcelBook.Sheet(sheetName, rows) { BoldRows = boldRows, ColumnFormats = columnFormats,
                NoWidthRows = ExportHeader.NoWidthRows });
    }

    /// <summary>
    /// 集計内容を CSV ファイルに出力する。
    /// </summary>
    /// <param name="path">保存先のファイルパス（.csv）。</param>
    /// <param name="condition">条件ヘッダー行のリスト（ExportHeader.Rows）。</param>
    /// <param name="sections">セクション見出しと行のリスト。</param>
    public static void SaveCsv(string path,
        IReadOnlyList<string> condition,
        IReadOnlyList<Section> sections)
    {
        List<IReadOnlyList<object?>> rows = BuildRows(condition, sections).Rows;
        // The CSV output drops the bold-row set and turns each cell into text through TextOf, so
        // null cells from missing values become empty fields.
        CsvText.WriteRows(path, rows.Select(r => r.Select(TextOf).ToList()));
    }

    /// <summary>
    /// 条件ヘッダー行に続けてセクションの成績行を構築する（Excel/CSV 共通）。
    /// セクションの見出し行のインデックスを boldRows に集める。
    /// </summary>
    /// <param name="condition">条件ヘッダー行のリスト（ExportHeader.Rows）。</param>
    /// <param name="sections">セクション見出しと行のリスト。</param>
    public static (List<IReadOnlyList<object?>> Rows, HashSet<int> BoldRows) BuildRows(
        IReadOnlyList<string> condition,
        IReadOnlyList<Section> sections)
    {
        // Only the first two header rows are kept, and each cell is cast to object? so these rows
        // share a list type with the data rows.
        List<IReadOnlyList<object?>> rows = ExportHeader.Rows(condition)
            .Take(2)
            .Select(r => (IReadOnlyList<object?>)r.Cast<object?>().ToList())
            .ToList();
        HashSet<int> boldRows = new HashSet<int>();
        foreach ((string caption, IReadOnlyList<RaceUmaSummaryRow> sectionRows) in sections)
        {
            rows.Add(new List<object?>());
            // rows.Count here equals the index the caption row is about to get; with two header
            // rows, the first section's blank row sits at 2 and its caption row at 3.
            boldRows.Add(rows.Count);
            // The caption row is the section name followed by the eleven names in Captions, which
            // lines up with the twelve cells ValuesOf builds for each row.
            rows.Add(new[] { caption }.Concat(Captions).Cast<object?>().ToList());
            rows.AddRange(sectionRows.Select(ValuesOf));
        }
        return (rows, boldRows);
    }

    /// <summary>
    /// 成績集計の 1 行をセルのリストにする（Excel/CSV 共通）。
    /// </summary>
    /// <param name="r">成績集計の行。</param>
    private static IReadOnlyList<object?> ValuesOf(RaceUmaSummaryRow r) => new List<object?>
    {
        r.Label, r.Chaku1, r.Chaku2, r.Chaku3, r.Chakugai, r.Total,
        Rounded(r.WinRatio * 100, 1), Rounded(r.RentaiRatio * 100, 1),
        Rounded(r.FukushoRatio * 100, 1), Rounded(r.TanshoReturn, 1),
        Rounded(r.AverageNinki, 1), Rounded(r.AverageChakujun, 1)
    };

    /// <summary>
    /// 数値を Python と同じ丸めの値へ直す。値がなければ null。
    /// </summary>
    private static object? Rounded(double? value, int digits) =>
        value is not double v
            ? null
            : double.Parse(PyMath.FormatFloat(v, digits), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// セクションに添える列名。
    /// </summary>
    private static readonly string[] Captions =
        ["1着", "2着", "3着", "着外", "計", "勝率", "連対率", "複勝率", "単回収", "平均人気", "平均着順"];

    /// <summary>
    /// 集計の見出しと行の組。
    /// </summary>
    public sealed record Section(string Caption, IReadOnlyList<RaceUmaSummaryRow> Rows);

    /// <summary>
    /// CSV に渡す値を文字列にする（Python の str() に相当する）。
    /// Excel はセルの型をそのまま使うため、この整形を通さない。
    /// </summary>
    private static string TextOf(object? value)
    {
        if (value is double d)
        {
            // Invariant culture keeps the decimal point a period on any machine locale, so 12.5 is
            // written as "12.5".
            return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return value is int i
            ? i.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : value?.ToString() ?? "";
    }
}
