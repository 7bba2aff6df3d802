/*
 * Holds one stats value, either counts with three cumulative ratios or a missing value shown as
 * CountIfNull text or as all dashes.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.App;

/// <summary>スタッツブロックの 1 つの値。欠損は CountIfNull / AllDash で表現する</summary>
internal readonly record struct StatsBlockValue(ChakuCount? Count, double?[]? Ratios, string CountIfNull = "", bool AllDash = false)
{
    /// <summary>すべてダッシュで表示する値</summary>
    public static StatsBlockValue Dash => new(null, null, "", true);

    /// <summary>
    /// Ratios run over Chaku1, Chaku1+Chaku2 and Chaku1+Chaku2+Chaku3 against Total; with 2, 1, 1
    /// and Total 10 they are ratio(2,10), ratio(3,10), ratio(4,10).
    /// </summary>
    public static StatsBlockValue Of(ChakuCount c, Func<int, int, double?> ratio, string countIfNull = "")
        => new(c, [ratio(c.Chaku1, c.Total), ratio(c.Chaku1 + c.Chaku2, c.Total), ratio(c.Chaku1 + c.Chaku2 + c.Chaku3, c.Total)], countIfNull);
}
