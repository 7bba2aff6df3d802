/*
 * Turns a workout time into a deviation score in which faster times score higher, and builds the
 * per-metric statistics that the score needs. ChokyoMetricAccumulator takes one row of
 * tenth-second strings per Add call. Build turns the running sums into ChokyoMetricStats in
 * seconds. Of scores one time against one metric's stats, and TextColor and ToS format the result.
 */
using System.Drawing;
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Chokyo;

/// <summary>
/// 調教タイムの偏差値(タイムが速いほど高い)の算出と表示。
/// </summary>
public static class ChokyoHensachi
{
    /// <summary>この値以上の偏差値を強調表示する閾値。</summary>
    public const double HighlightFrom = 60.0;

    /// <summary>タイム(秒)と指標の統計量から偏差値を求める。平均が無ければ NULL、標準偏差が無いか 0 以下なら 50。
    /// 結果は 0 - 100 に収め、小数 2 桁に丸める。</summary>
    public static double? Of(double? seconds, ChokyoMetricStats? metric)
    {
        var mean = metric?.Mean;
        var std = metric?.Std;
        // A missing time or mean gives null. A missing or non-positive std gives a neutral 50, so
        // the scorer is never called with a zero or negative spread.
        if (seconds is not double s || mean is not double m) return null;
        if (std is not double sd || sd <= 0) return 50.0;
        var hensachi = Hensachi.OfLowerBetter(s, m, sd);
        // The score is clamped to 0..100 before rounding, so a raw score of 104.3 comes back as
        // 100.
        return PyMath.Round(Math.Max(0.0, Math.Min(100.0, hensachi)), 2);
    }

    /// <summary>強調対象なら強調色、それ以外は既定色。</summary>
    public static Color TextColor(double? hensachi) =>
        hensachi is double h && h >= HighlightFrom ? IndexColor.Emphasis : Color.Empty;

    /// <summary>小数 2 桁の文字列。NULL は空文字。</summary>
    public static string ToS(double? hensachi) =>
        hensachi is double h ? PyMath.Format(h, 2) : "";
}

/// <summary>指標ごとの調教タイム(0.1 秒単位の文字列)を累積し、平均・標準偏差・最小値を求める。</summary>
public sealed class ChokyoMetricAccumulator
{
    /// <summary>
    /// Parallel per-metric arrays holding the readable-value count, minimum, sum and sum of
    /// squares, all as integer tenths of a second.
    /// </summary>
    readonly long[] _n, _min, _sum, _sumSq;
    public ChokyoMetricAccumulator(int metricCount)
    {
        _n = new long[metricCount]; _min = new long[metricCount]; _sum = new long[metricCount]; _sumSq = new long[metricCount];
        // Starts the minimum at long.MaxValue so the first readable value replaces it.
        Array.Fill(_min, long.MaxValue);
    }
    public int Count { get; private set; }
    /// <summary>1 件分の指標値を累積する。数値として読めない値は数えない。</summary>
    public void Add(IReadOnlyList<string> values)
    {
        // The row is counted even when none of its values is readable. values needs at least one
        // entry per metric.
        Count++;
        for (var i = 0; i < _n.Length; i++)
        {
            if (!TryTenths(values[i], out var tenths)) continue;
            _n[i]++;
            _sum[i] += tenths;
            _sumSq[i] += tenths * tenths;
            if (tenths < _min[i]) _min[i] = tenths;
        }
    }
    static bool TryTenths(string s, out long tenths)
    {
        tenths = 0;
        if (string.IsNullOrEmpty(s)) return false; // PL: `value != ""`
        bool allNines = true;
        foreach (char ch in s)
        {
            if (ch is < '0' or > '9') return false; // PL: regex `^\d+$`
            if (ch != '9') allNines = false;
        }
        // Rejects empty strings, any non-digit, strings made only of '9', and non-positive
        // numbers. For example, "125" gives 125 tenths.
        return !allNines && long.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out tenths) && tenths > 0; // PL: int(...) > 0
    }
    /// <summary>指標ごとの統計量。値が 1 件も無い指標はすべて NULL。</summary>
    public ChokyoMetricStats[] Build()
    {
        var r = new ChokyoMetricStats[_n.Length];
        for (int i = 0; i < _n.Length; i++)
        {
            long n = _n[i];
            if (n == 0) { r[i] = new ChokyoMetricStats(null, null, null); continue; }
            decimal sum = _sum[i], sumSq = _sumSq[i];
            decimal mean = sum / 10m / n;
            // Population variance from the decimal sums, rescaled from tenths squared. For 125 and
            // 135: n=2, sum=260, sumSq=33850, mean 13.0, variance (67700-67600)/4/100 = 0.25, std
            // 0.5, min 12.5.
            decimal variance = (n * sumSq - sum * sum) / (n * n) / 100m;
            r[i] = new ChokyoMetricStats(
                (double?)mean,
                (double?)System.Math.Sqrt((double)variance),
                _min[i] / 10.0);
        }
        return r;
    }
}

/// <summary>指標単位の集約統計量(平均・標準偏差・最小値、秒)。</summary>
public readonly record struct ChokyoMetricStats(double? Mean, double? Std, double? Min);
