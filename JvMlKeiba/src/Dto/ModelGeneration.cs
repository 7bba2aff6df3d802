/*
 * Describes one generation of available models, either the bundled set or the output of a saved
 * training, with its metadata and test metrics nested by model, track and metric name. Metric
 * looks up each level in turn and returns null as soon as any level is missing.
 */
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Dto;

/// <summary>利用できるモデルのセット (世代): 同梱の既製モデルか、保存した学習の成果。</summary>
public sealed class ModelGeneration
{
    public string Name = "";
    public bool IsBundled;
    public bool IsCurrent;
    public DateTime? Created;
    public string Dir = "";
    public string Note = "";
    public int ModelCount;
    /// <summary>この時点で利用できなかった特徴量 (config の <see cref="ModelDefinition.DeprecatedFeatures"/>)。</summary>
    public List<string> DeprecatedFeatures = [];
    public string FeatureSetName = "";
    public TrainingJob? Job;
    /// <summary>モデル → 区分 → 指標 の、テスト結果。</summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, double>>> TestMetrics = [];

    /// <summary>表示名 (同梱なら「同梱」、それ以外は <see cref="Name"/>)。</summary>
    public string Label => IsBundled ? "同梱" : Name;

    public double? Metric(string model, string track, string key) =>
        TestMetrics.TryGetValue(model, out var byTrack) && byTrack.TryGetValue(track, out var metrics)
        && metrics.TryGetValue(key, out var value) ? value : null;
}
