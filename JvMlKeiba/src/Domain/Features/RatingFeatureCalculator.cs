/*
 * Computes pre-race rating features for one race's runners. Each horse gets a ranking of its
 * pre-race rating among the runners. Each horse also gets the race's 80th, 50th and 20th
 * percentile ratings and its own difference from each of them. Names yields the keys that
 * Calculate fills, and features must line up with rows by index.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Rating;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 事前レーティングの特徴量を計算する。
/// </summary>
public static class RatingFeatureCalculator
{
    /// <summary>
    /// 出走馬間 Rank (race_uma) + パーセンタイル (race)。
    /// </summary>
    public static IEnumerable<string> Names()
    {
        foreach (var n in RaceUmaFeatures.RankedKeys("pre_race_rating")) yield return n;
        // The percentile key order here matches the Set calls in Calculate.
        foreach (var p in new[] { "p80", "p50", "p20" })
        {
            yield return p + "_rating";
            yield return p + "_rating_diff";
        }
    }

    public static void Calculate(
        IReadOnlyList<RaceUma> rows,
        RatingPercentiles? percentiles,
        IReadOnlyList<RaceUmaFeatures> features)
    {
        // A runner without a pre-race rating contributes null, so the list still lines up with
        // rows by index for the ranking.
        var raw = (from r in rows select r.PreRaceRating?.PreRaceRating).ToList();
        var rank = RankedValue.RankDescending(raw);
        for (var i = 0; i < rows.Count; i++)
            features[i].Set("pre_race_rating", rank[i]);

        for (var i = 0; i < rows.Count; i++)
        {
            var raceRating = rows[i].PreRaceRating?.PreRaceRating;
            var feature = features[i];
            // The percentile values are identical for every runner, and all of them are null when
            // percentiles is null.
            feature.Set("p80_rating", percentiles?.P80);
            feature.Set("p50_rating", percentiles?.P50);
            feature.Set("p20_rating", percentiles?.P20);
            // This is nullable subtraction: a rating of 1500 and a P80 of 1450 give 50, while a
            // missing rating or percentile gives null.
            feature.Set("p80_rating_diff", raceRating - percentiles?.P80);
            feature.Set("p50_rating_diff", raceRating - percentiles?.P50);
            feature.Set("p20_rating_diff", raceRating - percentiles?.P20);
        }
    }
}
