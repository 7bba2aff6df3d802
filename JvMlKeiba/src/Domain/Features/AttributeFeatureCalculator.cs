/*
 * Fills one feature row per horse of the current race with attribute columns: race conditions,
 * horse basics, jockey and trainer ranks, one-hot place flags, a gate-number advantage and ratios
 * over past runs. Calculate walks rows and features together by index. Before the loop it builds a
 * gate-number lookup from the course analytics and a per-trainer count of non-scratched horses,
 * and every iteration uses both. Each horse's past runs come from PreviousRace.Ran and feed the
 * private helpers. Many columns are copied from the precomputed Derived values and become null
 * when Derived is null.
 */
using System.Globalization;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

/// <summary>
///   Pass 2（属性特徴量）。Python <c>attribute.calculate</c> に対応（1 走 = 1 行）。
///
///   範囲: 基本情報・騎手/調教師の終端ステータス（属性タイプ込み）・場コード・条件コード・
///         … p10 系集計・脚質比率・休み明け・同一条件内の枠(SameCondition の事前計算値)・同厩舎(当日)。
/// </summary>
public static class AttributeFeatureCalculator
{
    /// <summary>
    /// Index k is set to 1 when the place code equals k + 1, so this order must follow place codes
    /// 1 to 10.
    /// </summary>
    private static readonly string[] PlaceFlagNames =
    {
        "is_sapporo", "is_hakodate", "is_fukushima", "is_niigata", "is_tokyo",
        "is_nakayama", "is_chukyo", "is_kyoto", "is_hanshin", "is_kokura",
    };

    private static readonly string[] KyakushitsuNames =
        { "nige_ratio", "senko_ratio", "sashi_ratio", "makuri_ratio", "oikomi_ratio", "jizai_ratio", "nige_senko_ratio" };

    /// <summary>属性特徴量（46 + 7 + 10 = 63 列）。列順は Python が独自キー順でソートして出す順と一致させてある。</summary>
    public static IEnumerable<string> Names() =>
        new[]
        {
            "touroku_tousu", "kyori", "sex", "barei", "keiro", "uma_kigou", "touzai",
            "kishu_rank", "minarai_code", "chokyoshi_rank", "weak_kishu_chokyoshi",
            "place_code", "place_type", "jouken_code", "grade_code",
            "hinba_only", "is_2sai", "is_3sai", "is_chokusen", "is_handicap", "is_wakate", "is_tokubetsu",
            "umaban_advantage", "umaban_even", "num_of_past_races", "tanshuku_shocker",
            // ここから records の系（race に紐づく join）。値が無い行は NaN のまま（Python の欠損と同じ）。
            "same_jouken_count", "same_jouken_fukusho_count", "same_jouken_3ninki_count",
            "kishu_consecutive_race_count", "kishu_total_race_count",
            "is_first_place_on_track", "is_first_kyori_on_track",
            "is_longest_kyori_on_track", "is_shortest_kyori_on_track",
            "past10_deokure_ratio", "past10_slow_start_ratio", "past10_start_trouble_ratio",
            "last2race_both_time_diff_is_over_09", "last2race_both_time_diff_is_over_15",
            "yasumiake_2sou", "yasumiake_3sou",
            "is_first_track", "is_first_direction_on_track", "is_first_place",
            "same_chokyoshi_uma_count",
        }.Concat(KyakushitsuNames).Concat(PlaceFlagNames);

    /// <summary>
    ///   今走の全頭（<paramref name="rows"/> = Our 部分 ∧ (¬check ∨ sanrentan_fukusho)）について計算する。
    /// </summary>
    public static void Calculate(IReadOnlyList<RaceUma> rows, Race race, IReadOnlyList<RaceUmaFeatures> features)
    {
        // A null race leaves every feature row untouched.
        if (race is null) return;

        // 枠アドバンテージ（アナリティクスから）。
        var fuku = UmabanFukushoZ(race.CourseAnalytics);

        string raceDate = race.RaceCode.RaceDate;
        int place = race.RaceCode.Place.ToI;

        // 厩舎の当日所属頭数（除外でない頭）
        var chokyoshiCount = rows
            .Where(r => !r.IsScratched && !string.IsNullOrEmpty(r.ChokyoshiCode))
            .GroupBy(r => r.ChokyoshiCode, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // features[i] must belong to rows[i], and features must have at least rows.Count entries.
        for (int i = 0; i < rows.Count; i++)
        {
            RaceUma row = rows[i];
            RaceUmaDerived d = row.Derived;
            RaceUmaFeatures f = features[i];
            // The helpers below treat index 0 as the latest past run.
            var past = PreviousRace.Ran(row.PastRaces);

            // A registered count of zero or less is stored as missing, not as 0.
            f.Set("touroku_tousu", race.TorokuTosu > 0 ? race.TorokuTosu : null);
            f.Set("kyori", race.Kyori.ToI);
            f.Set("sex", row.Sex.ToI);
            f.Set("barei", row.Barei.ToI);
            f.Set("keiro", row.Keiro.ToI);
            f.Set("uma_kigou", row.UmaKigou.ToI);
            f.Set("touzai", row.Touzai.ToI);

            int kishuRank = KishuRankOfDay(row, raceDate);
            // Without trainer analytics the rank falls back to 9, the same fallback KishuRankOfDay
            // uses. Otherwise ChokyoshiRank is expected to have a value.
            int chokyoshiRank = row.ChokyoshiAnalytics is null ? 9 : row.ChokyoshiRank!.Value;
            f.Set("kishu_rank", kishuRank);
            f.Set("minarai_code", VoText.ToInt(row.MinaraiCode));
            f.Set("chokyoshi_rank", chokyoshiRank);
            bool weakKishu = IsWeak(kishuRank, row.KishuAnalytics?.All.Chaku1);
            bool weakChokyoshi = IsWeak(chokyoshiRank, row.ChokyoshiAnalytics?.All.Chaku1);
            // The flag is 1 only when both are weak. For example, a jockey with rank 3 and 12 wins
            // is not weak, so the flag is 0 whatever the trainer's values are.
            f.Set("weak_kishu_chokyoshi", weakKishu && weakChokyoshi ? 1 : 0);

            f.Set("place_code", race.RaceCode.Place.ToI);
            f.Set("place_type", race.RaceCode.Place.TypeCode);
            for (int k = 0; k < PlaceFlagNames.Length; k++)
                f.Set(PlaceFlagNames[k], place == k + 1 ? 1 : 0);
            f.Set("jouken_code", race.Joken.JoukenToI);
            f.Set("grade_code", race.Joken.GradeRank);

            f.Set("hinba_only", race.Kigo.IsHinba ? 1 : 0);
            f.Set("is_2sai", race.Shubetsu.Is2sai ? 1 : 0);
            f.Set("is_3sai", race.Shubetsu.Is3sai ? 1 : 0);
            f.Set("is_chokusen", race.Track.IsChokusen ? 1 : 0);
            f.Set("is_handicap", race.Juryo.IsHandicap ? 1 : 0);
            f.Set("is_wakate", race.Kigo.IsWakate ? 1 : 0);
            f.Set("is_tokubetsu", race.Joken.IsTokubetsu ? 1 : 0);

            int umaban = row.Umaban.ToI;
            // The gate is formatted as two digits (7 becomes "07") to match the keys built by
            // UmabanFukushoZ. A gate with no entry gets 0.0, and a gate of zero or less gets null.
            f.Set("umaban_advantage", umaban > 0 ? fuku.GetValueOrDefault(umaban.ToString("00", CultureInfo.InvariantCulture)) ?? 0.0 : null);
            // Odd and missing gate numbers both give 0.
            f.Set("umaban_even", umaban > 0 && umaban % 2 == 0 ? 1 : 0);
            f.Set("num_of_past_races", past.Count);
            f.Set("tanshuku_shocker", d?.TanshukuShocker);

            // 同一条件内の枠の成績（SameCondition の事前計算値）と、騎手の連続騎乗の指標
            f.Set("same_jouken_count", d?.SameJoukenCount);
            f.Set("same_jouken_fukusho_count", d?.SameJoukenFukushoCount);
            f.Set("same_jouken_3ninki_count", d?.SameJouken3NinkiCount);
            f.Set("kishu_consecutive_race_count", d?.KishuConsecutiveRaceCount);
            f.Set("kishu_total_race_count", d?.KishuTotalRaceCount);
            f.Set("is_first_place_on_track", d?.IsFirstPlaceOnTrack);
            f.Set("is_first_kyori_on_track", d?.IsFirstKyoriOnTrack);
            f.Set("is_longest_kyori_on_track", d?.IsLongestKyoriOnTrack);
            f.Set("is_shortest_kyori_on_track", d?.IsShortestKyoriOnTrack);

            // 出遅れ・不利（過去 10 走: start_trouble）
            SetStartTrouble(past, f);

            // 2走前・前走の走破タイム差（over 09 / over 15）
            f.Set("last2race_both_time_diff_is_over_09", BothTimeDiffOver(past, 0.9));
            f.Set("last2race_both_time_diff_is_over_15", BothTimeDiffOver(past, 1.5));

            // 脚質比率（過去 5 走）
            SetKyakushitsuRatios(past, f);

            // 休み明け 2 走目・3 走目
            SetYasumiake23(raceDate, past, f);

            // コース適性（初コース・初回り・初場）
            f.Set("is_first_track", d?.IsFirstTrack);
            f.Set("is_first_direction_on_track", d?.IsFirstDirectionOnTrack);
            f.Set("is_first_place", d?.IsFirstPlace);

            // Counts the other non-scratched horses of the same trainer. The horse subtracts
            // itself only when it was counted. With three running horses from one trainer, each
            // running horse gets 2, and a scratched horse from that trainer gets 3.
            f.Set("same_chokyoshi_uma_count",
                string.IsNullOrEmpty(row.ChokyoshiCode)
                    ? null
                    : (double?)(chokyoshiCount.GetValueOrDefault(row.ChokyoshiCode) - (row.IsScratched ? 0 : 1)));
        }
    }

    /// <summary>
    /// The jockey's rank is used only when the analytics were computed for this race date. Stale or
    /// missing analytics give 9.
    /// </summary>
    internal static int KishuRankOfDay(RaceUma h, string raceDate)
    {
        var ak = h.KishuAnalytics;
        return ak is not null && ak.RaceDate == raceDate ? h.KishuRank!.Value : 9;
    }

    /// <summary>
    /// Weak means a rank of 9 or more, an unknown win count, or fewer than 10 wins.
    /// </summary>
    private static bool IsWeak(int rank, int? wins) => rank >= 9 || wins is null || wins.Value < 10;

    /// <summary>
    /// Maps each gate key in Umaban to the z-score of the fukusho ratio at the same index in
    /// UmabanStats. The two lists are paired by position. With no analytics the map is empty, so
    /// every valid gate later gets 0.0.
    /// </summary>
    private static Dictionary<string, double?> UmabanFukushoZ(CourseAnalytics? a)
    {
        var d = new Dictionary<string, double?>(StringComparer.Ordinal);
        if (a is null) return d;
        var arr = a.UmabanStats;
        for (int i = 0; i < a.Umaban.Count; i++)
            d[a.Umaban[i].Item1] = arr[i].FukushoRatioZ;
        return d;
    }

    /// <summary>過去 10 走のうち出遅れ・ダッシュつかず・スタート不利があった走の比率。</summary>
    private static void SetStartTrouble(List<RaceUma> past, RaceUmaFeatures f)
    {
        // Only the 10 most recent runs count. With none, all three ratios are null rather than 0.
        int n = Math.Min(past.Count, 10);
        if (n == 0)
        {
            f.Set("past10_deokure_ratio", (double?)null);
            f.Set("past10_slow_start_ratio", (double?)null);
            f.Set("past10_start_trouble_ratio", (double?)null);
            return;
        }

        int deokure = 0, slow = 0, trouble = 0;
        foreach (RaceUma p in past.Take(n))
        {
            var ct = p.CommentFlags;
            // A run without comment flags counts as having no trouble.
            bool d = ct?.Deokure ?? false;
            bool s = ct?.NoDash ?? false;
            bool t = ct?.StartDisadvantage ?? false;
            if (d) deokure++;
            // The counts nest, since slow includes deokure and trouble includes both. Over 4 runs
            // with one deokure and one no-dash, the ratios are 0.25, 0.5 and 0.5.
            if (d || s) slow++;
            if (d || s || t) trouble++;
        }

        f.Set("past10_deokure_ratio", (double)deokure / n);
        f.Set("past10_slow_start_ratio", (double)slow / n);
        f.Set("past10_start_trouble_ratio", (double)trouble / n);
    }

    /// <summary>前走と 2 走前がともに、走破タイム差（秒）が threshold 以上なら 1。</summary>
    private static int BothTimeDiffOver(List<RaceUma> past, double threshold)
    {
        // Both of the two latest runs must have a time difference at or above the threshold. A
        // missing difference gives 0. Differences of 1.0 and 1.2 give 1 for 0.9 and 0 for 1.5.
        if (past.Count < 2) return 0;
        foreach (RaceUma p in past.Take(2))
            if (p.TimeDiff.ToF is not { } t || t < threshold)
                return 0;
        return 1;
    }

    /// <summary>
    ///   出走扱いの過去走について、今走が前走から 50 日以内で前走と 2 走前の間隔が 100 日以上なら休み明け 2 走目、
    ///   さらに前走と 2 走前の間隔も 50 日以内で 2 走前と 3 走前の間隔が 100 日以上なら休み明け 3 走目。
    /// </summary>
    private static void SetYasumiake23(string raceDate, List<RaceUma> pastRows, RaceUmaFeatures f)
    {
        // Days are measured only between runs that count as ran, so other past runs do not break
        // the gaps.
        List<RaceUma> filtered = pastRows
            .Where(p => PreviousRace.CountsAsRan(p, p.Race))
            .ToList();

        // This is the gap in days from today to the latest run. If it is null because a date could
        // not be read, every comparison that uses it is false.
        int? prev = filtered.Count > 0 ? Date8.TryAbsDays(raceDate, filtered[0].RaceCode.RaceDate) : null;

        if (filtered.Count >= 2)
        {
            int? diff12 = Date8.TryAbsDays(filtered[0].RaceCode.RaceDate, filtered[1].RaceCode.RaceDate);
            // The lifted comparisons turn any null gap into 0, not null. A previous gap of 28 days
            // and a gap of 120 days before that give 1.
            f.Set("yasumiake_2sou", diff12 >= 100 && prev <= 50 ? 1 : 0);
        }
        else
            f.Set("yasumiake_2sou", (double?)null);

        if (filtered.Count >= 3)
        {
            int? diff23 = Date8.TryAbsDays(filtered[1].RaceCode.RaceDate, filtered[2].RaceCode.RaceDate);
            int? diff12 = Date8.TryAbsDays(filtered[0].RaceCode.RaceDate, filtered[1].RaceCode.RaceDate);
            // This needs a break of 100 or more days before the third-latest run, then two gaps of
            // at most 50 days each.
            f.Set("yasumiake_3sou", diff23 >= 100 && diff12 <= 50 && prev <= 50 ? 1 : 0);
        }
        else
            f.Set("yasumiake_3sou", (double?)null);
    }

    /// <summary>当日出走馬の過去走（脚質あり・最大 5 走）の脚質比率と、逃げ+先行の合計比率。</summary>
    private static void SetKyakushitsuRatios(List<RaceUma> past, RaceUmaFeatures f)
    {
        var counts = new int[6]; // Kyakushitsu.CategoryId は 0..5
        int total = 0;
        int nigeSenko = 0;
        foreach (RaceUma p in past)
        {
            // Runs without a running style are skipped. After 5 styled runs the rest are ignored,
            // so total is capped at 5.
            if (p.Kyakushitsu is not { } k || total >= 5) continue;
            total++;
            if (k.CategoryId is 1 or 2)
                nigeSenko++;
            counts[k.CategoryId]++;
        }

        // Columns do not follow CategoryId order: jizai is 0, nige 1, senko 2, makuri 3, oikomi 4
        // and sashi 5.
        f.Set("nige_ratio", Ratio(counts[1]));
        f.Set("senko_ratio", Ratio(counts[2]));
        f.Set("sashi_ratio", Ratio(counts[5]));
        f.Set("makuri_ratio", Ratio(counts[3]));
        f.Set("oikomi_ratio", Ratio(counts[4]));
        f.Set("jizai_ratio", Ratio(counts[0]));
        f.Set("nige_senko_ratio", Ratio(nigeSenko));

        // With no styled run, every ratio including nige_senko is null.
        double? Ratio(int n) => total > 0 ? (double)n / total : null;
    }
}
