using System.Collections.Generic;
using System.Text.Json;

namespace JvMlKeiba.Ml.Training;

/// <summary>
/// 特徴量の自動選択の指示（<c>select-features &lt;job.json&gt;</c>）。2段目の分類のモデル1つ・馬場1つについて、
/// 特徴量の組を変えながら学習を繰り返し、検証の年の AUC で採否を決める。
/// </summary>
public sealed class FeatureSelectionJob
{
    public string DataFolder { get; set; } = "";
    /// <summary>job.json・trials.jsonl・best.json・log.txt を置く。</summary>
    public string OutputFolder { get; set; } = "";
    /// <summary>1段目のモデルを読む世代のフォルダ（models.json のあるところ）。</summary>
    public string Stage1ModelsDir { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>0 芝・1 ダート。</summary>
    public int Track { get; set; }
    /// <summary>はじめの特徴量。</summary>
    public List<string> Features { get; set; } = [];
    /// <summary>追加の候補。</summary>
    public List<string> Candidates { get; set; } = [];
    public List<string> Categorical { get; set; } = [];
    public Dictionary<string, string> Parameters { get; set; } = [];
    public int Iterations { get; set; } = 1000;
    public int TrainFromYear { get; set; }
    public int TrainToYear { get; set; }
    /// <summary>
    /// Features are added or removed based on the AUC for ValidYear alone; the test year plays no
    /// part in the choice.
    /// </summary>
    public int ValidYear { get; set; }
    /// <summary>0 ならテストしない（選択には使わず、成績を見るだけ）。</summary>
    public int TestYear { get; set; }
    public int NumThreads { get; set; }
    /// <summary>1つの組を乱数の種を変えて何回学習するか（成績はその平均）。</summary>
    public int Seeds { get; set; } = 1;
    /// <summary>
    /// By default the search is limited to 200 trials and 480 minutes, which is eight hours.
    /// </summary>
    public int MaxTrials { get; set; } = 200;
    public int MaxMinutes { get; set; } = 480;
    /// <summary>追加はこれだけ AUC が上がれば採る。</summary>
    public double AddThreshold { get; set; } = 0.0003;
    /// <summary>削除は AUC の下がりがこれ以内なら採る。</summary>
    public double RemoveTolerance { get; set; } = 0.0001;
    /// <summary>はじめに削除を試す割合（効きの小さい順）。</summary>
    public double RemoveFraction { get; set; } = 0.1;
    public int AddBatch { get; set; } = 5;
    /// <summary>追加が続けてこの回数採られなければやめる。</summary>
    public int AddPatience { get; set; } = 6;

    public static FeatureSelectionJob Load(string path) => TrainingJson.Load<FeatureSelectionJob>(path);

    public void Save(string path) => TrainingJson.Save(path, this);
}

/// <summary>自動選択の1回（trials.jsonl の1行・進行の trial の行）。</summary>
public sealed class FeatureSelectionTrial
{
    public int No { get; set; }
    /// <summary>baseline・remove・screen・add。</summary>
    public string Action { get; set; } = "";
    /// <summary>足した・除いた特徴量。</summary>
    public List<string> Changed { get; set; } = [];
    public int FeatureCount { get; set; }
    public double Auc { get; set; }
    public double Logloss { get; set; }
    public bool Accepted { get; set; }
    /// <summary>この回のあとのいちばん良い AUC。</summary>
    public double BestAuc { get; set; }
    public double Seconds { get; set; }

    /// <summary>
    /// A trial is one line of trials.jsonl. ToJson and FromJson share the TrainingJson.Line
    /// options, so a line that was written reads back the same.
    /// </summary>
    public static FeatureSelectionTrial FromJson(string json) =>
        JsonSerializer.Deserialize<FeatureSelectionTrial>(json, TrainingJson.Line)!;

    public string ToJson() => JsonSerializer.Serialize(this, TrainingJson.Line);
}

/// <summary>自動選択のいちばん良い組（best.json。1回ごとに書き直す）。</summary>
public sealed class FeatureSelectionBest
{
    /// <summary>
    /// Because best.json is rewritten after every trial, it holds the best set found so far, which
    /// is not necessarily the final one.
    /// </summary>
    public List<string> Features { get; set; } = [];
    public double Auc { get; set; }
    public double Logloss { get; set; }
    public double BaselineAuc { get; set; }
    public double BaselineLogloss { get; set; }
    public double? TestAuc { get; set; }
    public double? TestLogloss { get; set; }
    public double? BaselineTestAuc { get; set; }
    public double? BaselineTestLogloss { get; set; }
    /// <summary>ここまでの回数。</summary>
    public int Trials { get; set; }

    public static FeatureSelectionBest Load(string path) => TrainingJson.Load<FeatureSelectionBest>(path);

    public void Save(string path) => TrainingJson.Save(path, this);
}
