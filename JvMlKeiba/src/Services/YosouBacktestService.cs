/*
 * Backtests prediction logic over the finished, non-cancelled JRA races in a date range. Per-race
 * results live in a YosouBacktestCache passed in by the caller and keyed by race code, together
 * with the models folder and value keys they were built with. Run clears the cache when either of
 * these no longer fits, then builds only the races it lacks. Races are built either one by one in
 * this process or, for big batches with a worker program set, by worker processes through
 * BacktestRunner, whose output files are merged back into the cache.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 予想ロジックのバックテスト。
/// まだ走らせていないレースが多ければ別プロセスのワーカーに回す。
/// </summary>
public sealed class YosouBacktestService(
    RaceRepository raceRepository,
    DenmaService denma,
    PredictionService prediction,
    ModelLocation location,
    string dataRoot)
{
    /// <summary>ワーカーに回すのに要るレース数。</summary>
    public const int MinRacesForWorkers = 300;

    private readonly RaceRepository _raceRepository = raceRepository;
    private readonly DenmaService _denma = denma;
    private readonly PredictionService _prediction = prediction;
    private readonly ModelLocation _location = location;
    private readonly string _dataRoot = dataRoot;

    /// <summary>ワーカーの実行ファイル。無ければこのプロセスで走らせる。</summary>
    public string? WorkerProgram { get; set; }

    public int Parallelism { get; set; } = TrainingDataExportRunner.DefaultParallelism;

    public bool IsAvailable => _prediction.IsAvailable;

    /// <summary>期間の中のレースで、まだ走らせていないもの。</summary>
    public int CountMissing(string from, string to, HashSet<string> keys, YosouBacktestCache cache)
    {
        var races = FindRaceCodes(from, to);
        // When the cached keys don't cover the requested ones, Run clears the cache, so every race
        // in the range counts as missing.
        return Covered(keys, cache) ? races.Count(c => !cache.Races.ContainsKey(c)) : races.Count;
    }

    /// <summary>期間のレースをまだ走らせていなければ走らせて、期間の分を返す。</summary>
    public (List<YosouBacktestRace> Races, bool Cancelled) Run(
        string from,
        string to,
        HashSet<string> keys,
        YosouBacktestCache cache,
        Action<int, int>? progress = null,
        Func<bool>? cancelled = null)
    {
        // A narrower key set reuses the cache, because the stored values are a superset of what is
        // needed.
        if (cache.ModelsDir != _prediction.ModelsDir || !Covered(keys, cache))
        {
            cache.Races.Clear();
            cache.ModelsDir = _prediction.ModelsDir;
            cache.Keys = new HashSet<string>(keys, StringComparer.Ordinal);
        }

        var all = FindRaceCodes(from, to);
        var toRun = all.Where(c => !cache.Races.ContainsKey(c)).ToList();

        var cancel = false;
        // Workers are used only for large batches: with Parallelism 4, 300 missing races go to
        // workers but 299 run here.
        if (WorkerProgram is not null && Parallelism > 1 && toRun.Count >= MinRacesForWorkers)
        {
            // Workers read the key list from this uniquely named temporary file, which is deleted
            // once the run ends, even on failure.
            var keysPath = Path.Combine(Path.GetTempPath(), $"JvMlKeiba-yosou-keys-{Guid.NewGuid():N}.txt");
            File.WriteAllLines(keysPath, cache.Keys);
            try
            {
                var runner = new BacktestRunner(WorkerProgram!, _dataRoot, YosouBacktestWorker.Command, [keysPath]);
                cancel = !runner.Run(
                    toRun,
                    _location.Generation,
                    Parallelism,
                    Parallelism * 4,
                    file =>
                    {
                        // Each worker output file is merged into the cache by race code.
                        foreach (var r in YosouBacktestFile.Read(file))
                            cache.Races[r.RaceCode.Value] = r;
                    },
                    progress,
                    cancelled);
            }
            finally
            {
                File.Delete(keysPath);
            }
        }
        else
        {
            for (var i = 0; i < toRun.Count; i++)
            {
                // Cancellation is checked before each race, so races already built stay cached for
                // the next call.
                if (cancelled is not null && cancelled()) { cancel = true; break; }
                progress?.Invoke(i + 1, toRun.Count);
                var race = BuildRace(new RaceCode(toRun[i]), cache.Keys);
                // A race that can't be built is not cached, so it is tried again on the next Run.
                if (race is not null) cache.Races[toRun[i]] = race;
            }
        }

        // Results follow the order from FindRaceCodes and leave out races absent from the cache.
        return (all.Select(c => cache.Races.GetValueOrDefault(c)).Where(r => r is not null)
            .Select(r => r!).ToList(), cancel);
    }

    /// <summary>1レース分。項目はこの場で出馬表の行から取る。</summary>
    public YosouBacktestRace? BuildRace(RaceCode raceCode, IReadOnlyCollection<string> keys)
    {
        var dto = _denma.Build(raceCode);
        if (dto.Race is null) return null;
        // Prediction runs on the same dto before its rows are read.
        _prediction.Predict(dto);

        var race = YosouBacktestRace.Of(dto.Race);
        foreach (var uma in dto.RaceUmaList)
        {
            var source = new RaceUmaLogicSource(uma);
            var item = new YosouBacktestUma
            {
                Umaban = uma.Umaban.ToI,
                UmaName = uma.UmaName,
                Chakujun = uma.Chakujun,
                Odds = uma.Odds,
                Ninki = uma.Ninki,
                TanshoPay = HaraimodoshiItem.PayOf(dto.Haraimodoshi?.Tansho, uma.Umaban.ToI),
                FukushoPay = HaraimodoshiItem.PayOf(dto.Haraimodoshi?.Fukusho, uma.Umaban.ToI),
            };
            foreach (var key in keys)
            {
                // odds and ninki are already kept in the Odds and Ninki fields.
                if (key == "odds" || key == "ninki") continue;
                item.Values[key] = source.ValueOf(key);
            }
            race.Umas.Add(item);
        }
        return race;
    }

    private static bool Covered(HashSet<string> keys, YosouBacktestCache cache) =>
        keys.IsSubsetOf(cache.Keys);

    /// <summary>期間の中のJRAのレースで、結果が出ていて中止でないもの。</summary>
    private List<string> FindRaceCodes(string from, string to)
    {
        var codes = new List<string>();
        // 期間の最初の日にレースが無ければ次の開催日から
        var date = _raceRepository.FindByRaceDate(from).Count > 0
            ? from
            : _raceRepository.FindNeighborRaceDate(from, forward: true);
        // Walks race dates forward with FindNeighborRaceDate until a date passes `to` or none is
        // left. Dates compare ordinally, so from and to need the stored date format. If from
        // itself has no races, the walk starts at the next date that does.
        while (date is not null && string.CompareOrdinal(date, to) <= 0)
        {
            codes.AddRange(_raceRepository.FindByRaceDate(date)
                .Where(r => r.RaceCode.Place.IsJra && r.DataKubun.HasResult && !r.DataKubun.IsCancelled)
                .Select(r => r.RaceCode.Value)
                .OrderBy(c => c, StringComparer.Ordinal));
            date = _raceRepository.FindNeighborRaceDate(date, forward: true);
        }
        return codes;
    }
}
