/*
 * Builds per-race derived features for one horse from its rows in race-date order. Process picks
 * the rows dated inside the requested range. For each one it rescans the earlier rows to collect
 * the latest past entry, the non-scratched past runs and their JRA subset, plus JRA finish
 * tallies. Build fills a RaceUmaDerived from these. Previous-run flags and results come from the
 * latest past entry, while interval, same-condition and jockey counts come from non-scratched
 * runs. First-time and extreme-distance flags and running style are set for every output row, and
 * PCI values come from the supplied delegates.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Derived;

/// <summary>
/// レース_馬派生集計の計算。1 頭分の出走行を順に走査し、対象レースより手前で過去走として数える行から
/// 通算成績・変更フラグ・レース間隔・初条件フラグ・脚質などを 1 レースずつ算出する。
/// PCI 系は外部関数へ委譲する。
/// </summary>
public static class RaceUmaDerivedCalculator
{
    /// <summary>
    /// Distance cut in metres for the fallback check, which looks for a past run at least this much
    /// shorter than today's race.
    /// </summary>
    const int TanshukuShockerKyoriM = 400;
    /// <summary>
    /// Inclusive day window for finding a past run on the same track type.
    /// </summary>
    const int TanshukuShockerTrackDays = 210;

    /// PL: `calc_is_valid` の scr_ijo 条件。
    static bool IsValidResult(DerivedRow r) => !Chakujun(r).IsScratchedIjo;

    /// <summary>確定着順と異常区分から着順を作る。</summary>
    static Chakujun Chakujun(DerivedRow r) => new("", r.KakuteiJyuni, r.IJyoCD);

    /// <summary>着度数計算用の順位。</summary>
    static int? ChakudosuOrder(DerivedRow r) => Chakujun(r).ChakudosuOrder;

    /// <summary>場コードが空でなく、JRA 場コードかを返す。</summary>
    static bool IsJraRace(DerivedRow r) => r.JyoCD != "" && new Place(r.JyoCD).IsJra;

    /// <summary>レース_馬派生集計の計算本体。<paramref name="races"/> は 1 頭分の出走行でレース日昇順。
    /// <paramref name="startDate"/> 以上 <paramref name="endDate"/> 以下のレース日の行だけ結果に出力し、
    /// 過去走はそれより手前の行から作る。</summary>
    public static List<RaceUmaDerived> Process(
        IReadOnlyList<DerivedRow> races, string startDate, string endDate, Func<DerivedRow, double?> pci,
        Func<string, double?> pci3, Func<string, double?> rpci)
    {
        var results = new List<RaceUmaDerived>();
        for (var i = 0; i < races.Count; i++)
        {
            var r = races[i];
            // This is an ordinal string comparison, so startDate and endDate must use the same
            // date format as RaceDate. Rows outside the range are not output but still serve as
            // past runs for later rows.
            if (string.CompareOrdinal(startDate, r.RaceDate) > 0 || string.CompareOrdinal(r.RaceDate, endDate) > 0) continue;
            var totalRace = 0; var totalWin = 0; var totalRentai = 0; var totalFukusho = 0;
            var valid = new List<DerivedRow>();
            var validJra = new List<DerivedRow>();
            DerivedRow? prevEntry = null;
            // Every earlier row is rescanned for each output row, so a result depends only on rows
            // before index i in list order.
            for (var j = 0; j < i; j++)
            {
                var p = races[j];
                if (!p.CountsAsPast) continue;
                // prevEntry is the last earlier row that counts as past, even if its result is
                // scratched. The valid and validJra lists skip such rows.
                prevEntry = p;
                if (!IsValidResult(p)) continue;
                if (IsJraRace(p))
                {
                    // A JRA valid row without a chakudosu order still joins both lists but adds
                    // nothing to the totals. An order of 2 adds to the race, rentai and fukusho
                    // counts but not to wins.
                    if (ChakudosuOrder(p) is { } od)
                    {
                        totalRace++; if (od == 1) totalWin++; if (od is >= 1 and <= 2) totalRentai++; if (od is >= 1 and <= 3) totalFukusho++;
                    }
                    validJra.Add(p);
                }
                valid.Add(p);
            }
            results.Add(Build(r, prevEntry, valid, validJra, totalRace, totalWin, totalRentai, totalFukusho, pci(r), pci3(r.RaceCode), rpci(r.RaceCode)));
        }
        return results;
    }

    static RaceUmaDerived Build(DerivedRow current, DerivedRow? prevEntry, List<DerivedRow> pastValid, List<DerivedRow> pastValidJra,
        int totalRace, int totalWin, int totalRentai, int totalFukusho, double? pci, double? pci3, double? rpci)
    {
        var d = new RaceUmaDerived
        {
            RaceCode = new(current.RaceCode), UmaCode = current.KettoNum, RaceDate = current.RaceDate,
            TotalRaceCount = totalRace, TotalWinCount = totalWin, TotalRentaiCount = totalRentai, TotalFukushoCount = totalFukusho,
            Pci = pci, Pci3 = pci3, Rpci = rpci,
        };

        // Previous-run features use prevEntry, while the interval, same-condition and jockey
        // features use the valid runs. When every past run is scratched, only the first group gets
        // filled.
        if (prevEntry != null)
        {
            d.PrevRaceCode = prevEntry.RaceCode;
            CalcChangeFlags(d, current, prevEntry);
            CalcPrevResults(d, prevEntry);
            CalcTanshukuShocker(d, current, prevEntry, pastValid);
        }
        if (pastValid.Count > 0)
        {
            // The interval uses the last valid run, which can be older than prevEntry when the
            // latest past run was scratched.
            CalcInterval(d, current, pastValid[^1]);
            CalcSameConditionCounts(d, current, pastValidJra);
            CalcKishuFeatures(d, current, pastValid);
        }
        CalcFirstExtremeKyoriPlace(d, current, pastValid, pastValidJra);
        d.Kyakushitsu = CalcKyakushitsu(current);
        return d;
    }

    /// <summary>PL: `classify_kyakushitsu`。`kakutei_jyuni` が空・00・99 または非数値は NULL 扱い。</summary>
    static int? CalcKyakushitsu(DerivedRow r)
    {
        // A blank, "00", "99" or non-numeric finishing code gives no place. An unreadable field
        // size counts as 0.
        int? place = r.KakuteiJyuni is "" or "00" or "99" ? null : KeibaWebRules.SafeInt(r.KakuteiJyuni);
        var numTosu = KeibaWebRules.SafeInt(r.SyussoTosu) ?? 0;
        // When Kyakushitsu.Create returns null, the style is null.
        return Kyakushitsu.Create(new(r.Jyuni1c, r.Jyuni2c, r.Jyuni3c, r.Jyuni4c), place, numTosu)?.PatternId;
    }

    /// <summary>PL: `_first_extreme_kyori_place_from`。過去走のトラック種別・場・回り・距離と、
    /// レース自身のそれらを比べる。</summary>
    static void CalcFirstExtremeKyoriPlace(RaceUmaDerived d, DerivedRow current, List<DerivedRow> pastValid, List<DerivedRow> pastValidJra)
    {
        var currentKyori = KeibaWebRules.SafeInt(current.Kyori);
        var currentTrack = KeibaWebRules.TrackTypeName(current.TrackCD);
        var currentJyo = current.JyoCD;

        // IsFirstTrack checks all valid past runs, while the place, direction and distance flags
        // check JRA runs only. An unknown current track type makes the track-based flags null.
        d.IsFirstTrack = currentTrack == null ? null : (!pastValid.Any(p => KeibaWebRules.TrackTypeName(p.TrackCD) == currentTrack) ? 1 : 0);
        // This flag has no null case: with no JRA past runs it is 1.
        d.IsFirstPlace = !pastValidJra.Any(p => p.JyoCD == currentJyo) ? 1 : 0;
        d.IsFirstPlaceOnTrack = currentTrack == null ? null : (!pastValidJra.Any(p => KeibaWebRules.TrackTypeName(p.TrackCD) == currentTrack && p.JyoCD == currentJyo) ? 1 : 0);

        var direction = new Track(current.TrackCD).Direction;
        // Direction is judged only when the place code parses to 1 through 10 and the direction is
        // one of the two turn names. Otherwise the flag is null.
        var currentPlaceIsJra = int.TryParse(currentJyo, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var cj) && cj is >= 1 and <= 10;
        d.IsFirstDirectionOnTrack = currentTrack == null || !currentPlaceIsJra || direction is not ("右回り" or "左回り")
            ? null : (!pastValidJra.Any(p => KeibaWebRules.TrackTypeName(p.TrackCD) == currentTrack && new Track(p.TrackCD).Direction == direction) ? 1 : 0);

        if (currentTrack == null || currentKyori is null)
        {
            d.IsFirstKyoriOnTrack = d.IsLongestKyoriOnTrack = d.IsShortestKyoriOnTrack = null;
            return;
        }
        var pastKyoriOnTrack = new List<int>();
        foreach (var p in pastValidJra)
        {
            var pastTrack = KeibaWebRules.TrackTypeName(p.TrackCD);
            var pastKyori = KeibaWebRules.SafeInt(p.Kyori);
            if (pastTrack != null && pastKyori is int pk && pastTrack == currentTrack)
                pastKyoriOnTrack.Add(pk);
        }
        // With no JRA past run on this track type that has a readable distance, the race counts as
        // first, longest and shortest at once.
        if (pastKyoriOnTrack.Count == 0)
        {
            d.IsFirstKyoriOnTrack = d.IsLongestKyoriOnTrack = d.IsShortestKyoriOnTrack = 1;
            return;
        }
        var ck = currentKyori.Value;
        // The comparisons are strict. For 1600 against past runs of 1400 and 1800: first 1,
        // longest 0, shortest 0. Against 1400 and 1600: first 0, longest 0, shortest 0.
        d.IsFirstKyoriOnTrack = pastKyoriOnTrack.Any(k => k == ck) ? 0 : 1;
        d.IsLongestKyoriOnTrack = pastKyoriOnTrack.All(k => ck > k) ? 1 : 0;
        d.IsShortestKyoriOnTrack = pastKyoriOnTrack.All(k => ck < k) ? 1 : 0;
    }

    /// <summary>PL: `_move_features_from` の休み明け系。前走からの日数で判定する。</summary>
    static void CalcInterval(RaceUmaDerived d, DerivedRow current, DerivedRow prev)
    {
        var curDate = Date8.TryParse(current.RaceDate);
        var prevDate = Date8.TryParse(prev.RaceDate);
        // An unparseable date on either row returns before any interval field is assigned.
        if (curDate == null || prevDate == null) return;
        var days = (curDate.Value - prevDate.Value).Days;
        d.DaysSinceLastRace = days;
        // The thresholds are inclusive and nested: 150 days sets only Yasumiake, and 300 days sets
        // all three.
        d.Yasumiake = days >= 100 ? 1 : 0;
        d.YasumiakeLong = days >= 200 ? 1 : 0;
        d.YasumiakeVeryLong = days >= 300 ? 1 : 0;
        d.RotationCategory = RaceInterval.RotationCategoryOf(days);
    }

    /// <summary>PL: `is_sex_changed`。前走の性別コードが 1 で今走が 3 のとき変更とみなす。</summary>
    public static bool IsSexChanged(string sexCode, string prevSexCode) => prevSexCode is "1" && sexCode is "3";

    /// <summary>PL: `_move_features_from` の変更フラグ群。騎手・調教師はコード一致(99999 を除く)か、
    /// 正規化した略称の一致で同一とみなす。</summary>
    static void CalcChangeFlags(RaceUmaDerived d, DerivedRow current, DerivedRow prev)
    {
        // Matching codes mean the same jockey unless the code is "99999". Otherwise, equal
        // non-empty normalized short names also mean the same jockey.
        if (current.KisyuCode == prev.KisyuCode && current.KisyuCode != "99999")
            d.KishuChanged = 0;
        else
        {
            var curKishuName = KeibaWebRules.NormalizeKishuName(current.KisyuRyakusyo);
            var prevKishuName = KeibaWebRules.NormalizeKishuName(prev.KisyuRyakusyo);
            d.KishuChanged = curKishuName != "" && curKishuName == prevKishuName ? 0 : 1;
        }
        if (current.ChokyosiCode == prev.ChokyosiCode && current.ChokyosiCode != "99999")
            d.ChokyoshiChanged = 0;
        else
        {
            var curChokyoshiName = KeibaWebRules.NormalizeChokyoshiName(current.ChokyosiRyakusyo);
            var prevChokyoshiName = KeibaWebRules.NormalizeChokyoshiName(prev.ChokyosiRyakusyo);
            d.ChokyoshiChanged = curChokyoshiName != "" && curChokyoshiName == prevChokyoshiName ? 0 : 1;
        }

        var curTrackName = KeibaWebRules.TrackTypeName(current.TrackCD);
        var prevTrackName = KeibaWebRules.TrackTypeName(prev.TrackCD);
        // Null when either track type is unknown.
        d.TrackChanged = curTrackName == null || prevTrackName == null ? null : curTrackName != prevTrackName ? 1 : 0;

        var curKyori = KeibaWebRules.SafeInt(current.Kyori);
        var prevKyori = KeibaWebRules.SafeInt(prev.Kyori);
        // Signed difference: 1400 after 1800 gives -400.
        d.KyoriDiff = curKyori is null || prevKyori is null ? null : curKyori - prevKyori;

        var curJouken = KeibaWebRules.Jouken.Create(current.JyokenCD5, current.GradeCD);
        var prevJouken = KeibaWebRules.Jouken.Create(prev.JyokenCD5, prev.GradeCD);
        d.GradeJoukenChanged = curJouken.JudgeChange(prevJouken);
        d.BlinkerChanged = current.Blinker != prev.Blinker ? 1 : 0;
        d.SexChanged = IsSexChanged(current.SexCode, prev.SexCode) ? 1 : 0;

        var prevHinbaOnly = KeibaWebRules.IsHinbaOnly(prev.KigoCD);
        var curHinbaOnly = KeibaWebRules.IsHinbaOnly(current.KigoCD);
        // Both hinba flags stay unassigned when either hinba-only check yields null.
        if (prevHinbaOnly != null && curHinbaOnly != null)
        {
            d.HinbaOnlyToMixed = prevHinbaOnly == true && curHinbaOnly == false ? 1 : 0;
            d.MixedToHinbaOnly = prevHinbaOnly == false && curHinbaOnly == true ? 1 : 0;
        }

        var prevTokubetsu = prevJouken.IsTokubetsu;
        var curTokubetsu = curJouken.IsTokubetsu;
        // Any IsTokubetsu pair other than 1 then 0, or 0 then 1, gives 0 for both flags.
        d.TokubetsuToHiraba = prevTokubetsu == 1 && curTokubetsu == 0 ? 1 : 0;
        d.HirabaToTokubetsu = prevTokubetsu == 0 && curTokubetsu == 1 ? 1 : 0;
    }

    /// <summary>前走の着順・人気・オッズ・タイム・上り・コーナー順位・脚質・条件を転写する。</summary>
    static void CalcPrevResults(RaceUmaDerived d, DerivedRow prev)
    {
        d.PrevChakujun = prev.KakuteiJyuni;
        d.PrevNinki = prev.Ninki;
        d.PrevOdds = prev.Odds;
        d.PrevTime = prev.Time;
        d.PrevAgari = prev.HaronTimeL3;
        d.PrevTimeDiff = prev.TimeDiff;
        d.PrevCorner3 = prev.Jyuni3c;
        d.PrevCorner4 = prev.Jyuni4c;
        // Unlike the copied fields, the previous running style is derived from the 3rd and 4th
        // corner positions, the finish and NyusenTosu.
        d.PrevKyakushitsu = KeibaWebRules.KyakushitsuCategory(prev.Jyuni3c, prev.Jyuni4c, prev.KakuteiJyuni, prev.NyusenTosu);
        d.PrevJoukenCode = prev.JyokenCD5;
        d.PrevGradeCode = prev.GradeCD;
    }

    /// <summary>PL: `_move_features_from` の同距離±200m 帯 / 同条件帯のカウント。</summary>
    static void CalcSameConditionCounts(RaceUmaDerived d, DerivedRow current, List<DerivedRow> pastValidJra)
    {
        var currentKyori = KeibaWebRules.SafeInt(current.Kyori);
        int sameKyoriRangeCount = 0, sameKyoriRangeWinCount = 0, sameKyoriRangeFukushoCount = 0;
        int sameJoukenCount = 0, sameJoukenFukushoCount = 0, sameJouken3NinkiCount = 0;
        var currentJouken = KeibaWebRules.Jouken.Create(current.JyokenCD5, current.GradeCD);

        foreach (var p in pastValidJra)
        {
            var order = ChakudosuOrder(p);
            var pastNinki = KeibaWebRules.SafeInt(p.Ninki);
            var pastKyori = KeibaWebRules.SafeInt(p.Kyori);
            // The band is inclusive: for 1600, past runs of 1400 and 1800 count but 1850 does not.
            // An unreadable current distance skips the band for every run.
            if (currentKyori is not null && pastKyori is int pk && Math.Abs(currentKyori.Value - pk) <= 200)
            {
                sameKyoriRangeCount++;
                if (order == 1) sameKyoriRangeWinCount++;
                if (order is int od && od is >= 1 and <= 3) sameKyoriRangeFukushoCount++;
            }
            var moveIfPrev = currentJouken.JudgeChange(KeibaWebRules.Jouken.Create(p.JyokenCD5, p.GradeCD));
            // JudgeChange results 0 and 2 count as the same condition band. Within it, a past
            // popularity of 3 or better adds to sameJouken3NinkiCount.
            if (moveIfPrev is 0 or 2) // PL: moveIfPrev in (0, 2)
            {
                sameJoukenCount++;
                if (order is int od1 && od1 is >= 1 and <= 3) sameJoukenFukushoCount++;
                if (pastNinki is int nk && nk <= 3) sameJouken3NinkiCount++;
            }
        }
        d.SameKyoriRangeCount = sameKyoriRangeCount;
        d.SameKyoriRangeWinCount = sameKyoriRangeWinCount;
        d.SameKyoriRangeFukushoCount = sameKyoriRangeFukushoCount;
        d.SameJoukenCount = sameJoukenCount;
        d.SameJoukenFukushoCount = sameJoukenFukushoCount;
        d.SameJouken3NinkiCount = sameJouken3NinkiCount;
    }

    /// <summary>PL: `kishu_total_race_count` / `kishu_consecutive_race_count`。<paramref name="pastValid"/> はレース日順。</summary>
    static void CalcKishuFeatures(RaceUmaDerived d, DerivedRow current, List<DerivedRow> pastValid)
    {
        // Compares raw jockey codes only, without the name fallback used in CalcChangeFlags, and
        // includes non-JRA runs.
        d.KishuTotalRaceCount = pastValid.Count(r => r.KisyuCode == current.KisyuCode);
        int consecutive = 0;
        // Walks back from the latest valid run until the code differs. With codes A, B, A, A
        // before a ride by A, the total is 3 and the consecutive count is 2.
        for (var k = pastValid.Count - 1; k >= 0; k--)
        {
            if (pastValid[k].KisyuCode != current.KisyuCode) break;
            consecutive++;
        }
        d.KishuConsecutiveRaceCount = consecutive;
    }

    /// <summary>PL: `_move_features_from` の `tanshuku_shocker_flag`。障害以外の距離短縮で、前走 3 コーナー 5 番手以内、
    /// 過去に今走距離以下で連対または 400m 以上短い距離で 5 着以内があり、同トラック種別を 210 日以内に走っていれば 1。</summary>
    static void CalcTanshukuShocker(RaceUmaDerived d, DerivedRow current, DerivedRow prev, List<DerivedRow> pastValid)
    {
        var currentTrackName = KeibaWebRules.TrackTypeName(current.TrackCD);
        // A track type of "shougai" gives 0 before any other check.
        if (currentTrackName == "shougai") { d.TanshukuShocker = 0; return; }
        var curKyori = KeibaWebRules.SafeInt(current.Kyori);
        var prevKyori = KeibaWebRules.SafeInt(prev.Kyori);
        // The checks run in this order: a missing distance gives null, a distance that is not
        // shorter gives 0, and an unreadable or worse-than-5 previous 3rd-corner position gives 0.
        if (curKyori is null || prevKyori is null) { d.TanshukuShocker = null; return; }
        if (curKyori >= prevKyori) { d.TanshukuShocker = 0; return; }
        if (KeibaWebRules.SafeInt(prev.Jyuni3c) is not int pf3 || pf3 > 5) { d.TanshukuShocker = 0; return; }

        var hasEqualOrShorterKyori = pastValid.Any(p =>
        {
            var k = KeibaWebRules.SafeInt(p.Kyori);
            var order = ChakudosuOrder(p);
            // The first test looks for any valid past run at today's distance or shorter that
            // finished 1st or 2nd by chakudosu order.
            return k is int ki && ki <= curKyori && order is int o && o is >= 1 and <= 2;
        });
        if (!hasEqualOrShorterKyori)
        {
            // In the fallback, a 1600 race sets the threshold at 1200, and a past run of 1200 or
            // less finishing 1st to 5th qualifies. This test uses Chakujun.ToI instead of the
            // chakudosu order.
            var threshold = curKyori.Value - TanshukuShockerKyoriM;
            hasEqualOrShorterKyori = pastValid.Any(p =>
            {
                var k = KeibaWebRules.SafeInt(p.Kyori);
                var f = Chakujun(p).ToI;
                return k is int ki && ki <= threshold && f is >= 1 and <= 5;
            });
        }
        if (!hasEqualOrShorterKyori) { d.TanshukuShocker = 0; return; }

        // The null-track check comes after the distance checks, so an unknown track type can still
        // give 0 earlier on.
        if (currentTrackName == null) { d.TanshukuShocker = null; return; }
        var curDate = Date8.TryParse(current.RaceDate);
        if (curDate == null) { d.TanshukuShocker = null; return; }
        var within = false;
        // Scans back from the latest valid run for one on the same track type at most 210 days
        // earlier, skipping rows whose dates cannot be parsed.
        for (var k = pastValid.Count - 1; k >= 0; k--)
        {
            var p = pastValid[k];
            if (KeibaWebRules.TrackTypeName(p.TrackCD) != currentTrackName) continue;
            var pastDate = Date8.TryParse(p.RaceDate);
            if (pastDate == null) continue;
            if ((curDate.Value - pastDate.Value).Days <= TanshukuShockerTrackDays) { within = true; break; }
        }
        d.TanshukuShocker = within ? 1 : 0;
    }
}
