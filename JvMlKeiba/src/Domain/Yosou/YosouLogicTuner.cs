/*
 * Tunes a logic by coordinate descent over backtest races. It first clones the logic and filters
 * the races by the clone's eligibility rule, then clears that rule while tuning. It then collects
 * tunable parameters: the points of enabled add and discount rules, and the numeric thresholds in
 * those rules and in the skip conditions. Each parameter's getter and setter write straight into
 * the clone, so every `TunerScore.Of` call scores the current mix of values. At the end it
 * restores eligibility and reports each value that differs from its starting value.
 */
namespace JvMlKeiba.Domain.Yosou;

/// <summary>総当たり自動調整。点数とロジックの各条件の値を1つずつ候補で回して、
/// ほかの指標を落とさずに複勝率を最も伸ばす値を残す。
/// 総当たりするのは「点数」と条件の数値に限る。</summary>
public static class YosouLogicTuner
{
    /// <summary>候補を採用するのに必要な複勝率の最小の伸び。</summary>
    public const double MinGain = 0.001;
    /// <summary>
    /// Rounds also end early once a full pass changes no parameter.
    /// </summary>
    public const int MaxRounds = 3;

    public static TunerResult Tune(YosouLogic logic, IReadOnlyList<YosouBacktestRace> races,
        Action<int, int, int>? progress = null, Func<bool>? cancelled = null)
    {
        // The caller's logic is never changed; all setters act on this copy.
        var tuned = YosouLogicText.Clone(logic);

        // 調整中は出走条件を外し、条件に合わないレースを先に除いておく。
        // 調整が終わったら出走条件を元に戻す。
        var eligibility = tuned.Eligibility;
        if (eligibility != null)
        {
            // A race is kept only when `RejectReason` returns null. It is given the count of
            // non-scratched horses and the sum of their `sys:past3` values, with null counted as
            // 0.
            races = races.Where(r => YosouEligibility.RejectReason(eligibility,
                r.ToRace(), r.Umas.Count(u => !u.IsScratched), r.Umas.Where(u => !u.IsScratched).Sum(u => (int)(u.ValueOf("sys:past3") ?? 0))) == null).ToList();
            tuned.Eligibility = null;
        }

        // Parameters are built from the filtered races, so the quantile candidates come only from
        // races that pass eligibility.
        var ps = ParamsOf(tuned, races);
        var result = new TunerResult { Logic = tuned, Before = TunerScore.Of(tuned, races) };
        // `best` stays at the starting score, so every candidate must keep the other metrics at
        // least as good as before tuning, while `bestScore` raises the fukusho-rate bar.
        var best = result.Before;
        var bestScore = best;
        // These starting values are kept so that changes can be reported at the end.
        var initial = ps.Select(p => p.Get()).ToList();

        var stop = false;
        for (var round = 1; round <= MaxRounds; round++)
        {
            var improvedThisRound = false;
            for (var i = 0; i < ps.Count; i++)
            {
                // Cancelling stops before the next parameter; values already adopted stay, and
                // `After` is still computed.
                if (cancelled != null && cancelled()) { result.Cancelled = true; stop = true; break; }
                progress?.Invoke(round, i + 1, ps.Count);
                var p = ps[i];
                var cur = p.Get();
                var bestValue = cur;
                var bestValueScore = bestScore;
                foreach (var c in p.Candidates)
                {
                    // ほかの指標を落とさず、複勝率が MinGain 以上伸びる値だけ採用する。
                    if (Math.Abs(c - cur) < 1e-12) continue;
                    // The candidate is written into the logic before scoring.
                    p.Set(c);
                    var s = TunerScore.Of(tuned, races);
                    result.Evaluations++;
                    // For example, with the bar at 0.300 a candidate needs at least 0.301; a later
                    // candidate for the same parameter must then beat 0.301 by `MinGain` again.
                    if (s.Keeps(best) && s.FukushoRate >= bestValueScore.FukushoRate + MinGain)
                    { bestValue = c; bestValueScore = s; }
                }
                // This is needed because the last candidate tried is still set, so it puts back
                // the winner or the original value.
                p.Set(bestValue);
                // The bar moves only when the parameter actually changed.
                if (bestValue != cur) { bestScore = bestValueScore; improvedThisRound = true; }
            }
            if (stop || !improvedThisRound) break;
        }

        result.After = TunerScore.Of(tuned, races);
        // Eligibility is restored only after `After`, so `Before` and `After` are measured on the
        // same filtered races.
        tuned.Eligibility = eligibility;
        for (var i = 0; i < ps.Count; i++)
            if (Math.Abs(ps[i].Get() - initial[i]) > 1e-12)
                result.Changes.Add(new TunerChange(ps[i].Rule, ps[i].What, initial[i], ps[i].Get()));
        return result;
    }

    private static readonly double[] PointCandidates = [0, 1, 2, 3, 4, 5, 7, 10, 15, 20];

    /// <summary>
    /// `Get` and `Set` read and write one field of one rule or condition object inside the clone.
    /// </summary>
    private sealed record Param(string Rule, string What, Func<double> Get, Action<double> Set, double[] Candidates);

    private static List<Param> ParamsOf(YosouLogic logic, IReadOnlyList<YosouBacktestRace> races)
    {
        var ps = new List<Param>();
        // Disabled rules and rules with an empty `When` contribute no parameters at all.
        foreach (var r in logic.Rules.Where(r => r.Enabled && !r.When.IsEmpty))
        {
            if (r.Action is LogicAction.Add or LogicAction.Discount)
            {
                var rule = r;
                // The rule's current points are merged into the fixed candidate list and sorted.
                ps.Add(new Param(r.Name, "点", () => rule.Points, v => rule.Points = v,
                    [.. PointCandidates.Union([r.Points]).OrderBy(x => x)]));
            }
            AddConditions(ps, r.Name, r.When, races);
        }
        // Skip-condition thresholds are reported under a fixed rule name.
        AddConditions(ps, "見送りの条件", logic.Miokuri, races);
        return ps;
    }

    private static void AddConditions(List<Param> list, string rule, ConditionGroup? g, IReadOnlyList<YosouBacktestRace> races)
    {
        if (g == null) return;
        foreach (var c in g.Conditions)
        {
            // 範囲指定や「含む」の値は閾値ではないので対象外。
            if (c.Op is CompareOp.Between or CompareOp.NotBetween or CompareOp.Fukumu or CompareOp.NotFukumu) continue;
            // Items with value choices are categorical, so their values are not tuned.
            if (YosouLogicItems.ChoicesOf(c.Item) != null) continue;
            var cand = CandidatesOf(c, races);
            // Fewer than two candidates leaves nothing to try; `race:` items return none.
            if (cand.Length < 2) continue;
            var cond = c;
            // The description is built now, so it shows the condition with its starting value.
            list.Add(new Param(rule, YosouLogicText.Describe(c), () => cond.Value, v => cond.Value = v, cand));
        }
        foreach (var sub in g.Groups) AddConditions(list, rule, sub, races);
    }

    /// <summary>値の種類ごとに候補を作る。
    /// 順位は1〜10、頭数の半分との差は−3〜+3、それ以外は実データの分位点。
    /// いまの値も必ず候補に入れる。</summary>
    private static double[] CandidatesOf(LogicCondition c, IReadOnlyList<YosouBacktestRace> races)
    {
        // レース単位の項目は調整しない。
        if (c.Item.StartsWith("race:", StringComparison.Ordinal)) return [];
        // Modes not listed here, such as value, ascending rank and rank ratio, use quantiles of
        // the item's raw horse values.
        IEnumerable<double> pool = c.Mode switch
        {
            ValueMode.Rank or ValueMode.RankFromBottom or ValueMode.RankOverall => Enumerable.Range(1, 10).Select(i => (double)i),
            ValueMode.RankMinusHalf => Enumerable.Range(-3, 7).Select(i => (double)i),
            _ => Quantiles(c.Item, races),
        };
        // The current value is always added, duplicates are removed, and the result is sorted.
        return pool.Append(c.Value).Distinct().OrderBy(v => v).ToArray();
    }

    private static IEnumerable<double> Quantiles(string item, IReadOnlyList<YosouBacktestRace> races)
    {
        // `res:` items use fixed candidate lists instead of data.
        if (item.StartsWith("res:", StringComparison.Ordinal))
            return item switch
            {
                "res:alive" => Enumerable.Range(2, 9).Select(i => (double)i),
                "res:has_jiku" => new double[] { 0, 1 },
                "res:jiku_ninki" => Enumerable.Range(1, 8).Select(i => (double)i),
                "res:jiku_odds" => new double[] { 1.2, 1.5, 2, 2.5, 3, 4, 5, 7, 10 },
                _ => new double[] { 0.5, 1, 2, 3, 4, 5, 7, 10 },
            };
        // Only non-scratched horses count, and null values are dropped by `OfType<double>`.
        var v = races.SelectMany(r => r.Umas).Where(u => !u.IsScratched).Select(u => u.ValueOf(item))
            .OfType<double>().OrderBy(x => x).ToList();
        if (v.Count == 0) return [];
        // This takes 19 quantiles at steps of 1/20, each rounded to 2 decimals. For example, 101
        // values give indices 5, 10, …, 95, while a single value gives index 0 nineteen times and
        // so one distinct candidate.
        return Enumerable.Range(1, 19).Select(i => Math.Round(v[(int)Math.Round((v.Count - 1) * i / 20.0)], 2)).Distinct();
    }
}
