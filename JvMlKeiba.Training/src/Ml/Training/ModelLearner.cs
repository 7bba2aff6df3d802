/*
 * Trains one LightGBM booster one iteration at a time, with early stopping as an option. The
 * parameters come from the job, or from the ranker or classifier defaults when the job sets none.
 * Categorical feature names are turned into column positions. The method builds the training
 * dataset, then an optional validation dataset that references it, then the booster. Before each
 * iteration it checks for cancellation, reports progress and tracks the best score on the first
 * metric. If anything throws, the partly built LearnedModel is disposed, because it owns the
 * booster and both datasets.
 */
using JvMlKeiba.Training.Data;
using JvMlKeiba.Training.Lgbm;
using JvMlKeiba.Training.Pipeline;

namespace JvMlKeiba.Ml.Training;

/// <summary>
/// 1つのモデル・1つの馬場を LightGBM で学習する。早期打ち切りは検証の行の最初の評価指標で見る。
/// （LightGBM を使うので、共通のライブラリではなく学習のプログラムの中に置く。）
/// </summary>
public static class ModelLearner
{
    /// <param name="label">行の正解（分類は 0/1、ランキングは段階）</param>
    /// <param name="progress">1本学習するごとに (本数, 上限)</param>
    /// <param name="cancelled">true になったら止める（OperationCanceledException）</param>
    public static LearnedModel Train(TrainingTable table, ModelDefinition definition, ModelJob job,
        IReadOnlyList<int> trainRows, IReadOnlyList<int> validRows, Func<int, float> label,
        Action<int, int> progress, Func<bool> cancelled)
    {
        var parameters = LgbmParameters.From(job.Parameters.Count > 0 ? job.Parameters
            : definition.IsRanker ? DefaultParameters.Ranker() : DefaultParameters.Classifier());
        // A categorical name that is not in job.Features gets IndexOf −1 and is dropped, so only
        // positions of real features reach "categorical_feature".
        var categorical = job.Categorical.Select(c => job.Features.IndexOf(c)).Where(i => i >= 0).ToList();
        if (categorical.Count > 0)
            parameters.Set("categorical_feature", categorical);

        // A weight set on the job wins over the model definition's. Null or empty means no weights
        // are set in Dataset.
        var weight = job.HaraimodoshiWeight ?? definition.HaraimodoshiWeight;
        var model = new LearnedModel();
        try
        {
            model.Train = Dataset(table, definition, job, trainRows, label, parameters, null, weight);
            // Early stopping needs both a positive round count and validation rows. With an empty
            // validRows list, as FeatureSelector passes, all job.Iterations are run unless
            // LightGBM reports it is finished.
            var early = job.EarlyStoppingRounds > 0 && validRows.Count > 0;
            if (early)
                model.Valid = Dataset(table, definition, job, validRows, label, parameters, model.Train, weight);
            model.Booster = new LgbmBooster(model.Train, parameters);
            if (early)
                model.Booster.AddValid(model.Valid!);

            var higherIsBetter = HigherIsBetter(parameters, definition);
            var best = 0;
            var bestScore = double.NaN;
            for (var i = 1; i <= job.Iterations; i++)
            {
                if (cancelled())
                    throw new OperationCanceledException("学習を中止しました");
                var finished = model.Booster.UpdateOneIter();
                progress(i, job.Iterations);
                if (early)
                {
                    // This reads the metrics of the validation data added above and takes the
                    // first one, which is the same metric HigherIsBetter judges.
                    var score = model.Booster.Evaluate(1)[0];
                    // An equal score does not count as better. With EarlyStoppingRounds 10, a best
                    // at iteration 30 and no gain afterwards, the loop breaks at iteration 40,
                    // because 40 − 30 = 10.
                    if (double.IsNaN(bestScore) || (higherIsBetter ? score > bestScore : score < bestScore))
                    {
                        best = i;
                        bestScore = score;
                    }
                    else if (i - best >= job.EarlyStoppingRounds)
                    {
                        break;
                    }
                }
                if (finished)
                    break;
            }
            // The booster's own count is used, so a break from early stopping or from "finished"
            // still reports the iterations that were really built.
            model.TotalIterations = model.Booster.CurrentIteration;
            // When early stopping ran and a best was recorded, the best iteration is kept.
            // Otherwise every built iteration counts as best.
            model.BestIteration = early && best > 0 ? best : model.TotalIterations;
            return model;
        }
        catch
        {
            // Cancellation takes this path too. Booster and datasets are released before the
            // exception is rethrown unchanged.
            model.Dispose();
            throw;
        }
    }

    /// <summary>最初の評価指標が大きいほど良いものか（AUC・NDCG・MAP）。</summary>
    private static bool HigherIsBetter(LgbmParameters parameters, ModelDefinition definition)
    {
        // Only the first of a comma-separated metric list counts. Because matching is by prefix,
        // "ndcg@5" and "map@3" also count as higher-is-better.
        var metric = parameters.Get("metric")?.Split(',')[0].Trim();
        // With no metric set, a ranker is treated as higher-is-better and a classifier as
        // lower-is-better.
        if (string.IsNullOrEmpty(metric))
            return definition.IsRanker;
        return metric!.StartsWith("auc", StringComparison.Ordinal) || metric.StartsWith("ndcg", StringComparison.Ordinal)
            || metric.StartsWith("map", StringComparison.Ordinal) || metric.StartsWith("average_precision", StringComparison.Ordinal);
    }

    private static LgbmDataset Dataset(TrainingTable table, ModelDefinition definition, ModelJob job,
        IReadOnlyList<int> rows, Func<int, float> label, LgbmParameters parameters, LgbmDataset? reference, string? weight)
    {
        var y = rows.Select(label).ToArray();
        var dataset = new LgbmDataset(table.Matrix(job.Features, rows), rows.Count, job.Features.Count, y,
            job.Features, parameters, reference);
        if (definition.IsRanker)
        {
            // Group sizes come from TrainingPipeline.RaceGroups over current_race_code in the
            // order of rows. LightGBM reads groups as consecutive blocks, so each race's rows must
            // be next to each other.
            dataset.SetGroups(TrainingPipeline.RaceGroups(rows, r => table[r, "current_race_code"]).Select(g => g.Count).ToArray());
        }
        // Only whether the weight string is empty matters here. The odds always come from
        // current_odds, and a winning row whose odds are NaN also gets weight 1.
        if (!string.IsNullOrEmpty(weight))
        {
            // 払戻の重み: 当たった行はオッズ（払戻の倍率）の重み、外れた行は 1。
            dataset.SetWeights(rows.Select((r, i) =>
                y[i] > 0 && table[r, "current_odds"] is var odds && !double.IsNaN(odds) ? (float)odds : 1f).ToArray());
        }
        return dataset;
    }
}

/// <summary>学習したモデル（データセットと一緒に持ち、捨てるときにまとめて放す）。</summary>
public sealed class LearnedModel : IDisposable
{
    /// <summary>
    /// Set to null! until Train assigns it. Dispose uses ?. because a failure can happen before the
    /// booster exists.
    /// </summary>
    public LgbmBooster Booster { get; internal set; } = null!;
    /// <summary>検証の成績がいちばん良かった本数（早期打ち切りなしなら全部）。</summary>
    public int BestIteration { get; internal set; }
    public int TotalIterations { get; internal set; }
    internal LgbmDataset? Train { get; set; }
    internal LgbmDataset? Valid { get; set; }

    /// <summary>
    /// The booster is released before the datasets it was built from.
    /// </summary>
    public void Dispose()
    {
        Booster?.Dispose();
        Valid?.Dispose();
        Train?.Dispose();
    }
}
