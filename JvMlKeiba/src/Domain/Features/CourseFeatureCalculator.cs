/*
 * Copies the race's venue characteristics into every runner's feature row, since they depend on
 * the race and not the runner.
 */
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 当該競馬場の特性 (STEP 19.10.3 / lib/course.py)。<br/>
/// レースの CourseCharacteristics から引く。
/// </summary>
public static class CourseFeatureCalculator
{
    /// <summary>この計算が作る特徴量名。</summary>
    public static IEnumerable<string> Names() =>
    [
        "place_homestretch",
        "place_slope",
        "place_homestretch_slope",
        "place_first_corner_kyori",
        "place_shiba_start_kyori",
    ];

    /// <summary>出走単位ではなくレース単位の計算なので、馬ごとに同じ値を入れる。</summary>
    public static void Calculate(Entities.Race? race, IReadOnlyList<RaceUmaFeatures> features)
    {
        // With no race or no characteristics, all five columns are set to null for every runner.
        var c = race?.CourseCharacteristics;
        foreach (var f in features)
        {
            f.Set("place_homestretch", c?.Homestretch);
            f.Set("place_slope", c?.Slope);
            f.Set("place_homestretch_slope", c?.HomestretchSlope);
            f.Set("place_first_corner_kyori", c?.FirstCornerKyori);
            f.Set("place_shiba_start_kyori", c?.ShibaStartKyori);
        }
    }
}
