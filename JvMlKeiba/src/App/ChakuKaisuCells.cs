/*
 * Turns a ChakuKaisu finish tally into cell values. The …Value methods give raw numbers for
 * charts, and the string methods format those same numbers for the table, so the two views cannot
 * disagree. A tally whose Total is 0 yields null values and empty strings.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

// 着回数の表示。グラフ用の生値と表の文字列を同じ定義から作る
internal static class ChakuKaisuCells
{
    // 度数欄の生値（グラフ用）
    public static double? CountValue(ChakuKaisu c, int item)
        => c.Total == 0 ? null : item switch
        {
            0 => c.First,
            1 => c.Second,
            2 => c.Third,
            _ => c.Chakugai,
        };

    // 勝率
    public static double? WinValue(ChakuKaisu c)
        => c.Total == 0 ? null : (double)c.First / c.Total;

    /// <summary>
    /// Items 0 to 2 are first to third place, and any other item, for example 3 or -1, returns
    /// Chakugai.
    /// </summary>
    public static string Count(ChakuKaisu c, int item)
        => CountValue(c, item) is { } v ? v.ToString(CultureInfo.InvariantCulture) : "";

    // 勝率
    public static string WinRate(ChakuKaisu c)
        => WinValue(c) is { } v ? RateText.OfRatio(v) : "";

    // 連対率。水準で着色する
    public static string RentaiRate(ChakuKaisu c, ref CellStyle style)
    {
        // A null ratio gives empty text and leaves the style alone. Otherwise the ratio is mapped
        // to a rank so that the rank color bands color the rate.
        if (c.RentaiRatio is not { } rate) return "";
        CellColors.PaintRank(ref style, Rank.OfRentaiRatio(rate));
        return RateText.OfRatio(rate);
    }
}
