/*
 * Computes 20th, 50th and 80th percentiles by linear interpolation between sorted neighbours, and
 * keeps one set per finishing-position group so that two groups of results can be compared by
 * subtraction.
 */
namespace JvMlKeiba.Domain.Analytics;

/// <summary>20/50/80パーセンタイル点。</summary>
public sealed record PercentilePoints(double? P20, double? P50, double? P80)
{
    public static PercentilePoints Of(IEnumerable<double> values, int digits)
    {
        // Inc requires ascending input, so values are sorted first.
        var sorted = values.OrderBy(v => v).ToList();
        return new PercentilePoints(Inc(sorted, 0.2, digits), Inc(sorted, 0.5, digits), Inc(sorted, 0.8, digits));
    }

    /// <summary>Excelの百分位数計算（Inc）。</summary>
    public static double? Inc(IReadOnlyList<double> sorted, double ratio, int digits)
    {
        var n = sorted.Count;
        if (n == 0) return null;
        if (n == 1) return PyMath.Round(sorted[0], digits);
        // For sorted 10, 20, 30, 40, 50 and ratio 0.2: pos is 1.8, k is 1, d is 0.8, giving 0.2*10
        // + 0.8*20 = 18 before rounding.
        var pos = 1 + (n - 1) * ratio;
        var k = (int)Math.Floor(pos);
        var d = pos - k;
        // Reached only when ratio is 1 or more; sorted[k] would be out of range.
        if (k >= n) return PyMath.Round(sorted[n - 1], digits);
        return PyMath.Round((1 - d) * sorted[k - 1] + d * sorted[k], digits);
    }

    public static readonly PercentilePoints Empty = new(null, null, null);
}

/// <summary>着順1/2/3以下別のパーセンタイル点。差分(Subtract)ではRaceCountはnull。</summary>
public sealed record ChakujunPercentiles(PercentilePoints Chaku1, PercentilePoints Chaku2, PercentilePoints Chaku3, int? RaceCount)
{
    /// <summary>
    /// Empty reports a race count of 0, whereas Subtract results carry null.
    /// </summary>
    public static readonly ChakujunPercentiles Empty = new(PercentilePoints.Empty, PercentilePoints.Empty, PercentilePoints.Empty, 0);

    public static ChakujunPercentiles Subtract(ChakujunPercentiles left, ChakujunPercentiles right)
    {
        // A point missing on either side stays null; differences are rounded to one digit.
        static double? Diff(double? l, double? r) => l is { } a && r is { } b ? PyMath.Round(a - b, 1) : null;
        static PercentilePoints Points(PercentilePoints l, PercentilePoints r) => new(Diff(l.P20, r.P20), Diff(l.P50, r.P50), Diff(l.P80, r.P80));
        return new ChakujunPercentiles(Points(left.Chaku1, right.Chaku1), Points(left.Chaku2, right.Chaku2), Points(left.Chaku3, right.Chaku3), null);
    }

    /// <summary>
    /// Any position other than 1 or 2, including 0, uses the third-or-lower group.
    /// </summary>
    public PercentilePoints Of(int chakujun) => chakujun switch { 1 => Chaku1, 2 => Chaku2, _ => Chaku3 };
}
