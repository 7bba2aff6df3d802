/*
 * Builds same-day statistics for breeding horses. For each requested group, it pools the finish
 * counts of horses with starts in that group into prior win, top-two and top-three rates. It then
 * smooths each horse's rates toward those priors and scores each smoothed rate against the
 * distribution of all contributors' smoothed rates. Results are keyed by HanshokuNum, with one
 * array slot per group. The mean and population deviation come from PyMath, and the score comes
 * from Hensachi.Z.
 */
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Entities;
namespace JvMlKeiba.Domain.Entities;

using JvMlKeiba.Domain.Analytics;

/// <summary>
/// 繁殖指標の計算。
/// 平均・標準偏差は Python の statistics.mean / pstdev に合わせる。
/// </summary>
public static class HanshokuStats
{
    /// <summary>率を平滑化する事前親の強さ m。</summary>
    public const int M = 50;

    /// <summary>
    /// 同日の各繁殖馬について、群ごとの成績・平滑化した率・偏差値を求める。
    /// <paramref name="groups"/> を省くと全群。
    /// </summary>
    public static Dictionary<string, HanshokuGroupStats[]> Calculate(
        HanshokuKind kind, IReadOnlyList<HanshokuAnalytics> sameDay,
        IEnumerable<int>? groups = null)
    {
        int groupCount = HanshokuGroups.Count;
        // ToDictionary throws on a duplicate HanshokuNum, so each horse may appear only once in
        // sameDay. Slots for groups not listed in groups keep their default value.
        var result = sameDay.ToDictionary(a => a.HanshokuNum, _ => new HanshokuGroupStats[groupCount]);
        foreach (int g in groups ?? Enumerable.Range(0, groupCount))
        {
            // Only horses with at least one start in this group feed the priors and the
            // distribution. Horses with zero starts still get an entry below.
            var contributors = sameDay.Where(a => a.Groups[g].Total > 0).ToList();
            long total = 0, c1 = 0, c2 = 0, c3 = 0;
            foreach (HanshokuAnalytics d in contributors)
            {
                ChakuCount c = d.Groups[g];
                total += c.Total;
                c1 += c.Chaku1;
                // c2 and c3 are cumulative: top-two counts first and second places, and top-three
                // also adds third. Example: totals of 10 and 30 with 2 and 3 wins give total 40
                // and c1 5, so alpha is 0.125.
                c2 += c.Chaku1 + c.Chaku2;
                c3 += c.Chaku1 + c.Chaku2 + c.Chaku3;
            }
            double? alpha = null, beta = null, gamma = null;
            // With no starts in the group, the priors stay null and no smoothed values are built.
            // Every horse then gets null smoothed rates and null scores.
            if (total > 0)
            {
                alpha = (double)c1 / total;
                beta = (double)c2 / total;
                gamma = (double)c3 / total;
            }
            // 平滑化した率の分布は群ごとに作る
            var p1 = new List<double>();
            var p2 = new List<double>();
            var p3 = new List<double>();
            if (alpha is double a && beta is double b && gamma is double r)
            {
                foreach (HanshokuAnalytics d in contributors)
                {
                    ChakuCount c = d.Groups[g];
                    p1.Add(Smooth(c.Total, c.Chaku1, a));
                    p2.Add(Smooth(c.Total, c.Chaku1 + c.Chaku2, b));
                    p3.Add(Smooth(c.Total, c.Chaku1 + c.Chaku2 + c.Chaku3, r));
                }
            }
            Distribution z1 = Distribution.Of(p1), z2 = Distribution.Of(p2), z3 = Distribution.Of(p3);
            foreach (HanshokuAnalytics h in sameDay)
            {
                ChakuCount c = h.Groups[g];
                int n = c.Total, r1 = c.Chaku1, r2 = c.Chaku1 + c.Chaku2, r3 = c.Chaku1 + c.Chaku2 + c.Chaku3;
                // A horse with no starts here gets null instead of collapsing to the prior, so it
                // is left out of scoring.
                double? s1 = n > 0 && alpha is double a1 ? Smooth(n, r1, a1) : null;
                double? s2 = n > 0 && beta is double b1 ? Smooth(n, r2, b1) : null;
                double? s3 = n > 0 && gamma is double x1 ? Smooth(n, r3, x1) : null;
                result[h.HanshokuNum][g] = new HanshokuGroupStats
                {
                    Total = n,
                    Chaku1 = c.Chaku1,
                    Chaku2 = c.Chaku2,
                    Chaku3 = c.Chaku3,
                    Chakugai = c.Chakugai,
                    WinRatio = Ratio(r1, n),
                    RentaiRatio = Ratio(r2, n),
                    FukushoRatio = Ratio(r3, n),
                    AvgKyoriWin = Avg(h.KyoriSums[g * 3], r1),
                    AvgKyoriRentai = Avg(h.KyoriSums[g * 3 + 1], r2),
                    AvgKyoriFukusho = Avg(h.KyoriSums[g * 3 + 2], r3),
                    WinRatioSmoothed = s1,
                    RentaiRatioSmoothed = s2,
                    FukushoRatioSmoothed = s3,
                    WinRatioZ = z1.Z(s1),
                    RentaiRatioZ = z2.Z(s2),
                    FukushoRatioZ = z3.Z(s3),
                };
            }
        }
        return result;
    }

    private static double? Ratio(int num, int den) => den > 0 ? (double)num / den : null;
    private static double? Avg(int sum, int count) => count > 0 ? (double)sum / count : null;

    /// <summary>率(successes/total) に事前親 prior を混ぜる平滑化。</summary>
    private static double Smooth(int total, int successes, double prior) =>
        Smoothing.Of(successes, total, prior);

    /// <summary>群ごとの繁殖馬分布（平滑化済みの標本の平均と母標準偏差 — pstdev）。</summary>
    private readonly record struct Distribution(bool Valid, double Mean, double Stdev)
    {
        /// <summary>
        /// The invalid default makes Z return null for every horse in the group. It is returned
        /// when fewer than two smoothed values exist or their population deviation is zero.
        /// </summary>
        public static Distribution Of(List<double> values)
        {
            // 標本が 2 未満、または標準偏差が 0 なら無効
            if (values.Count < 2)
                return default;
            double sd = Domain.Analytics.PyMath.Pstdev(values);
            return sd == 0 ? default : new Distribution(true, Domain.Analytics.PyMath.Mean(values), sd);
        }

        public double? Z(double? value) => value is double v && Valid ? Hensachi.Z(v, Mean, Stdev) : null;
    }
}
