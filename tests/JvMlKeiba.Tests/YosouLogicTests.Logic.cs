/*
 * Tests for saving and evaluating a rule-based logic over a fixed four-horse field. Uma supplies
 * values to the evaluator by key, and SampleLogic and Field build fresh inputs for each test. The
 * tests check the JSON round trip, the scoring order with its marks, and that a race is skipped
 * when the miokuri group matches.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Yosou;

namespace JvMlKeiba.Tests;

public partial class YosouLogicTests
{
    /// <summary>
    /// Test horse that is never scratched and answers only the three keys the sample base and rules
    /// read; any other key yields null.
    /// </summary>
    private sealed class Uma(int umaban, double hensachi, double odds) : ILogicUma
    {
        public int Umaban => umaban;
        public bool IsScratched => false;
        public double? ValueOf(string key) => key switch
        {
            "m:fukusho:hensachi" => hensachi,
            "odds" => odds,
            "umaban" => umaban,
            _ => null,
        };
    }

    /// <summary>
    /// Wraps one condition in a group, so each rule tests exactly that condition.
    /// </summary>
    private static LogicRule Rule(string name, LogicAction action, double points, LogicCondition when) =>
        new() { Name = name, Action = action, Points = points, When = new ConditionGroup { Conditions = [when] } };

    /// <summary>
    /// Against Field, the Kiri rule cuts horse 4 (45 &lt; 46), the NotJiku rule matches horse 1,
    /// and the Add rule gives 8 points to horses 3 (odds 12) and 4 (odds 30).
    /// </summary>
    private static YosouLogic SampleLogic() => new()
    {
        Name = "テスト",
        Base = BaseKind.Model,
        BaseModel = "fukusho",
        BaseMetric = "hensachi",
        BaseScale = 1,
        Marks = ["◎", "○", "▲"],
        Rules =
        [
            Rule("低い偏差値は切り", LogicAction.Kiri, 0, new LogicCondition { Item = "m:fukusho:hensachi", Op = CompareOp.Lt, Value = 46 }),
            Rule("1番は軸にしない", LogicAction.NotJiku, 0, new LogicCondition { Item = "umaban", Op = CompareOp.In, Values = [1] }),
            Rule("穴に加点", LogicAction.Add, 8, new LogicCondition { Item = "odds", Op = CompareOp.Ge, Value = 10 }),
        ],
    };

    private static List<ILogicUma> Field() => [new Uma(1, 60, 2.5), new Uma(2, 55, 4.0), new Uma(3, 50, 12.0), new Uma(4, 45, 30.0)];

    [Fact]
    public void Logic_RoundTripsThroughJson()
    {
        var logic = SampleLogic();
        // An AtLeast group with a rank-mode Between condition and an empty nested group makes the
        // round trip cover more than the default miokuri shape.
        logic.Miokuri = new ConditionGroup
        {
            Kind = GroupKind.AtLeast,
            AtLeast = 2,
            Conditions = [new LogicCondition { Item = "res:gap12", Mode = ValueMode.Rank, Op = CompareOp.Between, Value = 1, Value2 = 3 }],
            Groups = [new ConditionGroup()],
        };
        var json = logic.ToJson();
        var back = YosouLogic.FromJson(json)!;

        // Serializing the reloaded logic must give identical text, so no field is lost or
        // reshaped.
        Assert.Equal(json, back.ToJson());
        Assert.Contains("\"Between\"", json);
        // BaseKey is expected to join BaseModel and BaseMetric into the key form that Uma answers.
        Assert.Equal("m:fukusho:hensachi", back.BaseKey);
        Assert.Equal(["◎", "○", "▲"], back.Marks);
        Assert.Equal(LogicAction.NotJiku, back.Rules[1].Action);
        // The integer 1 written in Values comes back as the double 1.0.
        Assert.Equal([1.0], back.Rules[1].When.Conditions[0].Values);
        Assert.Equal(GroupKind.AtLeast, back.Miokuri.Kind);
        Assert.Equal(3, back.Miokuri.Conditions[0].Value2);
        Assert.True(back.Miokuri.Groups[0].IsEmpty);
    }

    [Fact]
    public void Evaluator_MarksByScore_PutsJikuFirst_AndCutsKiri()
    {
        var result = YosouLogicEvaluator.Evaluate(SampleLogic(), new Race(), Field());

        Assert.False(result.IsMiokuri);
        // 点: 1番 60（軸にしない）・3番 50+8=58・2番 55・4番は切り
        Assert.Equal([3, 1, 2, 4], result.Umas.Select(u => u.Source.Umaban));
        // Only three marks exist, so the fourth horse, which is also cut, gets an empty mark.
        Assert.Equal(["◎", "○", "▲", ""], result.Umas.Select(u => u.Mark));
        Assert.Equal(3, result.Jiku!.Source.Umaban);
        Assert.Equal(58, result.Jiku.Score);
        // Horse 3 hits only the Add rule, since its hensachi of 50 is not below 46.
        Assert.Equal("穴に加点", Assert.Single(result.Jiku.Hits).Rule);
        Assert.True(result.Umas[3].IsKiri);
    }

    [Fact]
    public void Evaluator_SkipsRace_WhenResultMatchesMiokuri()
    {
        var logic = SampleLogic();
        // The test expects this field to satisfy the single condition, so the race is skipped.
        logic.Miokuri = new ConditionGroup { Conditions = [new LogicCondition { Item = "res:gap12", Op = CompareOp.Lt, Value = 3 }] };

        var result = YosouLogicEvaluator.Evaluate(logic, new Race(), Field());

        Assert.True(result.IsMiokuri);
        // A skipped race leaves every horse without a mark.
        Assert.All(result.Umas, u => Assert.Equal("", u.Mark));
    }
}
