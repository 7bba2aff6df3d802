/*
 * Holds the feature dictionary for the win model: the name of the feature list that a model
 * version stores, a reading note, and rows that pair each feature with notes, usage flags and gain
 * importance for turf and dirt.
 */
namespace JvMlKeiba.Dto;

/// <summary>
/// 特徴量辞書（単勝モデル用）。
///
/// 「<b>今の版で材料に使われているか</b>」は FeaturesName に書いてある文字列（そのモデルの版が記憶している
/// 材料表）から取る。役割は注釈（人の知恵で書く意味・読み方）を足すこと。
/// </summary>
public sealed class FeatureDictionary
{
    public const string Stage1Group = "stage1";

    /// <summary>そのモデルの版が記憶している材料表の名前。</summary>
    public string FeaturesName = "";

    /// <summary>特徴量辞書の読み方ノート。無ければ空。</summary>
    public string Description = "";

    /// <summary>単勝モデル用の特徴量辞書の行。</summary>
    public List<FeatureDictionaryRow> Rows = new();
}

/// <summary>
/// One feature per row; Used has one flag per place the feature is used in, and IsUnused is true
/// when no flag is set, which includes an empty array.
/// </summary>
public sealed class FeatureDictionaryRow
{
    /// <summary>表示上の No.（表示順で振り直す）。</summary>
    public int No;

    public string Group = "";
    public string Name = "";
    public string Label = "";

    public string Description = "";

    /// <summary>使われている所ごとのフラグ。</summary>
    public bool[] Used = Array.Empty<bool>();

    /// <summary>ゲイン重要度。</summary>
    public double? ShibaImportance, DirtImportance;

    /// <summary>使われる所が 1 つもない。</summary>
    public bool IsUnused => !Used.Any(u => u);
}
