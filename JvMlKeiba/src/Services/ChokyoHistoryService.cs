/*
 * Builds per-horse training histories: hill-course records get deviation scores and are merged
 * with race results from the horse service, while wood-course records are only sorted. Both lists
 * put the newest record first, using ordinal string order on date and then time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.Services;

/// <summary>
/// 調教（坂路・ウッド）の履歴処理。
/// </summary>
public sealed class ChokyoHistoryService
{
    private readonly ChokyoService _chokyo;
    private readonly UmaService _uma;

    public ChokyoHistoryService(ChokyoService chokyo, UmaService uma)
    {
        _chokyo = chokyo;
        _uma = uma;
    }

    /// <summary>坂路履歴の表示用リストを作る。履歴の期間内の競走も日付順に並べる。</summary>
    public List<HanroTimelineItem> BuildHanroTimeline(string umaCode)
    {
        // Dates and times are compared as ordinal strings, so the newest date comes first, and
        // within a day the latest time comes first.
        var timeline = _chokyo.GetHanroByUmaCode(umaCode)
            .OrderByDescending(h => h.ChokyoDate, StringComparer.Ordinal).ThenByDescending(h => h.ChokyoTime, StringComparer.Ordinal)
            .Select(h =>
            {
                // The daily stats may be null, and the null-conditional passes null into
                // ChokyoHensachi.Of for both the 4F score and the lap score.
                var stats = _chokyo.GetHanroDailyStats(h.ChokyoDate, h.TcKubun.Code);
                var (hanro4, lap1) = HanroDailyStats.OikiriHensachiOf(h, _chokyo.GetHanroOikiriStats(h.ChokyoDate, h.TcKubun.Code));
                return new HanroTimelineItem { Date = h.ChokyoDate, Hanro = h, Haron4Hensachi = ChokyoHensachi.Of(h.HaronTime4.Seconds, stats?.Haron4), Lap1Hensachi = ChokyoHensachi.Of(h.LapTime1.Seconds, stats?.Lap1), OikiriHaron4Hensachi = hanro4, OikiriLap1Hensachi = lap1 };
            }).ToList();

        // The early return stops the code below from indexing an empty list, so a horse with no
        // hill records gets no races either.
        if (timeline.Count == 0)
            return timeline;
        // Because the list is sorted newest first, the last item holds the oldest date and the
        // first item holds the newest.
        var (oldest, newest) = (timeline[^1].Date, timeline[0].Date);

        // A race is added only if its date falls within the inclusive span of the horse's training
        // dates.
        timeline.AddRange(_uma.BuildResultRaces(umaCode)
            .Where(r => string.CompareOrdinal(r.RaceCode.RaceDate, oldest) >= 0 && string.CompareOrdinal(r.RaceCode.RaceDate, newest) <= 0)
            .Select(r => new HanroTimelineItem { Date = r.RaceCode.RaceDate, Race = r }));

        // The re-sort uses the date only and LINQ ordering is stable, so same-day training keeps
        // its time order and any race that day follows it.
        return timeline.OrderByDescending(i => i.Date, StringComparer.Ordinal).ToList();
    }

    /// <summary>ウッドコース履歴。</summary>
    public List<Wood> GetWoodHistory(string umaCode)
    {
        return _chokyo.GetWoodByUmaCode(umaCode)
            .OrderByDescending(w => w.ChokyoDate, StringComparer.Ordinal).ThenByDescending(w => w.ChokyoTime, StringComparer.Ordinal)
            .ToList();
    }
}
