/*
 * Builds training lists by date, by trainer or by horse, plus a per-horse lap graph. Every item
 * gets deviation scores. Items built through Fill also get their horse and their next JRA race.
 * Fill looks up those races in one pass: FindRuns walks every race date from the earliest item
 * date to the latest item date plus NextRaceDays, and collects the entries of the listed horses,
 * which are then matched per item in memory. The date navigation helpers binary-search an
 * ascending list of the dates that have hill or wood daily stats. That list is rebuilt on every
 * call.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JvMlKeiba.Services;

/// <summary>
/// 調教（坂路・WC）一覧の組み立て。
/// 調教1件ごとに偏差値と、次のJRA競走（この調教の翌日から <see cref="NextRaceDays"/> 日以内）を付ける。
/// <see cref="RaceService.GetNeighborRaceDate(string, bool, bool, bool)"/> と
/// <see cref="JvMlKeiba.Repository.RaceUmaRepository.FindByRaceDate(string?, string?)"/> で想定期間の
/// 競走をまとめて取り、馬ごとにメモリ上で照合する。
/// </summary>
public sealed class ChokyoListService
{
    /// <summary>この日数内の競走を次走探しの対象にする</summary>
    public const int NextRaceDays = 14;

    private readonly ChokyoService _chokyo;
    private readonly UmaService _uma;
    private readonly RaceService _race;
    private readonly RaceUmaRepository _raceUmaRepository;

    public ChokyoListService(ChokyoService chokyo, UmaService uma, RaceService race, RaceUmaRepository raceUmaRepository)
    {
        _chokyo = chokyo;
        _uma = uma;
        _race = race;
        _raceUmaRepository = raceUmaRepository;
    }

    /// <summary>隣の調教日。戻る/進む用。</summary>
    public string? GetNeighborChokyoDate(string date, bool forward)
    {
        var dates = ChokyoDates();
        // BinarySearch returns a found index, or the complement of the next larger index. With
        // dates [0101, 0108, 0115] and input 0110 it returns ~2, so moving forward gives 0115
        // (index 2) and moving back gives 0108 (index 1).
        var i = dates.BinarySearch(date, StringComparer.Ordinal);
        var j = i >= 0 ? (forward ? i + 1 : i - 1) : (forward ? ~i : ~i - 1);
        // Stepping past either end of the list yields null.
        return j is >= 0 && j < dates.Count ? dates[j] : null;
    }

    /// <summary>指定日以前の直近の調教日。</summary>
    public string? GetLatestChokyoDate(string date)
    {
        var dates = ChokyoDates();
        var i = dates.BinarySearch(date, StringComparer.Ordinal);
        // For an input date that is not in the list, ~i - 1 is the latest date before it. For an
        // input date in the list, that date is returned itself.
        var j = i >= 0 ? i : ~i - 1;
        return j >= 0 ? dates[j] : date;   // 直近が無くても、指定した日付は選べる
    }

    /// <summary>調教日のリスト（昇順）。</summary>
    private List<string> ChokyoDates()
        => _chokyo.GetAllHanroDailyStats().Select(s => s.ChokyoDate)
            .Concat(_chokyo.GetAllWoodDailyStats().Select(s => s.ChokyoDate))
            .Distinct().OrderBy(d => d, StringComparer.Ordinal).ToList();

    /// <summary>
    /// 指定日の調教をリストにする。馬はメソッド内で作った辞書にキャッシュする。
    /// </summary>
    public List<ChokyoListItem> BuildByDate(string chokyoDate)
    {
        // Hill items come before wood items, in the order the service returns them; this list is
        // not re-sorted.
        var items = _chokyo.GetHanroByDate(chokyoDate).Select(h => new ChokyoListItem { Hanro = h })
            .Concat(_chokyo.GetWoodByDate(chokyoDate).Select(w => new ChokyoListItem { Wood = w })).ToList();
        Fill(items);
        return items;
    }

    /// <summary>
    /// 調教師の管理馬の調教を期間内でリストにし、調教日時の新しい順に並べる。
    /// </summary>
    public List<ChokyoListItem> BuildByChokyoshi(string chokyoshiCode, string fromDate, string toDate)
    {
        var codes = _uma.GetCodesByChokyoshi(chokyoshiCode);
        // The per-horse lists are flattened, then ordered newest first by date and then time.
        var items = _chokyo.GetHanroByUmaCodes(codes, fromDate, toDate).Values.SelectMany(l => l).Select(h => new ChokyoListItem { Hanro = h })
            .Concat(_chokyo.GetWoodByUmaCodes(codes, fromDate, toDate).Values.SelectMany(l => l).Select(w => new ChokyoListItem { Wood = w }))
            .OrderByDescending(i => i.Date, StringComparer.Ordinal).ThenByDescending(i => i.Time, StringComparer.Ordinal)
            .ToList();
        Fill(items);
        return items;
    }

    /// <summary>馬の履歴。調教だけでなく、最古の調教以降の競走も時系列に並べる。</summary>
    public List<ChokyoListItem> BuildByUmaCode(string umaCode)
    {
        // The horse is fetched once and shared by every item, so Fill is not needed here.
        var uma = _uma.GetByUmaCode(umaCode);
        var items = _chokyo.GetHanroByUmaCode(umaCode).Select(h => new ChokyoListItem { Hanro = h, Uma = uma })
            .Concat(_chokyo.GetWoodByUmaCode(umaCode).Select(w => new ChokyoListItem { Wood = w, Uma = uma }))
            .OrderByDescending(i => i.Date, StringComparer.Ordinal).ThenByDescending(i => i.Time, StringComparer.Ordinal)
            .ToList();
        if (items.Count == 0)
            return items;

        // Only scores are filled, so these items get no NextRace.
        foreach (var item in items)
            FillHensachi(item);
        var oldest = items[^1].Date;
        // Races are kept from the oldest training date onward with no upper bound, so races after
        // the latest training are included too.
        items.AddRange(_uma.BuildResultRaces(umaCode).Where(r => string.CompareOrdinal(r.RaceCode.RaceDate, oldest) >= 0).Select(r => new ChokyoListItem { Race = r, Uma = uma }));
        // Ordering is stable on date alone, so same-day training keeps its time order ahead of
        // that day's race.
        return items.OrderByDescending(i => i.Date, StringComparer.Ordinal).ToList();
    }

    /// <summary>馬ごとのラップグラフ用。</summary>
    public ChokyoLapGraph BuildLapGraph(string umaCode)
    {
        var items = BuildByUmaCode(umaCode);
        var graph = new ChokyoLapGraph { Works = items.Where(i => !i.IsRace).ToList() };

        // JRAで複勝圏に入った競走ごとに、その前の最終追い切りを記録する。
        foreach (var race in items.Where(i => i.IsRace && i.Race.RaceCode.Place.IsJra && i.Race.Chakujun.IsFukusho).Select(i => i.Race))
        {
            var work = FindFinalOikiri(graph.Works, race.RaceCode.RaceDate);
            // Races are visited newest first, so when two races share one final workout, the newer
            // race keeps it.
            if (work is not null && !graph.GoodFinals.ContainsKey(work))
                graph.GoodFinals[work] = race;
        }
        return graph;
    }

    /// <summary>対象競走の1〜7日前の追い切りから、4F偏差値が最も高いもの（同値ならタイムの速いもの）を探す。</summary>
    public static ChokyoListItem? FindFinalOikiri(IEnumerable<ChokyoListItem> works, string raceDate)
        => works.Where(w => w.IsOikiri)
            .Where(w => { var d = PreRaceChokyo.DaysBefore(w.Date, raceDate); return d is >= 1 and <= 7; })
            .OrderByDescending(w => w.Haron4Hensachi ?? double.MinValue).ThenBy(w => w.Haron(4).Seconds ?? double.MaxValue)
            .FirstOrDefault();

    private void Fill(List<ChokyoListItem> items, Dictionary<string, Uma>? umas = null)
    {
        // The cache is created per call unless the caller passes one in, so each horse code is
        // fetched at most once per call.
        umas ??= new Dictionary<string, Uma>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            FillHensachi(item);
            if (!umas.TryGetValue(item.UmaCode, out var u))
                umas[item.UmaCode] = u = _uma.GetByUmaCode(item.UmaCode);
            item.Uma = u;
        }
        // Min and Max throw on an empty sequence, so an empty list must return before this point.
        if (items.Count == 0)
            return;

        // この期間の競走をまとめて引き、馬ごとに照合する。
        var runs = FindRuns(items.Select(i => i.UmaCode).ToHashSet(StringComparer.Ordinal), items.Min(i => i.Date), Date8.AddDays(items.Max(i => i.Date), NextRaceDays));
        foreach (var item in items)
        {
            var last = Date8.AddDays(item.Date, NextRaceDays);
            // A race counts only if it falls strictly after the training date and at or before the
            // computed last date. Each list is in visit order, so FirstOrDefault returns the
            // earliest such race.
            item.NextRace = runs.GetValueOrDefault(item.UmaCode)?.FirstOrDefault(r => string.CompareOrdinal(r.RaceCode.RaceDate, item.Date) > 0 && string.CompareOrdinal(r.RaceCode.RaceDate, last) <= 0);
        }
    }

    /// <summary>調教の偏差値を求める。坂路は追い切り統計から、WCは日次統計とコースから求める。</summary>
    private void FillHensachi(ChokyoListItem item)
    {
        // Hill scores come only from the workout stats for that date and training centre.
        if (item.Hanro is { } hanro)
        {
            (item.Haron4Hensachi, item.Lap1Hensachi) = HanroDailyStats.OikiriHensachiOf(hanro, _chokyo.GetHanroOikiriStats(item.Date, item.TcKubun.Code));
        }
        else if (item.Wood is { } wood)
        {
            // Wood stats are keyed by date, training centre and course.
            var stats = _chokyo.GetWoodDailyStats(item.Date, item.TcKubun.Code, wood.Course);
            (item.Haron4Hensachi, item.Lap1Hensachi) = WoodDailyStats.HensachiOf(wood, stats);
        }
    }

    /// <summary>期間内のJRA競走から指定馬の出走を集める。馬ごとのリストは日付昇順。</summary>
    private Dictionary<string, List<RaceUma>> FindRuns(HashSet<string> umaCodes, string fromDate, string lastDate)
    {
        var runs = new Dictionary<string, List<RaceUma>>(StringComparer.Ordinal);
        // Race details are cached by race code, so each race is fetched only once even when
        // several listed horses ran in it.
        var races = new Dictionary<string, Race>(StringComparer.Ordinal);
        // The loop steps forward through race dates. It ends when no next date exists or when the
        // date passes lastDate.
        for (var date = _race.GetNeighborRaceDate(fromDate, true, true); date is not null && string.CompareOrdinal(date, lastDate) <= 0; date = _race.GetNeighborRaceDate(date, true, true))
            foreach (var r in _raceUmaRepository.FindByRaceDate(date))
                if (r.RaceCode.Place.IsJra && umaCodes.Contains(r.UmaCode))
                {
                    if (!races.TryGetValue(r.RaceCode.Value, out var race))
                        races[r.RaceCode.Value] = race = _race.GetByRaceCode(r.RaceCode);
                    // The shared race object is attached to each matched entry.
                    r.Race = race;
                    if (!runs.TryGetValue(r.UmaCode, out var list))
                        runs[r.UmaCode] = list = [];
                    // Entries are appended as the dates advance, which keeps each horse's list in
                    // ascending date order.
                    list.Add(r);
                }
        return runs;
    }
}
