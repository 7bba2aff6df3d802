/*
 * Evaluates predictions over a date range. It finds the target races with results, predicts the
 * ones missing from a BacktestCache keyed by race code, and returns the predicted races that pass
 * the filter. The cache belongs to one models directory and is cleared when that directory
 * changes. The filter is applied twice: first on the race header before prediction, then on the
 * predicted race. Reports, calibration, timelines and the Excel export take the races that Run
 * returns and delegate to the domain builders.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Backtest;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 予測の集計（FormBacktest）。期間のレースを出馬表と同じ組み立てで予測してキャッシュに溜め、
/// 条件に合うレースから選んだ馬の成績・キャリブレーション・資金推移を作る。
/// </summary>
public sealed class BacktestService(
    RaceRepository raceRepository,
    DenmaService denma,
    PredictionService prediction,
    ModelLocation location,
    string dataRoot)
{
    private readonly RaceRepository _raceRepository = raceRepository;
    private readonly DenmaService _denma = denma;
    private readonly PredictionService _prediction = prediction;
    private readonly ModelLocation _location = location;
    private readonly string _dataRoot = dataRoot;

    /// <summary>ワーカーの実行ファイル（予想ロジックのバックテストと同じく起動側が渡す）。</summary>
    public string? WorkerProgram { get; set; }

    public int Parallelism { get; set; } = TrainingDataExportRunner.DefaultParallelism;

    public bool IsAvailable => _prediction.IsAvailable;

    /// <summary>集計できるモデル（ファイル名, 表示名, 既定か）。</summary>
    public List<(string File, string Name, bool Recommended)> GetModels() =>
        _prediction.IsAvailable
            ? _prediction.GetCatalog().Models
                .Where(m => !RacePredictor.Unsupported.Contains(m.Name))
                .Select(m => (m.Name, m.DisplayName, m.IsDefault))
                .ToList()
            : [];

    /// <summary>結果の出ている最後の開催日（JRA の平地）。無ければ今日。</summary>
    public string GetLatestResultDate()
    {
        // "99999999" is later than any yyyyMMdd date, so the backward search starts at the newest
        // race date. It then steps back one race date at a time until a date has a target race
        // with results.
        var date = _raceRepository.FindNeighborRaceDate("99999999", forward: false);
        while (date != null)
        {
            if (_raceRepository.FindByRaceDate(date).Any(r => TrainingDataService.IsTarget(r) && r.DataKubun.HasResult)) return date;
            date = _raceRepository.FindNeighborRaceDate(date, forward: false);
        }
        return Date8.ToDate8(DateTime.Today);
    }

    /// <summary>期間が使っている世代の学習・検証の年と重なれば警告文（training.json が無ければ null）。</summary>
    public string? DescribeTrainingOverlap(string fromDate, string toDate)
    {
        // training.json is looked up in the current prediction models directory.
        var path = Path.Combine(_prediction.ModelsDir, "training.json");
        if (!File.Exists(path)) return null;
        var job = TrainingJob.Load(path);
        return TrainingOverlap.Describe(job.TrainFromYear, job.ValidYear, fromDate, toDate);
    }

    /// <summary>条件に合うのにまだ予測していないレースの数。</summary>
    public int CountMissing(BacktestRaceFilter filter, BacktestCache cache)
    {
        var dir = _prediction.ModelsDir;
        // If the cache was built for another models directory, every matching race counts as
        // missing. This matches Run, which clears the cache in that case.
        return FindRaces(filter).Count(r => cache.ModelsDir != dir || !cache.Races.ContainsKey(r.RaceCode.Value));
    }

    /// <summary>条件に合うレースのうち予測していないものを予測して、条件に合う予測済みのレースを返す。</summary>
    public BacktestRunResult Run(BacktestRaceFilter filter, BacktestCache cache,
        Action<int, int>? progress = null, Func<bool>? cancelled = null)
    {
        // Switching models makes the cached predictions stale, so they are dropped and the cache
        // is tagged with the new directory.
        if (cache.ModelsDir != _prediction.ModelsDir)
        {
            cache.Races.Clear();
            cache.ModelsDir = _prediction.ModelsDir;
        }
        var result = new BacktestRunResult();
        var races = FindRaces(filter);
        // races has already passed the pre-prediction filter, so only matching races are
        // predicted.
        var toRun = races.Where(r => !cache.Races.ContainsKey(r.RaceCode.Value)).ToList();
        for (var i = 0; i < toRun.Count; i++)
        {
            // On cancel, races predicted so far stay in the cache and the result below still lists
            // them.
            if (cancelled?.Invoke() == true) { result.Cancelled = true; break; }
            progress?.Invoke(i + 1, toRun.Count);
            // When BuildRace returns null, nothing is cached and the race is tried again on the
            // next Run. PredictedCount still counts the attempt.
            if (BuildRace(toRun[i].RaceCode) is { } race) cache.Races[race.RaceCode.Value] = race;
            result.PredictedCount++;
        }
        // Keeps the date-then-race-code order of races and drops those not in the cache. It then
        // applies the full filter, which can use predictions.
        result.Races = races.Select(r => cache.Races.GetValueOrDefault(r.RaceCode.Value))
            .Where(r => r != null && filter.Matches(r)).Select(r => r!).ToList();
        return result;
    }

    /// <summary>1レースを予測して集計用の形にする。出馬表が組めなければ null。</summary>
    public BacktestRace? BuildRace(RaceCode raceCode)
    {
        var dto = _denma.Build(raceCode);
        // No race means the entry table could not be built, so the result is null.
        if (dto.Race is null) return null;
        _prediction.Predict(dto);
        var race = Header(dto.Race);
        // Scratched horses are left out of the few-past-races check. The loop below still adds
        // every horse, scratched ones included.
        var runners = dto.RaceUmaList.Where(u => !u.IsScratched).ToList();
        race.HasFewPastRaces = YosouEligibility.HasFewPastRaces(runners.Count,
            runners.Sum(u => YosouEligibility.PastRaceCountOf(u.PastRaces)));
        foreach (var uma in dto.RaceUmaList)
        {
            // FukushoPay looks up the place payout by horse number, using the payouts from the
            // entry table, which may be null. Predictions defaults to an empty dictionary so that
            // readers never see null.
            race.Umas.Add(new BacktestUma
            {
                Race = race,
                UmaCode = uma.UmaCode,
                UmaName = uma.UmaName,
                Umaban = uma.Umaban.ToI,
                Ninki = uma.Ninki,
                Odds = uma.Odds,
                Chakujun = uma.Chakujun,
                FukushoPay = HaraimodoshiItem.PayOf(dto.Haraimodoshi?.Fukusho, uma.Umaban.ToI),
                Predictions = uma.Predictions ?? new Dictionary<string, ModelPrediction>(),
            });
        }
        return race;
    }

    public BacktestReport BuildReport(IReadOnlyList<BacktestRace> races, BacktestSelection selection, BacktestAxis? axis) =>
        BacktestReport.Build(races, selection, axis!);

    /// <summary>確率のモデル（<see cref="Calibration.Models"/>）のときだけ校正を測る。</summary>
    public CalibrationResult? BuildCalibration(IReadOnlyList<BacktestRace> races, string model) =>
        Calibration.Pairs(races, model) is { } pairs ? Calibration.Compute(pairs) : null;

    public BacktestTimeline BuildTimeline(IReadOnlyList<BacktestRace> races, IReadOnlyList<BacktestPick> picks, BacktestBetKind kind) =>
        BacktestTimeline.Build(races, picks, kind);

    /// <summary>「統計」（内訳軸ごとの表）と「指定した印」（選んだ馬）の2枚のシート。</summary>
    public void SaveExcel(string path, IReadOnlyList<BacktestRace> races, BacktestRaceFilter filter, BacktestSelection selection, string modelName)
    {
        var summary = BacktestExport.SummaryRows(races, filter, selection, modelName);
        // The pick sheet is built from a report with no breakdown axis. The race count is passed
        // in for the totals.
        var picks = BacktestExport.PickRows(BacktestReport.Build(races, selection, null!), filter, selection, modelName, races.Count);
        ExcelBook.Write(path,
        [
            Sheet("統計", summary),
            Sheet("指定した印", picks),
        ]);
    }

    /// <summary>
    /// Each row is cast to a list of objects for the workbook writer. Bold rows come from the rows
    /// object, and NoWidthRows is the shared export-header setting.
    /// </summary>
    private static ExcelBook.Sheet Sheet(string name, BacktestSheetRows rows) =>
        new(name, rows.Rows.Select(r => (IReadOnlyList<object?>)r).ToList()) { BoldRows = rows.BoldRows, NoWidthRows = ExportHeader.NoWidthRows };

    /// <summary>期間の中の対象レース（結果が出ていて中止でないもの）のうち、予測の前に分かる条件に合うもの。</summary>
    private List<Race> FindRaces(BacktestRaceFilter filter)
    {
        var races = new List<Race>();
        // If FromDate itself has no races, the search starts at the next race date after it.
        var date = _raceRepository.FindByRaceDate(filter.FromDate).Count > 0
            ? filter.FromDate
            : _raceRepository.FindNeighborRaceDate(filter.FromDate, forward: true);
        // The dates are 8-digit yyyyMMdd strings, so ordinal comparison is date order. For
        // example, "20240105" is not after "20240131".
        while (date is not null && string.CompareOrdinal(date, filter.ToDate) <= 0)
        {
            // Each day is sorted by race code, so the full list runs by date, then by race code.
            races.AddRange(_raceRepository.FindByRaceDate(date)
                .Where(r => TrainingDataService.IsTarget(r) && r.DataKubun.HasResult && filter.MatchesBeforePrediction(Header(r)))
                .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal));
            date = _raceRepository.FindNeighborRaceDate(date, forward: true);
        }
        return races;
    }

    /// <summary>レース単位の値（出走馬なし）。</summary>
    private static BacktestRace Header(Race race) => new()
    {
        RaceCode = race.RaceCode,
        RaceDate = race.RaceCode.RaceDate,
        PlaceCode = race.RaceCode.Place.Code,
        PlaceName = race.RaceCode.Place.ToS(),
        RaceNumber = race.RaceCode.RaceNumber,
        Course = race.Track.TypeShort + (race.Kyori.HasValue ? race.Kyori.ToI.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""),
        IsShiba = race.Track.IsShiba,
        IsDirt = race.Track.IsDirt,
        IsChokusen = race.Track.IsChokusen,
        Track = race.Track,
        Kyori = race.Kyori.HasValue ? race.Kyori.ToI : 0,
        JokenCode = race.Joken.JokenCode,
        JokenName = race.Joken.ToS(),
        ShubetsuCode = race.Shubetsu.Code,
        TorokuTosu = race.TorokuTosu,
        IsHandicap = race.Juryo.IsHandicap,
        IsWakate = race.Kigo.IsWakate,
    };
}
