/*
 * Runs a logic over each past race through YosouLogicEvaluator and tallies per mark, per rule and
 * for the cut (kiri) horses. It also counts skipped races (miokuri) by reason, judged races, and
 * judged races with no axis. Rule rows count every horse a rule hit, skipped races included, while
 * mark and cut rows leave skipped races out. YosouLogicDefaults builds the default logic.
 */
namespace JvMlKeiba.Domain.Yosou;

/// <summary>
/// 予想ロジックを過去のレースに当てた成績（印ごと・ルールごと）と、見送り・軸なし・切りの集計。
/// 印ごとの成績に見送ったレースは含めない。ルールごとの成績はそのルールに当たった馬すべて。
/// </summary>
public sealed class YosouBacktestReport
{
    /// <summary>切りの馬の行の印。</summary>
    public const string KiriLabel = "切り";

    public string LogicName = "";
    public int RaceCount;
    public int MiokuriCount;
    public int JudgedCount;

    /// <summary>判定したレースのうち軸がいなかった数。</summary>
    public int NoJikuCount;

    /// <summary>判定したレースあたりの切りの頭数の平均。</summary>
    public double KiriAverage;

    /// <summary>見送りの理由と件数（多い順）。</summary>
    public List<(string reason, int count)> MiokuriReasons = [];

    /// <summary>印ごと（ロジックの印の順、残りの印、切り）。</summary>
    public List<YosouBacktestStats> Marks = [];

    /// <summary>ルールごと（ロジックの並び順。無効のルールも含む）。</summary>
    public List<(LogicRule Rule, YosouBacktestStats Stats)> Rules = [];

    /// <param name="withMark">true なら各行に該当した馬（<see cref="YosouBacktestStats.Umas"/>）を残す。</param>
    public static YosouBacktestReport Build(YosouLogic logic, IReadOnlyList<YosouBacktestRace> races, bool withMark = false)
    {
        var report = new YosouBacktestReport { LogicName = logic.Name, RaceCount = races.Count };
        var marks = new Dictionary<string, YosouBacktestStats>(StringComparer.Ordinal);
        // The rest mark is added after the marks. Empty and repeated labels are skipped, so ◎ ○ ▲
        // △ △ gives four rows and both △ horses fall into one.
        foreach (var m in logic.Marks.Append(logic.RestMark ?? ""))
            if (m != "" && !marks.ContainsKey(m)) marks[m] = new YosouBacktestStats { Label = m };
        // Always built, but added to Marks only if some rule cuts horses.
        var kiri = new YosouBacktestStats { Label = KiriLabel };
        // Keeps the logic's rule order, disabled rules included.
        report.Rules = logic.Rules.Select(r => (r, new YosouBacktestStats { Label = r.Name })).ToList();
        var reasons = new Dictionary<string, int>(StringComparer.Ordinal);
        var kiriTotal = 0;

        foreach (var race in races)
        {
            var result = YosouLogicEvaluator.Evaluate(logic, race.ToRace(), race.Umas.Cast<ILogicUma>().ToList());
            foreach (var u in result.Umas)
            {
                // Relies on the evaluator handing back the same horse objects it was given.
                var uma = (YosouBacktestUma)u.Source;
                // An entry is only created when per-horse detail is wanted.
                var entry = withMark ? new YosouBacktestEntry(race.RaceCode, uma, u.Mark, u.IsKiri, u.Score) : null;
                // A hit is matched on both rule name and action. Only the first matching row is
                // credited.
                foreach (var hit in u.Hits)
                    foreach (var (rule, stats) in report.Rules)
                        if (rule.Name == hit.Rule && rule.Action == hit.Action) { stats.Add(uma, entry); break; }
                // Rule hits are tallied before this point, so they count even in skipped races.
                if (result.IsMiokuri) continue;
                // A cut horse never enters a mark row. A mark that has no row, such as an empty
                // one, is ignored.
                if (u.IsKiri) { kiri.Add(uma, entry); kiriTotal++; }
                else if (marks.TryGetValue(u.Mark, out var s)) s.Add(uma, entry);
            }

            if (result.IsMiokuri)
            {
                report.MiokuriCount++;
                // A skipped race is expected to carry a reason.
                reasons[result.MiokuriReason!] = reasons.GetValueOrDefault(result.MiokuriReason!) + 1;
                continue;
            }
            report.JudgedCount++;
            // Counts judged races that ended with no axis horse.
            if (result.Jiku == null) report.NoJikuCount++;
        }

        report.Marks = marks.Values.ToList();
        // Mark rows stay in the order they were created, with the cut row last.
        if (logic.Rules.Any(r => r.Action == LogicAction.Kiri)) report.Marks.Add(kiri);
        // Example: 30 cut horses over 10 judged races gives 3.0. With no judged races it is 0.
        report.KiriAverage = report.JudgedCount > 0 ? kiriTotal / (double)report.JudgedCount : 0;
        // Sorted by count, highest first, with ties broken by ordinal reason text.
        report.MiokuriReasons = reasons.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => (x.Key, x.Value)).ToList();
        return report;
    }
}

/// <summary>初めて開いたときに作る既定のロジック。</summary>
public static class YosouLogicDefaults
{
    /// <summary>
    /// 1-3着モデルの偏差値をベースラインに、危険な人気馬の条件で減点し、休養明けは軸にしない。
    /// 対象外の条件は既定の出走条件、見送りは「1位と2位の点の差 &lt; 3・残り頭数 ≤ 4・軸の単勝オッズ &lt; 1.5」のどれか。
    /// </summary>
    public static YosouLogic KeibaWeb() => new()
    {
        Name = "標準",
        Description = "1-3着モデルの偏差値から、危険な人気馬の条件で減点して印を付けます。",
        Base = BaseKind.Model,
        BaseModel = "fukusho",
        BaseMetric = "hensachi",
        BaseScale = 1,
        Marks = ["◎", "○", "▲", "△", "△"],
        RestMark = "",
        Eligibility = new YosouEligibilityRule(),
        Miokuri = new ConditionGroup
        {
            Kind = GroupKind.Any,
            Conditions =
            [
                new LogicCondition { Item = "res:gap12", Op = CompareOp.Lt, Value = 3 },
                new LogicCondition { Item = "res:alive", Op = CompareOp.Le, Value = 4 },
                new LogicCondition { Item = "res:jiku_odds", Op = CompareOp.Lt, Value = 1.5 },
            ],
        },
        Rules =
        [
            new LogicRule
            {
                // Subtracts 5 points from a horse that meets three or more risky-favourite
                // conditions.
                Name = "危険な人気馬の条件が3つ以上",
                Action = LogicAction.Subtract,
                Points = 5,
                When = new ConditionGroup { Conditions = [new LogicCondition { Item = YosouLogicItems.FlopCountKey, Op = CompareOp.Ge, Value = 3 }] },
            },
            new LogicRule
            {
                Name = "休養明けは軸にしない",
                Action = LogicAction.NotJiku,
                When = new ConditionGroup { Conditions = [new LogicCondition { Item = "flop:long_layoff", Op = CompareOp.Eq, Value = 1 }] },
            },
        ],
    };
}
