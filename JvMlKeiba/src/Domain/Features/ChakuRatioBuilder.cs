/*
 * Turns each horse's category stats into place-ratio features that depend on the whole race.
 * BuildAll reads every horse's category once and builds one RaceValues per kind (win, rentai and
 * fukusho) from all horses. It then gives each horse a ChakuRatio with its raw counts and three
 * SmoothedRatio values that carry its in-race position, rank, race mean and standard deviation.
 * Build runs BuildAll for all rows and returns only the target row.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Features;

/// <summary>
///   カテゴリ集計（<see cref="AnalyticsStats"/>）から着率特徴（<see cref="ChakuRatio"/>）を作る。
///   Python の <c>build_take_ratio_features</c>（<c>calculate_common_ratio_rank</c> +
///   <c>calculate_smoothed_common_ratio</c> + <c>apply_chaku_*</c>）の C# 版。
///
///   レース内のランク（着順・平均・標準偏差）はそのレースの全頭のカテゴリ値で決まるため、
///   全走のカテゴリ行をまとめて渡して計算する。
/// </summary>
public static class ChakuRatioBuilder
{
    /// <summary>
    /// BuildAll reads races[0..2] in this order.
    /// </summary>
    private static readonly SmoothedRatio.Kind[] Kinds =
        { SmoothedRatio.Kind.Win, SmoothedRatio.Kind.Rentai, SmoothedRatio.Kind.Fukusho };

    /// <summary>
    ///   各走のカテゴリ（<paramref name="categoryOf"/> が走 i の <see cref="AnalyticsStats.Category"/>）から、
    ///   該当走の着率特徴を作る。
    /// </summary>
    /// <param name="track">スムージング全体平均の track 絞り（Python は <c>track + '-' + shibababa_jotai_code</c>）。</param>
    public static ChakuRatio Build(int rowCount, int target, Func<int, AnalyticsStats> categoryOf, string track) =>
        BuildAll(rowCount, categoryOf, track)[target];

    /// <summary>レース内の全走の着率特徴をまとめて作る。</summary>
    public static ChakuRatio[] BuildAll(int rowCount, Func<int, AnalyticsStats> categoryOf, string track)
    {
        AnalyticsStats[] categories = Enumerable.Range(0, rowCount).Select(categoryOf).ToArray();
        RaceValues[] races = Kinds.Select(k => RaceValues.Of(categories, k, track)).ToArray();

        var result = new ChakuRatio[rowCount];
        for (int i = 0; i < rowCount; i++)
        {
            var own = categories[i];
            result[i] = new ChakuRatio(
                own.Total, own.Chaku1, own.Chaku2, own.Chaku3, own.Chakugai,
                races[0].RatioOf(own), races[1].RatioOf(own), races[2].RatioOf(own));
        }

        return result;
    }

    /// <summary>
    /// Holds the race-wide population for one kind: unsmoothed ratios sorted in descending order
    /// for ranking, and the mean and standard deviation of the smoothed ratios.
    /// </summary>
    private sealed class RaceValues
    {
        private SmoothedRatio.Kind _kind;
        private string? _track;
        private List<double> _sorted = null!;
        private double? _mean, _std;

        public static RaceValues Of(AnalyticsStats[] categories, SmoothedRatio.Kind kind, string? track)
        {
            var raw = new List<double>();
            for (int i = 0; i < categories.Length; i++)
            {
                var a = categories[i];
                // Horses whose ratio is null are left out of both populations.
                if (a.Ratio(kind) is { } v) raw.Add(v);                          // ランク付け用（母集団 = 未スムージングの率）
            }

            var smoothed = new List<double>();
            for (int i = 0; i < categories.Length; i++)
            {
                var a = categories[i];
                if (a.Ratio(kind) is { } v)
                    smoothed.Add(SmoothedRatio.Smooth(a.Total ?? 0, v, kind, track));   // 平均・標準偏差用はスムージング後
            }

            return new RaceValues
            {
                _kind = kind,
                _track = track,
                _sorted = raw.OrderByDescending(v => v).ToList(),
                _mean = smoothed.Count > 0 ? PyMath.Mean(smoothed) : (double?)null,
                _std = smoothed.Count >= 2 ? PyMath.Pstdev(smoothed) : (double?)null,
            };
        }

        public SmoothedRatio RatioOf(AnalyticsStats own)
        {
            int? ichaku = null;
            double? rank = null;
            if (_sorted.Count > 0 && own.Ratio(_kind) is { } v)
            {
                // IndexOf finds the first equal value in the descending list, so ties share the
                // best position. In [0.5, 0.3, 0.3, 0.1], a horse at 0.3 gets 2.
                ichaku = _sorted.IndexOf(v) + 1;
                // The position is scaled to 1..10. For example, 2 of 4 gives 5.0, and 1 of 20
                // gives 0.5, which is raised to 1.
                rank = PyMath.Round(Math.Max(1, Math.Min(10, (double)ichaku.Value / _sorted.Count * 10.0)), 2);
            }

            // When the horse's ratio is null, the rank values stay null, but the race mean and
            // deviation are still attached.
            return SmoothedRatio.Create(own.Ratio(_kind), own.Total ?? 0, _kind, _track)
                .WithRankValues(ichaku, rank, _mean, _std);
        }
    }
}
