/*
 * Ranks all runners' pagerank scores in a race against each other and stores each runner's result
 * under "graph_pagerank_score"; rows and features are paired by index.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

public static class GraphPagerankFeatureCalculator
{
    public static IEnumerable<string> Names() =>
        RaceUmaFeatures.RankedKeys("graph_pagerank_score");

    public static void Calculate(
        IReadOnlyList<RaceUma> rows,
        IReadOnlyList<RaceUmaFeatures> features)
    {
        var ranked = RankedValue.RankDescending(rows.Select(r => r.GraphPagerank?.Score).ToList());
        for (var i = 0; i < rows.Count; i++)
            features[i].Set("graph_pagerank_score", ranked[i]);
    }
}
