/*
 * Turns one race's per-entry probabilities into within-race features: a tie-averaged rank, a
 * standard score with mean 50 and spread 10, the gap to the race's highest value, and counts of
 * scores above 70 and 60. One pass gathers the statistics over valid values. A second pass then
 * fills the arrays by input position, and null or NaN entries are left out of the statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JvMlKeiba.Ml.Stage1;

public sealed class IntraRaceAggregation
{
    public double?[] Ranks { get; private init; } = null!;
    public double?[] Hensachi { get; private init; } = null!;
    public double?[] MaxDiff { get; private init; } = null!;
    public int HensachiOver70Count { get; private init; }
    public double HensachiOver70Ratio { get; private init; }
    public int HensachiOver60Count { get; private init; }
    public double HensachiOver60Ratio { get; private init; }

    public static IntraRaceAggregation Compute(IReadOnlyList<double?> probabilities)
    {
        var count = probabilities.Count;
        // An empty race returns empty arrays with zero counts and ratios, which also keeps the
        // ratio divisions below from dividing by zero.
        if (count == 0)
            return new IntraRaceAggregation
            {
                Ranks = Array.Empty<double?>(),
                Hensachi = Array.Empty<double?>(),
                MaxDiff = Array.Empty<double?>(),
            };

        // 除外馬(null)はレース内分布から外して平均・標準偏差を取る。
        var validCount = 0;
        var sum = 0.0;
        var compensation = 0.0;
        var runningMean = 0.0;
        // m2 is the running sum of squared deviations from the mean, so dividing it by validCount
        // gives the population variance rather than the sample one.
        var m2 = 0.0;
        double? max = null;
        foreach (var value in probabilities)
        {
            if (value == null || double.IsNaN(value.Value))
                continue;
            var v = value.Value;
            validCount++;
            // Kahan 加算で合計の丸め誤差を抑える
            var adjusted = v - compensation;
            var next = sum + adjusted;
            compensation = next - sum - adjusted;
            if (double.IsNaN(compensation))
                compensation = 0.0;
            sum = next;
            // Welford 法で分散を積み上げる
            var previousMean = runningMean;
            runningMean += (v - previousMean) / validCount;
            m2 += (v - runningMean) * (v - previousMean);
            if (max == null || v > max.Value)
                max = v;
        }
        double? mean = validCount > 0 ? sum / validCount : null;
        double? sd = validCount > 0 ? Math.Sqrt(m2 / validCount) : null;

        var ranks = new double?[count];
        var hensachi = new double?[count];
        var maxDiff = new double?[count];
        for (var i = 0; i < count; i++)
        {
            var p = probabilities[i];
            var isValid = p != null && !double.IsNaN(p.Value);
            if (isValid)
            {
                var better = 0;
                var same = 0;
                foreach (var other in probabilities)
                {
                    if (other == null || double.IsNaN(other.Value))
                        continue;
                    var o = other.Value;
                    if (o > p!.Value) better++;
                    else if (o == p!.Value) same++;
                }
                // Ties share the average of their positions. For 0.5, 0.5, 0.3, each 0.5 has
                // better 0 and same 2, giving rank 1.5, and 0.3 gets rank 3.
                ranks[i] = better + (same + 1) / 2.0;
                // Zero for the race's top value and negative for the rest; excluded entries keep
                // null rank and gap.
                maxDiff[i] = p!.Value - max;
            }
            // When there is no valid value or all valid values are equal, every entry, excluded
            // ones included, gets 50; otherwise excluded entries get null.
            if (sd is > 0)
                hensachi[i] = isValid ? (p!.Value - mean!.Value) / sd.Value * 10.0 + 50.0 : null;
            else
                hensachi[i] = 50.0;
        }

        // Null scores are not counted, but the ratios divide by all entries, excluded ones
        // included.
        var over70 = hensachi.Count(h => h > 70);
        var over60 = hensachi.Count(h => h > 60);
        return new IntraRaceAggregation
        {
            Ranks = ranks,
            Hensachi = hensachi,
            MaxDiff = maxDiff,
            HensachiOver70Count = over70,
            HensachiOver70Ratio = (double)over70 / count,
            HensachiOver60Count = over60,
            HensachiOver60Ratio = (double)over60 / count,
        };
    }
}
