/*
 * Moves each entry's hill-course training values and its hill and wood workout values into its
 * feature row, pairing each value with a column name by array position. An entry that lacks one of
 * these sets gets null in every column of that set.
 */
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 調教 / 追切の入力特徴量 (STEP 19.5-e)。
/// 坂路調教の値と、坂路・ウッドの追切の値を列へ移す。値が無い馬は NaN。
/// </summary>
public static class ChokyoFeatureCalculator
{
    /// <summary>この計算が作る特徴量名 (全馬共通の定数なので固定)。</summary>
    public static IEnumerable<string> Names() =>
        HanroChokyoFeatures.Names.Concat(OikiriChokyoFeatures.HanroNames).Concat(OikiriChokyoFeatures.WoodNames);

    public static void Calculate(IReadOnlyList<Entities.RaceUma> rows, IReadOnlyList<RaceUmaFeatures> features)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var values = rows[i].HanroChokyo?.Values;
            // Values are read with the same index k as Names, so the Values array must line up
            // with Names and be at least as long.
            for (var k = 0; k < HanroChokyoFeatures.Names.Length; k++)
                features[i].Set(HanroChokyoFeatures.Names[k], values?[k]);
            Set(features[i], OikiriChokyoFeatures.HanroNames, rows[i].HanroOikiri);
            Set(features[i], OikiriChokyoFeatures.WoodNames, rows[i].WoodOikiri);
        }
    }

    private static void Set(RaceUmaFeatures features, string[] names, OikiriChokyoFeatures? f)
    {
        var values = f?.Values;
        for (var k = 0; k < names.Length; k++) features.Set(names[k], values?[k]);
    }
}
