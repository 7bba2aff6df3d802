/*
 * Builds finish-ratio features for jockeys, trainers and trainer–jockey pairs, storing one
 * ChakuRatio per horse row under each feature name. Names expands every base name through
 * RaceUmaFeatures.ChakuKeys, and AllNames yields base names in the same order that Calculate fills
 * them. For each name, Calculate uses a selector to gather one AnalyticsStats per row. Run then
 * hands the whole field to ChakuRatioBuilder.BuildAll together with a track context. Rows and
 * features are paired by index, and nothing is written when the race is null.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 騎手・調教師・調教師×騎手の集約成績から着順比率の特徴量を作る。
/// コース文脈: 全成績は場なし、shiba_/dirt_ は固定、それ以外は当該レースの芝/ダート/障害。
/// 騎手は直近期間（全体・芝・ダート・障害・同コース）の成績も持つ。
/// </summary>
public static class KishuChokyoshiFeatureCalculator
{
    // 全成績・芝・ダート・同コース・同場同コース・同条件同コース。
    private static readonly string[] YearPrefixes = { "", "shiba_", "dirt_", "same_track_", "same_place_same_track_", "same_jouken_same_track_" };
    /// <summary>
    /// Only jockeys get the same_wakuban_same_track_ group; trainers and trainer–jockey pairs use
    /// YearPrefixes without it.
    /// </summary>
    private static readonly string[] KishuYearPrefixes = YearPrefixes.Append("same_wakuban_same_track_").ToArray();
    /// <summary>
    /// These groups exist only for trainers and are read from ChokyoshiDerivedAnalytics, not from
    /// the yearly group arrays.
    /// </summary>
    private static readonly string[] DerivedPrefixes = { "same_rotation_", "same_kishu_changed_", "same_blinker_changed_", "same_grade_jouken_changed_", "same_rotation_grade_jouken_" };
    /// <summary>
    /// The empty entry means all tracks; the other entries become a suffix such as _shiba in both
    /// the feature name and the recent group key.
    /// </summary>
    private static readonly string[] RecentTracks = { "", "shiba", "dirt", "shougai" };
    /// <summary>
    /// Zero means known but no runs, with zero counts and null ratios; AnalyticsStats.Unknown is
    /// kept for rows that have no aggregate at all.
    /// </summary>
    private static readonly AnalyticsStats Zero = new(0, 0, 0, 0, 0, null, null, null);
    /// <summary>
    /// Written for recent same_track features when the race's track cannot be named.
    /// </summary>
    private static readonly ChakuRatio EmptyRatio = new(null, null, null, null, null, SmoothedRatio.Empty, SmoothedRatio.Empty, SmoothedRatio.Empty);

    public static IEnumerable<string> Names()
    {
        foreach (var p in AllNames())
        {
            foreach (var key in RaceUmaFeatures.ChakuKeys(p))
            {
                yield return key;
            }
        }
    }

    private static IEnumerable<string> AllNames()
    {
        foreach (var p in KishuYearPrefixes)
        {
            yield return FeatureName("kishu", p);
        }

        // One jockey feature has no year prefixes: same place, track and distance, taken from the
        // row's derived data.
        yield return "kishu_same_place_track_kyori";
        foreach (var d in KishuRecentAnalytics.Periods)
        {
            foreach (var t in RecentTracks)
            {
                // For each period d this yields four names (all, shiba, dirt, shougai) and then a
                // same_track name, matching the loop order in Calculate.
                yield return t == "" ? $"kishu_recent_d{d}" : $"kishu_recent_d{d}_{t}";
            }

            yield return $"kishu_recent_d{d}_same_track";
        }

        foreach (var p in YearPrefixes)
        {
            yield return FeatureName("chokyoshi", p);
        }

        foreach (var p in DerivedPrefixes)
        {
            yield return FeatureName("chokyoshi", p);
        }

        foreach (var p in YearPrefixes)
        {
            yield return FeatureName("chokyoshi_kishu", p);
        }
    }

    /// 接頭辞 ""→そのまま、"shiba_"→prefix_shiba。
    private static string FeatureName(string prefix, string groupPrefix) => groupPrefix == "" ? prefix : $"{prefix}_{groupPrefix.TrimEnd('_')}";

    public static void Calculate(IReadOnlyList<RaceUma> rows, Race? race, IReadOnlyList<RaceUmaFeatures> features)
    {
        if (race == null)
        {
            return;
        }

        // An empty string means the race is none of the three track types. RankTrack then gives ""
        // for same_* prefixes, and the same_track recent features fall back to EmptyRatio.
        var track = race.Track.IsShiba ? "shiba" : race.Track.IsDirt ? "dirt" : race.Track.IsShogai ? "shougai" : "";
        foreach (var p in KishuYearPrefixes)
        {
            // The foreach variable p is fresh on each iteration, so every lambda sees its own
            // prefix. YearGroup picks the group name from the prefix, the race and the row.
            Run(rows, features, FeatureName("kishu", p), RankTrack(p, track), (h) => YearStats(h.KishuAnalytics?.Groups, AnalyticsSelection.YearGroup(p, race, h), AnalyticsGroups.Count));
        }

        Run(rows, features, "kishu_same_place_track_kyori", track, (h) => SamePlaceStats(h.Derived));
        foreach (var d in KishuRecentAnalytics.Periods)
        {
            foreach (var t in RecentTracks)
            {
                // The rank context equals the fixed track t, so all-track recent features rank
                // with no track context.
                Run(rows, features, t == "" ? $"kishu_recent_d{d}" : $"kishu_recent_d{d}_{t}", t, (h) => RecentStats(h.KishuRecentAnalytics, t == "" ? $"d{d}" : $"d{d}_{t}"));
            }

            var rn = $"kishu_recent_d{d}_same_track";
            // There is no group key such as d{d}_ for an undetermined track, so every row gets the
            // empty ratio instead of going through Run.
            if (track == "")
            {
                for (var r = 0; r < rows.Count; r++)
                {
                    features[r].Set(rn, EmptyRatio);
                }
            }
            else
            {
                // For example, on a dirt race period d reads group "d{d}_dirt".
                Run(rows, features, rn, track, (h) => RecentStats(h.KishuRecentAnalytics, $"d{d}_{track}"));
            }
        }

        foreach (var p in YearPrefixes)
        {
            // Trainer and pair lookups are bounded by ChokyoshiCount, not Count, so any group
            // index at or above that bound yields Zero.
            Run(rows, features, FeatureName("chokyoshi", p), RankTrack(p, track), (h) => YearStats(h.ChokyoshiAnalytics?.Groups, AnalyticsSelection.YearGroup(p, race, h), AnalyticsGroups.ChokyoshiCount));
        }

        // 派生: コース文脈なしで順位付けする。
        foreach (var p in DerivedPrefixes)
        {
            Run(rows, features, FeatureName("chokyoshi", p), "", (h) => DerivedStats(h.ChokyoshiDerivedAnalytics, h.Derived, p));
        }

        foreach (var p in YearPrefixes)
        {
            Run(rows, features, FeatureName("chokyoshi_kishu", p), RankTrack(p, track), (h) => YearStats(h.ChokyoshiKishuAnalytics?.Groups, AnalyticsSelection.YearGroup(p, race, h), AnalyticsGroups.ChokyoshiCount));
        }
    }

    /// prefix → コース文脈: 全成績→場なし、shiba_/dirt_→固定、それ以外→当該レースのコース。
    private static string RankTrack(string prefix, string track)
        => prefix == "" ? "" : prefix == "shiba_" ? "shiba" : prefix == "dirt_" ? "dirt" : track;

    /// <summary>
    /// statsOf is evaluated once per row into an array, so BuildAll's accessor is only an index
    /// lookup. BuildAll receives the stats of every row at once, so each ratio is built in the
    /// context of the whole field.
    /// </summary>
    private static void Run(IReadOnlyList<RaceUma> rows, IReadOnlyList<RaceUmaFeatures> features, string name, string rankTrack, Func<RaceUma, AnalyticsStats> statsOf)
    {
        var stats = rows.Select(statsOf).ToArray();
        var ratios = ChakuRatioBuilder.BuildAll(rows.Count, (r) => stats[r], rankTrack);
        for (var i = 0; i < rows.Count; i++)
        {
            features[i].Set(name, ratios[i]);
        }
    }

    /// 年グループの成績。グループが見つからないか範囲外なら 0 成績。
    private static AnalyticsStats YearStats(ChakuCount[]? groups, string? group, int groupCount)
    {
        // A missing aggregate is unknown, which differs from an aggregate that lacks the requested
        // group.
        if (groups == null)
        {
            return AnalyticsStats.Unknown;
        }

        // A null group name maps to -1, so it takes the Zero branch just like a group that Find
        // cannot locate.
        var idx = group == null ? -1 : AnalyticsGroups.Find(group);
        if (idx < 0 || idx >= groupCount)
        {
            return Zero;
        }

        // The stored ratios are passed through unchanged; here they are not recomputed from the
        // counts.
        var c = groups[idx];
        return new AnalyticsStats(
            c.Total,
            c.Chaku1,
            c.Chaku2,
            c.Chaku3,
            c.Chakugai,
            c.WinRatio,
            c.RentaiRatio,
            c.FukushoRatio);
    }

    /// <summary>
    /// Counts and ratios come precomputed from the row's derived data, and a null derived record
    /// makes the stats unknown.
    /// </summary>
    private static AnalyticsStats SamePlaceStats(RaceUmaDerived? d)
        => d == null
            ? AnalyticsStats.Unknown
            : new AnalyticsStats(
                d.KishuSamePlaceTrackKyoriTotal,
                d.KishuSamePlaceTrackKyoriChaku1,
                d.KishuSamePlaceTrackKyoriChaku2,
                d.KishuSamePlaceTrackKyoriChaku3,
                d.KishuSamePlaceTrackKyoriChakugai,
                d.KishuSamePlaceTrackKyoriWinRatio,
                d.KishuSamePlaceTrackKyoriRentaiRatio,
                d.KishuSamePlaceTrackKyoriFukushoRatio);

    private static AnalyticsStats RecentStats(KishuRecentAnalytics? a, string group)
    {
        if (a == null)
        {
            return AnalyticsStats.Unknown;
        }

        // The ratios are rebuilt from counts: win uses 1st, rentai uses 1st+2nd and fukusho uses
        // 1st+2nd+3rd. For example, total 10 with 2/1/1 gives Ratio(2,10), Ratio(3,10) and
        // Ratio(4,10).
        var c = a[group];
        return new AnalyticsStats(
            c.Total,
            c.Chaku1,
            c.Chaku2,
            c.Chaku3,
            c.Chakugai,
            KishuRecentAnalytics.Ratio(c.Chaku1, c.Total),
            KishuRecentAnalytics.Ratio(c.Chaku1 + c.Chaku2, c.Total),
            KishuRecentAnalytics.Ratio(c.Chaku1 + c.Chaku2 + c.Chaku3, c.Total));
    }

    /// 派生: 集約が無いか派生グループが決まらなければ不明。
    private static AnalyticsStats DerivedStats(ChokyoshiDerivedAnalytics? a, RaceUmaDerived? d, string prefix)
    {
        if (a == null)
        {
            return AnalyticsStats.Unknown;
        }

        // No group means this row's derived data cannot place it in the requested condition, so it
        // is unknown rather than Zero.
        var group = AnalyticsSelection.ChokyoshiDerivedGroup(prefix, d);
        if (group == null)
        {
            return AnalyticsStats.Unknown;
        }

        // Ratios are computed from the counts in the same way as RecentStats, but through
        // ChokyoshiDerivedAnalytics.Ratio.
        var c = a[group];
        return new AnalyticsStats(
            c.Total,
            c.Chaku1,
            c.Chaku2,
            c.Chaku3,
            c.Chakugai,
            ChokyoshiDerivedAnalytics.Ratio(c.Chaku1, c.Total),
            ChokyoshiDerivedAnalytics.Ratio(c.Chaku1 + c.Chaku2, c.Total),
            ChokyoshiDerivedAnalytics.Ratio(c.Chaku1 + c.Chaku2 + c.Chaku3, c.Total));
    }
}
