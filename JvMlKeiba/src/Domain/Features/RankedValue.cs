/*
 * Holds one value together with its place in the field: rank, rank ratio, hensachi and the field's
 * standard deviation. RankDescending ranks a list of nullable values and fills each entry through
 * WithRank.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Features;

/// <summary>Python はタプルだが、名前付き record にして取り違えを避ける（5要素）。</summary>
public sealed record RankedValue(
    double? Value = null,
    int? Rank = null,
    double? RankRatio = null,
    double? Hensachi = null,
    double? Std = null)
{
    public static readonly RankedValue Empty = new(null, null, null, null, null);

    public static RankedValue[] RankDescending(IReadOnlyList<double?> values)
    {
        // Nulls are dropped but keep their original index i. The ordering is stable, so equal
        // values keep input order and get consecutive ranks rather than a shared one.
        var pairs = values.Select((v, i) => (v, i))
            .Where(t => t.v != null)
            .Select(t => (Value: t.v!.Value, t.i))
            .OrderByDescending(t => t.Value)
            .ToList();

        var vals = pairs.Select(t => t.Value).ToList();
        double? m = vals.Count > 0 ? PyMath.Mean(vals) : null;
        // Population deviation needs at least two values; with one value sd is null and WithRank
        // gives hensachi 50.
        double? sd = vals.Count >= 2 ? PyMath.Pstdev(vals) : null;

        var n = pairs.Count;
        // Positions whose input was null stay Empty. For example [3, null, 5] gives 5 rank 1 and
        // RankRatio 5.0, 3 rank 2 and RankRatio 10.0.
        var result = Enumerable.Repeat(Empty, values.Count).ToArray();
        for (var r = 1; r <= pairs.Count; r++)
            result[pairs[r - 1].i] = new RankedValue(pairs[r - 1].Value, null, null, null, null)
                .WithRank(r, n, m, sd);
        return result;
    }

    /// <summary>
    /// A null hensachi counts as not below average.
    /// </summary>
    public bool IsBelowAverage => Hensachi is double h && h < 50;

    public RankedValue WithRank(int rank, int n, double? mean, double? std)
    {
        // With n = 0 only Rank is set and RankRatio is cleared; the other fields are kept.
        if (n == 0) return this with { Rank = rank, RankRatio = null };
        double? hensachi = null;
        if (Value is double x && mean is double m)
            hensachi = std is double sd && sd > 0 ? PyMath.Round(Domain.Hensachi.Of(x, m, sd), 2) : 50;

        // RankRatio scales rank over n to 0–10; for example rank 3 of 12 gives 2.5.
        return this with
        {
            Rank = rank,
            RankRatio = PyMath.Round((double)rank / n * 10, 2),
            Hensachi = hensachi,
            Std = std == null ? (double?)null : PyMath.Round(std.Value, 4),
        };
    }
}
