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
        var pairs = values.Select((v, i) => (v, i))
            .Where(t => t.v != null)
            .Select(t => (Value: t.v!.Value, t.i))
            .OrderByDescending(t => t.Value)
            .ToList();

        var vals = pairs.Select(t => t.Value).ToList();
        double? m = vals.Count > 0 ? PyMath.Mean(vals) : null;
        double? sd = vals.Count >= 2 ? PyMath.Pstdev(vals) : null;

        var n = pairs.Count;
        var result = Enumerable.Repeat(Empty, values.Count).ToArray();
        for (var r = 1; r <= pairs.Count; r++)
            result[pairs[r - 1].i] = new RankedValue(pairs[r - 1].Value, null, null, null, null)
                .WithRank(r, n, m, sd);
        return result;
    }

    public bool IsBelowAverage => Hensachi is double h && h < 50;

    public RankedValue WithRank(int rank, int n, double? mean, double? std)
    {
        if (n == 0) return this with { Rank = rank, RankRatio = null };
        double? hensachi = null;
        if (Value is double x && mean is double m)
            hensachi = std is double sd && sd > 0 ? PyMath.Round(Domain.Hensachi.Of(x, m, sd), 2) : 50;

        return this with
        {
            Rank = rank,
            RankRatio = PyMath.Round((double)rank / n * 10, 2),
            Hensachi = hensachi,
            Std = std == null ? (double?)null : PyMath.Round(std.Value, 4),
        };
    }
}

/// <summary>勝利/連対/複勝の集計値（値・平滑化値・ロジット・順位・順位率・上位フラグ・偏差値・標準偏差・絶対順位）</summary>
public sealed record SmoothedRatio(
    double? Raw,
    double? Smoothed,
    double? Logit,
    int? Rank,
    double? RankRatio,
    int? IsTop3,
    int? IsTop5,
    double? Hensachi,
    double? Std,
    int? AbsoluteRank);

/// <summary>着順の内訳（総数・1着・2着・3着・着外）と勝率・連対率・複勝率。</summary>
public sealed record ChakuRatio(
    int? Total,
    int? Chaku1,
    int? Chaku2,
    int? Chaku3,
    int? Chakugai,
    SmoothedRatio Win,
    SmoothedRatio Rentai,
    SmoothedRatio Fukusho);
