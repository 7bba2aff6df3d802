/*
 * Defines one block of seven grid columns (starts, first, second and third places, out-of-place
 * count, win rate, top-two rate) repeated for three groups (all, turf, dirt), 21 columns in total.
 * A flat column index i splits into group i / 7 and column i % 7, and both Text and SortValue map
 * it to the matching AnalyticsStatsSet value; any group index above 1 falls to Dirt.
 */
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>出走・着度・勝率・連対率の 3 区分分を 1 行に並べる列定義。</summary>
public static class AnalyticsStatsColumns
{
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    public static readonly string[] GroupTitles = { "総合（過去1年）", "芝（過去1年）", "ダート（過去1年）" };

    public static readonly GridColumn[] Columns =
    {
        new("出走", ColWidth.Num, AlignRight) { Grow = true },
        new("1着", ColWidth.Narrow, AlignRight) { Grow = true },
        new("2着", ColWidth.Narrow, AlignRight) { Grow = true },
        new("3着", ColWidth.Narrow, AlignRight) { Grow = true },
        new("着外", ColWidth.Num, AlignRight) { Grow = true },
        new("勝率", ColWidth.Num, AlignRight),
        new("連対率", ColWidth.Num, AlignRight),
    };

    /// <summary>
    /// All yields the same Columns instances once per group, so the three groups share GridColumn
    /// objects.
    /// </summary>
    public static IEnumerable<GridColumn> All => GroupTitles.SelectMany(_ => Columns);

    public static int Count => GroupTitles.Length * Columns.Length;

    /// <summary>列見出し上段に置く区分名のスパン（<see cref="Columns"/> の列数ぶん）。</summary>
    public static void SetSpans(int[] spans, int start)
    {
        // Only the first column of each group gets a span equal to the group width 7; with start 2
        // this writes spans[2], spans[9] and spans[16] and leaves the rest untouched.
        for (var g = 0; g < GroupTitles.Length; g++) spans[start + g * Columns.Length] = Columns.Length;
    }

    /// <summary>i 番目の列が属する区分名。ヒントに使う。</summary>
    public static string GroupTitle(int i) => GroupTitles[i / Columns.Length];

    /// <summary>
    /// A null stats set gives empty text for every column, and only the top-two rate column changes
    /// the style, and only when its ratio has a value.
    /// </summary>
    public static string Text(AnalyticsStatsSet? stats, int i, ref CellStyle style)
    {
        if (stats is null) return "";
        var col = i % Columns.Length;
        // Index 14 is group 2 (Dirt), column 0 (starts); indices of 21 and above also land in Dirt
        // under this switch.
        var c = (i / Columns.Length) switch { 0 => stats.All, 1 => stats.Shiba, _ => stats.Dirt };
        if (col < 5) return col switch
        {
            0 => c.Total.ToString(CultureInfo.InvariantCulture),
            1 => c.Chaku1.ToString(CultureInfo.InvariantCulture),
            2 => c.Chaku2.ToString(CultureInfo.InvariantCulture),
            3 => c.Chaku3.ToString(CultureInfo.InvariantCulture),
            _ => c.Chakugai.ToString(CultureInfo.InvariantCulture),
        };
        if (col == 5) return Percent(c.WinRatio);
        // 連対率の列はセル背景を連対率ランク色で塗る。
        if (c.RentaiRatio is { } ratio) CellColors.PaintRank(ref style, Rank.OfRentaiRatio(ratio));
        return Percent(c.RentaiRatio);
    }

    public static double? SortValue(AnalyticsStatsSet? stats, int i)
    {
        if (stats is null) return null;
        var c = (i / Columns.Length) switch { 0 => stats.All, 1 => stats.Shiba, _ => stats.Dirt };
        // Column 6 and any other remainder fall to RentaiRatio; counts convert to the double?
        // return type, so counts and rates sort on one numeric scale.
        return (i % Columns.Length) switch
        {
            0 => c.Total,
            1 => c.Chaku1,
            2 => c.Chaku2,
            3 => c.Chaku3,
            4 => c.Chakugai,
            5 => c.WinRatio,
            _ => c.RentaiRatio,
        };
    }

    private static string Percent(double? ratio) => RateText.OfRatio(ratio, "");
}
