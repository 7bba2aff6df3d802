/*
 * Describes the columns of a cross table of finishing-position counts. Column 0 holds the row
 * label. Then every four columns, for 1st, 2nd, 3rd and unplaced, form one band: first the total,
 * then one band per horizontal category. For example, column 0 is group −1, columns 1–4 are group
 * 0 (the total), and columns 5–8 are group 1 (the first horizontal category). Part gives each
 * column's place inside its band.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.App;

/// <summary>
/// 2軸（縦×横）の集計を着度数で出す表の列。先頭は縦の区分、続いて「合計」と横の区分ごとに
/// 「1着・2着・3着・着外」の 4 列を 1 つの帯にする。
/// 帯の番号は区分列が -1、合計が 0、横の区分 i が i + 1。
/// </summary>
internal static class CrossChakuColumns
{
    /// <summary>1 つの帯の列（1着・2着・3着・着外）。</summary>
    private static readonly string[] Parts = ["1着", "2着", "3着", "着外"];

    /// <summary>列の属する帯。</summary>
    public static int Group(int col) => col <= 0 ? -1 : (col - 1) / Parts.Length;

    /// <summary>帯の中の位置（0 = 1着 … 3 = 着外）。</summary>
    public static int Part(int col) => col <= 0 ? 0 : (col - 1) % Parts.Length;

    /// <summary>帯の最初の列。</summary>
    public static int FirstCol(int group) => group < 0 ? 0 : 1 + group * Parts.Length;

    /// <summary>帯の右端の列か（区分列も右端とする）。</summary>
    public static bool IsGroupEnd(int col) => col == 0 || Part(col) == Parts.Length - 1;

    /// <summary>見出し上段の帯（区分列・合計・横の区分）。</summary>
    public static List<(string Caption, int Cols)> Groups(RaceUmaCross cross) =>
        [("", 1), ("合計", Parts.Length), .. cross.Columns.Select(c => (c.Label, Parts.Length))];

    /// <summary>列。着度数の列の幅は合計の出走数の桁に合わせる。</summary>
    public static GridColumn[] Build(RaceUmaSummaryRow total, RaceUmaCross cross)
    {
        // The width is the number of digits in the total runner count, with a minimum of 3. For
        // example, a total of 12345 gives 5, and the same width is used for every count column.
        var width = Math.Max(3, total.Total.ToString(CultureInfo.InvariantCulture).Length);
        // A local helper that makes one right-aligned count column at the shared width.
        GridColumn Count(string caption) => new(caption, width, HorizontalAlignment.Right);
        return
        [
            new GridColumn("区分", ColWidth.Full(16), HorizontalAlignment.Left),
            .. Enumerable.Range(0, cross.Columns.Count + 1).SelectMany(_ => Parts.Select(Count)),
        ];
    }

    /// <summary>ファイルに書く見出し（帯の名前を前に付ける）。</summary>
    public static IEnumerable<string> ExportCaptions(RaceUmaCross cross) =>
        new[] { "区分" }.Concat(new[] { "合計" }.Concat(cross.Columns.Select(c => c.Label))
            .SelectMany(g => Parts.Select(p => g + " " + p)));

    /// <summary>並べ替えに使う値。</summary>
    public static double? Value(RaceUmaSummaryRow row, int part) => Count(row, part);

    /// <summary>
    /// Counts are shown as whole numbers with no grouping separators, in the invariant culture.
    /// </summary>
    public static string Text(RaceUmaSummaryRow row, int part) =>
        Count(row, part).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any part of 3 or above maps to Chakugai, so 3 is the unplaced column.
    /// </summary>
    private static int Count(RaceUmaSummaryRow row, int part) => part switch
    {
        0 => row.Chaku1,
        1 => row.Chaku2,
        2 => row.Chaku3,
        _ => row.Chakugai,
    };
}
