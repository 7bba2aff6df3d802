/*
 * Builds SHAP dependence scatter data for a tree model. Build gets the model and feature labels,
 * then calls BuildSamples. BuildSamples shuffles the target races with a fixed seed, builds and
 * predicts each race card, and turns each finished horse into a feature vector ordered by the
 * model's FeatureNames. Build then computes SHAP values for every row, takes the top features by
 * gain, and pairs each one with an interaction feature used for coloring. Progress and
 * cancellation callbacks are checked once per race.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// SHAP 依存プロット（ShapDependenceForm）を引き受けるサービス。
/// 指定モデルに効いている特徴量（重要度 gain 上位）ごとに、特徴量の値と SHAP 値の散布図を作る。
/// 相互作用の色付けは、SHAP が大きく動く（他の特徴量とよく相互作用する）特徴量を見つけて使う。
/// </summary>
public sealed class ShapDependenceService
{
    /// <summary>レース順とサンプリングのシャッフルを再現可能にするシード。</summary>
    private const int Seed = 42;

    private readonly RaceRepository _raceRepository;
    private readonly DenmaService _denma;
    private readonly PredictionService _prediction;
    private readonly DecisionTreeService _trees;

    public ShapDependenceService(RaceRepository raceRepository, DenmaService denma,
        PredictionService prediction, DecisionTreeService trees)
    {
        _raceRepository = raceRepository;
        _denma = denma;
        _prediction = prediction;
        _trees = trees;
    }

    /// <summary>予測が有効か。</summary>
    public bool IsAvailable => _prediction.IsAvailable;

    /// <summary>対象モデル一覧（出馬表予測で使えるもの）。</summary>
    public List<(string Name, string DisplayName)> GetModels()
    {
        // Models listed in RacePredictor.Unsupported are left out, so only models that race-card
        // prediction can use are offered.
        return _prediction.GetCatalog().Models
            .Where(m => !RacePredictor.Unsupported.Contains(m.Name))
            .Select(m => (m.Name, m.DisplayName))
            .ToList();
    }
    /// <summary>
    /// 依存プロット用の分析データを作る。対象期間の結果確定馬（取消・未確定以外）を最大 sampleSize 件集めて
    /// 特徴量ベクトルと各特徴量の SHAP 値を求め、gain 上位 topN 特徴量ごとにプロットを組み立てる。
    /// </summary>
    /// <param name="sampleSize">最大サンプル数。</param>
    public JvMlKeiba.Dto.ShapDependenceResult Build(string modelName, bool shiba, string fromDate, string toDate,
        int sampleSize, int topN, Action<int, int>? progress = null, Func<bool>? cancelled = null)
    {
        var model = _trees.GetModel(modelName, shiba);
        var labels = _trees.GetFeatureLabels();

        // BuildSamples fetches the same model again with the same arguments, so the column order
        // of the rows matches model.FeatureNames.
        var samples = BuildSamples(modelName, shiba, fromDate, toDate, sampleSize, progress, cancelled);
        var rows = samples.Rows;

        var result = new JvMlKeiba.Dto.ShapDependenceResult
        {
            FeatureCount = model.FeatureNames.Count,
            RaceCount = samples.RaceCount,
            SampleCount = rows.Count,
            Cancelled = samples.Cancelled
        };
        // When there are no samples, the result still carries its counts and the cancel flag, but
        // it has no expected value and no plots.
        if (rows.Count == 0)
            return result;

        // 各サンプルの SHAP 値（末尾は期待値）
        var shaps = rows.Select(r => model.ShapValues(r)).ToList();

        // The expected value is read from the first row only, and it is the last element of that
        // row's SHAP vector.
        result.ExpectedValue = shaps[0][^1];

        // gain 上位特徴量ごとのプロットを作る
        var gains = model.FeatureGains();
        var order = ShapDependence.TopByGain(gains, topN);
        // The rank is pre-incremented, so the first plot gets 1.
        var rank = 0;
        foreach (var fi in order)
        {
            var interaction = ShapDependence.ApproximateInteraction(fi, shaps, rows);
            // Values, Shap and ColorValues all follow row order, so index i in each array refers
            // to the same horse.
            var colorValues = rows.Select(r => r[interaction]).ToArray();
            var (range0, range1, discrete) = ShapDependence.ColorRange(colorValues);
            var name = model.FeatureNames[fi];
            var colorName = model.FeatureNames[interaction];
            result.Plots.Add(new JvMlKeiba.Dto.ShapDependencePlot
            {
                Rank = ++rank,
                FeatureName = name,
                FeatureLabel = labels.GetValueOrDefault(name, ""),
                Gain = gains[fi],
                Values = rows.Select(r => r[fi]).ToArray(),
                Shap = shaps.Select(s => s[fi]).ToArray(),
                ColorFeatureName = colorName,
                ColorFeatureLabel = labels.GetValueOrDefault(colorName, ""),
                ColorValues = colorValues,
                ColorLow = range0,
                ColorHigh = range1,
                ColorDiscrete = discrete
            });
        }

        return result;
    }

    public ShapDependenceService.Samples BuildSamples(string modelName, bool shiba, string fromDate, string toDate,
        int sampleSize, Action<int, int>? progress = null, Func<bool>? cancelled = null)
    {
        var model = _trees.GetModel(modelName, shiba);

        // One Random drives both the race shuffle and the final down-sampling, so the same inputs
        // give the same sample only while these calls stay in this order.
        var rng = new Random(Seed);
        var result = new ShapDependenceService.Samples();

        // 期間の偏りを避けるため、レースは固定シードでシャッフルしてから走る
        var races = FindRaces(shiba, fromDate, toDate).OrderBy(_ => rng.Next()).ToList();

        foreach (var race in races)
        {
            // サンプル目標に達していたら、ここでレースを探すのもやめる
            if (result.Rows.Count >= sampleSize)
                break;
            // Cancellation is checked between races, and the rows already collected are kept and
            // returned with Cancelled set.
            if (cancelled?.Invoke() == true)
            {
                result.Cancelled = true;
                break;
            }

            var denma = _denma.Build(race.RaceCode);
            // Features are read only after Predict has run on the card, and horses whose Features
            // is still null are skipped below.
            _prediction.Predict(denma);
            foreach (var uma in denma.RaceUmaList)
            {
                // Scratched horses and horses without a result are excluded.
                if (uma.Features is null || uma.IsScratched || !uma.HasResult)
                    continue;
                var flat = uma.Features.Flatten();
                // A feature that is missing or null becomes NaN; for example, names [a, b] with
                // flat {a: 1} give [1, NaN].
                result.Rows.Add(model.FeatureNames.Select(n => flat.GetValueOrDefault(n) ?? double.NaN).ToArray());
            }
            // A race is counted once it is scanned, even if none of its horses became a row.
            result.RaceCount++;
            progress?.Invoke(result.RaceCount, result.Rows.Count);
        }

        // レース単位で全頭を拾うため sampleSize を超えることがあり、ここでサンプリングして揃える
        if (result.Rows.Count > sampleSize)
            result.Rows = result.Rows.OrderBy(_ => rng.Next()).Take(sampleSize).ToList();

        return result;
    }

    private List<Race> FindRaces(bool shiba, string fromDate, string toDate)
    {
        var races = new List<Race>();

        // 開始日にレースが無ければ、その次の開催日から始める
        var raceDate = _raceRepository.FindByRaceDate(fromDate).Count > 0
            ? fromDate
            : _raceRepository.FindNeighborRaceDate(fromDate, true);
        // Dates are compared as ordinal strings, and the loop stops after toDate or when no later
        // race date exists.
        while (raceDate != null && string.CompareOrdinal(raceDate, toDate) <= 0)
        {
            // Races must pass the training target check, have results, and be on turf when shiba
            // is true or on dirt otherwise.
            races.AddRange(_raceRepository.FindByRaceDate(raceDate)
                .Where(r => TrainingDataService.IsTarget(r) && r.DataKubun.HasResult
                            && (shiba ? r.Track.IsShiba : r.Track.IsDirt)));
            raceDate = _raceRepository.FindNeighborRaceDate(raceDate, true);
        }

        return races;
    }

    /// <summary>依存プロット用のサンプル（特徴量ベクトルの集合）。</summary>
    public sealed class Samples
    {
        /// <summary>走査した対象レース数。</summary>
        public int RaceCount;
        public bool Cancelled;
        /// <summary>
        /// When the rows exceed the sample size, down-sampling replaces this list with a new one.
        /// </summary>
        public List<double[]> Rows = [];
    }
}
