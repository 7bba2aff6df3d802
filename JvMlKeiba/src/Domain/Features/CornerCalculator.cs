/*
 * Builds corner-position features in two ways. Field-wide counts come from every runner's
 * previous-race fourth-corner position, and every runner in the race gets the same counts.
 * Per-runner mean and population standard deviation of third- and fourth-corner positions are
 * taken over recent past races. Both have a variant that keeps only JRA venues, and positions of 0
 * or below count as missing and are skipped.
 */
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 直近 5 走の通過順位 (3・4 コーナー)。<br/>
/// top{n}_count は出走馬それぞれの前走 4 コーナー通過順位から数える。
/// </summary>
public static class CornerCalculator
{
    private static readonly int[] Tops = [3, 5, 7];
    private const int MaxRaces = 5;

    /// <summary>この計算が作る特徴量名 (数が多いので生成列挙に任せている)。</summary>
    public static IEnumerable<string> Names()
    {
        foreach (var s in new[] { "", "_jra" })
        {
            yield return $"corner3_avg{s}";
            yield return $"corner4_avg{s}";
            yield return $"corner3_std{s}";
            yield return $"corner4_std{s}";
        }
        foreach (var s in new[] { "corner4_", "corner4_jra_" })
            foreach (var n in Tops)
            {
                yield return $"{s}top{n}_count";
                yield return $"{s}top{n}_count_ratio";
            }
    }

    public static void Calculate(IReadOnlyList<Entities.RaceUma> rows, IReadOnlyList<RaceUmaFeatures> features)
    {
        // 前走 (PastRaces[0]) の 4 コーナー通過順位
        var past1 = new List<int>();
        var past1Jra = new List<int>();
        foreach (var row in rows)
        {
            if (row.PastRaces is not { Count: > 0 }) continue;
            var past = row.PastRaces[0];
            // Positions is zero-based, so index 3 is the fourth corner and index 2, used below, is
            // the third.
            var corner4 = past.Corner.Positions[3];
            if (corner4 > 0)
            {
                past1.Add(corner4);
                if (past.RaceCode.Place.IsJra) past1Jra.Add(corner4);
            }
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var f = features[i];
            // The past1 lists belong to the whole field, so each runner gets the same counts.
            // Example: previous fourth-corner positions [2, 4, 6, 9] give top3 1 (0.25), top5 2
            // (0.5) and top7 3 (0.75).
            SetTops(f, "corner4_", past1);
            SetTops(f, "corner4_jra_", past1Jra);
            SetCornerStats(f, rows[i].PastRaces ?? []);
        }
    }

    /// <summary>指定順位以内の数と割合。</summary>
    private static void SetTops(RaceUmaFeatures f, string prefix, List<int> positions)
    {
        foreach (var n in Tops)
        {
            var count = positions.Count(p => p <= n);
            f.Set($"{prefix}top{n}_count", count);
            f.Set($"{prefix}top{n}_count_ratio", positions.Count == 0 ? 0 : (double)count / positions.Count);
        }
    }

    private static void SetCornerStats(RaceUmaFeatures f, List<Entities.RaceUma> pastRaces)
    {
        var c3 = new List<double>();
        var c4 = new List<double>();
        var c3Jra = new List<double>();
        var c4Jra = new List<double>();
        foreach (var past in pastRaces)
        {
            // The cap of 5 counts only races where both positions are valid, so skipped races
            // don't use it up; the JRA lists are a subset of those same races.
            if (c3.Count >= MaxRaces) break;
            var corner3 = past.Corner.Positions[2];
            var corner4 = past.Corner.Positions[3];
            if (corner3 <= 0 || corner4 <= 0) continue;
            c3.Add(corner3);
            c4.Add(corner4);
            if (past.RaceCode.Place.IsJra)
            {
                c3Jra.Add(corner3);
                c4Jra.Add(corner4);
            }
        }
        f.Set("corner3_avg", Mean(c3));
        f.Set("corner4_avg", Mean(c4));
        f.Set("corner3_std", Pstdev(c3));
        f.Set("corner4_std", Pstdev(c4));
        f.Set("corner3_avg_jra", Mean(c3Jra));
        f.Set("corner4_avg_jra", Mean(c4Jra));
        f.Set("corner3_std_jra", Pstdev(c3Jra));
        f.Set("corner4_std_jra", Pstdev(c4Jra));
    }

    /// <summary>
    /// An empty list gives null instead of dividing by zero. Standard deviation needs at least two
    /// values, so [3, 5] gives a mean of 4 and a deviation of 1, but a single race gives null.
    /// </summary>
    private static double? Mean(List<double> values) => values.Count == 0 ? null : values.Sum() / values.Count;
    private static double? Pstdev(List<double> values) => values.Count > 1 ? Analytics.PyMath.Pstdev(values) : null;
}
