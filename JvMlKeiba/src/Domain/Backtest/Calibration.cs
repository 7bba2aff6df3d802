/*
 * Measures how well a model's raw probabilities match actual hit rates over backtest races. Pairs
 * collects (probability, hit) for counted horses, using the finishing-position rules in Models.
 * Compute fills equal-width bins and computes the overall Brier score, ECE, mean prediction and
 * hit rate, and it also builds equal-count bins through Quantile. TrainingOverlap separately warns
 * when the evaluated years intersect the years a model generation was trained and validated on.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Backtest;

/// <summary>
/// 確率の校正。出力 Raw がどのくらい実際の出現率に対応するかを測る。
///
/// score_race.py の _calibration を移す。目的は「当たりやすさがわかること」であって厳密な校正ではない
/// ので、ビンは等幅の 10 個で値をそのまま置く。
/// </summary>
public sealed record CalibrationBin(
    /// <summary>ビンの下限（含む）。</summary>
    double Lo,
    /// <summary>ビンの上限（含まない。最後のビンは 1.0）。</summary>
    double Hi,
    int Count,
    /// <summary>このビンに入ったサンプルの Raw の平均（予測確率）。サンプルが無ければ null。</summary>
    double? PredMean,
    /// <summary>このビンの予測が当たった割合（実際の出現率）。サンプルが無ければ null。</summary>
    double? ActualRate);

/// <param name="SampleCount">集計したサンプル数。</param>
/// <param name="Brier">Brier score（小さいほど良い）。サンプルが無ければ null。</param>
/// <param name="Ece">Expected Calibration Error（小さいほど校正されている）。サンプルが無ければ null。</param>
/// <param name="MeanPred">予測確率の平均。サンプルが無ければ null。</param>
/// <param name="ActualRate">実際の出現率。サンプルが無ければ null。</param>
public sealed class CalibrationResult
{
    /// <summary>
    /// The four nullable aggregates stay null when there are no samples, and SampleCount is then 0.
    /// </summary>
    public int SampleCount;
    public double? Brier;
    public double? Ece;
    public double? MeanPred;
    public double? ActualRate;

    /// <summary>等幅のビン。</summary>
    public List<CalibrationBin> Bins = [];

    /// <summary>分位ビン。各ビンのサンプル数が同じ。</summary>
    public List<CalibrationBin> QuantileBins = [];
}

/// <summary>確率の校正を測る。score_race.py の _calibration を移す。</summary>
public static class Calibration
{
    /// <summary>等幅ビンの数（score_race.py も 10）。</summary>
    public const int BinCount = 10;

    /// <summary>
    /// 組み合わせ別の的中判定。比較する 3 組み合わせとは別物（score_race.py の _HIT）。
    /// 勝率・連対率・複勝率はここから取る。
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Label, Func<int, bool> Hit)> Models =
        new Dictionary<string, (string, Func<int, bool>)>
        {
            // Each predicate takes the finishing position, and 0 or negative positions count as a
            // miss for every model.
            ["fukusho"] = ("複勝（1-3着）", c => c is >= 1 and <= 3),
            ["rentai"] = ("連対（1-2着）", c => c is >= 1 and <= 2),
            ["tansho"] = ("単勝（1着）", c => c == 1),
        };

    /// <summary>
    /// モデル <paramref name="model"/>（<c>fukusho</c>/<c>rentai</c>/<c>tansho</c>）について、
    /// 対象になった各頭の (Raw, 的中か)。<see cref="Models"/> に無いキーなら null。
    /// </summary>
    public static List<(double Raw, bool Hit)>? Pairs(IEnumerable<BacktestRace> races, string model)
    {
        // An unknown model name yields null rather than an empty list, so callers can tell the two
        // cases apart.
        if (!Models.TryGetValue(model, out var spec)) return null;

        // Only horses marked as counted that carry a prediction for this model contribute. The hit
        // test uses their finishing position as an integer.
        return races
            .SelectMany(r => r.Umas)
            .Where(u => u.IsCounted && u.Predictions.ContainsKey(model))
            .Select(u => (u.Predictions[model].Raw, spec.Hit(u.Chakujun.ToI)))
            .ToList();
    }

    /// <param name="pairs">(確率, 的中したか) の列。</param>
    /// <param name="bins">等幅のビンの数。</param>
    public static CalibrationResult Compute(IReadOnlyList<(double Raw, bool Hit)> pairs, int bins = BinCount)
    {
        var sumP = new double[bins];
        var sumY = new int[bins];
        var n = new int[bins];
        double total = 0, sse = 0;
        var hits = 0;

        foreach (var (raw, hit) in pairs)
        {
            // Raw values are clamped first, so out-of-range outputs land in the end bins, and
            // Brier uses the clamped value.
            var p = Math.Clamp(raw, 0, 1);
            var y = hit ? 1 : 0;
            // Bin index is floor(p·bins). With 10 bins, 0.37 goes to bin 3, while 1.0 would give
            // 10 and is pulled back to bin 9, whose upper edge is thus inclusive.
            var i = Math.Min((int)(p * bins), bins - 1);
            sumP[i] += p;
            sumY[i] += y;
            n[i]++;
            total += p;
            hits += y;
            // This is squared error against the 0/1 outcome, and divided by the count it becomes
            // the Brier score.
            sse += (p - y) * (p - y);
        }

        var count = pairs.Count;
        // Quantile bins are computed from the original pairs, which Quantile clamps and sorts
        // itself.
        var res = new CalibrationResult { SampleCount = count, QuantileBins = Quantile(pairs, bins) };
        double ece = 0;
        for (var i = 0; i < bins; i++)
        {
            var c = n[i];
            var pm = c > 0 ? sumP[i] / c : (double?)null;
            var ar = c > 0 ? (double)sumY[i] / c : (double?)null;
            res.Bins.Add(new CalibrationBin(
                Math.Round((double)i / bins, 10), Math.Round((double)(i + 1) / bins, 10), c, pm, ar));
            // ECE is the sample-weighted mean gap between predicted and actual rate. Empty bins
            // are skipped, and that skip is what makes the ! reads valid.
            if (c > 0) ece += (double)c / count * Math.Abs(pm!.Value - ar!.Value);
        }

        // With no samples the equal-width bins are still listed, each with Count 0 and null means.
        if (count > 0)
        {
            res.Brier = sse / count;
            res.Ece = ece;
            res.MeanPred = total / count;
            res.ActualRate = (double)hits / count;
        }
        return res;
    }

    /// <summary>
    /// 分位ビン。並べて同じ数ずつに分ける。
    /// </summary>
    public static List<CalibrationBin> Quantile(IReadOnlyList<(double Raw, bool Hit)> pairs, int bins = BinCount)
    {
        var sorted = pairs.Select(p => (P: Math.Clamp(p.Raw, 0, 1), Y: p.Hit ? 1 : 0))
            .OrderBy(p => p.P).ToList();
        var m = sorted.Count;
        // With fewer samples than bins, each bin holds one sample, and zero samples give no bins.
        var nb = Math.Min(bins, m);
        var qbins = new List<CalibrationBin>();
        for (var i = 0; i < nb; i++)
        {
            // Integer boundaries spread the remainder. 25 samples into 10 bins give boundaries 0,
            // 2, 5, 7, 10, …, 25, so bins alternate between 2 and 3 samples.
            var lo = i * m / nb;
            var hi = (i + 1) * m / nb;
            var grp = sorted.GetRange(lo, hi - lo);
            if (grp.Count == 0) continue;
            // Unlike equal-width bins, Lo and Hi here are the smallest and largest clamped values
            // actually in the group, and both are inclusive.
            qbins.Add(new CalibrationBin(
                Lo: grp[0].P,
                Hi: grp[^1].P,
                Count: grp.Count,
                PredMean: grp.Average(g => g.P),
                ActualRate: grp.Average(g => g.Y)));
        }
        return qbins;
    }
}

/// <summary>
/// 集計期間が使用中の世代の学習・検証の年 (trainFromYear〜validYear) と重なるかを調べる。
/// 重なる場合は学習レースを含むので、成績が実際より高く出ることを警告する。
/// </summary>
public static class TrainingOverlap
{
    /// <returns>重なっているなら警告文。重ならないなら null。</returns>
    public static string? Describe(int trainFromYear, int validYear, string fromDate, string toDate)
    {
        // Only the first four characters are read as the year, so dates must start with a
        // four-digit year. Shorter or non-numeric input throws.
        var f = int.Parse(fromDate[..4], CultureInfo.InvariantCulture);
        var t = int.Parse(toDate[..4], CultureInfo.InvariantCulture);
        // The overlap test is inclusive by year. Training 2015–2022 and a period of 2022–2024
        // overlap, because 2024 ≥ 2015 and 2022 ≤ 2022.
        if (t < trainFromYear || f > validYear) return null;
        return $"期間が使用中の世代の学習・検証の年（{trainFromYear}〜{validYear}年）と重なっています。" +
               "学習に使用したレースを含むため、成績は実際より高くなります";
    }
}
