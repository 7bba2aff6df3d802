/*
 * Create shrinks a raw ratio toward a fixed per-track prior according to its sample count, then
 * adds its logit and a banded absolute rank. WithRankValues is then applied to that result to fill
 * rank, top-3 and top-5 flags, hensachi and std from cohort figures. Empty marks a missing raw
 * value.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Features;

public sealed record SmoothedRatio(
    double? Raw = null,
    double? Smoothed = null,
    double? Logit = null,
    int? Rank = null,
    double? RankRatio = null,
    int? IsTop3 = null,
    int? IsTop5 = null,
    double? Hensachi = null,
    double? Std = null,
    int? AbsoluteRank = null)
{
    public enum Kind
    {
        Win, Rentai, Fukusho,
    }

    public static readonly SmoothedRatio Empty = new();

    /// <summary>
    /// Unmatched tracks fall to the last three rows, and any kind other than Win and Rentai takes
    /// the third value.
    /// </summary>
    public static double MasterRatio(string track, Kind kind) => (track, kind) switch
    {
        ("shiba", Kind.Win) => 0.0746,
        ("shiba", Kind.Rentai) => 0.1492,
        ("shiba", _) => 0.2231,
        ("dirt", Kind.Win) => 0.0774,
        ("dirt", Kind.Rentai) => 0.1549,
        ("dirt", _) => 0.2324,
        ("shougai", Kind.Win) => 0.0869,
        ("shougai", Kind.Rentai) => 0.1723,
        ("shougai", _) => 0.2592,
        (_, Kind.Win) => 0.0765,
        (_, Kind.Rentai) => 0.153,
        _ => 0.2294,
    };

    /// <summary>
    /// Acts as 50 pseudo-samples at the prior: 10 samples at 0.2 for shiba Win give (2 + 3.73) / 60
    /// ≈ 0.0955, and zero samples return the prior itself.
    /// </summary>
    public static double Smooth(int sampleCount, double ratio, Kind kind, string track) =>
        (sampleCount * ratio + 50 * MasterRatio(track, kind)) / (sampleCount + 50);

    public static double LogitOf(double ratio)
    {
        // Clamping keeps the log finite when the ratio is 0 or 1.
        var clipped = Math.Clamp(ratio, 1e-6, 1 - 1e-6);
        return Math.Log(clipped / (1 - clipped));
    }

    public static int AbsoluteRankOf(double smoothed, Kind kind)
    {
        double[] thresholds = kind switch
        {
            Kind.Win => [0.125, 0.085, 0.07, 0.055, 0.04],
            Kind.Rentai => [0.225, 0.165, 0.14, 0.12, 0.09],
            _ => [0.32, 0.245, 0.215, 0.185, 0.145],
        };
        // The first threshold reached gives rank 1, 3, 5, 7 or 9, so a Win value of 0.0955 gives
        // 3; below every threshold gives 11.
        for (var i = 0; i < thresholds.Length; i++)
        {
            if (smoothed >= thresholds[i]) return i * 2 + 1;
        }
        return 11;
    }

    public static SmoothedRatio Create(double? raw, int sampleCount, Kind kind, string track)
    {
        // A null raw value yields the shared Empty instance, with every field null.
        if (raw is null) return Empty;
        var r = raw.Value;
        var sm = Smooth(sampleCount, r, kind, track);
        var logit = LogitOf(sm);
        var absRank = AbsoluteRankOf(sm, kind);
        return new SmoothedRatio(Raw: r, Smoothed: sm, Logit: logit, Rank: null, RankRatio: null,
            IsTop3: null, IsTop5: null, Hensachi: null, Std: null, AbsoluteRank: absRank);
    }

    public SmoothedRatio WithRankValues(int? rank, double? rankRatio, double? mean, double? std)
    {
        double? h = null;
        if (Smoothed is double s && mean is double m && std is double sd)
        {
            // Needs Smoothed, mean and std all present; a std of zero or less gives 50 without
            // calling Hensachi.Of.
            h = sd > 0 ? PyMath.Round(JvMlKeiba.Domain.Hensachi.Of(s, m, sd), 2) : 50;
        }

        return this with
        {
            Rank = rank,
            RankRatio = rankRatio,
            IsTop3 = rankRatio is double v ? (v <= 3 ? 1 : 0) : null,
            IsTop5 = rankRatio is double w ? (w <= 5 ? 1 : 0) : null,
            Hensachi = h,
            Std = std is double sdVal ? PyMath.Round(sdVal, 4) : null,
        };
    }
}
