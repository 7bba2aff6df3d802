namespace JvMlKeiba.Dto;

/// <summary>
/// 1 つの特徴量について、その値と SHAP 値の関係を描く 1 枚分の依存プロット。
///
/// <para>
/// 横軸はその特徴量の値、縦軸はその SHAP 値である。
/// </para>
/// </summary>
public sealed class ShapDependencePlot
{
    /// <summary>この図の特徴量の値の列。依存プロットの X 軸。</summary>
    public double[] Values = null!;
    /// <summary>縦軸にする SHAP 値の列。0 より大きいほどその特徴量が評価を上げる向きに働いたことを表す。</summary>
    public double[] Shap = null!;
    /// <summary>
    /// 点の色に使う特徴量の値。色を塗れないときは <c>null</c>。
    /// </summary>
    public double[]? ColorValues;
    /// <summary>色の下限。</summary>
    public double ColorLow;
    /// <summary>色の上限。</summary>
    public double ColorHigh;
    /// <summary>色で塗る特徴量が離散値か。</summary>
    public bool ColorDiscrete;
    /// <summary>
    /// この図の特徴量名。
    /// 特徴量の並びは特徴量の重要度順で、<see cref="Rank"/> はその 1 始まりの添字である。
    /// </summary>
    public string FeatureName = "";
    /// <summary>この図の特徴量の表示名。</summary>
    public string FeatureLabel = "";
    /// <summary>色で塗る特徴量の名前。色を塗らない図は空。</summary>
    public string ColorFeatureName = "";
    /// <summary>色で塗る特徴量の表示名。色を塗らない図は空。</summary>
    public string ColorFeatureLabel = "";
    /// <summary>特徴量の重要度順位（1 始まり）。</summary>
    public int Rank;
    /// <summary>
    /// モデルの gain ベースの特徴量重要度。
    /// </summary>
    public double Gain;
}
