/*
 * Builds per-horse features from each entrant's six most recent past runs and writes them into
 * that horse's feature row under a fixed set of keys per run slot. Calculate walks rows and
 * features in parallel by index. It computes the field-wide Ri baselines once, and each horse's
 * current jockey rank once per horse. It caches course statistics per past race so they are built
 * once per race. Set fills one run slot by comparing the run with the next-older run, the last run
 * actually raced and the current race. A missing run gets null for every key.
 */
using System.Globalization;
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.Domain.Features;

/// <summary>過去走特徴量（Keys 順 × 過去 6 走）。</summary>
public static class PastRaceFeatureCalculator
{
    /// <summary>
    /// Number of past-run slots. Both Names and Calculate loop over slots 1..RunCount, so the
    /// column count is RunCount times Keys.Length.
    /// </summary>
    public const int RunCount = 6;

    /// <summary>
    /// Column order is run-major: "1_baba", "1_bataiju", and so on through every key, then
    /// "2_baba". The order must match Keys and the 1-based slot numbers passed to SetPast.
    /// </summary>
    public static IEnumerable<string> Names()
    {
        return Enumerable.Range(1, RunCount).SelectMany(i => Keys.Select(k => $"{i}_{k}"));
    }

    /// <summary>
    /// features[index] must be the row for rows[index]. rows is also the current field, used for
    /// the Ri baselines and as a fallback field size.
    /// </summary>
    public static void Calculate(IReadOnlyList<RaceUma> rows, Race race,
        IReadOnlyList<RaceUmaFeatures> features)
    {
        // With no current race nothing is written, not even the null-filled slots.
        if (race == null) return;
        // Keyed by the past Race object, so horses that met in the same past race share one
        // CourseZ.
        Dictionary<Race, CourseZ> zByRace = new();
        // The baseline for each RiKind is computed once from the whole current field; every past
        // run's Ri is reported as a difference from it.
        Dictionary<RiKind, double?> riBase = RiKinds.All.ToDictionary(k => k, k => RiRaceView.Last1Base(rows, k));
        for (int index = 0; index < rows.Count; index++)
        {
            RaceUma h = rows[index];
            RaceUmaFeatures f = features[index];
            // A horse with no history gets every slot null-filled by the loop below.
            List<RaceUma> past = h.PastRaces ?? new List<RaceUma>();
            // Rank of the jockey booked for the current race on the current race date; each run's
            // kishu_rank_diff is measured against it.
            int currentKishuRank = AttributeFeatureCalculator.KishuRankOfDay(h, race.RaceCode.RaceDate);
            for (int i = 1; i <= RunCount; i++)
            {
                // Slots past the end of the history, or whose race record is absent, still get
                // every key set to null so the row has no gaps.
                if (i > past.Count || past[i - 1].Race == null)
                {
                    foreach (string k in Keys) f.SetPast(i, k, null);
                    continue;
                }
                RaceUma p = past[i - 1];
                // prev is the run immediately older than p, whether or not its race record exists;
                // Set checks prev?.Race itself.
                RaceUma prev = i < past.Count ? past[i] : null;
                // Only runs older than p are searched, so race_interval is the gap from p back to
                // the previous race actually run.
                RaceUma lastRan = PreviousRace.FindLastRan(past.Skip(i));
                if (!zByRace.TryGetValue(p.Race, out CourseZ courseZ))
                    courseZ = zByRace[p.Race] = CourseZ.Of(p.Race.CourseAnalytics);
                Set(f, i, h, p, prev, lastRan, race, rows.Count, currentKishuRank, courseZ, riBase);
            }
        }
    }

    /// <summary>
    /// n is the current field size, used when the past race gives no usable runner count.
    /// </summary>
    private static void Set(RaceUmaFeatures f, int i, RaceUma h, RaceUma p, RaceUma prev, RaceUma lastRan, Race race, int n,
        int currentKishuRank, CourseZ courseZ, Dictionary<RiKind, double?> riBase)
    {
        int Flag(bool value) => value ? 1 : 0;
        Race r = p.Race;
        int shusso;
        void S(string id, double? value) => f.SetPast(i, id, value);
        // Writes the raw difference a - b and, under name + "_ratio", the difference scaled to a
        // 10-runner field. For example, a=5, b=2 and shusso=16 give 3 and 3/16*10 = 1.875. Either
        // side null makes both values null.
        void Diff(string name, int? a, int? b)
        {
            S(name, a.HasValue && b.HasValue ? a.Value - b.Value : null);
            S(name + "_ratio", a.HasValue && b.HasValue && shusso != 0 ? (double)(a.Value - b.Value) / shusso * 10d : null);
        }

        S("race_code", IdentityFeatureCalculator.Number(p.RaceCode.Value));
        S("month", VoText.ToInt(p.RaceCode.RaceDate[4..6]));

        // shusso is assigned here, before the first call to Diff, which reads it.
        shusso = r.ShussoTosu > 0 ? r.ShussoTosu : n;
        // Despite its name, this holds the finisher count (NyusenTosu), falling back to n when
        // blank. It is only the divisor for the corner ratios.
        int chakujun = r.NyusenTosu.Trim() == "" ? n : VoText.ToInt(r.NyusenTosu.Trim());

        int? c = IdentityFeatureCalculator.ChakujunOf(p);
        // Sized 5 so that positions 1..4 can be indexed directly; slot 0 is unused.
        int?[] corner = new int?[5];
        for (int gi = 1; gi <= 4; gi++)
        {
            corner[gi] = CornerOf(p.Corner, gi);
            S($"corner{gi}", corner[gi]);
            // Position scaled to 10 finishers: 4th of 12 gives 4/12*10 ≈ 3.33.
            S($"corner{gi}_ratio", corner[gi].HasValue && chakujun != 0 ? (double)corner[gi].Value / chakujun * 10d : null);
        }

        Diff("corner1_2_diff", corner[1], corner[2]);
        Diff("corner2_3_diff", corner[2], corner[3]);
        Diff("corner3_4_diff", corner[3], corner[4]);
        // Positions gained from the fourth corner to the finish, using the actual finishing
        // position c.
        Diff("corner4_chakujun_diff", corner[4], c);

        double? chakujunRatio = c.HasValue && shusso != 0 ? (double)c.Value / shusso : null;

        int? ninki = IdentityFeatureCalculator.NinkiOf(p);
        double? ninkiRatio = ninki.HasValue && shusso != 0 ? (double)ninki.Value / shusso : null;

        S("chakujun", c);
        S("chakujun_ratio", chakujunRatio);
        S("ninki", ninki);
        S("ninki_ratio", ninkiRatio);
        // Nullable arithmetic: if either popularity or finish is missing, the difference is null.
        S("ninki_chakujun_diff", ninki - c);
        S("ninki_chakujun_ratio_diff", ninkiRatio - chakujunRatio);

        S("odds", IdentityFeatureCalculator.OddsOf(p));
        S("kishu_code", IdentityFeatureCalculator.Number(p.KishuCode));

        int umaban = p.Umaban.ToI;
        S("umaban", umaban <= 0 ? null : umaban);
        // Relative gate number: gate 8 in a field of 16 gives 0.5.
        S("umaban_ratio", umaban <= 0 || shusso == 0 ? null : (double)umaban / shusso);

        double? timeDiff = p.TimeDiff.ToF;
        S("time_diff", timeDiff);
        // Time behind the winner per 1000 m: 0.6 s at 1200 m gives 0.6/1.2 = 0.5.
        S("time_diff_ratio", timeDiff.HasValue && r.Kyori.ToI > 0 ? timeDiff.Value / (r.Kyori.ToI / 1000d) : null);
        // A run within 0.5 s of the winner counts as 1, including a winning margin (negative or
        // zero).
        S("time_diff_under_05", timeDiff.HasValue ? (timeDiff.Value <= 0.5 ? 1 : 0) : null);

        // Null when there is no earlier run on record, so all three interval features are null for
        // a debut run.
        int? raceInterval = lastRan != null ? Date8.TryAbsDays(p.RaceCode.RaceDate, lastRan.RaceCode.RaceDate) : (int?)null;
        S("race_interval", raceInterval);
        // A gap of at least 100 days marks a return from a break. yasumiake_long uses 200 days.
        S("yasumiake", raceInterval.HasValue ? (raceInterval.Value >= 100 ? 1 : 0) : null);
        S("yasumiake_long", raceInterval.HasValue ? (raceInterval.Value >= 200 ? 1 : 0) : null);

        // These four compare p with the next-older run only, not with the current race.
        if (prev?.Race != null)
        {
            S("track_changed", (r.Track.TypeName != prev.Race.Track.TypeName) ? 1 : 0);
            S("kyori_diff", r.Kyori.ToI - prev.Race.Kyori.ToI);
            S("grade_jouken_changed", JoukenOf(r).JudgeChange(JoukenOf(prev.Race)));
            S("sex_changed", RaceUmaDerivedCalculator.IsSexChanged(p.Sex.Code, prev.Sex.Code) ? 1 : 0);
        }
        else
        {
            S("track_changed", null);
            S("kyori_diff", null);
            S("grade_jouken_changed", null);
            S("sex_changed", null);
        }

        // Absolute days from this past run to the current race.
        S("days_to_current_race", Date8.TryAbsDays(race.RaceCode.RaceDate, p.RaceCode.RaceDate));

        bool samePlace = r.RaceCode.Place.Code == race.RaceCode.Place.Code;
        bool sameTrack = r.Track.TypeCode == race.Track.TypeCode;
        // Null when either distance is missing, which makes both distance-based match flags null
        // rather than 0.
        bool? sameKyori = (r.Kyori.HasValue && race.Kyori.HasValue) ? r.Kyori.ToI == race.Kyori.ToI : null;
        S("is_same_place", Flag(samePlace));
        S("is_same_track", Flag(sameTrack));
        S("is_same_place_same_track", Flag(samePlace && sameTrack));
        S("is_same_track_same_kyori", sameKyori.HasValue ? Flag(sameTrack && sameKyori.Value) : null);
        S("is_same_place_same_track_same_kyori", sameKyori.HasValue ? Flag(samePlace && sameTrack && sameKyori.Value) : null);

        S("kinryo_avg", p.Derived?.KinryoAvg);
        S("kinryo_avg_diff", p.Derived?.KinryoAvgDiff);
        foreach (RiKind kind in RiKinds.All)
        {
            string key = RiKinds.Key(kind);
            RaceUmaRi ri = p.RiOf(kind);
            double? riValue = ri == null ? null : ri.Ri;
            S(key, riValue);
            // Null when this run has no Ri of that kind or the field baseline is null.
            S($"{key}_diff", riValue - riBase[kind]);
            S($"{key}_race_effect", ri == null ? null : ri.RaceEffect);
        }

        // Going is read from the dirt or turf condition depending on the surface of the past race.
        string babaText = r.Track.IsDirt ? r.DirtBaba.Code : r.ShibaBaba.Code;
        int babaCode = VoText.ToInt(babaText.Trim());
        int track = r.Track.TypeCode;
        S("baba", babaCode);
        S("track", track);
        // Packs surface and going into one code: track 1 with going 2 gives (1+1)*10+2 = 22.
        S("track_baba", (track + 1) * 10 + babaCode);

        int? kyakushitsu = p.Kyakushitsu?.CategoryId;
        S("kyakushitsu", kyakushitsu);
        S("position_change_pattern", p.Kyakushitsu?.PatternId);
        // Same packing with running style added: track 1, going 2, style 3 gives 223. Null without
        // a style.
        S("track_baba_kyakushitsu", kyakushitsu.HasValue ? (track + 1) * 100 + babaCode * 10 + kyakushitsu.GetValueOrDefault() : null);

        string wakubanText = p.Wakuban.Code.Trim();
        // A blank, "0" or non-numeric bracket is treated as unknown.
        int? wakuban = (wakubanText == "" || wakubanText == "0") || !VoText.IsDigits(wakubanText) ? null : VoText.ToInt(wakubanText);
        S("wakuban", wakuban);
        // Composite codes chain through nullable arithmetic. Bracket 5 with style 2 on track 0 at
        // place 6 gives wk 52, wkt 152 and pwk 6152. A missing bracket or style nulls all three.
        int? wk = wakuban * 10 + kyakushitsu;
        int? wkt = (track + 1) * 100 + wk;
        S("wakuban_kyakushitsu", wk.HasValue ? wk.GetValueOrDefault() : null);
        S("track_wakuban_kyakushitsu", wkt.HasValue ? wkt.GetValueOrDefault() : null);
        // Non-JRA venues share the single place value 99 in the composite code.
        int place = r.RaceCode.Place.IsJra ? r.RaceCode.Place.ToI : 99;
        int? pwk = place * 1000 + wkt;
        S("place_track_wakuban_kyakushitsu", pwk.HasValue ? pwk.GetValueOrDefault() : null);

        var (bataiju, zougen) = p.Bataiju.ToFeature();
        S("bataiju", bataiju);
        S("bataiju_zougen", zougen);
        // Rank of the jockey who rode this run, taken on that run's own date.
        int kishuRank = AttributeFeatureCalculator.KishuRankOfDay(p, p.RaceCode.RaceDate);
        S("kishu_rank", kishuRank);
        S("kishu_rank_diff", kishuRank - currentKishuRank);
        S("minarai_code", VoText.ToInt(p.MinaraiCode));
        S("kinryo", p.Kinryo.ToF);
        S("touroku_tousu", r.TorokuTosu);
        S("kyori", r.Kyori.ToI);
        S("place_code", r.RaceCode.Place.ToI);
        S("place_type", r.RaceCode.Place.TypeCode);
        S("jouken_code", r.Joken.JoukenToI);
        S("grade_code", r.Joken.GradeRank);
        S("hinba_only", r.Kigo.IsHinba ? 1 : 0);
        S("is_2sai", r.Shubetsu.Is2sai ? 1 : 0);
        S("is_3sai", r.Shubetsu.Is3sai ? 1 : 0);
        S("is_chokusen", r.Track.IsChokusen ? 1 : 0);
        S("is_handicap", r.Juryo.IsHandicap ? 1 : 0);
        S("is_wakate", r.Kigo.IsWakate ? 1 : 0);
        S("is_tokubetsu", r.Joken.IsTokubetsu ? 1 : 0);
        CourseCharacteristics cc = r.CourseCharacteristics;
        S("place_homestretch", cc == null ? null : cc.Homestretch);
        S("place_slope", cc == null ? null : cc.Slope);
        S("place_homestretch_slope", cc == null ? null : cc.HomestretchSlope);
        S("place_first_corner_kyori", cc == null ? null : cc.FirstCornerKyori);
        S("place_shiba_start_kyori", cc == null ? null : cc.ShibaStartKyori);

        int umabanNo = p.Umaban.ToI;
        // Looks up the gate's place-rate Z score by two-digit key such as "03". A missing key or
        // null score yields 0, not null.
        S("umaban_advantage", umabanNo <= 0 ? null : courseZ.Umaban.GetValueOrDefault(umabanNo.ToString("00", CultureInfo.InvariantCulture)).GetValueOrDefault());
        Dictionary<string, CourseKeyStats> wakubanKyakushitsuStats = courseZ.WakubanKyakushitsu;
        // Key format must match the one built in CourseZ.Of, for example "5_2". A missing running
        // style uses "None". An absent entry yields 0 for both features.
        string statsKey = p.Wakuban.Code.Trim() + "_" + (kyakushitsu.HasValue ? kyakushitsu.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : "None");
        CourseKeyStats db = wakubanKyakushitsuStats.GetValueOrDefault(statsKey);
        S("wakuban_kyakushitsu_fukusho_ratio_smoothed_50", db?.FukushoRatioSmoothed ?? 0d);
        S("wakuban_kyakushitsu_fukusho_ratio_z_score_50", db?.FukushoRatioZ ?? 0d);

        double? pci = IdentityFeatureCalculator.PciOf(p);
        S("pci", pci);
        S("pci3", p.Derived?.Pci3);
        S("rpci", p.Derived?.Rpci);

        S("high_pace_senko", p.Derived?.HighPaceSenko);
        S("slow_pace_oikomi", p.Derived?.SlowPaceOikomi);
        S("high_pace_disadvantage", p.Derived?.HighPaceDisadvantage);
        S("slow_pace_disadvantage", p.Derived?.SlowPaceDisadvantage);
        S("corner3_inner_order", p.Derived?.Corner3InnerOrder);
        S("corner4_inner_order", p.Derived?.Corner4InnerOrder);
        S("corner4_abreast_count", p.Derived?.Corner4AbreastCount);
        int? abreast = p.Derived?.Corner4AbreastCount;
        // 1 when at least three ran abreast at the fourth corner and this horse's inner order
        // equals that count. Derived is non-null here because abreast has a value.
        S("corner4_outer", abreast.HasValue ? (abreast.Value >= 3 && p.Derived!.Corner4InnerOrder == abreast.Value ? 1 : 0) : null);
        S("race_level_result", p.Race?.Level?.ResultLevel);
        S("race_level_member", p.Race?.Level?.MemberLevel);

        // Pace bands split at 48, 50, 53 and 56. With no PCI every comparison is false, so all
        // five flags are 0, not null.
        S("pci_pace_h", pci < 48 ? 1 : 0);
        S("pci_pace_mh", pci >= 48 && pci < 50 ? 1 : 0);
        S("pci_pace_m", pci >= 50 && pci < 53 ? 1 : 0);
        S("pci_pace_ms", pci >= 53 && pci < 56 ? 1 : 0);
        S("pci_pace_s", pci >= 56 ? 1 : 0);

        CommentFlags? commentFlags = p.CommentFlags;
        // Without comment flags all four flags are null.
        S("is_deokure", commentFlags.HasValue ? (commentFlags.GetValueOrDefault().Deokure ? 1 : 0) : null);
        S("is_no_dash", commentFlags.HasValue ? (commentFlags.GetValueOrDefault().NoDash ? 1 : 0) : null);
        S("is_start_disadvantage", commentFlags.HasValue ? (commentFlags.GetValueOrDefault().StartDisadvantage ? 1 : 0) : null);
        S("is_disadvantage", commentFlags.HasValue ? (commentFlags.GetValueOrDefault().Disadvantage ? 1 : 0) : null);
    }

    /// <summary>コーナー順位（00/99/空 は無効）。</summary>
    internal static int? CornerOf(Corner corner, int c)
    {
        string text = corner.Code(c).Trim();
        // Positions "00" and "99", blanks and non-digit text are treated as no position.
        return text == "" || text == "00" || text == "99" || !VoText.IsDigits(text) ? null : VoText.ToInt(text);
    }

    /// <summary>
    /// Builds the condition/grade value whose JudgeChange result is written as
    /// grade_jouken_changed.
    /// </summary>
    private static KeibaWebRules.Jouken JoukenOf(Race r)
        => KeibaWebRules.Jouken.Create(r.Joken.JokenCode, r.Joken.GradeCode);

    /// <summary>
    /// Per-run feature keys. Their order fixes the column order in Names, and they are the keys
    /// null-filled for a missing run.
    /// </summary>
    private static readonly string[] Keys =
    {
        "baba", "bataiju", "bataiju_zougen", "corner1_ratio", "corner2_ratio", "corner3_ratio", "corner4_ratio",
        "days_to_current_race", "grade_code", "grade_jouken_changed", "hinba_only", "is_2sai", "is_3sai",
        "is_chokusen", "is_deokure", "is_disadvantage", "is_handicap", "is_no_dash", "is_start_disadvantage",
        "is_tokubetsu", "is_wakate", "jouken_code", "kinryo", "kinryo_avg", "kinryo_avg_diff", "kishu_rank",
        "kishu_rank_diff", "kyakushitsu", "kyori", "kyori_diff", "minarai_code", "pci", "place_code",
        "place_first_corner_kyori", "place_homestretch", "place_homestretch_slope", "place_shiba_start_kyori",
        "place_slope", "place_type", "race_interval", "ri", "ri_diff", "ri_race_effect", "fi", "fi_diff",
        "fi_race_effect", "li", "li_diff", "li_race_effect", "sex_changed", "is_same_place", "is_same_track",
        "is_same_place_same_track", "is_same_track_same_kyori", "is_same_place_same_track_same_kyori",
        "high_pace_senko", "slow_pace_oikomi", "high_pace_disadvantage", "slow_pace_disadvantage",
        "corner3_inner_order", "corner4_inner_order", "corner4_abreast_count", "corner4_outer",
        "race_level_result", "race_level_member", "time_diff_under_05", "touroku_tousu", "track", "track_baba",
        "track_changed", "umaban_advantage", "wakuban_kyakushitsu_fukusho_ratio_smoothed_50",
        "wakuban_kyakushitsu_fukusho_ratio_z_score_50", "race_code", "month", "wakuban", "umaban", "umaban_ratio",
        "corner1", "corner2", "corner3", "corner4", "corner1_2_diff", "corner2_3_diff", "corner3_4_diff",
        "corner4_chakujun_diff", "corner1_2_diff_ratio", "corner2_3_diff_ratio", "corner3_4_diff_ratio",
        "corner4_chakujun_diff_ratio", "yasumiake", "yasumiake_long", "chakujun", "chakujun_ratio", "ninki",
        "ninki_ratio", "ninki_chakujun_diff", "ninki_chakujun_ratio_diff", "odds", "kishu_code", "time_diff",
        "time_diff_ratio", "position_change_pattern", "track_baba_kyakushitsu", "wakuban_kyakushitsu",
        "track_wakuban_kyakushitsu", "place_track_wakuban_kyakushitsu", "pci3", "rpci", "pci_pace_h",
        "pci_pace_mh", "pci_pace_m", "pci_pace_ms", "pci_pace_s"
    };

    /// <summary>
    /// Per-race lookup tables from the race's course analytics: gate number to place-rate Z score,
    /// and "bracket_style" to full statistics.
    /// </summary>
    private sealed class CourseZ
    {
        public readonly Dictionary<string, double?> Umaban = new();
        public readonly Dictionary<string, CourseKeyStats> WakubanKyakushitsu = new();

        public static CourseZ Of(CourseAnalytics a)
        {
            CourseZ z = new CourseZ();
            // Without analytics both maps stay empty, so every lookup in Set falls back to 0.
            if (a == null) return z;
            CourseKeyStats[] u = a.UmabanStats;
            // The key lists and stats arrays are read as parallel arrays by index: entry i of
            // Umaban pairs with UmabanStats[i].
            for (int i = 0; i < a.Umaban.Count; i++) z.Umaban[a.Umaban[i].Item1] = u[i].FukushoRatioZ;
            CourseKeyStats[] wk = a.WakubanKyakushitsuStats;
            // The key joins the two tuple parts with "_", matching statsKey in Set.
            for (int i = 0; i < a.WakubanKyakushitsu.Count; i++)
                z.WakubanKyakushitsu[$"{a.WakubanKyakushitsu[i].Item1}_{a.WakubanKyakushitsu[i].Item2}"] = wk[i];
            return z;
        }
    }
}
