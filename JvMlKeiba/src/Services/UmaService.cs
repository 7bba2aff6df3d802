/*
 * Assembles the data behind a horse's detail views by reading several repositories and attaching
 * related objects onto the returned RaceUma rows in place. BuildResultRaces is the common base: it
 * keeps a horse's rows that have results, reverses the repository order so they come newest first,
 * and links each Race through AttachRace. BuildRaceHistory and BuildIndexHistory then add derived
 * data, per-kind RI values, laps, race levels and jockey analytics, and BuildNextRaces does the
 * same for each entry's next run. RaceLevels and Jogais are optional; while they are null, level
 * attachment and scratch history are skipped.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Repository;
using JvMlKeiba.Dto;
using System.Diagnostics.CodeAnalysis;

namespace JvMlKeiba.Services;

/// <summary>馬詳細画面の履歴・RI推移・兄弟馬など複雑な取得を担い、取得実装を集約する Service。</summary>
public sealed class UmaService
{
    /// <summary>兄弟馬の表示件数上限。</summary>
    public const int SiblingLimit = 6;

    private readonly UmaRepository _umaRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaDerivedRepository _derivedRepository;
    private readonly RaceUmaLapRepository _lapRepository;
    private readonly KishuAnalyticsRepository _kishuAnalyticsRepository;
    private readonly UmaSaleRepository _saleRepository;
    private readonly UmaNameOriginRepository _nameOriginRepository;
    private readonly IReadOnlyList<RaceUmaRiRepository> _riRepositories;

    public UmaService(
        UmaRepository umaRepository,
        RaceUmaRepository raceUmaRepository,
        RaceRepository raceRepository,
        RaceUmaDerivedRepository derivedRepository,
        RaceUmaLapRepository lapRepository,
        KishuAnalyticsRepository kishuAnalyticsRepository,
        UmaSaleRepository saleRepository,
        UmaNameOriginRepository nameOriginRepository,
        IReadOnlyList<RaceUmaRiRepository> riRepositories)
    {
        _umaRepository = umaRepository;
        _raceUmaRepository = raceUmaRepository;
        _raceRepository = raceRepository;
        _derivedRepository = derivedRepository;
        _lapRepository = lapRepository;
        _kishuAnalyticsRepository = kishuAnalyticsRepository;
        _saleRepository = saleRepository;
        _nameOriginRepository = nameOriginRepository;
        _riRepositories = riRepositories;
    }

    /// <summary>走ごとのレースレベル取得(任意)。</summary>
    public RaceLevelRepository? RaceLevels { get; set; }

    /// <summary>除外情報取得(任意)。</summary>
    public JogaiRepository? Jogais { get; set; }

    /// <summary>馬の除外(不出走)履歴を返す。指定日より前に絞る。</summary>
    public List<Jogai> BuildJogaiHistory(string umaCode, string? beforeDate = null)
    {
        // Without a JogaiRepository the history is empty rather than an error.
        if (Jogais == null)
            return [];

        // Only not-run entries are kept, and the date check is a strict ordinal comparison, so an
        // entry dated exactly beforeDate is dropped. Reverse flips the repository order, matching
        // BuildResultRaces.
        var history = Jogais.FindByUmaCode(umaCode)
            .Where(j => j.IsNotRun && (beforeDate == null || string.CompareOrdinal(j.RaceCode.RaceDate, beforeDate) < 0))
            .Reverse()
            .ToList();

        // 開催場・距離などを表示するためのレース紐付け。
        foreach (var jogai in history.Where(j => j.RaceCode.RaceNumber > 0)) jogai.Race = _raceRepository.FindByRaceCode(jogai.RaceCode);
        return history;
    }

    /// <summary>馬コードに対応する血統情報を返す。見つからなければ null。</summary>
    public Uma? GetByUmaCode(string umaCode) => _umaRepository.FindByUmaCode(umaCode);

    /// <summary>指定した調教師が管理する馬の馬コード集合を返す。</summary>
    public HashSet<string> GetCodesByChokyoshi(string chokyoshiCode) => _umaRepository.FindCodesByChokyoshiCode(chokyoshiCode);

    /// <summary>馬の戦歴を結果付きで新しい順に返す。指定日より前に絞る。</summary>
    public List<RaceUma> BuildRaceHistory(string umaCode, string? beforeDate = null)
    {
        // Same strict cutoff as BuildJogaiHistory: with beforeDate "20240301", a race on that day
        // is excluded.
        var list = BuildResultRaces(umaCode).Where(e => beforeDate == null || string.CompareOrdinal(e.RaceCode.RaceDate, beforeDate) < 0).ToList();
        // Derived rows are indexed by race code so each history row is a dictionary hit.
        // ToDictionary throws if one horse has two derived rows with the same race code.
        var derivedMap = _derivedRepository.FindByUmaCode(umaCode).ToDictionary(e => e.RaceCode.Value);
        // One map is built per RI repository, tagged with its Kind. A race missing from a map
        // makes GetValueOrDefault pass null to SetRi.
        var riMaps = _riRepositories.Select(r => (r.Kind, map: r.FindByUmaCode(umaCode).ToDictionary(e => e.RaceCode.Value))).ToList();
        foreach (var row in list) {
            row.Derived = derivedMap.GetValueOrDefault(row.RaceCode.Value);
            foreach (var (kind, map) in riMaps) row.SetRi(kind, map.GetValueOrDefault(row.RaceCode.Value));
        }
        // All lap lookups run inside a single KeepOpen scope, which is released when the loop
        // ends.
        using (_lapRepository.KeepOpen())
            foreach (var row in list) row.Lap = _lapRepository.FindByRaceCodeAndUmaCode(row.RaceCode, umaCode);
        // This relies on Race having been attached by BuildResultRaces, because levels are set on
        // the Race objects.
        AttachRaceLevels(RaceLevels, list);
        // Rows with an empty jockey code get no analytics. The lookup uses the race's own date.
        using (_kishuAnalyticsRepository.KeepOpen())
            foreach (var row in list.Where(e => e.KishuCode != ""))
                row.KishuAnalytics = _kishuAnalyticsRepository.FindByRaceDateAndKishuCode(row.RaceCode.RaceDate, row.KishuCode);
        return list;
    }

    /// <summary>出馬表の各頭について、次走(出馬表日より後に出走した中止・出走取消以外の直近1走)を返す。</summary>
    public List<NextRaceRow> BuildNextRaces(Denma denma)
    {
        var raceDate = denma.RaceCode.RaceDate;
        // Rows are searched in repository order, which BuildResultRaces and GetLatestRaceUma treat
        // as oldest first. The first row dated after the card that is neither scratched nor
        // cancelled is therefore the nearest later run. Next stays null when there is none.
        var rows = denma.RaceUmaList.Select(current => new NextRaceRow {
            Current = current,
            Next = _raceUmaRepository.FindByUmaCode(current.UmaCode)
                .FirstOrDefault(e => string.CompareOrdinal(e.RaceCode.RaceDate, raceDate) > 0 && !e.IsScratched && !e.DataKubun.IsCancelled),
        }).ToList();
        // Only entries that have a next run are enriched. The rows returned still include every
        // card entry.
        var nextRows = rows.Where(r => r.Next != null).Select(r => r.Next!).ToList();
        AttachRace(nextRows);
        // Each next run belongs to a different horse, so derived data is fetched per horse and
        // filtered by race code instead of being built into a map.
        using (_derivedRepository.KeepOpen())
            foreach (var next in nextRows)
                next.Derived = _derivedRepository.FindByUmaCode(next.UmaCode).FirstOrDefault(d => d.RaceCode.Value == next.RaceCode.Value);
        // Each RI repository is opened once and serves every next run before the next repository
        // is opened.
        foreach (var repository in _riRepositories)
        using (repository.KeepOpen())
            foreach (var next in nextRows)
                next.SetRi(repository.Kind, repository.FindByUmaCode(next.UmaCode).FirstOrDefault(r => r.RaceCode.Value == next.RaceCode.Value));
        // A next run with a result uses analytics for that race date. One without a result uses
        // the jockey's latest analytics relative to that date.
        using (_kishuAnalyticsRepository.KeepOpen())
            foreach (var next in nextRows.Where(e => e.KishuCode != ""))
                next.KishuAnalytics = next.HasResult
                    ? _kishuAnalyticsRepository.FindByRaceDateAndKishuCode(next.RaceCode.RaceDate, next.KishuCode)
                    : _kishuAnalyticsRepository.FindLatestByKishuCode(next.KishuCode, next.RaceCode.RaceDate);
        return rows;
    }

    /// <summary>中央競馬の戦歴を、RI値やレースレベルのいずれかがある行だけグラフ用の点列に投影して古い順で返す。</summary>
    public List<UmaIndexPoint> BuildIndexHistory(string umaCode)
    {
        // Only JRA venues are charted, and level attachment also applies only to them.
        var races = BuildResultRaces(umaCode).Where(e => e.RaceCode.Place.IsJra).ToList();
        races.Reverse();   // 取得は新しい順なので古い順に並べ替える。
        var riMaps = _riRepositories.Select(r => (r.Kind, map: r.FindByUmaCode(umaCode).ToDictionary(e => e.RaceCode.Value))).ToList();
        foreach (var race in races) {
            foreach (var (kind, map) in riMaps) race.SetRi(kind, map.GetValueOrDefault(race.RaceCode.Value));
        }
        AttachRaceLevels(RaceLevels, races);
        // RiAbility comes from the Before state of the RI record and stays null when that record
        // is missing. The final Where drops races that have no value to plot.
        return races
            .Select(e => new UmaIndexPoint {
                RaceUma = e,
                Ri = e.Ri?.Ri,
                RiAbility = e.Ri == null ? null : RiState.KnownAbility(e.Ri.Before),
                Fi = e.Fi?.Ri,
                Li = e.Li?.Ri,
                Elv = e.Race?.Level?.MemberLevel,
                Rlv = e.Race?.Level?.ResultLevel
            })
            .Where(p => p.Ri.HasValue || p.Fi.HasValue || p.Li.HasValue || p.Elv.HasValue || p.Rlv.HasValue)
            .ToList();
    }

    /// <summary>
    /// Sets Level only on JRA races that have none yet. Because AttachRace gives rows of the same
    /// race one shared Race instance, Distinct makes each race a single lookup. The property
    /// pattern also skips rows whose Race is null.
    /// </summary>
    internal static void AttachRaceLevels(RaceLevelRepository? repository, IEnumerable<RaceUma> rows)
    {
        if (repository == null)
            return;
        using var _ = repository.KeepOpen();
        foreach (var race in rows.Select(h => h.Race).Where(r => r is { Level: null, RaceCode.Place.IsJra: true }).Distinct()!)
            race.Level = repository.FindByRaceCode(race.RaceCode);
    }

    /// <summary>馬コードごとに生産者・馬名の意味・売買歴をまとめて返す。</summary>
    public Dictionary<string, UmaInfo> BuildInfoByUmaCode(IEnumerable<string> umaCodes)
    {
        // Blank codes are skipped and duplicates are handled once, so each key maps to exactly one
        // UmaInfo.
        var result = new Dictionary<string, UmaInfo>(StringComparer.Ordinal);
        foreach (var umaCode in umaCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct()) {
            var record = _umaRepository.FindByUmaCode(umaCode);
            // When no Uma record exists, the breeder fields become empty strings, but name origin
            // and sales are still looked up.
            result[umaCode] = new UmaInfo {
                BreederCode = record?.BreederCode ?? "",
                BreederName = record?.BreederName ?? "",
                NameOrigin = GetNameOrigin(umaCode),
                Sales = GetSales(umaCode),
            };
        }
        return result;
    }

    /// <summary>馬名の意味を返す。見つからなければ null。</summary>
    public string? GetNameOrigin(string umaCode) => _nameOriginRepository.FindByUmaCode(umaCode);

    /// <summary>馬が取引された売買歴を取引開始日順で返す。</summary>
    public List<UmaSale> GetSales(string umaCode) => _saleRepository.FindByUmaCode(umaCode)
        .OrderBy(s => s.FromDate, StringComparer.Ordinal).ToList();

    /// <summary>馬の最新の出走行を返す。無ければ null。</summary>
    public RaceUma? GetLatestRaceUma(string umaCode) => _raceUmaRepository.FindByUmaCode(umaCode).LastOrDefault();

    /// <summary>チェックの馬の基本情報と最終走(結果付きの最新走、Race付き)を引き当てて返す。</summary>
    public List<CheckUmaRow> BuildCheckUmaRows(IEnumerable<CheckMark> marks)
    {
        var list = new List<CheckUmaRow>();
        foreach (var mark in marks) {
            // The last row with a result is taken as the latest completed run. Runs that have no
            // result yet are ignored.
            var last = _raceUmaRepository.FindByUmaCode(mark.Code).LastOrDefault(e => e.HasResult);
            // AttachRace is reused with a one-element list so that LastRun carries its Race.
            if (last != null) AttachRace([last]);
            list.Add(new CheckUmaRow {
                Mark = mark,
                Uma = _umaRepository.FindByUmaCode(mark.Code),
                LastRun = last,
            });
        }
        return list;
    }

    /// <summary>兄弟馬(母が同じ)を本賞金(平地)の多い順、同額は生年月日の古い順に上限件数まで返す。無ければ空。</summary>
    public List<Uma> GetSiblings(Uma? uma)
    {
        // A missing horse yields an empty list rather than a query.
        if (uma == null)
            return [];
        // Siblings are horses sharing MCode, excluding the horse itself. They are sorted by flat
        // prize money descending, then by birth date string ascending, and capped at SiblingLimit
        // (six).
        return _umaRepository.FindByMCode(uma.MCode)
            .Where(u => u.UmaCode != uma.UmaCode)
            .OrderByDescending(u => u.HonshoukinHeichi.ToI)
            .ThenBy(u => u.BirthDate, StringComparer.Ordinal)
            .Take(SiblingLimit)
            .ToList();
    }

    /// <summary>結果付きの戦歴を新しい順に、レース情報を紐付けて返す。</summary>
    public List<RaceUma> BuildResultRaces(string umaCode)
    {
        // Runs without a result, such as ones still pending, are left out before the order is
        // reversed.
        var list = _raceUmaRepository.FindByUmaCode(umaCode)
            .Where(e => e.HasResult)
            .Reverse()
            .ToList();
        AttachRace(list);
        return list;
    }

    private void AttachRace(List<RaceUma> raceUmaList)
    {
        // The cache lives for one call only. It also stores null results, so a race code that is
        // not found is queried only once.
        var raceMap = new Dictionary<string, Race?>();
        foreach (var raceUma in raceUmaList) {
            var key = raceUma.RaceCode.Value;
            if (!raceMap.TryGetValue(key, out var race)) {
                race = _raceRepository.FindByRaceCode(raceUma.RaceCode);
                raceMap[key] = race;
            }
            raceUma.Race = race;
        }
    }
}
