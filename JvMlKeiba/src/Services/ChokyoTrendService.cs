/*
 * Collects a trainer's runners from the search service and keeps only those in JRA races. It then
 * fetches all of their training works in one call and sorts each run into one of two lists. A run
 * with a finishing position feeds the trend. A run without one, dated today or later, goes into
 * the upcoming list together with its difference from the trend. Progress and cancellation are
 * checked only on the null items the enumeration yields.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.Services;

/// <summary>
/// 調教師の管理馬の調教傾向。対象馬の検索と調教履歴の取得は RaceUmaSearchService と ChokyoService を使い、
/// 着順のある出走は傾向に、着順のない今日以降の出走は今後の出走として傾向との差を添えて並べる。
/// </summary>
public sealed class ChokyoTrendService
{
    private readonly RaceUmaSearchService _search;
    private readonly ChokyoService _chokyo;

    public ChokyoTrendService(RaceUmaSearchService search, ChokyoService chokyo)
    {
        _search = search;
        _chokyo = chokyo;
    }

    /// <summary>調教師の調教傾向を作る（<c>(result, cancelled)</c>）。対象は開始日以降の中央のレースの出走馬。</summary>
    public (ChokyoTrendResult result, bool cancelled) Build(string chokyoshiCode, string fromDate,
        Func<bool>? cancel = null, Action<string, int>? progress = null)
    {
        List<RaceUma> horses = new();
        var cancelled = false;
        var currentDate = "";
        RaceUmaSearchCondition condition = new()
        {
            ChokyoshiCode = chokyoshiCode,
            RaceDateFrom = fromDate,
        };
        // The enumeration runs inside the scope returned by KeepReading, and that scope is
        // disposed after the loop. The date callback keeps currentDate at the date last reached,
        // and the progress report uses it.
        using (_search.KeepReading())
            foreach (var item in _search.Enumerate(condition, d => currentDate = d))
            {
                // A null item is a checkpoint, not a horse. When it is cancelled, the loop stops,
                // but the horses already collected are still processed and returned with the
                // cancelled flag set.
                if (item == null)
                {
                    progress?.Invoke(currentDate, horses.Count);
                    if (cancel?.Invoke() == true)
                    {
                        cancelled = true;
                        break;
                    }
                    continue;
                }
                // 中央のレースに限る。
                if (item.RaceCode.Place.IsJra) horses.Add(item);
            }
        ChokyoTrendResult result = new();
        // When there are no JRA runners, the empty result is returned and ChokyoService is never
        // called.
        if (horses.Count == 0) return (result, cancelled);

        // 対象馬の調教を 1 回でまとめて取る（最初のレースの 28 日前から最後のレースの前日まで）。
        var from = horses.Min(h => h.RaceCode.RaceDate);
        var to = horses.Max(h => h.RaceCode.RaceDate);
        // For example, races on 20240310 and 20240420 request works from 20240211 to 20240419, for
        // every horse in one call.
        var worksByUma = _chokyo.BuildChokyoWorks(horses.Select(h => h.UmaCode), Date8.AddDays(from, -28), Date8.AddDays(to, -1));
        var today = Date8.ToDate8(DateTime.Today);
        List<(RaceUma uma, PreRaceChokyo pre)> upcoming = new();
        // Sorting by race code value with ordinal comparison fixes the order in which runs enter
        // the trend and the upcoming list.
        foreach (var race in horses.OrderBy(h => h.RaceCode.Value, StringComparer.Ordinal))
        {
            // 着順のある出走は傾向に、着順のない今日以降の出走は今後の出走に入れる。
            var pre = PreRaceChokyo.Build(race.RaceCode.RaceDate, worksByUma.GetValueOrDefault(race.UmaCode) ?? new List<ChokyoWork>());
            // A horse with no works gets an empty list. A run without a finishing position that is
            // dated before today goes into neither list.
            if (race.Chakujun.ToI > 0)
                result.Trend.Add(race, pre);
            else if (string.CompareOrdinal(race.RaceCode.RaceDate, today) >= 0)
                upcoming.Add((race, pre));
        }
        // Differences are computed only after every finished run has been added, so each upcoming
        // entry is compared with the complete trend.
        result.Upcoming = upcoming.Select(u => new ChokyoTrendEntry { Race = u.uma, Chokyo = u.pre, Difference = result.Trend.DifferenceOf(u.pre) }).ToList();
        return (result, cancelled);
    }
}
