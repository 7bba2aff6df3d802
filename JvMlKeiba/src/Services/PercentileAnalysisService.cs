/*
 * Builds percentile and rank statistics over a date range by walking race days one at a time,
 * starting from `from` and stepping with FindNeighborRaceDate until a date passes `to`. Each
 * public builder passes in a per-date factory. The factory loads that day's values (rating,
 * pagerank or RI) once and returns a lookup from runner to value, where null means no value.
 * BuildRankTables feeds each race's runners and payouts into IndexRankTable instances. BuildTable
 * instead sorts placed finishers into collectors keyed by track and class. Repositories are held
 * open through KeepOpen for a whole run, and a cancelled run returns null.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 指標の Percentile 分布集計。
/// 集計対象期間のレースを1日ずつ読みつつ、芝/ダート×レース格ごとに
/// 着順別の値を積む。
/// </summary>
public sealed class PercentileAnalysisService
{
    /// <summary>
    /// Percentile を集計する RI 系統の一覧（見出し・種別・過去走数・最高か平均か）。
    /// 過去走数 0 はレース前の力、負値は補正値、正値は近N走の最高または平均。
    /// </summary>
    public static readonly IReadOnlyList<(string title, RiKind kind, int past, bool max)> RiRankBases =
    [
        ("レース前の力", RiKind.Ri, 0, true),
        ("補正RI", RiKind.Ri, -1, true),
        ("前走", RiKind.Ri, 1, true),
        ("近3走の最高", RiKind.Ri, 3, true),
        ("近3走の平均", RiKind.Ri, 3, false),
        ("近5走の最高", RiKind.Ri, 5, true),
        ("近5走の平均", RiKind.Ri, 5, false),
        ("FI の力", RiKind.Fi, 0, true),
        ("補正FI", RiKind.Fi, -1, true),
        ("LI の力", RiKind.Li, 0, true),
        ("補正LI", RiKind.Li, -1, true),
    ];

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly GraphPagerankRepository _pagerankRepository;
    private readonly UmaRatingRepository _ratingRepository;
    private readonly HaraimodoshiRepository _haraimodoshiRepository;
    /// <summary>
    /// The RI-kind repository, used only by BuildRiTable.
    /// </summary>
    private readonly RaceUmaRiRepository _riRepository;
    /// <summary>
    /// All RI repositories, which BuildRiRankTables looks up by kind.
    /// </summary>
    private readonly IReadOnlyList<RaceUmaRiRepository> _riRepositories;

    public PercentileAnalysisService(
        RaceRepository raceRepository,
        RaceUmaRepository raceUmaRepository,
        GraphPagerankRepository pagerankRepository,
        UmaRatingRepository ratingRepository,
        HaraimodoshiRepository haraimodoshiRepository,
        IReadOnlyList<RaceUmaRiRepository> riRepositories)
    {
        _riRepositories = riRepositories;
        // First throws if no repository of kind Ri is supplied, so construction needs one.
        _riRepository = riRepositories.First(r => r.Kind == RiKind.Ri);
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _pagerankRepository = pagerankRepository;
        _ratingRepository = ratingRepository;
        _haraimodoshiRepository = haraimodoshiRepository;
    }

    /// <summary>UmaRating 由来の出走前レーティングの単独 Percentile を集計する（初出走は除く）。</summary>
    public IndexRankTable? BuildRatingRankTable(string from, string to,
        Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        // The KeepOpen handle spans the whole synchronous walk, so every per-day query below runs
        // against the already-open repository.
        using var _ = _ratingRepository.KeepOpen();
        return BuildRankTable(from, to,
            date =>
            {
                // TotalRaces > 1 drops first starters. The key is race code concatenated with
                // horse code, and ToDictionary throws if two records share that key.
                var ratings = _ratingRepository.FindByRaceCodePrefix(date)
                    .Where(r => r.TotalRaces > 1)
                    .ToDictionary(r => r.RaceCode.Value + r.UmaCode, r => r.UmaRateBefore);
                // Runners without a matching record, first starters included, get null.
                return h => ratings.TryGetValue(h.RaceCode.Value + h.UmaCode, out var v) ? v : null;
            }, progress, cancelled);
    }

    /// <summary>GraphPagerank 由来のペイジランクの単独 Percentile を集計する。</summary>
    public IndexRankTable? BuildPagerankRankTable(string from, string to,
        Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        using var _ = _pagerankRepository.KeepOpen();
        return BuildRankTable(from, to,
            date =>
            {
                var scores = _pagerankRepository.FindByRaceCodePrefix(date)
                    .ToDictionary(p => p.RaceCode.Value + p.UmaCode, p => p.Score);
                return h => scores.TryGetValue(h.RaceCode.Value + h.UmaCode, out var v) ? v : null;
            }, progress, cancelled);
    }

    /// <summary>
    /// RiRankBases の各系統の RI の単独 Percentile を一覧で1度に集計する。
    /// 馬ごとの過去の RI 履歴は種別ごとに1度だけ読み、各系統で共有する。
    /// </summary>
    public IReadOnlyList<IndexRankTable>? BuildRiRankTables(string from, string to,
        Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        // 種別ごとのリポジトリを集計中は同時に開いたままにする
        var repositories = RiRankBases.Select(b => b.kind).Distinct()
            .ToDictionary(k => k, k => _riRepositories.First(r => r.Kind == k));
        // One open handle per distinct kind; all are disposed in the finally block, even on
        // cancellation or exceptions.
        var opened = repositories.Values.Select(r => r.KeepOpen()).ToList();
        try
        {
            // Each kind's table is loaded once and reused for every runner and date.
            var tables = repositories.Keys.ToDictionary(k => k, k => repositories[k].FindTable());
            var pasts = repositories.Keys.ToDictionary(k => k,
                _ => new Dictionary<string, List<RaceUmaRi>>(StringComparer.Ordinal));
            // Memoizes FindByUmaCode per kind and horse; the assignment expression stores and
            // returns the list. A horse's history is read at most once per kind for the whole run,
            // however many bases or dates need it.
            List<RaceUmaRi> Pasts(RiKind kind, string umaCode) =>
                pasts[kind].TryGetValue(umaCode, out var l)
                    ? l : pasts[kind][umaCode] = repositories[kind].FindByUmaCode(umaCode);

            return BuildRankTables(from, to,
                date => RiRankBases.Select(b =>
                {
                    // Past 0 takes the known ability from the pre-race state, and a negative past
                    // takes Item1 of Expected. A positive past keeps history entries with a race
                    // date strictly before the current date and takes the last `past` of them in
                    // list order. Example: values 50, 62, 58, 70 with past 3 give 62, 58, 70, so
                    // max is 70 and average is 63.33. No earlier entries gives null.
                    Func<RaceUma, double?> base1 = h => b.past switch
                    {
                        0 => RiState.KnownAbility(
                            RiService.PreRace(tables[b.kind], Pasts(b.kind, h.UmaCode), h.RaceCode)),
                        < 0 => RiService.Expected(tables[b.kind],
                            RiService.PreRace(tables[b.kind], Pasts(b.kind, h.UmaCode), h.RaceCode),
                            h, h.RaceCode).Item1,
                        _ => Pasts(b.kind, h.UmaCode)
                            .Where(s => string.CompareOrdinal(s.RaceCode.RaceDate, date) < 0)
                            .TakeLast(b.past).Select(s => s.Ri).ToList() is { Count: > 0 } l
                                ? (b.max ? l.Max() : l.Average())
                                : null,
                    };
                    // The array returned per date follows RiRankBases order, which matches the
                    // count passed below and the order of the resulting tables.
                    return base1;
                }).ToArray(),
                RiRankBases.Count, progress, cancelled);
        }
        finally
        {
            foreach (var d in opened) d.Dispose();
        }
    }

    /// <summary>1系統の値についてレースごとの順位表を集計する。</summary>
    public IndexRankTable? BuildRankTable(string from, string to,
        Func<string, Func<RaceUma, double?>> valuesOf,
        Action<string>? progress, Func<bool>? cancelled)
    {
        // Wraps the single lookup as a one-element array; ?[0] passes null through when the run is
        // cancelled.
        return BuildRankTables(from, to, date => new[] { valuesOf(date) }, 1, progress, cancelled)?[0];
    }

    /// <summary>
    /// 集計対象期間のレースを1日ずつ読み、JRA の芝・ダートの確定レースごとに
    /// 取消馬を除いた出走馬と払戻を各系統の順位表へ加える。
    /// </summary>
    public IReadOnlyList<IndexRankTable>? BuildRankTables(string from, string to,
        Func<string, Func<RaceUma, double?>[]> valuesOf, int count,
        Action<string>? progress, Func<bool>? cancelled)
    {
        // One table per lookup index; valuesOf must return at least `count` functions for every
        // date.
        var tables = Enumerable.Range(0, count).Select(_ => new IndexRankTable()).ToArray();

        // Starts at `from` if it has races, otherwise at the next race date after it. Dates are
        // compared as ordinal strings, so all dates must share one sortable format.
        var date = _raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, forward: true);
        while (date != null && string.CompareOrdinal(date, to) <= 0)
        {
            // Cancellation is checked once per date before any work, and any partly filled tables
            // are discarded.
            if (cancelled != null && cancelled()) return null;
            if (progress != null) progress(date);

            var races = _raceRepository.FindByRaceDate(date)
                .Where(r => r.IsJraShibaDirtResult)
                .ToDictionary(r => r.RaceCode.Value);
            // valuesOf runs once per date, so its per-day dictionaries are built once and shared
            // by all races that day.
            var valueOfs = valuesOf(date);

            foreach (var g in _raceUmaRepository.FindByRaceDate(date).GroupBy(h => h.RaceCode.Value))
            {
                // Runner groups whose race failed the IsJraShibaDirtResult filter are skipped
                // here.
                if (!races.TryGetValue(g.Key, out var race)) continue;

                var runners = g.Where(h => !h.IsScratched).ToList();
                // Attaches the race to each runner before the value functions and AddRace see
                // them.
                foreach (var h in runners) h.Race = race;
                // Payouts are fetched once per race and shared across all tables.
                var haraimodoshi = _haraimodoshiRepository.FindByRaceCode(race.RaceCode);
                for (var i = 0; i < count; i++)
                {
                    var valueOf = valueOfs[i];
                    // Every non-scratched runner is passed, including those whose value is null.
                    tables[i].AddRace(runners.Select(h => (h, valueOf(h))).ToList(), haraimodoshi);
                }
            }

            date = _raceRepository.FindNeighborRaceDate(date, forward: true);
        }
        return tables;
    }

    /// <summary>UmaRating 由来の出走前レーティングの着順別 Percentile を集計する。</summary>
    public PercentileAnalysisTable? BuildRatingTable(string from, string to,
        Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        using var _ = _ratingRepository.KeepOpen();
        return BuildTable(from, to,
            date =>
            {
                // Unlike BuildRatingRankTable, there is no TotalRaces filter, so first starters
                // are included.
                var ratings = _ratingRepository.FindByRaceCodePrefix(date)
                    .ToDictionary(r => r.RaceCode.Value + r.UmaCode, r => r.UmaRateBefore);
                return h => ratings.TryGetValue(h.RaceCode.Value + h.UmaCode, out var v) ? v : null;
            }, 1, progress, cancelled);
    }

    /// <summary>GraphPagerank 由来のペイジランクの着順別 Percentile を集計する。</summary>
    public PercentileAnalysisTable? BuildPagerankTable(string from, string to,
        Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        using var _ = _pagerankRepository.KeepOpen();
        return BuildTable(from, to,
            date =>
            {
                var scores = _pagerankRepository.FindByRaceCodePrefix(date)
                    .ToDictionary(p => p.RaceCode.Value + p.UmaCode, p => p.Score);
                // Pagerank percentiles are formatted with two digits, ratings and RI with one.
                return h => scores.TryGetValue(h.RaceCode.Value + h.UmaCode, out var v) ? v : null;
            }, 2, progress, cancelled);
    }

    /// <summary>RaceUmaRi 由来の RI の着順別 Percentile を集計し、芝とダートの差も加える。</summary>
    public PercentileAnalysisTable? BuildRiTable(string from, string to,
        Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        using (_riRepository.KeepOpen())
        {
            var table = BuildTable(from, to,
                date =>
                {
                    var values = _riRepository.FindByRaceCodePrefix(date)
                        .ToDictionary(s => s.RaceCode.Value + s.UmaCode, s => s.Ri);
                    return h => values.TryGetValue(h.RaceCode.Value + h.UmaCode, out var v) ? v : null;
                }, 1, progress, cancelled);
            // The track difference is added only when the run was not cancelled.
            table?.AddTrackDiff(RaceClass.DisplayOrder);
            return table;
        }
    }

    /// <summary>
    /// 集計対象期間のレースを1日ずつ読みつつ、芝/ダート×レース格ごとに複勝圏内の着順別の値を積み、
    /// 全体・JRA 開催の IsOmote 側・その他の JRA 開催の3通りの Percentile テーブルにする。
    /// </summary>
    public PercentileAnalysisTable? BuildTable(string from, string to,
        Func<string, Func<RaceUma, double?>> valuesOf, int digits,
        Action<string>? progress, Func<bool>? cancelled)
    {
        // Get-or-create: a collector exists only for keys that received at least one value.
        ChakujunValueCollector At(Dictionary<(string, string), ChakujunValueCollector> map, (string, string) key) =>
            map.TryGetValue(key, out var collector) ? collector : map[key] = new ChakujunValueCollector();

        // Every qualifying finisher goes into main. JRA races also go into host when the place
        // IsOmote, and into thisPlace otherwise; non-JRA races appear only in main.
        var main = new Dictionary<(string, string), ChakujunValueCollector>();
        var host = new Dictionary<(string, string), ChakujunValueCollector>();
        var thisPlace = new Dictionary<(string, string), ChakujunValueCollector>();

        var date = _raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, forward: true);
        while (date != null && string.CompareOrdinal(date, to) <= 0)
        {
            if (cancelled != null && cancelled()) return null;
            if (progress != null) progress(date);

            // No race filter here; eligibility is decided per runner by Key below.
            var races = _raceRepository.FindByRaceDate(date).ToDictionary(r => r.RaceCode.Value);
            var valueOf = valuesOf(date);

            foreach (var h in _raceUmaRepository.FindByRaceDate(date))
            {
                // Records whose data category code is "0" or "9" are skipped.
                if (h.DataKubun.Code is "0" or "9") continue;

                // Only finishing positions within IsFukusho are kept; any other result maps to 0
                // and is skipped.
                var chakujun = h.Chakujun.IsFukusho ? h.Chakujun.ToI : 0;
                if (chakujun == 0) continue;  // 複勝圏外は対象外
                if (!races.TryGetValue(h.RaceCode.Value, out var race)) continue;
                if (Key(race) is not { } key) continue;  // 芝・ダート以外、格の付かないレースは対象外
                if (valueOf(h) is not { } value) continue;  // 当該系統の値が無ければ捨てる

                // Only the winner's entry carries its race code; other placings pass null.
                var race1 = chakujun == 1 ? h.RaceCode.Value : null;
                At(main, key).Add(chakujun, value, race1);
                if (h.RaceCode.Place.IsJra)
                    At(h.RaceCode.Place.IsOmote ? host : thisPlace, key).Add(chakujun, value, race1);
            }

            date = _raceRepository.FindNeighborRaceDate(date, forward: true);
        }

        // Every track × class cell in display order is filled, and keys that never got a value get
        // ChakujunPercentiles.Empty.
        var table = new PercentileAnalysisTable { Digits = digits };
        foreach (var track in PercentileAnalysisTable.TrackTypes)
            foreach (var clazz in RaceClass.DisplayOrder)
            {
                var k = (track, clazz);
                table[track, clazz] = new PercentileAnalysisCell(
                    main.TryGetValue(k, out var m) ? m.ToPercentiles(digits) : ChakujunPercentiles.Empty,
                    host.TryGetValue(k, out var h) ? h.ToPercentiles(digits) : ChakujunPercentiles.Empty,
                    thisPlace.TryGetValue(k, out var t) ? t.ToPercentiles(digits) : ChakujunPercentiles.Empty);
            }
        return table;
    }

    /// <summary>芝/ダート × レース格。格の付くレースだけが集計対象。</summary>
    private static (string track, string clazz)? Key(Race race)
    {
        // Only turf ("芝") and dirt ("ダート") give a key; any other surface returns null.
        var track = race.Track.IsShiba ? "芝" : race.Track.IsDirt ? "ダート" : null;
        if (track == null) return null;
        // A null class from RaceClass.Of also excludes the race.
        var clazz = RaceClass.Of(race.Shubetsu.Code, race.Joken.JokenCode, race.Joken.GradeCode);
        return clazz == null ? null : (track, clazz);
    }
}
