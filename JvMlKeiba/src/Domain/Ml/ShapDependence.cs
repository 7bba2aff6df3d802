/*
 * Provides helpers for SHAP dependence views: picking top features by gain, finding which other
 * feature best tracks the spread of one feature's SHAP values, and coloring points by feature
 * value. ColorRange yields bounds, ColorPosition scales a value into 0..1 with them, and
 * PointColor turns that position into a color.
 */
using System.Drawing;

namespace JvMlKeiba.Domain.Ml;

/// <summary>
/// 特徴量 ↔ SHAP 依存の計算。
/// </summary>
public static class ShapDependence
{
    /// <summary>
    /// Ties in gain put the higher index first; e.g. gains [3, 5, 5] with n = 2 give [2, 1].
    /// </summary>
    public static int[] TopByGain(IReadOnlyList<double> gains, int n)
        => [.. Enumerable.Range(0, gains.Count)
            .OrderByDescending(i => gains[i]).ThenByDescending(i => i).Take(n)];

    public static int ApproximateInteraction(int index, IReadOnlyList<double[]> shap, IReadOnlyList<double[]> x)
    {
        var n = x.Count;
        var d = x[0].Length;
        var order = Enumerable.Range(0, n)
            .OrderBy(r => double.IsNaN(x[r][index]) ? 1 : 0)
            .ThenBy(r => x[r][index]).ToArray();
        var shapRef = order.Select(r => shap[r][index]).ToArray();
        // Bin size is a tenth of the rows, clamped to 1..50: 25 rows give 2, 5 rows give 1 and
        // 1000 rows give 50.
        var inc = Math.Max(Math.Min(n / 10, 50), 1);

        int best = -1;
        var bestScore = double.NegativeInfinity;
        for (var i = 0; i < d; i++)
        {
            double score = 0;
            if (i != index)
            {
                var sv = order.Select(r => x[r][i]).ToArray();
                var inf = sv.Select(v => double.IsNaN(v) ? 1.0 : 0.0).ToArray();
                // Scoring the NaN indicator as well catches a feature whose missingness, rather
                // than its value, tracks the SHAP values.
                score = Math.Max(Eval(sv), Eval(inf));
            }
            // bestScore starts at negative infinity, so feature 0 is always taken first; the
            // result is therefore never -1 when rows have columns, but it can be index itself when
            // every score is 0.
            if (Math.Abs(score) > bestScore) { bestScore = Math.Abs(score); best = i; }
        }
        return best;

        double Eval(double[] other)
        {
            double s = other.Sum(Math.Abs);
            if (s < 1e-8) return 0;
            double ssum = 0;
            for (var start = 0; start < n; start += inc)
            {
                var len = Math.Min(inc, n - start);
                var a = new ArraySegment<double>(shapRef, start, len);
                var b = new ArraySegment<double>(other, start, len);
                // A bin with NaN in the other feature adds nothing, because its Std is NaN and
                // fails the > 0 check.
                if (Std(b) > 0 && Std(a) > 0) ssum += Math.Abs(Corr(a, b));
            }
            return ssum;
        }
    }

    private static double Std(ArraySegment<double> v)
    {
        var mean = v.Average();
        return Math.Sqrt(v.Sum(a => (a - mean) * (a - mean)) / v.Count);
    }

    private static double Corr(ArraySegment<double> a, ArraySegment<double> b)
    {
        var ma = a.Average();
        var mb = b.Average();
        double num = 0, va = 0, vb = 0;
        for (var i = 0; i < a.Count; i++)
        {
            var da = a.Array![a.Offset + i] - ma;
            var db = b.Array![b.Offset + i] - mb;
            num += da * db;
            va += da * da;
            vb += db * db;
        }
        return num / Math.Sqrt(va * vb);
    }

    /// <summary>
    /// 色範囲は 5〜95%。幅が無い時、または整数で幅 10 未満（離散的）な時は最小〜最大。
    /// </summary>
    public static (double Low, double High, bool Discrete) ColorRange(IReadOnlyList<double> values)
    {
        var v = values.Where(a => !double.IsNaN(a)).OrderBy(a => a).ToArray();
        if (v.Length == 0) return (0, 0, false);
        double low = Percentile(v, 5), high = Percentile(v, 95);
        // When the 5th and 95th percentiles match, min and max are used instead, and these stay
        // equal only if all values are.
        if (low == high)
        {
            low = v[0];
            high = v[^1];
        }
        // Integrality is tested on the percentile bounds: 21 values 0..20 give 1 and 19, which are
        // integral but 18 apart, so the range is not discrete.
        var discrete = low % 1 == 0 && high % 1 == 0 && high - low < 10;
        if (discrete && low != high)
        {
            low = v[0];
            high = v[^1];
        }
        return (low, high, discrete);
    }

    public static Color PointColor(double t)
    {
        if (double.IsNaN(t)) return Color.FromArgb(119, 119, 119);
        t = Math.Clamp(t, 0, 1);
        // Math.Round rounds halves to even, so t = 0.5 gives (128, 70, 166).
        int Mix(int a, int b) => (int)Math.Round(a + (b - a) * t);
        return Color.FromArgb(
            Mix(0, 255),
            Mix(139, 0),
            Mix(251, 81));
    }

    public static double ColorPosition(double value, double low, double high)
    {
        if (double.IsNaN(value)) return double.NaN;
        // Equal or NaN bounds put the value mid-scale.
        if (!(high > low)) return 0.5;
        return Math.Clamp((value - low) / (high - low), 0, 1);
    }

    /// <summary><paramref name="sorted"/> は昇順・非空でなければならない（呼び出し側が保証）。</summary>
    public static double Percentile(IReadOnlyList<double> sorted, double p)
    {
        var pos = (sorted.Count - 1) * p / 100;
        var lo = (int)Math.Floor(pos);
        var hi = (int)Math.Ceiling(pos);
        // Interpolates linearly: [10, 20, 30, 40] at p = 50 gives pos 1.5 and a result of 25.
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
    }
}
