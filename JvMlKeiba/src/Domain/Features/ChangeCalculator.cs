/*
 * Copies previous-race change values from each entry's Derived data into its feature row, and
 * works out the blinker features itself from the entry's current blinker and its past races.
 * Calculate walks rows and features by the same index, so features must hold at least as many
 * items as rows, and features[i] belongs to rows[i].
 */
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 前走からの「変化」特徴量 (騎手・調教師・トラック・距離・条件・間隔・ブリンカー・性)。<br/>
/// 値は RaceUma.Derived から移す。Derived が無い馬は変化フラグを 0、それ以外を NaN とする。
/// </summary>
public static class ChangeCalculator
{
    /// <summary>この計算が作る特徴量名 (定数なので固定)。</summary>
    public static IEnumerable<string> Names() =>
    [
        "kishu_changed",
        "chokyoshi_changed",
        "track_changed",
        "kyori_diff",
        "grade_jouken_changed",
        "days_since_last_race",
        "yasumiake",
        "yasumiake_long",
        "yasumiake_very_long",
        "rotation_category",
        "hinba_only_to_mixed",
        "mixed_to_hinba_only",
        "tokubetsu_to_hiraba",
        "hiraba_to_tokubetsu",
        "blinker",
        "blinker_count",
        "blinker_changed",
        "first_blinker",
        "sex_changed",
    ];

    /// <summary>
    /// 出走ごとの派生値から変化の特徴量を設定する。
    /// </summary>
    public static void Calculate(IReadOnlyList<Entities.RaceUma> rows, IReadOnlyList<RaceUmaFeatures> features)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var d = row.Derived;
            var f = features[i];
            // The four flags kishu, chokyoshi, track and sex fall back to 0 when Derived is
            // missing; every other Derived value is passed on as null in that case.
            f.Set("kishu_changed", d?.KishuChanged ?? 0);
            f.Set("chokyoshi_changed", d?.ChokyoshiChanged ?? 0);
            f.Set("track_changed", d?.TrackChanged ?? 0);
            f.Set("kyori_diff", d?.KyoriDiff);
            f.Set("grade_jouken_changed", d?.GradeJoukenChanged);
            f.Set("days_since_last_race", d?.DaysSinceLastRace);
            f.Set("yasumiake", d?.Yasumiake);
            f.Set("yasumiake_long", d?.YasumiakeLong);
            f.Set("yasumiake_very_long", d?.YasumiakeVeryLong);
            f.Set("rotation_category", d?.RotationCategory);
            f.Set("hinba_only_to_mixed", d?.HinbaOnlyToMixed);
            f.Set("mixed_to_hinba_only", d?.MixedToHinbaOnly);
            f.Set("tokubetsu_to_hiraba", d?.TokubetsuToHiraba);
            f.Set("hiraba_to_tokubetsu", d?.HirabaToTokubetsu);
            SetBlinker(row, f);
            f.Set("sex_changed", d?.SexChanged ?? 0);
        }
    }

    /// <summary>
    /// blinker is the current 0/1 flag, and blinker_count counts every past race run in blinkers.
    /// blinker_changed compares the current flag with the latest past race (index 0), and
    /// first_blinker is 1 only when the horse wears blinkers now and never did before. Example:
    /// past races [on, off, on] with off now give 0, 2, 1, 0.
    /// </summary>
    private static void SetBlinker(Entities.RaceUma row, RaceUmaFeatures f)
    {
        var pastRaces = row.PastRaces ?? [];
        var cur = row.Blinker.IsBlinker ? 1 : 0;
        var count = pastRaces.Count(race => race.Blinker.IsBlinker);
        var changed = pastRaces.Count > 0 && (pastRaces[0].Blinker.IsBlinker ? 1 : 0) != cur ? 1 : 0;
        f.Set("blinker", cur);
        f.Set("blinker_count", count);
        // A value from Derived wins; the locally computed change is used only when Derived or its
        // value is null.
        f.Set("blinker_changed", row.Derived?.BlinkerChanged ?? changed);
        f.Set("first_blinker", count == 0 && cur == 1 ? 1 : 0);
    }
}
