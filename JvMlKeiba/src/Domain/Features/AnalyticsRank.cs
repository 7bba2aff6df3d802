using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 値配列を「そのレース内」でランク化するヘルパ。Python の
/// <c>analytic_ranking(pd.Series,...)</c>（AnalyticsReader.py）に対応。
/// </summary>
public static class AnalyticsRank
{
    /// <summary>
    /// <paramref name="target"/> 番目の値を、値配列全体（null を除く）でランク化する。
    /// 戻り値は <c>rank / count</c>・mean・std（母標準偏差=<c>ddof=0</c>）を持ち、
    /// <c>*_rank_percent</c> / <c>*_rank_mean</c> / <c>*_rank_std</c> の供給元になる。
    /// 値が <c>null</c> の場合は <see cref="RankedValue.Empty"/>。
    /// </summary>
    public static RankedValue Of(IReadOnlyList<double?> values, int target)
    {
        var t = values[target];
        if (t is null) return RankedValue.Empty;

        var vals = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // IndexOf finds the first match in descending order, so tied values share the lowest rank:
        // [5, 3, 5] ranks both 5s as 1 and the 3 as 3.
        var rank = vals.OrderByDescending(v => v).ToList().IndexOf(t.Value) + 1;  // Python Series.rank(ascending=False) (min)
        var mean = PyMath.Mean(vals);
        // Fewer than two non-null values leaves std null.
        var std = vals.Count < 2 ? (double?)null : PyMath.Pstdev(vals);            // ddof=0（母標準偏差）

        return new RankedValue(t.Value, null, null, null, null).WithRank(rank, vals.Count, mean, std);
    }
}
