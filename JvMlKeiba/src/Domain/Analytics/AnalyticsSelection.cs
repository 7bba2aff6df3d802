/*
 * Turns the prefix of a condition column into the analysis group name that a row is filtered or
 * aggregated by, using the race's track, place, condition and frame. YearGroup composes names in
 * the same shapes AnalyticsGroups builds. ChokyoshiDerivedGroup composes keys from derived values
 * and keeps only those found in ChokyoshiDerivedGroups.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Analytics;

/// <summary>
/// 処理条件の表示で選ばれている値から、分析値を集めるまとめを決める。
/// </summary>
public static partial class AnalyticsSelection
{
    /// <summary>
    /// レースのトラックを芝・ダート・障がいに直す。無ければ芝に倒す（Python の既定）。
    /// </summary>
    public static string TrackKey(Race? race) => race?.Track.ColumnPrefix ?? "shiba";

    /// <summary>
    /// 条件列の前置詞から、その行で絞るまとめを決める。提供しない前置詞は null（絞らない）。
    /// </summary>
    public static string? YearGroup(string prefix, Race? race, RaceUma raceUma)
    {
        // Track falls back to shiba for a null race, so every same_track prefix still yields a
        // track-specific name.
        var track = TrackKey(race);
        // Example: prefix same_place_same_track_ for place 05 on a dirt race gives place_05_dirt.
        // The frame code is trimmed, so a padded value still forms a name like waku_3_dirt. A null
        // race puts the literal None into the condition name. An unknown prefix gives null,
        // meaning no filtering.
        return prefix switch
        {
            "" => "",
            "shiba_" => "shiba",
            "dirt_" => "dirt",
            "shougai_" => "shougai",
            "same_track_" => track,
            "same_place_same_track_" => "place_" + raceUma.RaceCode.Place.Code + "_" + track,
            "same_jouken_same_track_" => $"jouken_{race?.Joken.AnalyticsKey ?? "None"}_{track}",
            "same_wakuban_same_track_" => "waku_" + raceUma.Wakuban.Code.Trim() + "_" + track,
            _ => null,
        };
    }

    /// <summary>
    /// 導出値から、その行で使うまとめを決める。集計可能なまとめに無いものは null（出さない）。
    /// </summary>
    public static string? ChokyoshiDerivedGroup(string prefix, RaceUmaDerived? d)
    {
        // Without derived values no group applies.
        if (d is null) return null;
        // Each key needs every value it uses to be present. The combined prefix needs both the
        // rotation and the grade/condition change.
        var key = prefix switch
        {
            "same_rotation_" => d.RotationCategory is { } r ? $"rotation_{r}" : null,
            "same_kishu_changed_" => d.KishuChanged is { } k ? $"kishu_changed_{k}" : null,
            "same_blinker_changed_" => d.BlinkerChanged is { } b ? $"blinker_changed_{b}" : null,
            "same_grade_jouken_changed_" => d.GradeJoukenChanged is { } g ? $"grade_jouken_changed_{g}" : null,
            "same_rotation_grade_jouken_" => d.RotationCategory is { } rc && d.GradeJoukenChanged is { } gc
                ? $"rotation_{rc}_grade_jouken_changed_{gc}"
                : null,
            _ => null,
        };
        // Keys that are built but absent from ChokyoshiDerivedGroups are dropped, so the result is
        // either null or a member of that set.
        return key is not null && ChokyoshiDerivedGroups.Contains(key) ? key : null;
    }
}
