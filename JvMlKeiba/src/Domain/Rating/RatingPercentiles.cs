using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Rating;

/// <summary>コースごとの基準RA。<c>tables/rating/rating.csv</c></summary>
public readonly record struct RatingPercentiles(double P80, double P50, double P20)
{
    /// <summary>RA が P50 未満なら true</summary>
    public bool IsBelowP50(double rating) => rating < P50;

    /// <summary>表示用</summary>
    public string ToS() => $"基準RA P80 {PyMath.Format(P80, 1)} / P50 {PyMath.Format(P50, 1)} / P20 {PyMath.Format(P20, 1)}";
}
