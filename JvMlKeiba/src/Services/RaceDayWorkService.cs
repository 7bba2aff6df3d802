/*
 * Keeps an ordered list of computation steps, split into before-race and after-race phases, and
 * decides for each race date whether each step is missing, stale or done. It does this by
 * comparing import timestamps with computed timestamps held in WorkStateRepository. RunPhase runs
 * one phase of one date, RunNeeded runs every needed (date, phase) pair oldest first, and RunAll
 * runs each step Id once over a date range. After a step succeeds, RecordComputed writes its dates
 * and clears the per-date status cache that GetStatus fills. A step whose Run returns null is
 * treated as cancelled and stops the loop that called it.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 各レース日について、計算工程の状態を調べて、未実施・材料が新しい工程を計算する。
/// 工程は積まれた順に走り、取込み日時と計算日時を比べて古いものだけ計算する。
/// 「調教の日ごとの統計」を除くレース前の工程は成績取込日と出馬表取込日に、レース後の工程は成績取込日に反応する。
/// 調教の日ごとの統計は調教取込日に反応する。
/// </summary>
public sealed class RaceDayWorkService
{
    /// <summary>レース前の工程が材料にする期間 (計算日の前日まで)。</summary>
    private const int BeforeLookbackDays = 7;

    /// <summary>状態を一覧で調べる期間 (日)。計算日時の記録 (今日から60日) より狭くしてある。</summary>
    public const int StatusPastDays = 14;

    /// <summary>
    /// Read for import and computed timestamps and written by RecordComputed; GetStatus results
    /// depend on it, which is why every write clears the cache.
    /// </summary>
    private readonly WorkStateRepository _state;
    private readonly RaceService _race;

    /// <summary>計算する工程を積んだ順 (この順に計算する)。</summary>
    public IReadOnlyList<WorkStep> Steps { get; }

    /// <summary>
    /// ri, fi and li are three separate RiService instances, each bound to its own step. The list
    /// below fixes the run order, and the "derived" Id appears once in each phase.
    /// </summary>
    public RaceDayWorkService(WorkStateRepository state, RaceService race, RaceUmaDerivedService derived, KishuAnalyticsService kishu, KishuKyakushitsuAnalyticsService kishuKyakushitsu, ChokyoshiAnalyticsService chokyoshi, HanshokuAnalyticsService hanshoku, CourseAnalyticsService course, ChokyoService chokyo, RaceUmaLapService lap, UmaRatingService rating, GraphPagerankService pagerank, RiService ri, RiService fi, RiService li, RaceLevelService raceLevel)
    {
        _state = state;
        _race = race;
        // Each Run receives (from, to, progress, cancelled) as yyyyMMdd strings plus callbacks,
        // and returns display text or null when the underlying save reports cancellation.
        Steps =
        [
            new() { Id = "hanro", Name = "調教の日ごとの統計", Short = "調教", Phase = WorkPhase.Before, Kind = ComputedKind.HanroDailyStats, Run = (from, to, p, c) =>
                $"坂路 {chokyo.SaveHanroDailyStats(p, from, to):0} 件・ウッド {chokyo.SaveWoodDailyStats(p, from, to):0} 件" },
            new() { Id = "derived", Name = "出走馬派生データ", Short = "派生", Phase = WorkPhase.Before, Kind = ComputedKind.RaceUmaDerived, Run = (from, to, p, c) =>
            {
                var r = derived.SaveByRaceDateRange(from, to, p, c);
                // UnlessCancelled turns a cancelled save into null, which RunPhase and RunAll read
                // as "stop here and do not record this step".
                return UnlessCancelled(r.Cancelled, $"{r.SavedCount:0} 件");
            } },
            new() { Id = "pagerank", Name = "PageRank", Short = "PR", Phase = WorkPhase.Before, Kind = ComputedKind.GraphPagerank, Run = (from, to, p, c) =>
            {
                var r = pagerank.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.UmaCount:0} 頭");
            } },
            new() { Id = "kishu", Name = "騎手統計", Short = "騎手", Phase = WorkPhase.Before, Kind = ComputedKind.KishuAnalytics, Run = (from, to, p, c) =>
            {
                var r = kishu.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.SavedCount:0} 件");
            } },
            new() { Id = "kishu_kyakushitsu", Name = "騎手の脚質統計", Short = "騎脚", Phase = WorkPhase.Before, Kind = ComputedKind.KishuKyakushitsuAnalytics, Run = (from, to, p, c) =>
            {
                var r = kishuKyakushitsu.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.KishuCount:0} 件");
            } },
            new() { Id = "chokyoshi", Name = "調教師統計", Short = "調教師", Phase = WorkPhase.Before, Kind = ComputedKind.ChokyoshiAnalytics, Run = (from, to, p, c) =>
            {
                var r = chokyoshi.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.SavedCount:0} 件");
            } },
            new() { Id = "hanshoku", Name = "父・母父の統計", Short = "父母父", Phase = WorkPhase.Before, Kind = ComputedKind.SireAnalytics, Run = (from, to, p, c) =>
            {
                var r = hanshoku.SaveByRaceDateRange(from, to, p, c);
                // Sire and broodmare-sire counts are added into one figure for the log line.
                return UnlessCancelled(r.Cancelled, $"{r.SireCount + r.BmsCount:0} 件");
            } },
            new() { Id = "course", Name = "コース別統計", Short = "コース", Phase = WorkPhase.Before, Kind = ComputedKind.CourseAnalytics, Run = (from, to, p, c) =>
            {
                var r = course.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.CourseCount:0} コース");
            } },
            new() { Id = "derived", Name = "出走馬派生データ（PCI など）", Short = "派生", Phase = WorkPhase.After, Kind = ComputedKind.RaceUmaDerived, Run = (from, to, p, c) =>
            {
                // This calls the same derived service as the before-race step, run again once
                // results exist. Its status key differs only by phase.
                var r = derived.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.SavedCount:0} 件");
            } },
            new() { Id = "lap", Name = "推定ラップ", Short = "ラップ", Phase = WorkPhase.After, Kind = ComputedKind.RaceUmaLap, Run = (from, to, p, c) =>
            {
                var r = lap.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.UmaCount:0} 頭");
            } },
            new() { Id = "ri", Name = "RI", Short = "RI", Phase = WorkPhase.After, Kind = ComputedKind.RaceUmaRi, Run = (from, to, p, c) =>
            {
                var r = ri.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.UmaCount:0} 頭");
            } },
            new() { Id = "fi", Name = "FI（先行）", Short = "FI", Phase = WorkPhase.After, Kind = ComputedKind.RaceUmaFi, Run = (from, to, p, c) =>
            {
                var r = fi.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.UmaCount:0} 頭");
            } },
            new() { Id = "li", Name = "LI（上がり）", Short = "LI", Phase = WorkPhase.After, Kind = ComputedKind.RaceUmaLi, Run = (from, to, p, c) =>
            {
                var r = li.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.UmaCount:0} 頭");
            } },
            new() { Id = "race_level", Name = "レースレベル", Short = "レベル", Phase = WorkPhase.After, Kind = ComputedKind.RaceLevel, Run = (from, to, p, c) =>
            {
                var r = raceLevel.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.RaceCount:0} レース");
            } },
            new() { Id = "rating", Name = "レーティング（その週）", Short = "RA", Phase = WorkPhase.After, Kind = ComputedKind.UmaRating, Run = (from, to, p, c) =>
            {
                // Callers pass the Monday of the week as from, so one run covers the whole week up
                // to the given date.
                var r = rating.SaveByRaceDateRange(from, to, p, c);
                return UnlessCancelled(r.Cancelled, $"{r.UmaCount:0} 頭");
            } },
        ];
    }

    /// <summary>指定した段階の計算工程。</summary>
    public IEnumerable<WorkStep> StepsOf(WorkPhase phase) => Steps.Where(s => s.Phase == phase);

    /// <summary>状態を一覧で調べる期間のレース日 (新しい順)。</summary>
    public List<string> ListRaceDates()
    {
        // 状態は計算日時として記録する今日からの60日より狭い期間だけ調べる
        var lookback = Date8.ToDate8(DateTime.Today.AddDays(-StatusPastDays));
        // The second argument false walks to earlier race dates, so starting from "99999999"
        // yields the newest race date first.
        var dates = new List<string>();
        // yyyyMMdd strings compare ordinally in date order. For example, with today 20260620 the
        // lookback is 20260606, and the loop stops at the first race date before that or when no
        // earlier date exists.
        for (var d = _race.GetNeighborRaceDate("99999999", false, true, false);
            d != null && string.CompareOrdinal(d, lookback) >= 0;
            d = _race.GetNeighborRaceDate(d, false, true, false))
            dates.Add(d);
        return dates;
    }

    /// <summary>日ごとの状態のキャッシュ。一覧で押すたびにDBを引き直さないように結果を保つ。</summary>
    private readonly Dictionary<string, DayWorkStatus> _statusCache = [];

    /// <summary>
    /// Must be called after anything changes import or computed records, otherwise GetStatus keeps
    /// returning old results.
    /// </summary>
    public void ClearStatusCache()
    {
        lock (_statusCache) _statusCache.Clear();
    }

    /// <summary>
    /// レース日の工程ごとの状態。一覧で日ごとに押すので、結果を覚えておく。
    /// 計算した (記録を書き換えた) らキャッシュを捨てる
    /// </summary>
    public DayWorkStatus GetStatus(string date)
    {
        // The lock is released while BuildStatus queries the database, so two callers can build
        // the same date at once. The later write simply replaces the earlier one.
        lock (_statusCache)
            if (_statusCache.TryGetValue(date, out var cached)) return cached;
        var built = BuildStatus(date);
        lock (_statusCache)
            _statusCache[date] = built;
        return built;
    }

    private DayWorkStatus BuildStatus(string date)
    {
        // A day with no races gives false for both flags, because Count > 0 is required before
        // All, which would be true on an empty list.
        var races = _race.GetByRaceDate(date, true);
        var hasResults = races.Count > 0 && races.All(r => r.DataKubun.HasResult || r.DataKubun.IsCancelled);
        var isEntryListOnly = races.Count > 0 && races.All(r => r.DataKubun.IsEntryList);
        var result = new DayWorkStatus { Date = date, HasResults = hasResults, IsEntryListOnly = isEntryListOnly };
        // Before-race steps use the week before the date as material. For 20260606 this scans
        // 20260530 through 20260605 and keeps the newest results import.
        var resultsAt = MaxResultsImportedAt(Date8.AddDays(date, -BeforeLookbackDays), Date8.AddDays(date, -1));
        var entriesAt = _state.FindEntriesImportedAt(date);
        foreach (var step in Steps)
        {
            WorkStatus status;
            if (step.Id == "hanro")
            {
                // 調教の日ごとの統計は調教の取込み日時と日ごとの計算日時を比べる
                status = HanroStatusForDay(HanroStatus(date), hasResults);
            }
            else if (step.Phase == WorkPhase.Before)
            {
                // A before-race step is first judged against the past week's results imports. A
                // Done result is then checked again against this date's entry-list import, and
                // only that case is labelled as entry-list material.
                status = StatusOf(step, date, resultsAt);
                if (status == WorkStatus.Done && IsStale(_state.FindComputedAt(step.Id, date), entriesAt))
                {
                    status = WorkStatus.Stale;
                    result.StaleMaterials[Key(step)] = "出馬表";
                }
            }
            else if (!hasResults)
                status = WorkStatus.NotNeeded;
            else if (step.Id == "rating")
                status = IsLastRaceDayOfWeek(date)
                    ? StatusOf(step, date, MaxResultsImportedAt(WeekStart(date), date))
                    : WorkStatus.NotNeeded;
            else
                status = StatusOf(step, date, _state.FindResultsImportedAt(date));
            // Key includes the phase, so the two "derived" steps get separate entries.
            result.Status[Key(step)] = status;
        }
        return result;
    }

    /// <summary>工程の状態を入れる辞書のキー (段階 + 工程の Id。「派生」のように段階ごとに同じ Id があるため段階も含める)。</summary>
    public static string Key(WorkStep step) => $"{step.Phase}:{step.Id}";

    /// <summary>
    /// Existence is checked by step Kind, while the timestamp is looked up by step Id. With no
    /// material timestamp, a computed step counts as Done.
    /// </summary>
    private WorkStatus StatusOf(WorkStep step, string date, DateTime? materialAt)
    {
        if (!_state.HasComputed(step.Kind, date)) return WorkStatus.Missing;
        return IsStale(_state.FindComputedAt(step.Id, date), materialAt) ? WorkStatus.Stale : WorkStatus.Done;
    }

    /// <summary>レース日の調教の日ごとの統計の状態。</summary>
    private WorkStatus HanroStatus(string date)
    {
        // If no hanro statistics have ever been computed, the answer is Missing. Otherwise the 14
        // days before the race date are checked one by one.
        if (!_state.HasComputed(ComputedKind.HanroDailyStats, "")) return WorkStatus.Missing;
        return IsHanroStale(date, _state.FindHanroImportedAt, HanroComputedAt) ? WorkStatus.Stale : WorkStatus.Done;
    }

    /// <summary>調教の日ごとの統計を作った日時。</summary>
    private DateTime? HanroComputedAt(string chokyoDate) => _state.FindComputedAt("hanro", chokyoDate);

    /// <summary>
    /// 調教の日ごとの統計がその日の材料より古いか。14日前から前日までのうち、
    /// 計算日時より新しい調教の取込みがある日があれば古い
    /// </summary>
    public static bool IsHanroStale(string raceDate, Func<string, DateTime?> importedAt, Func<string, DateTime?> computedAt)
        => HanroChangedBetween(Date8.AddDays(raceDate, -14), Date8.AddDays(raceDate, -1), importedAt, computedAt);

    /// <summary>
    /// from から to の期間に、調教の取込みが計算日時より新しい日があるか。
    /// </summary>
    private static bool HanroChangedBetween(string from, string to, Func<string, DateTime?> importedAt, Func<string, DateTime?> computedAt)
    {
        // Both ends are inclusive, and the loop returns at the first day whose import is newer
        // than its computed time.
        for (var d = from; string.CompareOrdinal(d, to) <= 0; d = Date8.AddDays(d, 1))
            if (IsStale(computedAt(d), importedAt(d))) return true;
        return false;
    }

    /// <summary>一覧の表示用: 成績が揃った日は、調教の日ごとの統計が古くても「済」にする</summary>
    public static WorkStatus HanroStatusForDay(WorkStatus overall, bool hasResults)
        => hasResults && overall == WorkStatus.Stale ? WorkStatus.Done : overall;

    /// <summary>
    /// No material means never stale, and material with no computed time means stale. For example,
    /// computed 10:00 and imported 11:00 is stale, while computed 11:00 and imported 10:00 is not.
    /// </summary>
    private static bool IsStale(DateTime? computedAt, DateTime? materialAt)
        => materialAt != null && (computedAt == null || computedAt < materialAt);

    /// <summary>
    /// from から to の成績取込み日時のうち、最も新しいもの
    /// </summary>
    private DateTime? MaxResultsImportedAt(string from, string to)
    {
        // Returns null when no day in the inclusive range has a results import. Each day costs one
        // repository lookup.
        DateTime? result = null;
        for (var d = from; string.CompareOrdinal(d, to) <= 0; d = Date8.AddDays(d, 1))
        {
            var at = _state.FindResultsImportedAt(d);
            if (at != null && (result == null || at > result)) result = at;
        }
        return result;
    }

    /// <summary>その週で最後のレース日か (次のレース日が無いか、翌週以降)</summary>
    private bool IsLastRaceDayOfWeek(string date)
    {
        // true walks forward to the next race date. For Saturday 20260606 the week is Monday
        // 20260601 to Sunday 20260607, so a next date of 20260607 gives false and 20260613 gives
        // true.
        var next = _race.GetNeighborRaceDate(date, true, true, false);
        return next == null || string.CompareOrdinal(next, Date8.AddDays(WeekStart(date), 6)) > 0;
    }

    /// <summary>指定したレース日の、指定した段階の工程を順に計算する。</summary>
    public List<string> RunPhase(WorkPhase phase, string date, Action<string> progress, Func<bool> cancelled, Action<WorkStep, string?>? onStep = null)
    {
        // Lines are added per step that ran, so the count also reflects the guard message or a
        // cancel line.
        var log = new List<string>();
        // Only the before-race phase is blocked on entry-list-only days. The after-race phase
        // still runs and marks its own steps as not needed.
        if (phase == WorkPhase.Before && IsEntryListOnly(date))
        {
            // 出走馬名表の段階では枠順が無いので、レース前の工程を走らせない
            log.Add(DisplayDate(date) + " は出走馬名表の段階です（枠順がまだ確定していません）。レース前の準備は出馬表を取得してから実行してください");
            return log;
        }
        foreach (var step in StepsOf(phase))
        {
            // Cancellation is checked before each step, so a step already started runs to its own
            // end.
            if (cancelled()) { log.Add("中止しました"); break; }
            var from = date;
            var to = date;
            // Unlike the status check, which stops at the day before, this window runs from 14
            // days before through the race date itself.
            if (step.Id == "hanro")
            {
                // 14日前からその日までに計算日時より新しい調教の取込みが無ければ計算しない
                if (_state.HasComputed(ComputedKind.HanroDailyStats, "") &&
                    !HanroChangedBetween(Date8.AddDays(date, -14), date, _state.FindHanroImportedAt, HanroComputedAt))
                {
                    // onStep with "" tells the caller the step was skipped, null means started,
                    // and any other text is the finished result.
                    onStep?.Invoke(step, "");
                    continue;
                }
            }
            if (step.Id == "rating")
            {
                // レーティングはその週の最終レース日に、週の月曜から計算する
                if (!IsLastRaceDayOfWeek(date)) { onStep?.Invoke(step, ""); continue; }
                from = WeekStart(date);
            }
            onStep?.Invoke(step, null);
            progress($"{DisplayDate(date)} {PhaseName(phase)}: {step.Name}…");
            var stepResult = step.Run(from, to, progress, cancelled);
            // A null result ends the phase without calling RecordComputed, so the step keeps its
            // earlier status.
            if (stepResult == null) { log.Add(step.Name + ": 中止しました"); break; }
            // The from and to passed here are the same ones used for the run, which is Monday to
            // date for rating.
            RecordComputed(step.Id, from, to);
            onStep?.Invoke(step, stepResult);
            log.Add(step.Name + ": " + stepResult);
        }
        return log;
    }

    /// <summary>
    /// 指定した日のうち計算する工程があるものを古い日から、段階 (前・後) ごとに計算する。
    /// </summary>
    public List<string> RunNeeded(IEnumerable<DayWorkStatus> days, Action<string> progress, Func<bool> cancelled, Action<string, WorkPhase, WorkStep, string?>? onStep = null)
    {
        var log = new List<string>();
        foreach (var (date, phase) in NeededPhases(days))
        {
            // The per-step callback is wrapped so the caller also learns which date and phase the
            // step belongs to.
            var dayLog = RunPhase(phase, date, progress, cancelled, onStep == null ? null : (step, result) => onStep(date, phase, step, result));
            var head = $"・{DisplayDate(date)} {PhaseName(phase)}";
            // If any line in the phase log ends with the cancel text, the last such line is
            // reported. Otherwise the number of log lines is reported.
            var problem = dayLog.LastOrDefault(l => l.EndsWith("中止しました", StringComparison.Ordinal));
            log.Add(problem == null ? $"{head}: 計算 {dayLog.Count}" : $"{head}: {problem}");
            // Checked after each phase, so a cancel inside one phase also stops the remaining
            // dates.
            if (cancelled()) break;
        }
        return log;
    }

    /// <summary>計算する工程がある (日, 段階) の組を、日付が古く、段階が前 -> 後 の順に並べた列。</summary>
    public List<(string Date, WorkPhase Phase)> NeededPhases(IEnumerable<DayWorkStatus> days)
        => days.OrderBy(d => d.Date, StringComparer.Ordinal)
            .SelectMany(d => new[] { WorkPhase.Before, WorkPhase.After }.Where(p => d.Needs(p, Steps)).Select(p => (d.Date, p)))
            .ToList();

    /// <summary>全工程を Id ごとに1回ずつ。同じ Id が前後の段階にあるときは先に積んだものを使う</summary>
    public IReadOnlyList<WorkStep> RunAllSteps => Steps.GroupBy(s => s.Id).Select(g => g.First()).ToList();

    /// <summary>指定 (from から to) の全工程を、材料のある日まで計算する。</summary>
    public List<string> RunAll(string from, string to, Action<string> progress, Func<bool> cancelled, Action<WorkStep, string?>? onStep = null)
    {
        var log = new List<string>();
        // Both end dates are searched backward from to, once, before any step runs.
        var resultUpTo = LastResultDate(to);
        var entriesUpTo = LastEntriesDate(to);
        foreach (var step in RunAllSteps)
        {
            if (cancelled()) { log.Add("中止しました"); break; }
            // レーティングは週の月曜から計算する。材料の無い工程は飛ばす
            var stepFrom = step.Id == "rating" ? WeekStart(from) : from;
            // The before-race "derived" step is the one kept by RunAllSteps, so derived data is
            // computed up to the last entry-list date, not the last results date.
            var materialUpTo = step.Phase == WorkPhase.Before ? entriesUpTo : resultUpTo;
            // A step is skipped when there is no material at all, or when its start date lies
            // after the last date with material.
            if (materialUpTo == null || string.CompareOrdinal(stepFrom, materialUpTo) > 0) { onStep?.Invoke(step, ""); continue; }
            onStep?.Invoke(step, null);
            progress($"全期間の計算: {step.Name}（{DisplayDateWithYear(stepFrom)}〜{DisplayDateWithYear(materialUpTo)}）…");
            var stepResult = step.Run(stepFrom, materialUpTo, progress, cancelled);
            if (stepResult == null) { log.Add(step.Name + ": 中止しました"); break; }
            RecordComputed(step.Id, stepFrom, materialUpTo);
            onStep?.Invoke(step, stepResult);
            log.Add(step.Name + ": " + stepResult);
        }
        return log;
    }

    /// <summary>
    /// to is checked first even when it is not a race date, and then each earlier race date until
    /// one is not entry-list-only.
    /// </summary>
    private string? LastEntriesDate(string to)
    {
        // to から前のレース日へ戻り、出走馬名表の段階でない最初の日
        for (string? d = to; d != null; d = _race.GetNeighborRaceDate(d, false, true, false))
            if (!IsEntryListOnly(d)) return d;
        return null;
    }

    /// <summary>指定日が出走馬名表の段階か</summary>
    private bool IsEntryListOnly(string date)
        => _race.IsEntryListOnly(date, true);

    /// <summary>全期間の計算の終り: to 以前で、全レースの成績が揃った (または中止の) 最新のレース日</summary>
    private string? LastResultDate(string to)
    {
        // When to has no races, the search starts at the previous race date. Each candidate must
        // have at least one race, all with results or cancelled.
        var d = _race.GetByRaceDate(to, true).Count > 0 ? to : _race.GetNeighborRaceDate(to, false, true, false);
        while (d != null)
        {
            var races = _race.GetByRaceDate(d, true);
            if (races.Count > 0 && races.All(r => r.DataKubun.HasResult || r.DataKubun.IsCancelled)) return d;
            d = _race.GetNeighborRaceDate(d, false, true, false);
        }
        return null;
    }

    /// <summary>最初と最後のレース日。レースが1件も無ければ null</summary>
    public (string From, string To)? FindRaceDateRange()
    {
        // The sentinels "00000000" walked forward and "99999999" walked backward give the first
        // and last race dates.
        var first = _race.GetNeighborRaceDate("00000000", true, true, false);
        var last = _race.GetNeighborRaceDate("99999999", false, true, false);
        return first == null || last == null ? null : (first, last);
    }

    /// <summary>前か後に計算する工程が残る日</summary>
    public List<DayWorkStatus> FindNeeded()
        => ListRaceDates()
            .Select(GetStatus)
            .Where(d => d.Needs(WorkPhase.Before, Steps) || d.Needs(WorkPhase.After, Steps))
            .ToList();

    /// <summary>
    /// 計算した日付を記録する。from から to のうちレースが1件も無い日は記録しない (調教の日ごとの統計は期間の全日を記録する)
    /// </summary>
    public void RecordComputed(string stepId, string from, string to)
    {
        // The cache is cleared before writing, so the next GetStatus reads the new computed times.
        ClearStatusCache();
        // 計算した期間の昔の方を60日前で止める
        var lookback = Date8.AddDays(Today, -60);
        if (stepId == "hanro")
        {
            // 調教の日ごとの統計は14日前からの全日を記録する
            var hFrom = string.IsNullOrEmpty(from) ? lookback : Date8.AddDays(from, -14);
            if (string.CompareOrdinal(hFrom, lookback) < 0) hFrom = lookback;
            var hTo = string.IsNullOrEmpty(to) ? Today : to;
            var hDates = new List<string>();
            for (var d = hFrom; string.CompareOrdinal(d, hTo) <= 0; d = Date8.AddDays(d, 1))
                hDates.Add(d);
            _state.SaveComputed("hanro", hDates);
            return;
        }
        // For other steps only calendar days that have at least one race are recorded, and an
        // empty list writes nothing.
        var start = string.CompareOrdinal(from, lookback) > 0 ? from : lookback;
        var dates = new List<string>();
        for (var d = start; string.CompareOrdinal(d, to) <= 0; d = Date8.AddDays(d, 1))
            if (_race.GetByRaceDate(d, true).Count > 0) dates.Add(d);
        if (dates.Count > 0) _state.SaveComputed(stepId, dates);
    }

    public static string PhaseName(WorkPhase phase) => phase == WorkPhase.Before ? "レース前の準備" : "レース後の更新";

    /// <summary>"20260606" -> "6/6(土)"</summary>
    public static string DisplayDate(string d) => Date8.TryParse(d, out var date) ? date.ToString("M/d(ddd)", new CultureInfo("ja-JP")) : d;

    /// <summary>"20260606" -> "2026/6/6(土)"</summary>
    public static string DisplayDateWithYear(string d) => Date8.TryParse(d, out var date) ? date.ToString("yyyy/M/d(ddd)", new CultureInfo("ja-JP")) : d;

    /// <summary>
    /// Today as yyyyMMdd, used for the 60-day limit and the hanro default end.
    /// </summary>
    private static string Today => Date8.ToDate8(DateTime.Today);

    /// <summary>その日を含む週の月曜</summary>
    private static string WeekStart(string d)
    {
        var date = Date8.Parse(d);
        // DayOfWeek counts Sunday as 0, so (value + 6) % 7 gives the days since Monday. For
        // example, Monday gives 0, Saturday (6) gives 5 and Sunday gives 6.
        return Date8.ToDate8(date.AddDays(-(((int)date.DayOfWeek + 6) % 7)));
    }

    /// <summary>中止されていれば null、そうでなければ結果の文字列</summary>
    internal static string? UnlessCancelled(bool cancelled, string text) => cancelled ? null : text;
}

/// <summary>レースレベルを取得した結果 (画面の表示用)</summary>
public sealed class RaceLevelSaveResult
{
    /// <summary>
    /// Read by the race_level step, which logs RaceCount races and returns null when Cancelled is
    /// set.
    /// </summary>
    public int RaceCount;
    public bool Cancelled;
}
