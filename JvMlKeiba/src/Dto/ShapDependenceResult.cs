namespace JvMlKeiba.Dto;

/// <summary>
/// レース横断で集計した SHAP 依存プロット一式。
///
/// <para>
/// 図は重要度の高い特徴量から順に並び、<see cref="ShapDependencePlot.Rank"/> がその
/// 1 始まりの位置になる。
/// </para>
/// </summary>
public sealed class ShapDependenceResult
{
    /// <summary>依存プロットを作ったレース数。</summary>
    public int RaceCount;
    /// <summary>プロットした点の総数。</summary>
    public int SampleCount;
    /// <summary>重要度順に並んだ特徴量のプロット。</summary>
    public List<ShapDependencePlot> Plots = new();
    /// <summary>SHAP の期待値（基準値）。</summary>
    public double ExpectedValue;
    /// <summary>特徴量の数。</summary>
    public int FeatureCount;
    /// <summary>集計が途中で取り消されたか。</summary>
    public bool Cancelled;
}
