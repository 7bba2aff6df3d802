/*
 * Updates index abilities one race at a time. Prior turns a horse's previous posterior into the
 * prior for its next run. Race first estimates one shared race effect from all usable runs, then
 * gives each horse its posterior. It calls priorOf once for each run that has fixed effects, and
 * Prior's output fits that role.
 */
namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// RI・FI・LI を計算する。
///
/// 馬別値 r_j が N(a_j, σ_e²) から出てくるとして、ガウス-ガウス共役で推定する。事前分布は前走の事後分布の
/// 平均をそのまま使い、標準偏差を前走からの日数に応じて広げる。
/// </summary>
public static class RiCalculator
{
    /// <summary>
    /// 前走の事後分布から、今回の走りへの事前分布を作る。
    /// 前走がなければ表の初期値を使う。前走があれば、分散に 1 年あたりのドリフトを日数ぶん足す。
    /// </summary>
    public static RiState Prior(RiTable table, RiState? last, int daysSinceLast)
    {
        if (last is not RiState s) return new RiState(table.ToScale(0.0), table.SigmaA * table.ScaleFactor, 0);
        // Variance grows in unscaled units: a raw sd of 0.5 with a drift of 0.3 per year over 365
        // days gives 0.25 + 0.09 = 0.34. Negative gaps count as 0.
        var v = Math.Pow(s.Sd / table.ScaleFactor, 2.0) + table.DriftPerYear * table.DriftPerYear * Math.Max(daysSinceLast, 0) / 365.0;
        return new RiState(s.Ability, Math.Sqrt(v) * table.ScaleFactor, s.Runs);
    }

    /// <summary>
    /// 1レースを解く。<paramref name="runs"/> をレース効果と各馬の事後分布とに割る。
    /// </summary>
    public static List<RiResult> Race(RiTable table, IReadOnlyList<RiRun> runs, Func<string, RiState> priorOf)
    {
        double se2 = table.SigmaE * table.SigmaE, sr2 = table.SigmaR * table.SigmaR;

        var ai = new List<(RiRun R, double Y, double A0, double Pv, RiState P0)>();
        foreach (var r in runs)
        {
            // Runs whose fixed effects the table cannot give are dropped, and y is the residual
            // left after those effects.
            if (table.Fixed(in r) is not double f) continue;
            var p0 = priorOf(r.UmaCode);
            ai.Add((r, r.Y - f, table.FromScale(p0.Ability), Math.Pow(p0.Sd / table.ScaleFactor, 2.0), p0));
        }

        var post = new List<RiResult>();
        if (ai.Count == 0) return post;

        // The race effect has prior N(0, σr²), so 1/sr2 starts the precision, and each horse adds
        // 1/(prior variance + σe²).
        double num = 0, den = 1 / sr2;
        foreach (var (_, y, a0, pv, _) in ai)
        {
            var w = 1 / (pv + se2);
            num += w * (y - a0);
            den += w;
        }
        var ef = num / den;

        foreach (var (r, y, a0, pv, p0) in ai)
        {
            // This gain pulls the estimate toward the observed value net of the race effect. A
            // horse whose prior variance equals σe² moves halfway and halves its variance.
            var shrink = pv / (pv + se2);
            var a1 = a0 + shrink * (y - ef - a0);
            var pv1 = (1 - shrink) * pv;
            // RaceEffect is reported scaled and with its sign flipped.
            post.Add(new RiResult(r.UmaCode, table.ToScale(y - ef), -table.ScaleFactor * ef,
                                  p0, new RiState(table.ToScale(a1), Math.Sqrt(pv1) * table.ScaleFactor, p0.Runs + 1)));
        }
        return post;
    }
}
