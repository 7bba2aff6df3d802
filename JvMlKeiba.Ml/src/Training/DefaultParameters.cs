using System.Collections.Generic;

namespace JvMlKeiba.Ml.Training;

/// <summary>LightGBM の既定のパラメータ（木の本数・カテゴリ・早期打ち切りは別に渡す）。呼ぶたびに新しい辞書を返す。</summary>
public static class DefaultParameters
{
    /// <summary>
    /// Values are strings. Each call builds a fresh dictionary, so a caller can change entries
    /// without affecting others. The fixed seed together with deterministic keeps repeated runs on
    /// the same data comparable.
    /// </summary>
    public static Dictionary<string, string> Classifier() => new()
    {
        ["objective"] = "binary",
        ["metric"] = "binary_logloss",
        ["learning_rate"] = "0.01",
        ["num_leaves"] = "31",
        ["min_data_in_leaf"] = "20",
        ["feature_fraction"] = "0.8",
        ["bagging_fraction"] = "0.8",
        ["bagging_freq"] = "1",
        ["seed"] = "42",
        ["deterministic"] = "true",
        ["verbosity"] = "-1",
    };

    /// <summary>
    /// eval_at makes LightGBM report NDCG at the top 1, 3 and 5.
    /// </summary>
    public static Dictionary<string, string> Ranker() => new()
    {
        ["objective"] = "lambdarank",
        ["metric"] = "ndcg",
        ["eval_at"] = "1,3,5",
        ["learning_rate"] = "0.02",
        ["num_leaves"] = "31",
        ["min_data_in_leaf"] = "20",
        ["feature_fraction"] = "0.8",
        ["bagging_fraction"] = "0.8",
        ["bagging_freq"] = "1",
        ["seed"] = "42",
        ["deterministic"] = "true",
        ["verbosity"] = "-1",
    };
}
