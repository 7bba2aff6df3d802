/*
 * Turns the logic's enum values into Japanese labels and builds one-line Japanese descriptions of
 * single conditions and of nested condition groups. `Describe(ConditionGroup)` calls itself on
 * each subgroup and wraps each result in full-width parentheses. `OpsFor` and `AllowedOps` narrow
 * the comparison operators offered for an item according to its value choices. `Clone` makes a
 * deep copy by writing the logic to JSON and reading it back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace JvMlKeiba.Domain.Yosou;

/// <summary>論理の機械名 ⇄ 人間の言葉の写し。</summary>
public static class YosouLogicText
{
    public static readonly IReadOnlyList<(LogicAction Action, string Label)> Actions =
    [
        (LogicAction.Add, "加点"), (LogicAction.Subtract, "減点"),
        (LogicAction.Kiri, "切り"), (LogicAction.NotJiku, "軸にしない"),
    ];

    public static readonly IReadOnlyList<(ValueMode Mode, string Text)> Modes =
    [
        (ValueMode.Value, "値"), (ValueMode.Rank, "順位（大きい順）"),
        (ValueMode.RankAsc, "順位（小さい順）"), (ValueMode.RankRatio, "順位比率（順位÷頭数×10）"),
        (ValueMode.RankMinusHalf, "順位−頭数の半分"),
    ];

    public static readonly IReadOnlyList<(CompareOp Op, string Text)> Ops =
    [
        (CompareOp.Ge, "以上（≥）"), (CompareOp.Gt, "より大きい（>）"),
        (CompareOp.Le, "以下（≤）"), (CompareOp.Lt, "未満（<）"),
        (CompareOp.Eq, "等しい（=）"), (CompareOp.Ne, "等しくない（≠）"),
        (CompareOp.Between, "範囲"), (CompareOp.In, "どれか"),
        (CompareOp.IsNull, "値が無い"), (CompareOp.NotNull, "値がある"),
    ];

    public static readonly IReadOnlyList<(GroupKind Kind, string Text)> Kinds =
    [
        (GroupKind.All, "すべて満たす（かつ）"),
        (GroupKind.Any, "どれかを満たす（または）"),
        (GroupKind.AtLeast, "n 個以上満たす"),
    ];

    /// <summary>
    /// `First` throws if the action has no entry in `Actions`.
    /// </summary>
    public static string NameOf(LogicAction a) => Actions.First(x => x.Action == a).Label;

    /// <summary>項目の種類で絞った比較条件（二値の項目に「以上」などは不要なので並べない）。</summary>
    public static IReadOnlyList<(CompareOp Op, string Text)> OpsFor(ValueChoices? choices, CompareOp current)
    {
        // With no value choices the full list is returned, and it already contains any current
        // operator.
        if (choices is null) return Ops;                    // 数値（小数）は何でも比べる
        var allowed = AllowedOps(choices);
        // 今の値が選択肢から外れていても、設定済みの行を壊さないよう残しておく
        return Ops.Where(o => allowed.Contains(o.Op) || o.Op == current).ToList();
    }

    public static IReadOnlyList<CompareOp> AllowedOps(ValueChoices? choices)
    {
        if (choices is null) return Ops.Select(o => o.Op).ToList();
        // `Flag` is matched by reference, so only that exact instance gets the flag list; any
        // other choices object goes on to the `Ordered` test.
        if (ReferenceEquals(choices, ValueChoices.Flag)) return [CompareOp.Eq, CompareOp.Ne, CompareOp.IsNull, CompareOp.NotNull];
        // Only ordered choices allow magnitude comparisons, and neither branch allows `Between`.
        return choices.Ordered
            ? [CompareOp.Ge, CompareOp.Gt, CompareOp.Le, CompareOp.Lt, CompareOp.Eq, CompareOp.Ne, CompareOp.In, CompareOp.IsNull, CompareOp.NotNull]
            : [CompareOp.Eq, CompareOp.Ne, CompareOp.In, CompareOp.IsNull, CompareOp.NotNull];
    }

    /// <summary>
    /// Plain numbers in descriptions use the same `NumberText.Setting` format as point values.
    /// </summary>
    static string N(double v) => NumberText.Setting(v);
    /// <summary>加点・減点だけが点数を持つ。</summary>
    public static string PointsText(LogicAction action, double points) => action switch
    {
        LogicAction.Add => "+" + NumberText.Setting(points),
        LogicAction.Subtract => "−" + NumberText.Setting(points),
        _ => "",
    };

    /// <summary>条件を一行の日本語に。値で比べる項目に選択肢があれば、その表示名を使う。</summary>
    public static string Describe(LogicCondition c)
    {
        var label = YosouLogicItems.LabelOf(c.Item);
        // Choices are looked up only in value mode, because the rank modes compare ranks rather
        // than the item's own values, so those are printed as numbers.
        var choices = c.Mode == ValueMode.Value ? YosouLogicItems.ChoicesOf(c.Item) : null;
        // Falls back to the numeric text when there are no choices or when `Text` yields null for
        // this value.
        string ux(double v) => choices?.Text(v) ?? N(v);
        var mode = c.Mode switch
        {
            ValueMode.Rank => "の順位", ValueMode.RankAsc => "の順位（小さい順）",
            ValueMode.RankRatio => "の順位比率", ValueMode.RankMinusHalf => "の順位−頭数の半分",
            _ => "",
        };
        // Any operator not listed, including `NotNull`, falls to the last arm.
        var op = c.Op switch
        {
            CompareOp.Ge => " ≥ " + ux(c.Value),
            CompareOp.Gt => " > " + ux(c.Value),
            CompareOp.Le => " ≤ " + ux(c.Value),
            CompareOp.Lt => " < " + ux(c.Value),
            CompareOp.Eq => " = " + ux(c.Value),
            CompareOp.Ne => " ≠ " + ux(c.Value),
            CompareOp.Between => " が " + ux(c.Value) + "〜" + ux(c.Value2),
            CompareOp.In => " が " + string.Join("・", c.Values.Select(ux)) + " のどれか",
            CompareOp.IsNull => " が無い",
            _ => " がある",
        };
        // For example, a value-mode condition with `Ge` and 3 gives the label followed by " ≥ 3",
        // with no mode part.
        return label + mode + op;
    }

    /// <summary>グループの結び方を一行に。</summary>
    public static string DescribeKind(ConditionGroup g) => g.Kind is GroupKind.AtLeast
        ? $"{g.AtLeast} 個以上満たす"
        : Kinds.First(k => k.Kind == g.Kind).Text;

    /// <summary>条件式全体を読む日本語にしたもの。</summary>
    public static string Describe(ConditionGroup g)
    {
        // An empty group, or a null one, yields a placeholder instead of an empty string.
        if (g is null || g.IsEmpty) return "（条件なし）";
        // All direct conditions come first and the subgroups after them.
        var items = g.Conditions.Select(Describe)
            .Concat(g.Groups.Select(x => "（" + Describe(x) + "）"))
            .ToList();
        // Every kind other than `All` and `Any` is written in the n-or-more form.
        return g.Kind switch
        {
            GroupKind.All => string.Join(" かつ ", items),
            GroupKind.Any => string.Join(" または ", items),
            _ => $"{g.AtLeast} 個以上満たす: " + string.Join("・", items),
        };
    }

    /// <summary>式を深く複製する（JSONの往復で）。</summary>
    public static YosouLogic Clone(YosouLogic logic) => YosouLogic.FromJson(logic.ToJson());
}
