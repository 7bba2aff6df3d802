/*
 * Carries counts by finishing position, plus the win, top-two and top-three ratios derived from
 * them, with Unknown as the all-null value. FromCounts divides by total, so a total of 10 with 2
 * firsts gives a WinRatio of 0.2.
 */
namespace JvMlKeiba.Domain.Features;

/// <summary>制度 analytics 由来の着別統計（Python の analytics.Stats 相当）。</summary>
public readonly record struct AnalyticsStats(
    int? Total, int? Chaku1, int? Chaku2, int? Chaku3, int? Chakugai,
    double? WinRatio, double? RentaiRatio, double? FukushoRatio)
{
    public static readonly AnalyticsStats Unknown = new(null, null, null, null, null, null, null, null);

    /// <summary>着別カウントから統計を作る（Python の Stats.from_counts）。走数 0 なら比率は null。</summary>
    public static AnalyticsStats FromCounts(int total, int c1, int c2, int c3, int cg) => new(
        total, c1, c2, c3, cg,
        total > 0 ? (double)c1 / total : null,
        total > 0 ? (double)(c1 + c2) / total : null,
        total > 0 ? (double)(c1 + c2 + c3) / total : null);

    /// <summary>
    /// Win and Rentai map directly; every other kind, including undefined values, returns
    /// FukushoRatio.
    /// </summary>
    public double? Ratio(SmoothedRatio.Kind kind) => kind switch
    {
        SmoothedRatio.Kind.Win => WinRatio,
        SmoothedRatio.Kind.Rentai => RentaiRatio,
        _ => FukushoRatio,
    };
}
