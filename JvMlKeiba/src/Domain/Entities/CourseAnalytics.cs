/*
 * Holds a course's ChakuCount tallies per key (Umaban, Kyakushitsu and the pair of the two) and
 * per fourth-corner position group, and turns each list into CourseKeyStats. CourseStats.Calculate
 * copies the raw counts and ratios, then shrinks each key's ratios toward a prior with
 * Smoothing.Of. The prior is the mean ratio across keys that have a FukushoRatio. It then
 * standardizes the shrunk values into Z scores across all keys. CourseAnalytics computes these
 * arrays on first access and caches them. CoursePositionGroups maps a corner position to the
 * overlapping group slots counted in CornerPosition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// コース統計分析。キー別の1着数集計と、4角位置グループ別の1着数集計を持つ。
/// 統計値は <see cref="CourseStats"/> で求める。
/// </summary>
public sealed class CourseAnalytics
{
    public string RaceDate = "";
    public string JyoCD = "";
    public string TrackCD = "";
    public string Kyori = "";

    // キー別の1着数集計
    public List<(string Umaban, ChakuCount Counts)> Umaban = [];
    public List<(int Kyakushitsu, ChakuCount Counts)> Kyakushitsu = [];
    public List<(string Umaban, int Kyakushitsu, ChakuCount Counts)> WakubanKyakushitsu = [];

    // 4角位置グループ別の1着数集計
    public int CornerPositionRaceCount;
    /// <summary>
    /// Sized from CoursePositionGroups.Names, so slot i holds the tally for Names[i] as chosen by
    /// CoursePositionGroups.Of.
    /// </summary>
    public ChakuCount[] CornerPosition = new ChakuCount[CoursePositionGroups.Names.Count];

    // 各集計の統計値（初回参照時に計算して保持する）
    public CourseKeyStats[] UmabanStats => _umabanStats ??= CourseStats.Calculate(Umaban.Select(u => u.Counts).ToList());
    public CourseKeyStats[] KyakushitsuStats => _kyakushitsuStats ??= CourseStats.Calculate(Kyakushitsu.Select(k => k.Counts).ToList());
    public CourseKeyStats[] WakubanKyakushitsuStats => _wakubanKyakushitsuStats ??= CourseStats.Calculate(WakubanKyakushitsu.Select(w => w.Counts).ToList());

    private CourseKeyStats[]? _umabanStats;
    private CourseKeyStats[]? _kyakushitsuStats;
    private CourseKeyStats[]? _wakubanKyakushitsuStats;
}

/// <summary>
/// 4角位置のグルーピング（C1/C2/C3/C1_3/C4_6/C7_9/C10_18）。
/// <see cref="Of"/> は4角位置が属するグループの INDEX を返す。
/// </summary>
public static class CoursePositionGroups
{
    public static readonly IReadOnlyList<string> Names = ["C1", "C2", "C3", "C1_3", "C4_6", "C7_9", "C10_18"];

    /// <summary>
    /// Positions 1 to 3 are counted twice, once in their own group and once in C1_3. For example, 2
    /// returns [1, 3], which are slots C2 and C1_3. Zero or negative positions return an empty
    /// array, so such a runner adds to no group.
    /// </summary>
    public static int[] Of(int corner4) => corner4 switch
    {
        1 => [0, 3],
        2 => [1, 3],
        3 => [2, 3],
        >= 4 and <= 6 => [4],
        >= 7 and <= 9 => [5],
        >= 10 => [6],
        _ => []
    };
}

/// <summary>1件（集計キー1つ）分の統計値。Smoothed = 縮約率、Z = 全キー通しの標準化値。</summary>
public sealed class CourseKeyStats
{
    public int Total;
    public int Chaku1, Chaku2, Chaku3, Chakugai;
    public double? WinRatio;
    public double? RentaiRatio;
    public double? FukushoRatio;
    public double? WinRatioSmoothed;
    public double? RentaiRatioSmoothed;
    public double? FukushoRatioSmoothed;
    public double? WinRatioZ;
    public double? RentaiRatioZ;
    public double? FukushoRatioZ;
}

/// <summary>
/// コース統計分析（コースキー → <see cref="CourseKeyStats"/>）の計算ロジック。
/// </summary>
public static class CourseStats
{
    private const double M = 50.0;

    /// <summary>
    /// 1着数カウント列を受け取り、各率の縮約と通しの Z 標準化を行う。
    /// </summary>
    public static CourseKeyStats[] Calculate(IReadOnlyList<ChakuCount> counts)
    {
        var stats = counts.Select(c => new CourseKeyStats
        {
            Total = c.Total,
            Chaku1 = c.Chaku1,
            Chaku2 = c.Chaku2,
            Chaku3 = c.Chaku3,
            Chakugai = c.Chakugai,
            WinRatio = c.WinRatio,
            RentaiRatio = c.RentaiRatio,
            FukushoRatio = c.FukushoRatio
        }).ToArray();

        // Only keys with a FukushoRatio form the prior, and the next lines read WinRatio and
        // RentaiRatio of the same keys with !, so all three ratios must be present together. If no
        // key qualifies, stats keep only raw counts and ratios, with smoothed and Z values left
        // null.
        var valid = stats.Where(r => r.FukushoRatio.HasValue).ToList();
        if (valid.Count == 0) return stats;
        // The prior is an unweighted mean of per-key ratios, not total successes over total runs.
        // For example, keys at 0.5 and 0.1 give 0.3 whatever their Totals are.
        double globalWinRatio = valid.Average(r => r.WinRatio!.Value);
        double globalRentaiRatio = valid.Average(r => r.RentaiRatio!.Value);
        double globalFukushoRatio = valid.Average(r => r.FukushoRatio!.Value);

        // A key with Total of zero or less gets no smoothed value and, as a result, no Z either.
        double? Smooth(int successes, int total, double prior) =>
            total <= 0 ? null : Smoothing.Of(successes, total, prior);

        // stats was built from counts in the same order, so index i refers to the same key in
        // both.
        for (int i = 0; i < counts.Count; i++)
        {
            var c = counts[i];
            stats[i].WinRatioSmoothed = Smooth(c.Chaku1, c.Total, globalWinRatio);
            stats[i].RentaiRatioSmoothed = Smooth(c.Chaku1 + c.Chaku2, c.Total, globalRentaiRatio);
            stats[i].FukushoRatioSmoothed = Smooth(c.Chaku1 + c.Chaku2 + c.Chaku3, c.Total, globalFukushoRatio);
        }

        SetZ(stats, s => s.WinRatioSmoothed, (s, z) => s.WinRatioZ = z);
        SetZ(stats, s => s.RentaiRatioSmoothed, (s, z) => s.RentaiRatioZ = z);
        SetZ(stats, s => s.FukushoRatioSmoothed, (s, z) => s.FukushoRatioZ = z);

        return stats;
    }

    /// <summary>
    /// 4角位置グループ別の統計値。計算は <see cref="Calculate"/> と同じ。
    /// </summary>
    public static CourseKeyStats[] CalculateCornerPosition(IReadOnlyList<ChakuCount> counts) =>
        Calculate(counts);

    /// <summary>縮約率を持つ全キーの平均・標準偏差で Z を求める。標準偏差が0なら設定しない。</summary>
    private static void SetZ(CourseKeyStats[] stats, Func<CourseKeyStats, double?> smoothed, Action<CourseKeyStats, double?> set)
    {
        // Z uses the population mean and standard deviation of keys that have a smoothed value;
        // keys without one keep a null Z.
        var pop = stats.Select(smoothed).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        if (pop.Count == 0) return;
        double mean = PyMath.Mean(pop);
        double std = PyMath.Pstdev(pop);
        // The negated test also returns on NaN. When every value is equal, for example three keys
        // at 0.2, std is 0 and all Zs stay null.
        if (!(std > 0)) return;
        foreach (var s in stats)
        {
            var v = smoothed(s);
            if (v.HasValue) set(s, Hensachi.Z(v.Value, mean, std));
        }
    }
}
