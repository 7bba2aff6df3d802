namespace JvMlKeiba.Domain;

/// <summary>
/// 偏差値（平均 50・標準偏差 1 つ分を 10 ポイント）と標準化値の計算。
/// </summary>
public static class Hensachi
{
    /// <summary>平均（50 が平均・標準偏差 1 つ分 ＝ 10 ポイント）。</summary>
    public const double Mean = 50.0;

    /// <summary>値を平均50点の偏差値に直す（大きいほど良い指標）。</summary>
    public static double Of(double value, double mean, double std) => Mean + 10.0 * (value - mean) / std;

    /// <summary>標準化値（平均からの変位を標準偏差で割った数値。符号はそのまま）。</summary>
    public static double Z(double value, double mean, double std) => (value - mean) / std;

    /// <summary>平均より小さいほど良い指標を偏差値に直す。</summary>
    public static double OfLowerBetter(double value, double mean, double std) => Mean + 10.0 * (mean - value) / std;
}
