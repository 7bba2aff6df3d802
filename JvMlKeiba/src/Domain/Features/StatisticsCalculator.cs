/*
 * Builds race-relative features for each horse in a race. For five values (pre-race rating,
 * PageRank score, count of past races run, same-condition count and weight carried), it averages
 * the field and records the horse's difference from that average together with its rank. Names
 * lists the resulting keys in output order. Calculate loops over every row, and CurrentValueStat
 * rescans the whole field for each one, so the work grows with the square of the field size.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

/// <summary>特徴量生成: 統計（Statistics）。Python statistics_ 行 1111-1163（並べ替え基準）。</summary>
public static class StatisticsCalculator
{
    public static IEnumerable<string> Names()
    {
        yield return "race_pre_race_rating_avg";
        foreach (var k in RaceUmaFeatures.RankedKeys("pre_race_rating_vs_race_avg_diff")) yield return k;
        yield return "race_graph_pagerank_score_avg";
        foreach (var k in RaceUmaFeatures.RankedKeys("graph_pagerank_score_vs_race_avg_diff")) yield return k;
        yield return "race_bottom70_num_of_past_races_avg";
        foreach (var k in RaceUmaFeatures.RankedKeys("num_of_past_races_vs_race_bottom70_avg_diff")) yield return k;
        yield return "race_bottom70_same_jouken_count_avg";
        foreach (var k in RaceUmaFeatures.RankedKeys("same_jouken_count_vs_race_bottom70_avg_diff")) yield return k;
        yield return "race_kinryo_avg";
        foreach (var k in RaceUmaFeatures.RankedKeys("kinryo_vs_race_avg_diff")) yield return k;
    }

    public static void Calculate(IReadOnlyList<RaceUma> rows, IReadOnlyList<RaceUmaFeatures> features)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            CurrentValueStat(rows, i, r => r.PreRaceRating?.PreRaceRating, "pre_race_rating", top: true, features[i]);
            CurrentValueStat(rows, i, r => r.GraphPagerank?.Score, "graph_pagerank_score", top: true, features[i]);
            CurrentValueStat(rows, i, r => r.PastRaces is null ? null : (double?)PreviousRace.Ran(r.PastRaces).Count,
                "num_of_past_races", top: false, features[i]);
            CurrentValueStat(rows, i, r => r.Derived?.SameJoukenCount is int s ? s : null,
                "same_jouken_count", top: false, features[i]);
            // Kinryo falls back to 0.0 rather than null, so a horse with no weight still counts
            // toward the field average and ranking.
            CurrentValueStat(rows, i, r => r.Kinryo.HasValue ? r.Kinryo!.ToF : 0.0, "kinryo", top: true, features[i]);
        }
    }

    private static void CurrentValueStat(IReadOnlyList<RaceUma> rows, int target,
        Func<RaceUma, double?> valueOf, string name, bool top, RaceUmaFeatures f)
    {
        var values = new List<double>();
        double? target_ = null;
        for (int i = 0; i < rows.Count; i++)
        {
            var v = valueOf(rows[i]);
            // Rows whose value is null are dropped from the field, and such a target then gets no
            // difference feature.
            if (v is double x) { values.Add(x); if (i == target) target_ = x; }
        }
        // With no values at all, neither the average nor the difference is set.
        if (values.Count == 0) return;

        double avg; List<double> sorted;
        if (top)
        {
            avg = Top70Mean(values);
            sorted = SortedDesc(values);
            f.Set("race_" + name + "_avg", avg);
        }
        else
        {
            // Bottom-style stats sort ascending and average the smallest Keep(count) values, so
            // rank 1 is the lowest value.
            sorted = values.OrderBy(v => v).ToList();
            avg = PyMath.Mean(sorted.Take(Keep(sorted.Count)).ToList());
            f.Set("race_bottom70_" + name + "_avg", avg);
        }
        if (target_ is not double tv) return;
        var (diff, ranked) = RankedDiff(tv, avg, sorted);
        f.Set(top ? name + "_vs_race_avg_diff" : name + "_vs_race_bottom70_avg_diff", ranked);
    }

    private static int Keep(int n) => TopRatio.Count(n);

    private static double Top70Mean(List<double> values) =>
        TopRatio.Mean(values)!.Value;

    private static List<double> SortedDesc(List<double> values) => values.OrderByDescending(v => v).ToList();

    private static (double diff, RankedValue ranked) RankedDiff(double target, double avg, List<double> sorted)
    {
        double diff = target - avg;
        // Python: value / avg if avg else 0 — avg==0.0 なら 0
        double diffRate = avg == 0 ? 0 : diff / avg;
        int count = sorted.Count;
        // IndexOf finds the first equal value, so tied horses share the best rank; for example,
        // sorted [5, 3, 3] gives a target of 3 rank 2.
        int idx = sorted.IndexOf(target);
        int rank = idx >= 0 ? idx + 1 : count;
        var diffs = sorted.Select(v => v - avg).ToList();
        double? diffMean = diffs.Count > 0 ? PyMath.Mean(diffs) : null;
        // Population deviation needs at least two values, so with one horse the std is passed as
        // null.
        double? diffStd = diffs.Count >= 2 ? PyMath.Pstdev(diffs) : null;
        var ranked = new RankedValue(diff)
            .WithRank(rank, count, diffMean, diffStd);
        return (diffRate, ranked);
    }
}
