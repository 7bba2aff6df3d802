/*
 * Computes evaluation metrics from labels and predictions. Classifier returns AUC, log loss, Brier
 * score, positive rate and mean prediction for binary labels. Ranker averages NDCG at 1, 3 and 5
 * and top-1/top-3 hit rates over races given as lists of row indexes. Auc gives tied predictions
 * their average rank. Ndcg compares the predicted order with the label-sorted ideal order.
 */
using System.Collections.Generic;

namespace JvMlKeiba.Training.Metrics;

/// <summary>
/// 分類とランキングの評価指標。AUC は同点をランクの平均で扱う。
/// </summary>
public static class ModelMetrics
{
    public static Dictionary<string, double> Classifier(IReadOnlyList<float> labels, IReadOnlyList<double> predictions)
    {
        var logloss = 0.0d;
        var brier = 0.0d;
        for (var i = 0; i < labels.Count; i += 1)
        {
            // Predictions are clamped to [1e-15, 1 - 1e-15] so the log never sees 0. Only a label
            // of exactly 1 counts as positive. The Brier term uses the unclamped prediction.
            var clipped = System.Math.Clamp(predictions[i], 1e-15, 1.0d - 1e-15);
            logloss -= labels[i] == 1.0f ? System.Math.Log(clipped) : System.Math.Log(1.0d - clipped);
            var error = predictions[i] - labels[i];
            brier += error * error;
        }

        return new Dictionary<string, double>
        {
            ["auc"] = Auc(labels, predictions),
            ["logloss"] = logloss / labels.Count,
            ["brier"] = brier / labels.Count,
            ["positive_rate"] = System.Linq.Enumerable.Average(labels, l => (double)l),
            ["mean_prediction"] = System.Linq.Enumerable.Average(predictions),
        };
    }

    /// <summary>同点はランクの平均で扱う。</summary>
    public static double Auc(IReadOnlyList<float> labels, IReadOnlyList<double> predictions)
    {
        // Rows are sorted by prediction ascending, and ranks start at 1.
        var order = System.Linq.Enumerable.Range(0, labels.Count)
            .OrderBy(i => predictions[i])
            .ToArray();
        var rankSumPositive = 0.0d;
        var positives = 0L;
        var negatives = 0L;
        for (var start = 0; start < order.Length;)
        {
            var end = start;
            while (end + 1 < order.Length && predictions[order[end + 1]] == predictions[order[start]])
            {
                end += 1;
            }

            // A tie group from sorted position start to end gets the average of ranks start+1 to
            // end+1, e.g. positions 2 to 4 all get rank 4.
            var rank = (start + end) / 2.0d + 1.0d;
            for (var i = start; i <= end; i += 1)
            {
                if (labels[order[i]] == 1.0f)
                {
                    rankSumPositive += rank;
                    positives += 1;
                }
                else
                {
                    negatives += 1;
                }
            }

            start = end + 1;
        }

        // If either class is absent, the result is NaN.
        if (positives == 0 || negatives == 0)
        {
            return double.NaN;
        }

        // Subtracting positives(positives+1)/2, the smallest possible positive rank sum, leaves
        // the count of positive-above-negative pairs, with ties counting half. For example, one
        // positive at rank 3 among 3 rows gives (3 - 1) / (1 × 2) = 1.
        return (rankSumPositive - positives * (positives + 1) / 2.0d) / (positives * (double)negatives);
    }

    /// <summary>同じ予測値の行はレース内の並び順のままにする（安定ソート）。</summary>
    public static Dictionary<string, double> Ranker(
        IReadOnlyList<float> labels,
        IReadOnlyList<double> predictions,
        IReadOnlyList<IReadOnlyList<int>> races)
    {
        var ndcg1 = 0.0d;
        var ndcg3 = 0.0d;
        var ndcg5 = 0.0d;
        var top1 = 0.0d;
        var top3 = 0.0d;
        var measured = 0;
        foreach (var race in races)
        {
            // Races with fewer than two rows are skipped and not counted in measured.
            if (race.Count < 2)
            {
                continue;
            }

            measured += 1;
            // OrderByDescending is stable, so equal predictions keep their order in the race list.
            var byPrediction = race.OrderByDescending(i => predictions[i]).ToList();
            var ideal = race.OrderByDescending(i => labels[i]).Select(i => (double)labels[i]).ToList();
            ndcg1 += Ndcg(byPrediction, ideal, labels, 1);
            ndcg3 += Ndcg(byPrediction, ideal, labels, 3);
            ndcg5 += Ndcg(byPrediction, ideal, labels, 5);
            // The winner is the first row with label 3. If there is none, -1 means neither top-1
            // nor top-3 can count.
            var winner = race.FirstOrDefault(i => labels[i] == 3.0f, -1);
            if (winner >= 0 && byPrediction[0] == winner)
            {
                top1 += 1.0d;
            }

            if (winner >= 0 && byPrediction.Take(3).Contains(winner))
            {
                top3 += 1.0d;
            }
        }

        // If no race is measured, every division is 0 / 0 and gives NaN.
        return new Dictionary<string, double>
        {
            ["ndcg@1"] = ndcg1 / measured,
            ["ndcg@3"] = ndcg3 / measured,
            ["ndcg@5"] = ndcg5 / measured,
            ["top1_accuracy"] = top1 / measured,
            ["top3_accuracy"] = top3 / measured,
            ["races"] = measured,
        };
    }

    private static double Ndcg(
        IReadOnlyList<int> byPrediction, IReadOnlyList<double> ideal, IReadOnlyList<float> labels, int k)
    {
        var dcg = 0.0d;
        var idcg = 0.0d;
        for (var n = 0; n < System.Math.Min(k, byPrediction.Count); n += 1)
        {
            // The discount is log2(n + 2): the first position divides by 1, the second by log2 3 ≈
            // 1.585. Labels are used as linear gains, and a race whose ideal gain is 0 scores 0.
            var discount = System.Math.Log2(n + 2);
            dcg += labels[byPrediction[n]] / discount;
            idcg += ideal[n] / discount;
        }

        return idcg > 0.0d ? dcg / idcg : 0.0d;
    }
}
