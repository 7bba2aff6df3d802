/*
 * Computes features that compare the horses of one race, writing ten named values into each
 * horse's RaceUmaFeatures. Each horse gets a running-style track rate from course statistics and
 * jockey counts from its past runs. Pace counts are then taken over the whole field. It reads
 * "nige_ratio", the other style ratios and "corner3_avg", so those must already be set in each
 * feature set before Calculate runs.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// レース全体の馬間比較特徴量（Python `race_features.py`）。Race 単位のコンテキストを持つ。
/// </summary>
public static class RaceWideFeatureCalculator
{
    /// <summary>
    /// Names of the ten features Calculate writes for every horse.
    /// </summary>
    public static IEnumerable<string> Names()
    {
        yield return "race_nige_count";
        yield return "race_senko_count";
        yield return "race_nige_senko_ratio";
        yield return "pace_advantage";
        yield return "stats_kyakushitsu_track_win_ratio";
        yield return "stats_kyakushitsu_track_rentai_ratio";
        yield return "stats_kyakushitsu_track_fukusho_ratio";
        yield return "total_kishu_count";
        yield return "total_kishu_count_ratio";
        yield return "total_kishu_rank_average";
    }

    /// <summary>
    /// Links each running-style ratio feature to the integer key under which KyakushitsuTrackStats
    /// stores that style's course statistics.
    /// </summary>
    private static readonly (string Key, int Index)[] KyakushitsuPairs =
    {
        ("jizai_ratio", 0),
        ("nige_ratio", 1),
        ("senko_ratio", 2),
        ("makuri_ratio", 3),
        ("oikomi_ratio", 4),
        ("sashi_ratio", 5),
    };

    /// <summary>
    /// rows and features are matched by index, so features needs at least rows.Count entries; a
    /// null race leaves the track stats empty, which makes the three track features null.
    /// </summary>
    public static void Calculate(IReadOnlyList<RaceUma> rows, Race race, IReadOnlyList<RaceUmaFeatures> features)
    {
        var stats = KyakushitsuTrackStats(race?.CourseAnalytics);

        for (var i = 0; i < rows.Count; i++)
        {
            SetKyakushitsuTrack(features[i], stats);
            SetKishuStats(rows[i], features[i]);
        }

        // Runs after the per-horse loop because its counts need every horse's classification.
        SetPaceFeatures(features);
    }

    private static void SetPaceFeatures(IReadOnlyList<RaceUmaFeatures> features)
    {
        var isNige = new bool[features.Count];
        var isSenko = new bool[features.Count];
        for (var i = 0; i < features.Count; i++)
        {
            // A horse without "corner3_avg" is counted as neither nige nor senko.
            if (features[i].Get("corner3_avg") is { } c3)
            {
                var nigeRatio = features[i].Get("nige_ratio");
                // A null nige_ratio makes the >= test false, so only c3 < 2.0 marks nige; for
                // example c3 = 2.5 is nige with nige_ratio 0.6 and senko otherwise.
                if (c3 < 2.0 || (nigeRatio >= 0.5 && c3 < 3.0)) isNige[i] = true;
                else if (c3 < 5.0) isSenko[i] = true;
            }
        }

        var nigeCount = isNige.Count(b => b);
        var senkoCount = isSenko.Count(b => b);
        // Share of nige and senko horses in the field; null only when there are no horses.
        double? ratio = features.Count > 0 ? (double)(nigeCount + senkoCount) / features.Count : null;

        for (var i = 0; i < features.Count; i++)
        {
            var f = features[i];
            f.Set("race_nige_count", nigeCount);
            f.Set("race_senko_count", senkoCount);
            f.Set("race_nige_senko_ratio", ratio);
            // For example 10 horses with 2 nige and 3 senko give ratio 0.5: a nige horse gets -1,
            // a senko horse -(3 - 1) × 0.5 = -1.0, and the rest 0.5.
            f.Set("pace_advantage",
                isNige[i] ? -(nigeCount - 1)
                : isSenko[i] ? -(senkoCount - 1) * 0.5
                : ratio);
        }
    }

    private static Dictionary<int, CourseKeyStats?> KyakushitsuTrackStats(CourseAnalytics? a)
    {
        var byKey = new Dictionary<int, CourseKeyStats?>();
        // An empty map makes SetKyakushitsuTrack write nulls.
        if (a == null || a.Kyakushitsu.Count == 0) return byKey;
        var stats = a.KyakushitsuStats;
        // Pairs each Kyakushitsu entry with the KyakushitsuStats entry at the same position; a
        // repeated Item1 key keeps the later stats.
        for (var i = 0; i < a.Kyakushitsu.Count; i++)
            byKey[a.Kyakushitsu[i].Item1] = stats[i];
        return byKey;
    }

    private static void SetKyakushitsuTrack(RaceUmaFeatures f, Dictionary<int, CourseKeyStats?> stats)
    {
        // nige_ratio is used as the marker that style ratios exist for this horse.
        if (stats.Count == 0 || f.Get("nige_ratio") == null)
        {
            f.Set("stats_kyakushitsu_track_win_ratio", (double?)null);
            f.Set("stats_kyakushitsu_track_rentai_ratio", (double?)null);
            f.Set("stats_kyakushitsu_track_fukusho_ratio", (double?)null);
            return;
        }

        double win = 0, rentai = 0, fukusho = 0;
        // Weighted mix of the course rates by the horse's style shares; for example nige 0.5 and
        // senko 0.5 with win rates 0.2 and 0.1 give 0.15. Missing shares or missing stats add 0.
        foreach (var (key, idx) in KyakushitsuPairs)
        {
            var weight = f.Get(key) ?? 0;
            var s = stats.GetValueOrDefault(idx);
            win += weight * (s?.WinRatio ?? 0);
            rentai += weight * (s?.RentaiRatio ?? 0);
            fukusho += weight * (s?.FukushoRatio ?? 0);
        }
        f.Set("stats_kyakushitsu_track_win_ratio", win);
        f.Set("stats_kyakushitsu_track_rentai_ratio", rentai);
        f.Set("stats_kyakushitsu_track_fukusho_ratio", fukusho);
    }

    private static void SetKishuStats(RaceUma h, RaceUmaFeatures f)
    {
        // 過去走のうち「出走済み」のみを対象にする。
        var past = PreviousRace.Ran(h.PastRaces);

        var kishus = new HashSet<string>();
        var totalRank = 0;
        var countRank = 0;
        foreach (var p in past)
        {
            // Runs with an empty jockey code or name are left out of both the jockey set and the
            // rank average.
            if (p.KishuCode == "" || p.Kishu == "") continue;
            kishus.Add(p.KishuCode);
            // 騎手成績の日付がそのレースの日付と一致するときだけ順位を使い、それ以外は 9 とする。
            var a = p.KishuAnalytics;
            // When the dates match, KishuRank must hold a value, since .Value on a null throws.
            var rank = a != null && a.RaceDate == p.RaceCode.RaceDate
                ? p.KishuRank!.Value
                : 9;
            totalRank += rank;
            countRank++;
        }

        f.Set("total_kishu_count", kishus.Count);
        // The divisor counts every past run, including skipped ones; for example 4 runs, one
        // skipped, two distinct jockeys give 0.5. No past runs gives 0.0.
        f.Set("total_kishu_count_ratio", past.Count > 0 ? (double)kishus.Count / past.Count : 0.0);
        // With no counted runs the average is null rather than 0.
        f.Set("total_kishu_rank_average", countRank > 0 ? (double)totalRank / countRank : (double?)null);
    }
}
