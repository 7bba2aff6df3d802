/*
 * Scores one race's runners under a prediction logic, ranks them, picks an axis horse, decides
 * whether to skip the race, and hands out marks. Evaluate drives everything and shares one
 * ConditionMatcher across the rule conditions, the eligibility-independent skip conditions and the
 * result items. The order of calls matters: rules are matched before SetResult, so "res:" items
 * only carry values when the skip conditions are checked.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Yosou;

/// <summary>
/// 予想ロジックを1レースに当て、各馬のスコア・印と見送り判定を出す。
/// </summary>
public static class YosouLogicEvaluator
{
    public static RaceLogicResult Evaluate(YosouLogic logic, Race race, IReadOnlyList<RaceUma> rows) =>
        Evaluate(logic, race, rows.Select(h => (ILogicUma)new RaceUmaLogicSource(h)).ToList());

    /// <summary>
    /// Scratched horses are dropped first, so every count, rank and ratio below covers only
    /// runnable horses.
    /// </summary>
    public static RaceLogicResult Evaluate(YosouLogic logic, Race race, IReadOnlyList<ILogicUma> rows)
    {
        var runnable = rows.Where(h => !h.IsScratched).ToList();
        var matcher = new ConditionMatcher(race, runnable);

        string? miokuri = null;
        if (logic.Eligibility != null && race != null)
        {
            // A horse whose "sys:past3" is null adds 0 to the sum.
            var past3 = runnable.Sum(h => (int)(h.ValueOf("sys:past3") ?? 0));
            miokuri = YosouEligibility.RejectReason(logic.Eligibility, race, runnable.Count, past3);
        }

        var results = new List<UmaLogicResult>();
        foreach (var horse in runnable)
        {
            // A missing model value gives a base of 0, and any base kind other than Model starts
            // every horse at 0.
            var baseScore = logic.Base == BaseKind.Model ? (horse.ValueOf(logic.BaseKey) ?? 0) * logic.BaseScale : 0;
            var r = new UmaLogicResult { Source = horse, BaseScore = baseScore, Score = baseScore };
            foreach (var rule in logic.Rules)
            {
                // A rule with an empty When never fires, even though an empty group would match.
                if (!rule.Enabled || rule.When.IsEmpty) continue;
                // Scope is matched with no horse, so only race-level and result items can satisfy
                // it; a horse item reads as null there.
                if (!matcher.Match(rule.Scope, null)) continue;
                if (!matcher.Match(rule.When, horse)) continue;
                switch (rule.Action)
                {
                    case LogicAction.Add: r.Score += rule.Points; break;
                    case LogicAction.Subtract: r.Score -= rule.Points; break;
                    case LogicAction.Kiri: r.IsKiri = true; break;
                    case LogicAction.NotJiku: r.NotJiku = true; break;
                }
                // Add or Subtract with 0 points changes nothing, so it is left out of Hits.
                if ((rule.Action is LogicAction.Add or LogicAction.Subtract) && rule.Points == 0) continue;
                r.Hits.Add(new RuleHit(rule.Name, rule.Action, rule.Points));
            }
            results.Add(r);
        }

        // Kiri horses get no rank, and equal scores are ordered by ascending Umaban.
        var ranked = results.Where(r => !r.IsKiri)
            .OrderByDescending(r => r.Score).ThenBy(r => r.Source.Umaban).ToList();
        for (var i = 0; i < ranked.Count; i++) ranked[i].Rank = i + 1;

        // NotJiku でない最上位の馬を軸として先頭に置く。
        var shifted = ranked.ToList();
        var modelTop = ranked.FirstOrDefault(r => !r.NotJiku);
        if (modelTop != null)
        {
            shifted.Remove(modelTop);
            shifted.Insert(0, modelTop);
        }

        // "res:gap12" stays null with fewer than two ranked horses.
        matcher.SetResult(new Dictionary<string, double?>
        {
            ["res:gap12"] = ranked.Count >= 2 ? ranked[0].Score - ranked[1].Score : null,
            ["res:alive"] = ranked.Count,
            ["res:has_jiku"] = modelTop != null ? 1 : 0,
            ["res:jiku_score"] = modelTop?.Score,
            ["res:jiku_odds"] = modelTop?.Source.ValueOf("odds"),
            ["res:jiku_ninki"] = modelTop?.Source.ValueOf("ninki")
        });

        // A rejection from the eligibility check comes first, and the skip conditions are only
        // checked when there is none.
        if (miokuri == null && !logic.Miokuri.IsEmpty && matcher.Match(logic.Miokuri, null))
            miokuri = "見送りの条件に一致";

        // 印はシフト後の並び順で付ける（軸がいなければ先頭の印は使わない）
        if (miokuri == null)
        {
            for (var i = 0; i < shifted.Count; i++)
            {
                // With no axis horse, marking starts at Marks[1], so the first mark is kept for an
                // axis horse. For example, with marks ◎○▲ and no axis horse, the top horse gets ○.
                var orderIndex = modelTop == null ? i + 1 : i;
                shifted[i].Mark = orderIndex < logic.Marks.Count ? logic.Marks[orderIndex] : logic.RestMark ?? "";
            }
        }

        // Kiri horses go after all the others in Umaban order, with no mark and no rank.
        var kiri = results.Where(r => r.IsKiri).OrderBy(r => r.Source.Umaban);
        return new RaceLogicResult { Umas = shifted.Concat(kiri).ToList(), MiokuriReason = miokuri, Jiku = modelTop };
    }
}

/// <summary>1レース内の条件文脈。res: 参照は SetResult で渡された評価結果を読む。</summary>
public sealed class ConditionMatcher
{
    private readonly Race _race;
    private readonly List<ILogicUma> _runners;
    private readonly Dictionary<string, Dictionary<ILogicUma, double?>> _values =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Each call replaces the whole result set; until the first call, every "res:" item reads as
    /// null.
    /// </summary>
    public void SetResult(Dictionary<string, double?> result) => _result = result;

    private Dictionary<string, double?> _result = new(StringComparer.Ordinal);

    public ConditionMatcher(Race race, List<ILogicUma> runners)
    {
        _race = race;
        _runners = runners;
    }

    public bool Match(ConditionGroup g, ILogicUma? h)
    {
        if (g == null || g.IsEmpty) return true; // 条件なし＝常時
        // Nested groups count as single hits, and any kind other than All or Any needs at least
        // AtLeast hits.
        var hit = g.Conditions.Count(c => Match(c, h)) + g.Groups.Count(x => Match(x, h));
        var total = g.Conditions.Count + g.Groups.Count;
        return g.Kind switch
        {
            GroupKind.All => hit == total,
            GroupKind.Any => hit >= 1,
            _ => hit >= g.AtLeast
        };
    }

    private bool Match(LogicCondition c, ILogicUma? h)
    {
        var v = ValueOf(c, h);
        if (c.Op == CompareOp.IsNull) return v == null;
        if (c.Op == CompareOp.NotNull) return v != null;
        if (v is not { } x) return false;
        // A 1e-9 tolerance absorbs rounding, so Gt and Lt require a margin larger than it.
        const double eps = 1e-9;
        return c.Op switch
        {
            CompareOp.Ge => x >= c.Value - eps,
            CompareOp.Gt => x > c.Value + eps,
            CompareOp.Le => x <= c.Value + eps,
            CompareOp.Lt => x < c.Value - eps,
            CompareOp.Eq => Math.Abs(x - c.Value) <= eps,
            CompareOp.Ne => Math.Abs(x - c.Value) > eps,
            CompareOp.Between => x >= c.Value - eps && x <= c.Value2 + eps,
            CompareOp.In => c.Values.Any(y => Math.Abs(x - y) <= eps),
            _ => false
        };
    }

    private double? ValueOf(LogicCondition c, ILogicUma? h)
    {
        // レースレベルの項目（race:）はレースの値から読む
        if (c.Item.StartsWith("race:", StringComparison.Ordinal))
            return YosouLogicItems.RaceValueOf(c.Item, _race, _runners.Count);
        // 評価結果の項目（res:）は SetResult で渡された値から読む
        if (c.Item.StartsWith("res:", StringComparison.Ordinal))
            return _result.GetValueOrDefault(c.Item);
        // Horse items asked for at race level have no value.
        if (h == null) return null;
        if (c.Mode == ValueMode.None) return h.ValueOf(c.Item);
        var dict = Values(c.Item);
        if (dict[h] is not { } v) return null;
        var asc = c.Mode == ValueMode.RankAsc;
        var at = _runners.IndexOf(h);
        // A rank is 1 plus the number of runners with a better non-null value, plus equal values
        // earlier in the list. With descending values 5, 3, 5, the third runner ranks 2.
        var rank = 1;
        for (var i = 0; i < _runners.Count; i++)
        {
            if ((dict[_runners[i]] is { } o && (asc ? o < v : o > v)) ||
                (dict[_runners[i]] is { } o2 && o2 == v && i < at)) rank++;
        }

        return c.Mode switch
        {
            ValueMode.RankRatio => PyMath.Round(rank / (double)dict.Values.Count(o => o != null) * 10, 2),
            ValueMode.RankMinusHalf => rank - (int)Math.Ceiling(_runners.Count / 2.0),
            _ => rank
        };
    }

    /// <summary>
    /// Each item's values are read once per race and then cached.
    /// </summary>
    private Dictionary<ILogicUma, double?> Values(string item)
        => _values.TryGetValue(item, out var d) ? d
            : _values[item] = _runners.ToDictionary(r => r, r => r.ValueOf(item));
}
