using System;
using System.Collections.Generic;
using System.Linq;

namespace JvMlKeiba.Ml.Training;

/// <summary>
/// 学習するモデルの定義（名前・段・分類かランキングか）。学習のプログラムとアプリで共通。
/// 1段目（逃げ・先行）の出力は、レース内で集計して2段目の特徴量になる（<see cref="Stage1Columns"/>）。
/// </summary>
public sealed class ModelDefinition
{
    /// <summary>モデルの名前（models.json の name、ファイル名の前半）。</summary>
    public string Name { get; }
    public string DisplayName { get; }
    /// <summary>表の見出しに使う短い名前。</summary>
    public string ShortName { get; }
    /// <summary>1 か 2。2段目は1段目の出力を特徴量に使える。</summary>
    public int Stage { get; }
    public bool IsRanker { get; }
    /// <summary>予測の画面で最初に選ばれるモデル。</summary>
    public bool IsDefault { get; }
    /// <summary>何を1とするか（ランキングは何の順か）。</summary>
    public string TargetDescription { get; }
    /// <summary>払戻で重みを付けて学習するときの列（付けないときは null）。</summary>
    public string? HaraimodoshiWeight { get; }
    /// <summary>models.json の kind。</summary>
    public string Kind => IsRanker ? "ranker" : "classifier";

    /// <summary>
    /// The constructor is private, so the only instances are those in All. Definitions can
    /// therefore be compared by reference and looked up by Name.
    /// </summary>
    private ModelDefinition(string name, string displayName, string shortName, int stage, bool isRanker,
        string targetDescription, bool isDefault = false, string? haraimodoshiWeight = null)
    {
        Name = name;
        DisplayName = displayName;
        ShortName = shortName;
        Stage = stage;
        IsRanker = isRanker;
        TargetDescription = targetDescription;
        IsDefault = isDefault;
        HaraimodoshiWeight = haraimodoshiWeight;
    }

    /// <summary>学習する順（段の中ではこの順）。</summary>
    public static readonly IReadOnlyList<ModelDefinition> All =
    [
        new("nige", "逃げモデル", "逃", 1, false, "3角1位かつ4角1位"),
        new("senko", "先行モデル", "先", 1, false, "3角5位以内かつ4角5位以内"),
        new("fukusho_ranking", "ランキング", "ラ", 2, true, "1着3・2着2・3着1・他0の順位"),
        new("fukusho", "1-3着モデル", "複", 2, false, "1〜3着", isDefault: true),
        new("tansho", "1着モデル", "単", 2, false, "1着"),
        new("rentai", "1-2着モデル", "連", 2, false, "1・2着"),
    ];

    /// <summary>1段目の出力ごとにレース内で集計した値の名前（<c>Stage1Outputs</c>・予測の <c>SetStage1</c> と同じ）。</summary>
    public static readonly string[] Stage1Outputs =
    [
        "probability", "rank", "hensachi", "max_diff",
        "hensachi_over_70_count", "hensachi_over_70_ratio", "hensachi_over_60_count", "hensachi_over_60_ratio",
    ];

    /// <summary>1段目の出力の列（<c>nige_probability</c> など）。学習データには無く、1段目を学習したあとで足す。</summary>
    public static readonly IReadOnlyList<string> Stage1Columns =
        All.Where(m => m.Stage == 1).SelectMany(m => Stage1Outputs.Select(o => m.Name + "_" + o)).ToList();

    /// <summary>もう使わないモデル。古い世代の models.json にあっても読み込まない。</summary>
    public static readonly IReadOnlyCollection<string> Retired = new HashSet<string>();

    /// <summary>
    /// Names match exactly and case-sensitively.
    /// </summary>
    public static bool Exists(string name) => All.Any(m => m.Name == name);

    /// <summary>
    /// An unknown name throws instead of returning null.
    /// </summary>
    public static ModelDefinition Of(string name) =>
        All.FirstOrDefault(m => m.Name == name) ?? throw new ArgumentException("モデルがありません: " + name);

    /// <summary>
    /// A definition prints as its Name, which is the prefix of its model file names.
    /// </summary>
    public override string ToString() => Name;
}
