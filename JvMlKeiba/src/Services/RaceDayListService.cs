/*
 * Builds per-day lists of the jockeys and trainers running in JRA races, plus the list of horses
 * that have an Uma check, and writes the first two to Excel. Each builder first calls
 * IsEntryListOnly. If every JRA race that day has only entry-list data, it returns an empty list
 * marked with that flag. Otherwise ReadDay loads the day's runners, drops deleted and cancelled
 * ones, and hands each race's runners to the sokuhou service. Jockey and trainer rows are then
 * filled with the latest analytics for their code and date. WorkStep and DayWorkStatus describe
 * the day's work steps and track the status of each.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

public sealed class RaceDayListService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly KishuAnalyticsRepository _kishuAnalyticsRepository;
    private readonly ChokyoshiAnalyticsRepository _chokyoshiAnalyticsRepository;
    private readonly SokuhouService _sokuhou;
    private readonly CheckService _checks;

    public RaceDayListService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository,
        KishuAnalyticsRepository kishuAnalyticsRepository, ChokyoshiAnalyticsRepository chokyoshiAnalyticsRepository,
        SokuhouService sokuhou, CheckService checks)
    {
        _checks = checks;
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _kishuAnalyticsRepository = kishuAnalyticsRepository;
        _chokyoshiAnalyticsRepository = chokyoshiAnalyticsRepository;
        _sokuhou = sokuhou;
    }

    /// <summary>
    /// Groups runners by jockey code and skips empty codes. RaceCount counts every ride. Entries is
    /// keyed by (place code, race number), so a later runner with the same key replaces the earlier
    /// entry. A runner with no finishing order gets ChakujunValue 0.
    /// </summary>
    public KishuList BuildKishuList(string raceDate)
    {
        if (IsEntryListOnly(raceDate)) return new KishuList { RaceDate = raceDate, IsEntryListOnly = true };
        var byKishu = new Dictionary<string, KishuListRow>(StringComparer.Ordinal);
        foreach (var e in ReadDay(raceDate))
        {
            if (e.KishuCode == "") continue;
            if (!byKishu.TryGetValue(e.KishuCode, out var row)) byKishu[e.KishuCode] = row = new KishuListRow { KishuCode = e.KishuCode, KishuName = e.Kishu };
            row.RaceCount++;
            row.Entries[(e.RaceCode.Place.Code, e.RaceCode.RaceNumber)] = new KishuRaceEntry
            {
                RaceCode = e.RaceCode,
                Chakujun = e.Chakujun.ToShort(),
                ChakujunValue = e.Chakujun.OrderOrNull ?? 0,
            };
        }
        {
            // The KeepOpen scope keeps the repository open across every lookup in the loop and
            // ends with this block. Rows with no analytics keep null Stats and rank.
            using var _ = _kishuAnalyticsRepository.KeepOpen();
            foreach (var row in byKishu.Values)
            {
                var analytics = _kishuAnalyticsRepository.FindLatestByKishuCode(row.KishuCode, raceDate);
                if (analytics == null) continue;
                row.Stats = new AnalyticsStatsSet(analytics.All, analytics["shiba"], analytics["dirt"]);
                row.KishuRank = Domain.KishuRank.Calculate(analytics.All.RentaiRatio, null, analytics.All.Chaku1);
            }
        }
        // Rows with the most rides come first, and ties go to the higher overall rentai ratio,
        // with missing stats counted as 0. For example, two jockeys with 3 rides each, one at 0.25
        // and one with no stats, sort as the 0.25 jockey first.
        return new KishuList
        {
            RaceDate = raceDate,
            Rows = byKishu.Values.OrderByDescending(r => r.RaceCount).ThenByDescending(r => r.Stats?.All.RentaiRatio ?? 0).ToList(),
        };
    }

    /// <summary>
    /// Keeps runners that have an Uma check, ordered by the ordinal race code string and then by
    /// umaban. Returns an empty list on entry-list-only days.
    /// </summary>
    public List<RaceUma> BuildCheckUmaEntries(string raceDate)
    {
        return IsEntryListOnly(raceDate)
            ? []
            : ReadDay(raceDate).Where(e => _checks.Find(CheckKind.Uma, e.UmaCode) != null)
                .OrderBy(e => e.RaceCode.Value, StringComparer.Ordinal).ThenBy(e => e.Umaban.ToI).ToList();
    }

    public void SaveKishuExcel(string path, IReadOnlyList<KishuListRow> rows, IReadOnlyList<string> condition)
    {
        ExcelBook.Write(path, RaceDayListExport.KishuSheet(rows, condition));
    }

    public void SaveChokyoshiExcel(string path, IReadOnlyList<ChokyoshiListRow> rows, IReadOnlyList<string> places, IReadOnlyList<string> condition)
    {
        ExcelBook.Write(path, RaceDayListExport.ChokyoshiSheet(rows, places, condition));
    }

    public ChokyoshiList BuildChokyoshiList(string raceDate)
    {
        if (IsEntryListOnly(raceDate)) return new ChokyoshiList { RaceDate = raceDate, IsEntryListOnly = true };
        var entries = ReadDay(raceDate);
        var byCh = new Dictionary<string, ChokyoshiListRow>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            if (e.ChokyoshiCode == "") continue;
            if (!byCh.TryGetValue(e.ChokyoshiCode, out var row)) byCh[e.ChokyoshiCode] = row = new ChokyoshiListRow { ChokyoshiCode = e.ChokyoshiCode, ChokyoshiName = e.Chokyoshi };
            row.RaceCount++;
            var k = (e.RaceCode.Place.Code, e.RaceCode.RaceNumber);
            // Unlike the jockey list, each race entry counts horses. Two horses from one trainer
            // in the same race give RaceCount 2 and a single entry with UmaCount 2.
            if (row.Entries.TryGetValue(k, out var slot)) slot.UmaCount++;
            else row.Entries[k] = new ChokyoshiRaceEntry { RaceCode = e.RaceCode, UmaCount = 1 };
        }
        {
            using var _ = _chokyoshiAnalyticsRepository.KeepOpen();
            foreach (var row in byCh.Values)
            {
                var analytics = _chokyoshiAnalyticsRepository.FindLatestByChokyoshiCode(row.ChokyoshiCode, raceDate);
                if (analytics == null) continue;
                row.Stats = new AnalyticsStatsSet(analytics.All, analytics["shiba"], analytics["dirt"]);
                row.ChokyoshiRank = Domain.ChokyoshiRank.Calculate(analytics.All.RentaiRatio, null);
            }
        }
        return new ChokyoshiList
        {
            RaceDate = raceDate,
            Rows = byCh.Values.OrderByDescending(r => r.RaceCount).ThenByDescending(r => r.Stats?.All.RentaiRatio ?? 0).ToList(),
            Places = entries.Select(e => e.RaceCode.Place.Code).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList(),
        };
    }

    private bool IsEntryListOnly(string raceDate)
    {
        var races = _raceRepository.FindByRaceDate(raceDate).Where(r => r.RaceCode.Place.IsJra).ToList();
        // This is true only when at least one JRA race exists. A day with no JRA races returns
        // false, so the builders go on and produce empty lists.
        return races.Count > 0 && races.All(r => r.DataKubun.IsEntryList);
    }

    private List<RaceUma> ReadDay(string raceDate)
    {
        var races = _raceRepository.FindByRaceDate(raceDate).Where(r => r.RaceCode.Place.IsJra)
            .ToDictionary(r => r.RaceCode.Value, StringComparer.Ordinal);
        // Runners whose race is not a JRA race in the dictionary are dropped here, so the
        // races[group.Key] lookup below always finds its race.
        var entries = _raceUmaRepository.FindByRaceDate(raceDate)
            .Where(e => races.ContainsKey(e.RaceCode.Value) && !e.DataKubun.IsDeleted && !e.DataKubun.IsCancelled)
            .ToList();
        foreach (var group in entries.GroupBy(e => e.RaceCode.Value))
            _sokuhou.Apply(races[group.Key], group.ToList());
        // Sorts by umaban first, so every horse number 1 across the day's races comes before any
        // number 2.
        return entries.OrderBy(e => e.Umaban.ToI).ThenBy(e => e.RaceCode.Value, StringComparer.Ordinal).ToList();
    }
}

public sealed class WorkStep
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Short { get; init; }
    public required WorkPhase Phase { get; init; }
    public required ComputedKind Kind { get; init; }
    /// <summary>
    /// Material depends only on whether Id equals "hanro".
    /// </summary>
    public string Material => Id == "hanro" ? "坂路の調教" : "成績";
    public required Func<string, string, Action<string>, Func<bool>, string> Run { get; init; }
}

public sealed class DayWorkStatus
{
    public Dictionary<string, WorkStatus> Status { get; } = [];

    /// <summary>表示用の素材名だけを持つ。状態の判定には使わない。</summary>
    internal Dictionary<string, string> StaleMaterials { get; } = [];

    public string Date { get; init; } = "";
    public bool HasResults { get; init; }
    /// <summary>JRA全レース未実施の日は、入口要素だけ用意して止まるのが正常。</summary>
    public bool IsEntryListOnly { get; init; }
    /// <summary>
    /// Status is keyed by RaceDayWorkService.Key, so a step without an entry makes the indexer
    /// throw.
    /// </summary>
    public WorkStatus Of(WorkStep step) => Status[RaceDayWorkService.Key(step)];
    /// <summary>入口要素は素材が差し替わるため、固定の素材名では実態を表せない。</summary>
    public string MaterialOf(WorkStep step) => StaleMaterials.GetValueOrDefault(RaceDayWorkService.Key(step), step.Material);
    /// <summary>一括実行の対象。前提を満たせるときだけ数に入れる。</summary>
    public bool Needs(WorkPhase phase, IEnumerable<WorkStep> steps) => (phase != WorkPhase.Before || !IsEntryListOnly)
        && steps.Where(s => s.Phase == phase).Any(s => Of(s) is WorkStatus.Missing or WorkStatus.Stale);
}
