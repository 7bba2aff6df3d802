/*
 * For each race date in a range, computes rolling counts per trainer, per trainer and jockey pair,
 * and per trainer-derived category, and passes each day's rows to a sink. The sink either batches
 * the rows into the three repositories or collects them for checking. Run starts reading
 * WindowDays before the start date so the windows are already filled, and it emits rows only from
 * startDate on. A day's own entries are added to the windows only after its rows are filled.
 * ReadDay turns one date's JRA runners into window entries and also lists the trainers and pairs
 * that get a row. A separate scan finds computed dates on which a runner of a cancelled race has
 * no trainer row.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 調教師と「調教師＋騎手」の集計値（1年窓・73 条件）と調教師派生の集計値の計算と保存。
/// 中止のレースの馬と、中止・競走除外の馬は集計値の入力にしない。
/// </summary>
public sealed class ChokyoshiAnalyticsService
{
    /// <summary>
    /// This is the length of the rolling window in days, and also how far before startDate Run
    /// begins reading.
    /// </summary>
    public const int WindowDays = 365;
    /// <summary>
    /// The flush threshold counts trainer rows only. Pair rows and derived rows are saved with
    /// whatever has built up alongside them.
    /// </summary>
    private const int SaveBatchSize = 2000;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaDerivedRepository _derivedRepository;
    private readonly ChokyoshiAnalyticsRepository _chokyoshiRepository;
    private readonly ChokyoshiKishuAnalyticsRepository _chokyoshiKishuRepository;
    private readonly ChokyoshiDerivedAnalyticsRepository _chokyoshiDerivedRepository;

    public ChokyoshiAnalyticsService(
        RaceRepository raceRepository,
        RaceUmaRepository raceUmaRepository,
        RaceUmaDerivedRepository derivedRepository,
        ChokyoshiAnalyticsRepository chokyoshiRepository,
        ChokyoshiKishuAnalyticsRepository chokyoshiKishuRepository,
        ChokyoshiDerivedAnalyticsRepository chokyoshiDerivedRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _derivedRepository = derivedRepository;
        _chokyoshiRepository = chokyoshiRepository;
        _chokyoshiKishuRepository = chokyoshiKishuRepository;
        _chokyoshiDerivedRepository = chokyoshiDerivedRepository;
    }

    /// <summary>範囲内のレース開催日をすべて計算して保存する（調教師の集計値 2000 件ごとにまとめて保存する）。</summary>
    public ChokyoshiAnalyticsSaveResult SaveByRaceDateRange(
        string startDate,
        string endDate,
        Action<string>? progress,
        Func<bool>? cancelled)
    {
        // The three analytics repositories stay open for the whole run, across every batch save.
        using var keepChokyoshi = _chokyoshiRepository.KeepOpen();
        using var keepKishu = _chokyoshiKishuRepository.KeepOpen();
        using var keepDerived = _chokyoshiDerivedRepository.KeepOpen();

        DayResult batch = new();
        var saved = 0;
        var result = Run(
            startDate,
            endDate,
            day =>
            {
                batch.Chokyoshi.AddRange(day.Chokyoshi);
                batch.ChokyoshiKishu.AddRange(day.ChokyoshiKishu);
                batch.ChokyoshiDerived.AddRange(day.ChokyoshiDerived);
                // The check runs after a whole day has been appended. A batch can therefore exceed
                // 2000 rows, but one day's rows are never split between two saves.
                if (batch.Chokyoshi.Count >= SaveBatchSize) SaveBatch();
            },
            progress,
            cancelled);
        // This saves the remainder. A cancelled run still saves the days it has already computed.
        if (batch.Chokyoshi.Count > 0) SaveBatch();
        // SavedCount adds up only what the trainer repository's Save returns; the pair and derived
        // saves are not counted.
        result.SavedCount = saved;
        return result;

        void SaveBatch()
        {
            saved += _chokyoshiRepository.Save(batch.Chokyoshi);
            _chokyoshiKishuRepository.Save(batch.ChokyoshiKishu);
            _chokyoshiDerivedRepository.Save(batch.ChokyoshiDerived);
            // A new DayResult starts the next batch, so rows already saved are not passed to Save
            // again.
            batch = new DayResult();
        }
    }

    /// <summary>計算だけ行い保存しない。検証用に結果をすべて返す。</summary>
    public List<ChokyoshiAnalytics> CalculateByRaceDateRange(string startDate, string endDate)
    {
        List<ChokyoshiAnalytics> all = new();
        // With null progress and null cancel, these checking methods always run the whole range.
        Run(startDate, endDate, day => all.AddRange(day.Chokyoshi), null, null);
        return all;
    }

    public List<ChokyoshiKishuAnalytics> CalculateKishuByRaceDateRange(string startDate, string endDate)
    {
        List<ChokyoshiKishuAnalytics> all = new();
        Run(startDate, endDate, day => all.AddRange(day.ChokyoshiKishu), null, null);
        return all;
    }

    public List<ChokyoshiDerivedAnalytics> CalculateDerivedByRaceDateRange(string startDate, string endDate)
    {
        List<ChokyoshiDerivedAnalytics> all = new();
        Run(startDate, endDate, day => all.AddRange(day.ChokyoshiDerived), null, null);
        return all;
    }

    public bool HasAnyAnalytics() => _chokyoshiRepository.Count() > 0;

    /// <summary>
    /// 中止になった JRA のレースのうち、出走馬の調教師の集計値が欠けている計算済みの開催日。
    /// </summary>
    public List<string> FindDatesMissingCancelledChokyoshi(Action<string>? progress)
    {
        // The ordinal sorted set keeps each date once and returns the dates in ascending order.
        SortedSet<string> dates = new(StringComparer.Ordinal);
        // If there are no trainer rows at all, no date can count as computed, so the year scan is
        // skipped.
        if (!HasAnyAnalytics()) return dates.ToList();
        using var keep = _chokyoshiRepository.KeepOpen();
        // Years are scanned from 1986 through next year.
        for (var year = 1986; year <= DateTime.Today.Year + 1; year++)
        {
            progress?.Invoke($"中止のレースを検索しています… {year} 年");
            foreach (var race in _raceRepository.FindByYear(year))
            {
                if (!race.RaceCode.Place.IsJra || !race.DataKubun.IsCancelled) continue;
                var date = race.RaceCode.RaceDate;
                // Dates that are already listed, or that are not computed, skip the runner lookup.
                if (dates.Contains(date) || !IsComputedDate(date)) continue;
                // ReadDay puts trainers of cancelled races in the day's trainer list, so on a
                // computed date each of these runners is expected to have a trainer row. One
                // runner without a row is enough to list the date.
                if (_raceUmaRepository.FindByRaceCode(race.RaceCode)
                                      .Any(u => u.ChokyoshiCode != "" && _chokyoshiRepository.FindByRaceDateAndChokyoshiCode(date, u.ChokyoshiCode) == null))
                    dates.Add(date);
            }
        }
        return dates.ToList();
    }

    /// <summary>計算済みの開催日か（その日に集計値があるか、前後の開催日の両方に集計値がある）。</summary>
    private bool IsComputedDate(string date)
    {
        // A date with rows counts as computed. A date without rows also counts when both
        // neighbouring race dates have rows, which covers a date that produced nothing while the
        // dates around it did.
        if (_chokyoshiRepository.AnyOnRaceDate(date)) return true;
        var before = _raceRepository.FindNeighborRaceDate(date, false);
        var after = _raceRepository.FindNeighborRaceDate(date, true);
        return before != null && after != null && _chokyoshiRepository.AnyOnRaceDate(before) && _chokyoshiRepository.AnyOnRaceDate(after);
    }

    /// <summary>
    /// Drives all three windows date by date, hands each emitted day to the sink, and returns the
    /// date count and the cancel flag; SavedCount is left for the caller to set.
    /// </summary>
    private ChokyoshiAnalyticsSaveResult Run(string startDate, string endDate, Action<DayResult> sink, Action<string>? progress, Func<bool>? cancelled)
    {
        using var keepDerived = _derivedRepository.KeepOpen();
        ChokyoshiAnalyticsSaveResult result = new();
        AnalyticsWindow chokyoshiWindow = new(WindowDays, AnalyticsGroups.ChokyoshiCount);
        AnalyticsWindow chokyoshiKishuWindow = new(WindowDays, AnalyticsGroups.ChokyoshiCount);
        AnalyticsWindow chokyoshiDerivedWindow = new(WindowDays, ChokyoshiDerivedGroups.Count);

        // For example, startDate 20240101 starts reading at 20230101, or at the next race date
        // after it. The windows therefore already hold a year of results when the first row is
        // emitted.
        var current = FirstRaceDate(Date8.AddDays(startDate, -WindowDays));
        while (current != null && string.CompareOrdinal(current, endDate) <= 0)
        {
            // Cancellation is checked once per race date, before that date is read. Rows already
            // handed to the sink stay there.
            if (cancelled?.Invoke() == true)
            {
                result.Cancelled = true;
                break;
            }
            var day = ReadDay(current);
            // Dates before startDate only feed the windows. A date with no trainers emits no rows
            // and adds nothing to DateCount, but its entries are still added below.
            if (string.CompareOrdinal(current, startDate) >= 0 && day.ChokyoshiOfDay.Count > 0)
            {
                // All three windows are moved to the current date before their counts are read.
                chokyoshiWindow.MoveTo(current);
                chokyoshiKishuWindow.MoveTo(current);
                chokyoshiDerivedWindow.MoveTo(current);
                DayResult byDay = new();
                // Trainers are sorted by code with ordinal comparison, and pairs by trainer and
                // then jockey, so the row order does not depend on hash set order.
                foreach (var code in day.ChokyoshiOfDay.OrderBy(c => c, StringComparer.Ordinal))
                {
                    ChokyoshiAnalytics entity = new() { RaceDate = current, ChokyoshiCode = code };
                    // When Of returns null, Fill returns at once and the groups keep the values
                    // they were created with.
                    Fill(entity.Groups, chokyoshiWindow.Of(code));
                    byDay.Chokyoshi.Add(entity);

                    ChokyoshiDerivedAnalytics derived = new() { RaceDate = current, ChokyoshiCode = code };
                    Fill(derived.Groups, chokyoshiDerivedWindow.Of(code));
                    byDay.ChokyoshiDerived.Add(derived);
                }
                foreach (var (chokyoshi, kishu) in day.KumiOfDay.OrderBy(k => k.chokyoshi, StringComparer.Ordinal).ThenBy(k => k.kishu, StringComparer.Ordinal))
                {
                    ChokyoshiKishuAnalytics entity = new() { RaceDate = current, ChokyoshiCode = chokyoshi, KishuCode = kishu };
                    Fill(entity.Groups, chokyoshiKishuWindow.Of(KumiKey(chokyoshi, kishu)));
                    byDay.ChokyoshiKishu.Add(entity);
                }
                sink(byDay);
                result.DateCount++;
                progress?.Invoke($"調教師統計を計算しています… {current}（{result.DateCount:0} 日）");
            }
            // These are added after the rows are filled, so a day's own results show up only from
            // the next race date on.
            chokyoshiWindow.Add(current, day.Chokyoshi);
            chokyoshiKishuWindow.Add(current, day.ChokyoshiKishu);
            chokyoshiDerivedWindow.Add(current, day.ChokyoshiDerived);
            // Steps to the next race date; null ends the loop.
            current = _raceRepository.FindNeighborRaceDate(current, true);
        }
        return result;
    }

    /// <summary>調教師＋騎手の集計値のキー（調教師コードと騎手コードを「|」でつなぐ）。</summary>
    private static string KumiKey(string chokyoshiCode, string kishuCode) => chokyoshiCode + "|" + kishuCode;

    private static void Fill(ChakuCount[] groups, int[]? counts)
    {
        if (counts == null) return;
        // Copies one count per group index, read through AnalyticsWindow.CountAt.
        for (var g = 0; g < groups.Length; g++) groups[g] = AnalyticsWindow.CountAt(counts, g);
    }

    /// <summary>指定日が開催日ならその日、そうでなければ次の開催日。</summary>
    private string? FirstRaceDate(string date)
        => _raceRepository.FindByRaceDate(date).Count > 0 ? date : _raceRepository.FindNeighborRaceDate(date, true);

    /// <summary>
    /// その日の JRA のレースの出走馬から集計の入力を読む。
    /// </summary>
    private Day ReadDay(string date)
    {
        Day byDay = new();
        // One condition list is reused for every runner and cleared before each Match.
        List<int> condition = new();
        foreach (var race in _raceRepository.FindByRaceDate(date))
        {
            if (!race.RaceCode.Place.IsJra) continue; // JRA 場
            var track = race.Track.Code.Trim();
            // Derived rows are loaded at most once per race, and only when a runner needs them.
            Dictionary<string, RaceUmaDerived>? derivedByUma = null;
            foreach (var uma in _raceUmaRepository.FindByRaceCode(race.RaceCode))
            {
                if (uma.ChokyoshiCode == "") continue; // 調教師コードなし
                // Trainers and pairs are recorded before the cancellation checks. Trainers of
                // cancelled races and of scratched horses therefore still get a row for the date,
                // even though they add no entry.
                byDay.ChokyoshiOfDay.Add(uma.ChokyoshiCode);
                if (uma.KishuCode != "") byDay.KumiOfDay.Add((uma.ChokyoshiCode, uma.KishuCode)); // 騎手と組んだ調教師
                if (race.DataKubun.IsCancelled) continue; // 中止のレースは集計値の入力にしない
                if (uma.DataKubun.IsCancelled || uma.IsScratched) continue; // 中止・競走除外の馬は集計値の入力にしない
                var chakujunId = AnalyticsWindow.ResultOf(uma.Chakujun);
                AnalyticsSource source = new(track, race.RaceCode.Place.Code, race.Joken.JokenCode.Trim(), race.Joken.GradeCode.Trim(), "");
                condition.Clear();
                AnalyticsGroups.Match(in source, condition);
                // Only condition indices below ChokyoshiCount go into the entries. The same array
                // serves both the trainer entry and the pair entry.
                var addConditions = condition.Where(i => i < AnalyticsGroups.ChokyoshiCount).ToArray();
                byDay.Chokyoshi.Add(new AnalyticsEntry(uma.ChokyoshiCode, addConditions, chakujunId));
                byDay.ChokyoshiKishu.Add(new AnalyticsEntry(KumiKey(uma.ChokyoshiCode, uma.KishuCode), addConditions, chakujunId));
                // Derived entries come only from runs whose finishing position counts in
                // CountsInChakudosu, and only for horses that have a derived row.
                if (uma.Chakujun.CountsInChakudosu)
                {
                    derivedByUma ??= _derivedRepository.FindByRaceCode(race.RaceCode).ToDictionary(d => d.UmaCode);
                    if (derivedByUma.TryGetValue(uma.UmaCode, out var derived)) // 派生列を持たない馬は入れない
                    {
                        condition.Clear();
                        ChokyoshiDerivedGroups.Match(derived.RotationCategory, derived.KishuChanged, derived.BlinkerChanged, derived.GradeJoukenChanged, condition);
                        byDay.ChokyoshiDerived.Add(new AnalyticsEntry(uma.ChokyoshiCode, condition.ToArray(), chakujunId));
                    }
                }
            }
        }
        return byDay;
    }

    /// <summary>
    /// Holds one date's window entries together with the trainers and pairs that get a row on that
    /// date.
    /// </summary>
    private sealed class Day
    {
        public List<AnalyticsEntry> Chokyoshi { get; } = new();
        public List<AnalyticsEntry> ChokyoshiKishu { get; } = new();
        public List<AnalyticsEntry> ChokyoshiDerived { get; } = new();
        public HashSet<string> ChokyoshiOfDay { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Tuples of strings are compared with default string equality, which is ordinal.
        /// </summary>
        public HashSet<(string chokyoshi, string kishu)> KumiOfDay { get; } = new();
    }

    /// <summary>登録対象の集計値 1 日ぶん。</summary>
    private sealed class DayResult
    {
        public List<ChokyoshiAnalytics> Chokyoshi { get; } = new();
        public List<ChokyoshiKishuAnalytics> ChokyoshiKishu { get; } = new();
        public List<ChokyoshiDerivedAnalytics> ChokyoshiDerived { get; } = new();
    }
}
