/*
 * TunerScore measures a logic on past races through the backtest report. It takes the row of the
 * logic's first mark, the axis, together with the report's judged count. Keeps accepts a candidate
 * only if its win and place returns (within 1e-12), judged count and axis count are all no lower
 * than the base; the place rate is not compared. TunerChange records each changed number, and
 * TunerResult holds the scores before and after, the changes, the evaluation count and the cancel
 * flag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace JvMlKeiba.Domain.Yosou;

/// <summary>
/// 過去データでの軸成績（複勝率・単勝回収・複勝回収・判定数・軸数）。
/// </summary>
public readonly record struct TunerScore(double FukushoRate, double TanshoReturn, double FukushoReturn, int JudgedCount, int JikuCount)
{
    public static TunerScore Of(YosouLogic logic, IReadOnlyList<YosouBacktestRace> races)
    {
        var report = YosouBacktestReport.Build(logic, races, withMark: false);
        // A logic with no marks gives "", which matches no row, so the empty stats are used below.
        var first = logic.Marks.FirstOrDefault() ?? "";
        var stats = report.Marks.FirstOrDefault(m => m.Label == first) ?? new YosouBacktestStats();
        // Missing rates and returns count as 0.
        return new(stats.FukushoRate ?? 0, stats.TanshoReturn ?? 0, stats.FukushoReturn ?? 0, report.JudgedCount, stats.Count);
    }

    /// <summary>調整前より悪くしていないか（単勝回収・複勝回収・判定数・軸数のどれも下回らない）。</summary>
    public bool Keeps(TunerScore @base) =>
        TanshoReturn >= @base.TanshoReturn - 1e-12
        && FukushoReturn >= @base.FukushoReturn - 1e-12
        && JudgedCount >= @base.JudgedCount
        && JikuCount >= @base.JikuCount;
}

/// <summary>調整で変えた数値の記録。</summary>
public sealed record TunerChange(string Rule, string What, double Before, double After)
{
    /// <summary>
    /// Formats through NumberText.Setting, while ToString rounds to two decimals.
    /// </summary>
    public string ToS() => $"{Rule}: {What} {NumberText.Setting(Before)} → {NumberText.Setting(After)}";

    public override string ToString() => $"{Rule}: {What}  {Before:0.##} → {After:0.##}";
}

public sealed class TunerResult
{
    public YosouLogic Logic = null!;
    public TunerScore Before, After;
    public List<TunerChange> Changes = new();
    public int Evaluations;
    public bool Cancelled;
}
