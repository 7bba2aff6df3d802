/*
 * Builds one lookup from column name to its allowed values. Code columns take the choices defined
 * on their domain types, and every name in Flags takes the 0/1 flag choice. The lookup is built
 * once, when Current is initialised.
 */
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Domain.Features;

/// <summary>現行特徴量の choices (列名 → 取りうる値)。コード列とフラグ列を static に置く。</summary>
public static class FeatureChoices
{
    /// <summary>0/1 のフラグ列。</summary>
    private static readonly string[] Flags =
    [
        "umaban_even", "blinker", "blinker_changed", "first_blinker", "sex_changed",
        "kishu_changed", "weak_kishu_chokyoshi", "chokyoshi_changed", "track_changed",
        "is_first_track", "is_first_place_on_track", "is_first_direction_on_track", "is_first_place",
        "is_first_kyori_on_track", "is_longest_kyori_on_track", "is_shortest_kyori_on_track",
        "yasumiake", "yasumiake_long", "yasumiake_very_long", "yasumiake_2sou", "yasumiake_3sou",
        "hinba_only", "hinba_only_to_mixed", "mixed_to_hinba_only",
        "tokubetsu_to_hiraba", "hiraba_to_tokubetsu", "is_2sai", "is_3sai", "is_chokusen",
        "is_handicap", "is_wakate", "is_tokubetsu", "tanshuku_shocker",
        "last2race_both_time_diff_is_over_09", "last2race_both_time_diff_is_over_15",
        "is_sapporo", "is_hakodate", "is_fukushima", "is_niigata", "is_tokyo",
        "is_nakayama", "is_chukyo", "is_kyoto", "is_hanshin", "is_kokura",
    ];

    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so a flag name that repeats a code column or
    /// another flag makes the type's initialisation fail instead of being silently replaced.
    /// </summary>
    private static Dictionary<string, ValueChoices> Build()
    {
        var d = new Dictionary<string, ValueChoices>
        {
            ["track"] = Track.TypeChoices,
            ["sex"] = Sex.Choices,
            ["keiro"] = Keiro.Choices,
            ["uma_kigou"] = UmaKigou.Choices,
            ["touzai"] = Touzai.Choices,
            ["kishu_rank"] = KishuRank.Choices,
            ["minarai_code"] = MinaraiKigou.Choices,
            ["chokyoshi_rank"] = ChokyoshiRank.Choices,
            ["place_code"] = Place.Choices,
            ["place_type"] = Place.TypeChoices,
            ["rotation_category"] = RaceInterval.RotationChoices,
            ["jouken_code"] = Joken.CodeChoices,
            ["grade_code"] = Joken.GradeChoices,
            ["grade_jouken_changed"] = KeibaWebRules.Jouken.ChangeChoices,
        };

        foreach (var flag in Flags) d.Add(flag, ValueChoices.Flag);
        return d;
    }

    /// <summary>
    /// Flags is declared above this field, and static fields initialise in textual order, so moving
    /// Current above Flags would make Build see Flags as null.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ValueChoices> Current = Build();
}
