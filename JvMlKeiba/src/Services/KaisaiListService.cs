/*
 * Builds race-meeting list data from the race repository, keyed by race date and place code.
 * BuildByYear groups a year's non-cancelled JRA races into one KaisaiDay per group. Both
 * BuildRaceResults overloads turn races into RaceResult objects, then pass them through
 * AttachTopDetails, which adds payout, comment, level, jockey analytics and pedigree data in
 * place. The remaining public methods move between meetings by date and place code. Ketto and
 * RaceLevels are optional settable properties; when either is null, only keito lookup or level
 * attachment is skipped.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;
using System.Linq;

namespace JvMlKeiba.Services;

/// <summary>
/// 開催一覧の組み立て — JRA 中央のレース群を日付×競馬場で束ね、
/// 1 日 1 行の 開催日 / 競馬場 / 開催数 / メインレース / 勝ち馬 DTO 列にする
/// </summary>
public sealed class KaisaiListService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly KishuAnalyticsRepository _kishuAnalyticsRepository;
    private readonly UmaRepository _umaRepository;
    private readonly HaraimodoshiRepository _haraimodoshiRepository;
    private readonly RaceCommentRepository _raceCommentRepository;

    /// <summary>
    /// When null, AttachTopDetails sets FKeito and MfKeito to null, because the finder it uses is
    /// null.
    /// </summary>
    public KettoService? Ketto { get; set; }

    /// <summary>
    /// When null, AttachTopDetails leaves every RaceResult.Level unchanged.
    /// </summary>
    public RaceLevelRepository? RaceLevels { get; set; }

    public KaisaiListService(
        RaceRepository raceRepository,
        RaceUmaRepository raceUmaRepository,
        KishuAnalyticsRepository kishuAnalyticsRepository,
        UmaRepository umaRepository,
        HaraimodoshiRepository haraimodoshiRepository,
        RaceCommentRepository raceCommentRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _kishuAnalyticsRepository = kishuAnalyticsRepository;
        _umaRepository = umaRepository;
        _haraimodoshiRepository = haraimodoshiRepository;
        _raceCommentRepository = raceCommentRepository;
    }

    /// <summary>
    /// 指定年の開催日×競馬場の DTO 列を作る。
    /// RACE テーブルの有効な JRA レースを 日付×競馬場 で束ね、
    /// 1 日 1 行の <see cref="KaisaiDay"/> にして新しい順で返す
    /// </summary>
    public System.Collections.Generic.List<KaisaiDay> BuildByYear(int year)
    {
        var days = new System.Collections.Generic.List<KaisaiDay>();
        var races = _raceRepository.FindByYear(year)
            .Where(r => r.RaceCode.Place.IsJra && !r.DataKubun.IsCancelled);
        // Races sharing the first ten characters of the race code value, compared ordinally, form
        // one row; a code shorter than ten characters would throw here.
        foreach (var kaisai in races.GroupBy(
                     r => r.RaceCode.Value[..10],
                     System.StringComparer.Ordinal))
        {
            var all = kaisai.ToList();
            var main = MainRaceRule.Pick(all);
            // メインレースの 1 着馬を採る（同着なら馬番の若い馬）
            var winner = _raceUmaRepository.FindByRaceCode(main.RaceCode)
                .Where(h => h.Chakujun.IsWin)
                .OrderBy(h => h.Umaban.Code, System.StringComparer.Ordinal)
                .FirstOrDefault();
            // The row's date, place, Kaiji and Nichiji come from the main race, not from the group
            // key. With no winning finisher, winner is null and the name and code become empty
            // strings, but the row is still added.
            days.Add(new KaisaiDay
            {
                RaceDate = main.RaceCode.RaceDate,
                Place = main.RaceCode.Place,
                Kaiji = main.RaceCode.Kaiji,
                Nichiji = main.RaceCode.Nichiji,
                RaceCount = all.Count,
                MainRace = main,
                WinnerName = winner?.UmaName ?? "",
                WinnerCode = winner?.UmaCode ?? "",
            });
        }
        // Newest date first by ordinal string compare, which sorts fixed-width yyyymmdd strings
        // chronologically; rows on the same date are ordered by ascending place code.
        return days
            .OrderByDescending(d => d.RaceDate, System.StringComparer.Ordinal)
            .ThenBy(d => d.Place.Code, System.StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// 開催日×競馬場の全レースをレース番号順に 結果 DTO 列にする
    /// </summary>
    public System.Collections.Generic.List<RaceResult> BuildRaceResults(
        string raceDate, string placeCode)
    {
        var results = new System.Collections.Generic.List<RaceResult>();
        // Unlike BuildByYear, there is no JRA or cancellation filter here; races are matched only
        // on exact place code and ordered by race number.
        foreach (var race in _raceRepository.FindByRaceDate(raceDate)
                     .Where(r => r.RaceCode.Place.Code == placeCode)
                     .OrderBy(r => r.RaceCode.RaceNumber))
        {
            // Makes one horse query per race.
            results.Add(RaceResult.Of(race, _raceUmaRepository.FindByRaceCode(race.RaceCode)));
        }
        AttachTopDetails(results);
        return results;
    }

    /// <summary>渡されたレース列を 結果 DTO 列にし、<see cref="RaceResult.Top"/> などの詳細を付ける</summary>
    public System.Collections.Generic.List<RaceResult> BuildRaceResults(
        System.Collections.Generic.IEnumerable<Race> races)
    {
        // Keeps the input order; ToList runs every horse query before details are attached.
        var results = races.Select(race =>
                RaceResult.Of(race, _raceUmaRepository.FindByRaceCode(race.RaceCode)))
            .ToList();
        AttachTopDetails(results);
        return results;
    }

    /// <summary>
    /// レース結果 DTO 列に払戻・レースコメント・レースレベルを付け、
    /// 上位馬（<see cref="RaceResult.Top"/>）に騎手分析と血統（父・母父とその系統）を付ける
    /// </summary>
    private void AttachTopDetails(System.Collections.Generic.IReadOnlyList<RaceResult> results)
    {
        foreach (var r in results)
        {
            r.Haraimodoshi = _haraimodoshiRepository.FindByRaceCode(r.Race.RaceCode);
            // Never null, because FindRaceComment supplies an empty record when no row exists.
            r.RaceComment = FindRaceComment(r.Race.RaceCode);
        }

        if (RaceLevels != null)
        {
            // The disposable from KeepOpen covers all level lookups and is disposed when this
            // block ends.
            using var raceLevelsTx = RaceLevels.KeepOpen();
            foreach (var r in results)
            {
                r.Level = RaceLevels.FindByRaceCode(r.Race.RaceCode);
            }
        }

        using (_kishuAnalyticsRepository.KeepOpen())
        {
            // Top may contain null entries; these and horses with an empty KishuCode are skipped,
            // so their KishuAnalytics keeps its prior value. Analytics are looked up by the
            // horse's own race date.
            foreach (var horse in results.SelectMany(r => r.Top)
                         .Where(h => h != null && h.KishuCode != ""))
            {
                horse!.KishuAnalytics = _kishuAnalyticsRepository.FindByRaceDateAndKishuCode(
                    horse.RaceCode.RaceDate, horse.KishuCode);
            }
        }

        // One finder is created and reused for every horse; it is null when Ketto is null.
        var keitoFinder = Ketto?.CreateKeitoFinder();
        foreach (var horse in results.SelectMany(r => r.Top).Where(h => h != null))
        {
            // 父・母父は馬マスタの値で上書きし、系統は KettoService があれば引く
            var pedigree = _umaRepository.FindByUmaCode(horse!.UmaCode);
            // A horse with no master row keeps whatever F/Mf codes, names and keito it already
            // had.
            if (pedigree != null)
            {
                horse.FCode = pedigree.FCode;
                horse.MfCode = pedigree.MfCode;
                horse.FName = pedigree.FName;
                horse.MfName = pedigree.MfName;
                horse.FKeito = keitoFinder?.Find(pedigree.FCode);
                horse.MfKeito = keitoFinder?.Find(pedigree.MfCode);
            }
        }
    }

    /// <summary>
    /// レースコメントを引く。行がないレースは RACE_CODE のみの新規レコードを返す
    /// </summary>
    public RaceComment FindRaceComment(RaceCode raceCode)
    {
        // The fallback record is only built here, not saved.
        return _raceCommentRepository.FindByRaceCode(raceCode) ?? new RaceComment { RaceCode = raceCode };
    }

    /// <summary>
    /// 隣の開催（開催日送りで使う）を競馬場つきで返す。
    /// 同じ日の別競馬場を先に見て、無ければ隣の開催日を最大 400 回たどって
    /// 有効な JRA レースのある日を競馬場つきで返す。見つからなければ null
    /// </summary>
    public (string RaceDate, string PlaceCode)? GetNeighborKaisai(
        string raceDate, string placeCode, bool forward)
    {
        // Same-day codes are in ascending order. Forward takes the largest code below the current
        // one, backward the smallest above. With places 01, 05 and 09 and current 05, forward
        // gives 01 and backward gives 09.
        var sameDay = PlaceCodesOf(raceDate);
        var sameDayPlace = forward
            ? sameDay.Where(c => string.CompareOrdinal(c, placeCode) < 0).LastOrDefault()
            : sameDay.Where(c => string.CompareOrdinal(c, placeCode) > 0).FirstOrDefault();
        if (sameDayPlace != null)
        {
            return (raceDate, sameDayPlace);
        }

        var date = raceDate;
        // At most 400 neighbor dates are tried. Dates with no non-cancelled JRA race are passed
        // over, and exhausting the limit returns null.
        for (var i = 0; i < 400; i++)
        {
            date = _raceRepository.FindNeighborRaceDate(date, forward);
            if (date == null)
            {
                return null;
            }
            var places = PlaceCodesOf(date);
            if (places.Count > 0)
            {
                // On a new date, forward starts from the highest code, so that later forward calls
                // continue downward through that day.
                return (date, forward ? places[^1] : places[0]);
            }
        }
        return null;
    }

    /// <summary>
    /// 指定開催の第 1 日目の日付（同じ年・同じ競馬場・同じ回の開催をさかのぼった先頭日）を返す
    /// </summary>
    public string GetKaisaiFirstDate(string raceDate, string placeCode)
    {
        // Returns the Kaiji of the first non-cancelled race at this place on the date, or null if
        // there is none; JRA membership is not checked here.
        int? Kaiji(string date) => _raceRepository.FindByRaceDate(date)
            .Where(r => r.RaceCode.Place.Code == placeCode && !r.DataKubun.IsCancelled)
            .Select(r => (int?)r.RaceCode.Kaiji)
            .FirstOrDefault();

        var anchor = Kaiji(raceDate);
        if (anchor == null)
        {
            return raceDate;
        }
        var first = raceDate;
        var date = raceDate;
        // Walks back through at most 60 earlier race dates. It stops at a year change, at the end
        // of the data, or at a different Kaiji. Dates with no race at this place are skipped
        // without stopping. With anchor 3 and earlier dates giving 3, none, 3, 2, the earliest
        // date giving 3 is returned.
        for (var i = 0; i < 60; i++)
        {
            date = _raceRepository.FindNeighborRaceDate(date, forward: false);
            // The year is compared by the first four characters of each date.
            if (date == null || date[..4] != raceDate[..4])
            {
                break;
            }
            var kaiji = Kaiji(date);
            if (kaiji == null)
            {
                continue;
            }
            if (kaiji != anchor)
            {
                break;
            }
            first = date;
        }
        return first;
    }

    /// <summary>
    /// 指定開催日に RACE テーブルの有効な JRA レースがある競馬場コード（コード昇順）を返す
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> GetPlaceCodes(string raceDate)
    {
        return PlaceCodesOf(raceDate);
    }

    private System.Collections.Generic.List<string> PlaceCodesOf(string raceDate)
    {
        return _raceRepository.FindByRaceDate(raceDate)
            .Where(r => r.RaceCode.Place.IsJra && !r.DataKubun.IsCancelled)
            .Select(r => r.RaceCode.Place.Code)
            .Distinct()
            .OrderBy(c => c, System.StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>RACE テーブルの最小 / 最大年（空なら現在年、開催一覧の 年 コンボの年範囲用）</summary>
    public (int min, int max) GetYearRange()
    {
        // The all-zero and all-nine date strings make the neighbor lookup return the earliest and
        // latest race dates; each end falls back to the current year on its own.
        var min = _raceRepository.FindNeighborRaceDate("00000000", forward: true);
        var max = _raceRepository.FindNeighborRaceDate("99999999", forward: false);
        var now = System.DateTime.Today.Year;
        return (min != null ? int.Parse(min[..4], System.Globalization.CultureInfo.InvariantCulture) : now,
            max != null ? int.Parse(max[..4], System.Globalization.CultureInfo.InvariantCulture) : now);
    }
}
