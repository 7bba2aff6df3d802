/*
 * Scores each horse's past JRA results against the current race. Every past race with a finish
 * order is placed in zero or more of nine categories (surface, same track, same place, condition
 * level and distance), counted by finishing position, and turned into ratios through
 * ChakuRatioBuilder. Calculate does this twice per horse, once over all history and once over the
 * 180 days before the race date, and stores both sets under plain and "last180d_" keys.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

/// <summary>特徴量生成: 過去成績から当レースとの適性を着別統計で集計（Python track_related_performance_ 行 416-649）。</summary>
public static class TrackPerformanceCalculator
{
    private const int LastDaysWindow = 180;
    private const int KyoriRange = 200;
    public static readonly string[] Categories =
    [
        "shiba", "dirt", "shougai",
        "same_track", "same_place_same_track",
        "same_jouken_same_track", "same_jouken",
        "same_track_same_kyori", "same_track_same_kyori_range",
    ];

    public static IEnumerable<string> Names() =>
        new[] { "", "last180d_" }.SelectMany(p => Categories.SelectMany(c => RaceUmaFeatures.ChakuKeys(p + c)));

    public static void Calculate(IReadOnlyList<RaceUma> rows, Race race, IReadOnlyList<RaceUmaFeatures> features)
    {
        // A null race leaves every feature unset.
        if (race is null) return;
        var all = rows.Select(r => Aggregate(r.PastRaces, race, null)).ToArray();
        var last = rows.Select(r => Aggregate(r.PastRaces, race, LastDaysWindow)).ToArray();
        string track = race.Track.IsShiba ? "shiba" : race.Track.IsDirt ? "dirt" : race.Track.IsShogai ? "shougai" : "";

        foreach (var c in Categories)
        {
            // Surface categories use their own name as the ratio context; all other categories use
            // the current race's surface, or empty when it is none of the three.
            string ac = c is "shiba" or "dirt" or "shougai" ? c : track;
            var ratios = ChakuRatioBuilder.BuildAll(rows.Count, r => all[r][c], ac);
            var last180 = ChakuRatioBuilder.BuildAll(rows.Count, r => last[r][c], ac);
            for (int i = 0; i < rows.Count; i++)
            {
                features[i].Set(c, ratios[i]);
                features[i].Set("last180d_" + c, last180[i]);
            }
        }
    }

    /// <summary>過去成績を着別カウントへ集計（Python track_related_performance_aggregate_ 行 416-479）。</summary>
    public static Dictionary<string, AnalyticsStats> Aggregate(List<RaceUma> pastRaces, Race current, int? windowDays)
    {
        // Each bucket is [starts, 1st, 2nd, 3rd, 4th or worse].
        var byCategory = Categories.ToDictionary(c => c, _ => new[] { 0, 0, 0, 0, 0 });
        var currentDate = Date8.TryParse(current.RaceCode.RaceDate);
        var currentJouken = KeibaWebRules.Jouken.Create(current.Joken.JokenCode, current.Joken.GradeCode);

        foreach (var race in pastRaces ?? new List<RaceUma>())
        {
            if (!race.RaceCode.Place.IsJra || race.Race is null) continue;
            // Races without a numeric finish order are skipped entirely, including from the start
            // count.
            if (race.Chakujun.ChakudosuOrder is not int order) continue;
            if (windowDays is int days)
            {
                var raceDate = Date8.TryParse(race.RaceCode.RaceDate);
                if (currentDate is null || raceDate is null) continue;
                int gap = (currentDate.Value - raceDate.Value).Days;
                // Past races dated after the current race, or more than windowDays earlier, are
                // excluded; for example, a 180-day window keeps a race exactly 180 days back but
                // not one 181 days back.
                if (gap < 0 || gap > days) continue;
            }
            foreach (var category in Matched(race.Race, current, currentJouken))
            {
                var bucket = byCategory[category];
                bucket[0]++;
                // Finish orders 1 to 3 land in their own slots; anything else, including 0 or
                // negatives, counts as out of the top three.
                bucket[order is >= 1 and <= 3 ? order : 4]++;   // 4 着以下（着外）
            }
        }
        return byCategory.ToDictionary(kv => kv.Key, kv =>
            AnalyticsStats.FromCounts(kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3], kv.Value[4]));
    }

    private static IEnumerable<string> Matched(Race past, Race current, KeibaWebRules.Jouken currentJouken)
    {
        int trackCode = past.Track.TypeCode;
        bool sameTrack = trackCode == current.Track.TypeCode;
        if (trackCode == 0) yield return "shiba";
        else if (trackCode == 1) yield return "dirt";
        else if (trackCode == 2) yield return "shougai";
        if (sameTrack)
        {
            yield return "same_track";
            if (past.RaceCode.Place.Code == current.RaceCode.Place.Code) yield return "same_place_same_track";
        }
        var cmp = currentJouken.JudgeChange(KeibaWebRules.Jouken.Create(past.Joken.JokenCode, past.Joken.GradeCode));
        if (cmp is 0 or 2)   // 今走条件 >= 過去条件
        {
            yield return "same_jouken";
            if (sameTrack) yield return "same_jouken_same_track";
        }
        // Distance categories need the same surface and a known distance on both sides; for
        // example, 1800 against a current 2000 misses same_kyori but falls within the 200 range.
        if (sameTrack && current.Kyori.HasValue && past.Kyori.HasValue)
        {
            if (past.Kyori.ToI == current.Kyori.ToI) yield return "same_track_same_kyori";
            if (Math.Abs(past.Kyori.ToI - current.Kyori.ToI) <= KyoriRange)
                yield return "same_track_same_kyori_range";
        }
    }
}
