/*
 * One row of the training step list, filled in by TrainingStepTable as steps are planned, started,
 * progressed and finished.
 */
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Dto;

/// <summary>学習の工程一覧の1行。</summary>
public sealed class TrainingStepRow
{
    public int Number;
    public TrainingStepInfo Info = null!;
    public TrainingStepState State;

    /// <summary>木の本数。</summary>
    public int? Trees;
    public DateTime? StartedAt;
    /// <summary>完了したら工程が測った時間を採る。測りに無い工程は画面の時計で足す。</summary>
    public double? Seconds;
    public int? TrainRows;
    public int? TestRows;
    /// <summary>テスト期間の評価指標（指標名から値）。</summary>
    public Dictionary<string, double> Test = new();
    /// <summary>基準モデルが同じモデル・同じコースで取った同じ指標。</summary>
    public double? BaselineScore;
    public double? Score;
    public double? Diff;

    /// <summary>
    /// Returns null instead of throwing when the test metrics lack the key.
    /// </summary>
    public double? Metric(string key) => Test.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// An empty model name marks a step that trains no model. Such a step has no tree count and
    /// uses Info.Text as its label.
    /// </summary>
    public bool IsModelStep => Info.Model != "";
    /// <summary>
    /// A model name unknown to ModelDefinition is treated as not a ranker, so AUC becomes its
    /// compared metric.
    /// </summary>
    public bool IsRanker => IsModelStep && ModelDefinition.Exists(Info.Model) && ModelDefinition.Of(Info.Model).IsRanker;
    /// <summary>表示名。<c>Info.Text</c> は回帰と分類の見分けがつかないので、モデル定義（<see cref="ModelDefinition"/>）から出す。</summary>
    public string ModelLabel => IsModelStep && ModelDefinition.Exists(Info.Model) ? ModelDefinition.Of(Info.Model).DisplayName : Info.Text;
    /// <summary>馬場で分けて作る工程のコース名。</summary>
    public string TrackLabel => Info.Track switch {"shiba" => "芝", "dirt" => "ダート", _ => ""};
    /// <summary>経過秒数。動いている工程は開始時刻から <paramref name="now"/> までを出す。</summary>
    public double? SecondsAt(DateTime now) =>
        State == TrainingStepState.Running && StartedAt is { } s ? (now - s).TotalSeconds : Seconds;
}
