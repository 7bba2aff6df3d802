/*
 * Runs every feature calculator over one race and attaches the results to the entries that were
 * not scratched. BuildForRace first clears every entry's Features. It then builds one
 * RaceUmaFeatures per remaining entry in the same order and passes that list to each calculator
 * inside a timed stage. Only then does it copy the rows back, so scratched entries, and every
 * entry of a build that fails, end with Features null. Names prefixes each current-race
 * calculator's names with current_, adds past-race names unprefixed and drops duplicates.
 * IsFeatureCandidate rejects the current_-prefixed identity columns and the ID columns.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Rating;
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 特徴量の計算の司令塔 (STEP 18.1)。
/// レース単位・馬ごとに RaceUmaFeatures を組み立て、RaceUma.Features に置く。
/// </summary>
public static class FeatureCalculator
{
    /// <summary>馬そのものの属性 — 学習の入力から除く。</summary>
    private static readonly HashSet<string> IdentityColumns = IdentityFeatureCalculator.Names()
        .Select(n => "current_" + n).ToHashSet();

    /// <summary>学習の入力候補か (属性列・ID 列は除く)。</summary>
    public static bool IsFeatureCandidate(string column) =>
        !IdentityColumns.Contains(column) && !TrainingDataColumns.IsId(column);

    /// <summary>算出できる特徴量名の全量 (当該レース分は current_ を付ける)。</summary>
    public static IEnumerable<string> Names() => IdentityFeatureCalculator.Names()
        .Concat(StatisticsCalculator.Names())
        .Concat(CornerCalculator.Names())
        .Concat(TrackPerformanceCalculator.Names())
        .Concat(ChangeCalculator.Names())
        .Concat(HanshokuFeatureCalculator.Names())
        .Concat(KishuKyakushitsuFeatureCalculator.Names())
        .Concat(KishuChokyoshiFeatureCalculator.Names())
        .Concat(AttributeFeatureCalculator.Names())
        .Concat(RaceWideFeatureCalculator.Names())
        .Concat(RatingFeatureCalculator.Names())
        .Concat(GraphPagerankFeatureCalculator.Names())
        .Concat(CourseFeatureCalculator.Names())
        .Concat(ChokyoFeatureCalculator.Names())
        .Concat(RiFeatureCalculator.Names())
        .Select(n => "current_" + n)
        .Concat(PastRaceFeatureCalculator.Names())
        .Distinct();

    /// <summary>
    /// 1 レースの全行に対し、特徴量を計算して RaceUma.Features に設定する。
    /// 出走取消は計算から除外し、Features は null のまま。
    /// </summary>
    public static void BuildForRace(Entities.Race race, IReadOnlyList<Entities.RaceUma> entries,
        RatingPercentiles? ratingPercentiles)
    {
        // Clearing first means a scratched entry never keeps features from an earlier build on the
        // same objects.
        foreach (var e in entries) e.Features = null;
        var computed = entries.Where(e => !e.IsScratched).ToList();
        // features[i] belongs to computed[i], and every calculator below relies on this shared
        // index.
        var features = computed.Select(_ => new RaceUmaFeatures()).ToList();

        // Each calculator writes its own columns into the same shared rows, and each using block
        // times one calculator under its own label.
        using (StageTimer.Measure("f:StatisticsCalculator")) StatisticsCalculator.Calculate(computed, features);
        using (StageTimer.Measure("f:CornerCalculator")) CornerCalculator.Calculate(computed, features);
        using (StageTimer.Measure("f:TrackPerformanceCalculator"))
            TrackPerformanceCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:ChangeCalculator")) ChangeCalculator.Calculate(computed, features);
        using (StageTimer.Measure("f:HanshokuFeatureCalculator")) HanshokuFeatureCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:KishuKyakushitsuFeatureCalculator"))
            KishuKyakushitsuFeatureCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:KishuChokyoshiFeatureCalculator"))
            KishuChokyoshiFeatureCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:AttributeFeatureCalculator"))
            AttributeFeatureCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:RaceWideFeatureCalculator"))
            RaceWideFeatureCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:PastRaceFeatureCalculator"))
            PastRaceFeatureCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:IdentityFeatureCalculator"))
            IdentityFeatureCalculator.Calculate(computed, race, features);
        using (StageTimer.Measure("f:RatingFeatureCalculator"))
            RatingFeatureCalculator.Calculate(computed, ratingPercentiles, features);
        using (StageTimer.Measure("f:GraphPagerankFeatureCalculator"))
            GraphPagerankFeatureCalculator.Calculate(computed, features);
        // Course features need only the race, so they are written for every row even though
        // computed is not passed.
        using (StageTimer.Measure("f:CourseFeatureCalculator"))
            CourseFeatureCalculator.Calculate(race, features);
        using (StageTimer.Measure("f:ChokyoFeatureCalculator"))
            ChokyoFeatureCalculator.Calculate(computed, features);
        using (StageTimer.Measure("f:RiFeatureCalculator")) RiFeatureCalculator.Calculate(computed, race, features);

        // Assignment happens only after all calculators finish, so an exception in any of them
        // leaves every entry with null Features.
        for (var i = 0; i < computed.Count; i++) computed[i].Features = features[i];
    }
}
