/*
 * Walks every race date from January 1 of the year LookbackYears before the start year up to the
 * end date. For each horse it collects its runs in races where IsJraShibaDirtResult holds,
 * recording class, surface, race type, sex, finishing position and payouts. Payouts are looked up
 * only for dates on or after from, and only once per race. The table then receives only horses
 * whose code begins with a birth year no earlier than two years before the lookback start year,
 * and that have at least one run in the window.
 */
using System.Globalization;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// クラス滞在調査。開始日の年の 8 年前の 1 月 1 日から終了日までの JRA の芝・ダートのレースの出走を馬ごとに集め、
/// 期間内の出走には単勝・複勝の払戻金を添えて、期間内に出走した馬を表に入れる。
/// </summary>
public sealed class ClassStayService
{
    /// <summary>窓は開始日の年の 8 年前の 1 月 1 日から終了日まで。</summary>
    public const int LookbackYears = 8;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly HaraimodoshiRepository _haraimodoshiRepository;

    public ClassStayService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, HaraimodoshiRepository haraimodoshiRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _haraimodoshiRepository = haraimodoshiRepository;
    }

    /// <summary>
    /// 表を作る。<paramref name="cancelled"/> は開催日を 1 日ごとに確認し、中止されたら null を返す。
    /// </summary>
    public ClassStayTable? BuildTable(string from, string to, Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        // For example, from 20240601 gives startYear 2016, so the walk starts at 20160101 or at
        // the next race date after it.
        var startYear = int.Parse(from[..4], CultureInfo.InvariantCulture) - LookbackYears;
        var start = $"{startYear:D4}0101";
        var current = _raceRepository.FindByRaceDate(start).Count > 0 ? start : _raceRepository.FindNeighborRaceDate(start, true);
        Dictionary<string, List<(int classId, int shibaFlag, int mokutekiId, int sexId, int kakuteiChakujun, long tanshoPay, long fukushoPay, bool inWindow)>> runsByUma = new(StringComparer.Ordinal);
        while (current != null && string.CompareOrdinal(current, to) <= 0)
        {
            // Cancellation is checked once per date, and cancelling discards everything collected
            // so far.
            if (cancelled?.Invoke() == true) return null;
            progress?.Invoke(current);
            var inWindow = string.CompareOrdinal(current, from) >= 0;
            // Races are keyed by race code value so each runner can find its race; runners in
            // races not kept here are skipped below.
            Dictionary<string, Race> races = _raceRepository.FindByRaceDate(current).Where(r => r.IsJraShibaDirtResult).ToDictionary(r => r.RaceCode.Value);
            Dictionary<string, HaraimodoshiData?> haraimodoshiByRace = new();
            foreach (var uma in _raceUmaRepository.FindByRaceDate(current))
            {
                // 出走しなかった馬と対象外のレースの馬は数えない。
                if (uma.IsScratched || !races.TryGetValue(uma.RaceCode.Value, out var race)) continue;
                long tanshoPay = 0L, fukushoPay = 0L;
                if (inWindow)
                {
                    // The payout record is fetched once per race and cached for the date,
                    // including a null result.
                    if (!haraimodoshiByRace.TryGetValue(race.RaceCode.Value, out var haraimodoshi)) haraimodoshiByRace[race.RaceCode.Value] = haraimodoshi = _haraimodoshiRepository.FindByRaceCode(race.RaceCode);
                    var umaban = uma.Umaban.ToI;
                    tanshoPay = HaraimodoshiItem.PayOf(haraimodoshi?.Tansho, umaban);
                    fukushoPay = HaraimodoshiItem.PayOf(haraimodoshi?.Fukusho, umaban);
                }
                if (!runsByUma.TryGetValue(uma.UmaCode, out var runs)) runsByUma[uma.UmaCode] = runs = new();
                // The surface flag is 0 for turf and 1 otherwise. A finishing position of zero or
                // below is stored as 0.
                runs.Add((ClassStayTable.ClassOf(race.Joken.JokenCode), race.Track.IsShiba ? 0 : 1, ClassStayTable.ShubetsuOf(race.Shubetsu.Code), ClassStayTable.SexOf(uma.Sex.Code), Math.Max(uma.Chakujun.ToI, 0), tanshoPay, fukushoPay, inWindow));
            }
            current = _raceRepository.FindNeighborRaceDate(current, true);
        }
        ClassStayTable table = new();
        foreach (var (umaCode, runs) in runsByUma)
            if (umaCode.Length >= 4 && int.TryParse(umaCode.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var birthYear) && birthYear + 2 >= startYear)
                if (runs.Any(r => r.inWindow))
                    table.AddUma(runs);
        return table;
    }
}
