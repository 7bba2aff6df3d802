/*
 * Turns one model's raw scores for all horses in a race into comparable metrics. CalculateMetrics
 * reads each row's prediction for the model and derives deviation scores from the race mean and
 * population standard deviation. It also sets optional scaled display scores and, for classifiers,
 * a normalized share and expected return, then ranks the rows. IsDimmed and the average checks
 * read the stored Hensachi, so they are meaningful only after CalculateMetrics has run.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Ml;

/// <summary>
/// 馬ごとの1モデル分の予測結果(生スコア・順位等)。
/// 単一の生スコアから順位・偏差値(Hensachi 参照)を決定的に算出する。
/// 「平均以下」判定や同行の色分け判定もここに集約する。
/// </summary>
public sealed class ModelPrediction
{
    /// <summary>
    /// Unscaled model output, from which all other fields are derived.
    /// </summary>
    public double Raw;

    /// <summary>
    /// 表示用 raw スコア。<see cref="DisplayTotals"/> にあるモデルは
    /// 全頭合計がその値になるよう比例縮小して表示する
    /// </summary>
    public double DisplayRaw;

    public int Rank;
    public double RankRatio;
    public double Hensachi;
    public double? Normalized;
    public double? ExpectedReturn;

    /// <summary>
    /// 表示用 raw スコアへの変換（全頭合計 <paramref name="raceTotal"/> が
    /// <paramref name="displayTotal"/> になる同一線型スケール）。
    /// 合計が 0 以下なら raw をそのまま返す
    /// </summary>
    public static double ToDisplayRaw(double raw, double raceTotal, int displayTotal) =>
        raceTotal > 0 ? raw * displayTotal / raceTotal : raw;

    public bool IsBelowAverage => Hensachi < 50;

    public bool IsAtOrAboveAverage => Hensachi >= 50;

    /// <summary>
    /// <see cref="AscendingRankModels"/> に含まれるモデルは順位の向きが逆のため、
    /// 判定の向きも逆にする
    /// </summary>
    public bool IsDimmed(string model) =>
        AscendingRankModels.Contains(model) ? IsAtOrAboveAverage : IsBelowAverage;

    /// <summary>
    /// rows の各馬に予測結果から順位・偏差値などのメトリクスを設定する
    /// （順位の向きは AscendingRankModels、表示用スコアは DisplayTotals に依存）
    /// </summary>
    public static void CalculateMetrics(string model, bool classifier, IReadOnlyList<RaceUma> rows)
    {
        var preds = rows.Select(r => r.Predictions?.GetValueOrDefault(model)).ToList();
        // Rows are left untouched unless every one has a prediction for this model, so a partly
        // predicted race gets no metrics at all.
        if (preds.Any(p => p == null) || rows.Count == 0)
        {
            return;
        }

        int n = rows.Count;
        var raw = preds.Select(p => p!.Raw).ToArray();
        var mean = PyMath.Mean(raw);
        var sd = PyMath.Pstdev(raw);
        // Identical scores give sd 0. Replacing it with 1 means Hensachi.Of never receives a zero
        // spread.
        if (sd == 0)
        {
            sd = 1;
        }

        var total = raw.Sum();
        // Models missing from DisplayTotals get 0 and keep their raw score for display.
        var displayTotal = DisplayTotals.GetValueOrDefault(model);
        for (int i = 0; i < n; i++)
        {
            var p = preds[i]!;
            p.DisplayRaw = displayTotal > 0 ? ToDisplayRaw(raw[i], total, displayTotal) : raw[i];
            p.Hensachi = PyMath.Round(JvMlKeiba.Domain.Hensachi.Of(raw[i], mean, sd), 2);
            if (classifier)
            {
                // Share of the race total. A non-positive total gives 0 for every row.
                p.Normalized = PyMath.Round(total > 0 ? raw[i] / total : 0, 2);
                // Rows without odds get an expected return of 0.
                var odds = rows[i].Odds.HasValue ? rows[i].Odds.ToF : 0;
                p.ExpectedReturn = PyMath.Round(p.Normalized.Value * odds, 2);
            }
        }

        var order = Enumerable.Range(0, n).ToList();
        var desc = !AscendingRankModels.Contains(model);
        // LINQ ordering is stable, so tied scores keep their row order and receive consecutive
        // ranks.
        var sorted = desc
            ? order.OrderByDescending(i => raw[i]).ToList()
            : order.OrderBy(i => raw[i]).ToList();
        for (int pos = 0; pos < sorted.Count; pos++)
        {
            var p = preds[sorted[pos]]!;
            p.Rank = pos + 1;
            // Rank scaled so that last place is 10; e.g. 3rd of 12 gives 2.5.
            p.RankRatio = PyMath.Round((pos + 1) / (double)n * 10, 2);
        }
    }

    /// <summary>
    /// 表示用 raw スコアへ比例縮小するときの全頭合計（モデル名ごと）
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> DisplayTotals =
        new Dictionary<string, int> { ["tansho"] = 1, ["rentai"] = 2, ["fukusho"] = 3 };

    /// <summary>
    /// 順位を昇順（生スコアの小さい順）で付けるモデル。
    /// <see cref="IsDimmed"/>/<see cref="CalculateMetrics"/> が使う。
    /// </summary>
    public static readonly ISet<string> AscendingRankModels = new HashSet<string>();
}
