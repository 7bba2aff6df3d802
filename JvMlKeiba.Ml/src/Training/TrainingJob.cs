using System.Collections.Generic;
using System.Linq;

namespace JvMlKeiba.Ml.Training;

/// <summary>
/// 学習の指示（アプリが書き、学習のプログラムが <c>train &lt;ジョブ.json&gt;</c> で読む）。
/// 世代のフォルダにも training.json として残す。
/// </summary>
public sealed class TrainingJob
{
    /// <summary>年ごとの学習データ（.jvtd）のフォルダ。</summary>
    public string DataFolder { get; set; } = "";
    /// <summary>世代のフォルダ（ここに models.json などを書く）。</summary>
    public string OutputFolder { get; set; } = "";
    public int TrainFromYear { get; set; }
    public int TrainToYear { get; set; }
    public int ValidYear { get; set; }
    /// <summary>0 ならテストしない。</summary>
    public int TestYear { get; set; }
    /// <summary>Python（pandas）と同じく float32 に丸めて読む。</summary>
    public bool PythonRounding { get; set; } = true;
    public string FeatureSetName { get; set; } = "";
    public List<FeatureGroup> Groups { get; set; } = [];
    public string Note { get; set; } = "";
    public List<ModelJob> Models { get; set; } = [];

    /// <summary>読む年（学習・検証・テスト）を昇順で。</summary>
    public IReadOnlyList<int> Years() =>
        Enumerable.Range(TrainFromYear, System.Math.Max(0, TrainToYear - TrainFromYear + 1))
            .Append(ValidYear).Append(TestYear)
            .Where(y => y > 0).Distinct().OrderBy(y => y).ToList();

    public static TrainingJob Load(string path) => TrainingJson.Load<TrainingJob>(path);

    public void Save(string path) => TrainingJson.Save(path, this);
}

/// <summary>1つのモデルの学習の指示（芝・ダートで共通）。</summary>
public sealed class ModelJob
{
    /// <summary><see cref="ModelDefinition.Name"/>。</summary>
    public string Name { get; set; } = "";
    public List<string> Features { get; set; } = [];
    /// <summary>カテゴリとして扱う特徴量（<see cref="Features"/> の中の名前）。</summary>
    public List<string> Categorical { get; set; } = [];
    public Dictionary<string, string> Parameters { get; set; } = [];
    /// <summary>木の本数の上限。</summary>
    public int Iterations { get; set; }
    /// <summary>検証の年の成績がこの本数よくならなければ止める。0 は止めない。</summary>
    public int EarlyStoppingRounds { get; set; }
    /// <summary>払戻で重みを付ける列（<see cref="ModelDefinition.HaraimodoshiWeight"/> より優先）。</summary>
    public string? HaraimodoshiWeight { get; set; }
}

/// <summary>特徴量のグループ（名前は "/" でつないだ階層）。</summary>
public sealed class FeatureGroup
{
    public string Name { get; set; } = "";
    public List<string> Features { get; set; } = [];
}
