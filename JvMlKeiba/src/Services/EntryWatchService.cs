/*
 * Picks, for each non-scratched starter in JRA turf or dirt races, the horses worth watching. For
 * each horse it does two things: it finds the horse's previous JRA turf or dirt result race and
 * its last actual run. It then combines the prior race's next-race-watch signals and level with
 * today's field to evaluate watch signals and a flop risk. Both public entry points hold the RI
 * repository open and pass a per-call Cache, so prior races, watches and levels are fetched once
 * per race code.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 出走馬ごとに前走の次走注目サインと相手の変化を評価し、凡走リスクを重ねる。
/// </summary>
public sealed class EntryWatchService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaRiRepository _riRepository;
    private readonly RaceLevelRepository _levelRepository;
    private readonly NextRaceWatchService _nextRaceWatch;
    private readonly SokuhouService _sokuhou;
    /// <summary>
    /// Loaded on the first Build and then reused by every later call on this instance.
    /// </summary>
    private readonly Lazy<RiTable> _riTable;

    /// <summary>除外マスタ。未指定(null)なら除外明け要素は積まれない。</summary>
    public JogaiRepository? Jogais { get; set; }

    /// <summary>サインやリスクが無くても人気馬を結果に含めるか。</summary>
    public bool IncludeAllPopular { get; set; }

    public EntryWatchService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, RaceUmaRiRepository riRepository, RaceLevelRepository levelRepository, NextRaceWatchService nextRaceWatch, SokuhouService sokuhou)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _riRepository = riRepository;
        _levelRepository = levelRepository;
        _nextRaceWatch = nextRaceWatch;
        _sokuhou = sokuhou;
        _riTable = new Lazy<RiTable>(riRepository.FindTable);
    }

    /// <summary>指定日の対象レースをレースコード順に返す。</summary>
    public List<EntryWatchRace> BuildByRaceDate(string raceDate)
    {
        var races = _raceRepository.FindByRaceDate(raceDate)
            .Where(IsTarget)
            .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal)
            .ToList();
        // Races with no entries get an empty list through the null-coalescing fallback below.
        var entries = _raceUmaRepository.FindByRaceDate(raceDate)
            .GroupBy(h => h.RaceCode.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // One cache for the whole day, so a prior race shared by several of today's races is
        // fetched once.
        var cache = new Cache();
        // The ToList on the next line runs every Build before keepOpen is disposed; a deferred
        // Select would run after disposal.
        using var keepOpen = _riRepository.KeepOpen();
        return races.Select(r => Build(r, entries.GetValueOrDefault(r.RaceCode.Value) ?? [], cache)).ToList();
    }

    /// <summary>1 レースを返す。対象外なら null。</summary>
    public EntryWatchRace? BuildByRaceCode(RaceCode raceCode)
    {
        var race = _raceRepository.FindByRaceCode(raceCode);
        // Returns null both for an unknown race code and for a race outside the turf/dirt,
        // non-cancelled target set.
        if (race == null || !IsTarget(race))
        {
            return null;
        }
        using var keepOpen = _riRepository.KeepOpen();
        return Build(race, _raceUmaRepository.FindByRaceCode(raceCode), new Cache());
    }

    private static bool IsTarget(Race race) => race.IsJraShibaDirt && !race.DataKubun.IsCancelled;

    private EntryWatchRace Build(Race race, List<RaceUma> entries, Cache cache)
    {
        // 発表済の単勝オッズと人気を反映する
        _sokuhou?.Apply(race, entries);
        // Odds and popularity must be applied before this point, because Ninki is read later for
        // both the watch and the risk inputs.
        _sokuhou?.ApplyExternalOdds(race, entries);
        var active = entries.Where(h => !h.IsScratched).ToList();
        var table = _riTable.Value;
        // Keyed by the RaceUma instance; RI state is computed before the current race from all of
        // the horse's RI rows.
        var risks = active.ToDictionary(h => h, h => RiService.PreRace(table, _riRepository.FindByUmaCode(h.UmaCode), race.RaceCode));
        var meanAbility = RaceLevelTable.MemberAbilityOf(risks.Values);
        // Only horses with a known ability enter the pool each horse is ranked against.
        var rankPool = risks.Values
            .Select(RiState.KnownAbility)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();

        var umas = new List<EntryWatchUma>();
        foreach (var h in active.OrderBy(h => h.Umaban.ToI))
        {
            // prev is limited to JRA turf/dirt results, while lastRun accepts any venue. For
            // example, a local run after the last JRA race becomes lastRun but not prev.
            var (prev, prevRace) = FindPrev(h, race.RaceCode, cache);
            var lastRun = FindLastRun(h, race.RaceCode, cache);

            var hits = new List<EntryWatchHit>();
            double? abilityChange = null;
            if (prev != null)
            {
                // prevRace is non-null whenever prev is, since FindPrev only accepts a non-null
                // race. Null lookups are cached too, so they are not retried.
                if (!cache.Watches.TryGetValue(prevRace!.RaceCode.Value, out var watch))
                {
                    cache.Watches[prevRace.RaceCode.Value] = watch = _nextRaceWatch.BuildByRaceCode(prevRace.RaceCode);
                }
                if (!cache.Levels.TryGetValue(prevRace.RaceCode.Value, out var level))
                {
                    cache.Levels[prevRace.RaceCode.Value] = level = _levelRepository.FindByRaceCode(prevRace.RaceCode);
                }
                var prevHits = watch?.Umas.FirstOrDefault(u => u.RaceUma.UmaCode == h.UmaCode)?.Hits ?? [];
                // Prior race member ability minus today's mean. For example, 52.0 against 50.5
                // gives +1.5. It is null if either value is unknown.
                abilityChange = level?.MemberAbility is { } ownAbility && meanAbility is { } m
                    ? ownAbility - m
                    : null;
                var watchInput = new EntryWatchInput
                {
                    PrevSignals = prevHits.Select(x => x.Signal).ToList(),
                    PrevChakujun = prev.Chakujun.OrderOrNull ?? 0,
                    AbilityChange = abilityChange,
                    Ninki = h.Ninki.HasValue ? h.Ninki.ToI : null,
                };
                // Signals derived from a prior signal reuse that hit's detail. The others are
                // labelled with the signed change to one decimal place, e.g. "+1.5".
                hits = EntryWatchSignal.Evaluate(watchInput)
                    .Select(s => new EntryWatchHit(s, s.PrevSignal != null
                        ? prevHits.First(x => x.Signal == s.PrevSignal).Detail
                        : $"相手の変化 {PyMath.FormatSigned(abilityChange!.Value, 1)}"))
                    .ToList();
            }

            var ri = RiState.KnownAbility(risks[h]);
            var riskInput = new FlopRiskInput
            {
                Ninki = h.Ninki.HasValue ? h.Ninki.ToI : null,
                RiRank = RiState.RankOf(ri, rankPool),
                AbilityChange = abilityChange,
                DaysSincePrev = PreviousRace.DaysSince(lastRun, race.RaceCode.RaceDate),
                TrackChange = prevRace is { } p && p.Track.IsShiba != race.Track.IsShiba,
                JogaiAke = IsJogaiAke(h.UmaCode, lastRun, race.RaceCode),
            };
            var risk = FlopRisk.Evaluate(riskInput);

            // IncludeAllPopular なら人気馬はサインやリスクが無くても含める。
            var popularIncluded = IncludeAllPopular && Ninki.IsPopular(riskInput.Ninki);
            // A horse is kept if it has at least one hit or a non-null risk, or if it is popular
            // while IncludeAllPopular is set.
            if (hits.Count > 0 || risk != null || popularIncluded)
            {
                // The factors are stored even when risk is null, e.g. for popular horses included
                // without a risk.
                umas.Add(new EntryWatchUma(h, prev, prevRace, abilityChange, hits, risk, FlopRisk.FactorsOf(riskInput)));
            }
        }
        return new EntryWatchRace(race, meanAbility, umas);
    }

    /// <summary>除外明けか。マスタ未指定なら常に false。</summary>
    private bool IsJogaiAke(string umaCode, RaceUma? prev, RaceCode raceCode)
        => Jogais != null && Jogai.IsJogaiAke(
            Jogais.FindByUmaCode(umaCode), prev?.RaceCode.RaceDate, raceCode.RaceDate);

    private RaceUma? FindLastRun(RaceUma entry, RaceCode raceCode, Cache cache)
        => FindLatest(entry, raceCode, cache, jraOnly: false, accept: PreviousRace.CountsAsRan).Horse;

    private (RaceUma? Horse, Race? Race) FindPrev(RaceUma entry, RaceCode raceCode, Cache cache)
        => FindLatest(entry, raceCode, cache, jraOnly: true, accept: (_, race) => race is { IsJraShibaDirtResult: true });

    /// <summary>
    /// Considers only earlier-dated, non-scratched runs, compared as ordinal date strings, so
    /// earlier races on the same day are skipped. Candidates are walked newest race code first, and
    /// the first one accepted wins. Race lookups go through the cache, and a null race is still
    /// passed to accept.
    /// </summary>
    private (RaceUma? Horse, Race? Race) FindLatest(RaceUma entry, RaceCode raceCode, Cache cache, bool jraOnly, Func<RaceUma, Race?, bool> accept)
    {
        var horses = _raceUmaRepository.FindByUmaCode(entry.UmaCode)
            .Where(x => string.CompareOrdinal(x.RaceCode.RaceDate, raceCode.RaceDate) < 0
                && (!jraOnly || x.RaceCode.Place.IsJra)
                && !x.IsScratched)
            .OrderByDescending(x => x.RaceCode.Value, StringComparer.Ordinal);

        foreach (var candidate in horses)
        {
            if (!cache.Races.TryGetValue(candidate.RaceCode.Value, out var race))
            {
                cache.Races[candidate.RaceCode.Value] = race = _raceRepository.FindByRaceCode(candidate.RaceCode);
            }
            if (accept(candidate, race))
            {
                return (candidate, race);
            }
        }
        return (null, null);
    }

    /// <summary>レースコード単位で取得済のレース・次走注目・レースレベルを再取得しないためのメモ。</summary>
    private sealed class Cache
    {
        /// <summary>
        /// Every map stores null results, so a code already looked up is never queried again within
        /// one call.
        /// </summary>
        public readonly Dictionary<string, Race?> Races = new(StringComparer.Ordinal);
        public readonly Dictionary<string, NextRaceWatchRace?> Watches = new(StringComparer.Ordinal);
        public readonly Dictionary<string, RaceLevel?> Levels = new(StringComparer.Ordinal);
    }
}
