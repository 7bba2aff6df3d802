/*
 * Builds the backtest summary from a list of races and a selection rule. Build sorts the races by
 * race code and runs the selection on each one. It totals the chosen horses into Total and builds
 * the baseline rows from every horse in the same races. When an axis is given, it also groups the
 * picks into breakdown rows. DescribeBaselineDiff compares Total with Baselines[0], so it relies
 * on Build putting the first BaselineDefinitions entry (N = 1) at the front of that list.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Backtest;

/// <summary>
/// バックテスト結果の集計表 一式。
/// </summary>
public sealed class BacktestReport
{
    /// <summary>検証対象のレース数。</summary>
    public int RaceCount;

    /// <summary>選定された馬全体の集計。</summary>
    public BacktestStats Total = new();

    /// <summary>スライス別の内訳（スライス指定時のみ）。</summary>
    public List<BacktestBreakdownRow> Breakdown = new();

    /// <summary>選定された馬の一覧。</summary>
    public List<BacktestPick> Picks = new();

    /// <summary>
    /// 比較のための参考基準
    /// （同じ母集団から人気順に選ぶ買い方と、オッズ比例。軸が無くても作る）。
    /// </summary>
    public List<BacktestBreakdownRow> Baselines = new();

    /// <summary>
    /// 先頭の参考基準（1 番人気）との回収率の差（単回収・複回収）。
    /// 基準が無いか、比べられる値が無ければ null。
    /// </summary>
    public string DescribeBaselineDiff()
    {
        // Baselines[0] is the first row Build added, which is the N = 1 definition as long as
        // BaselineDefinitions keeps that order.
        if (Baselines.Count == 0) return null;
        var pop = Baselines[0].Stats;

        // Returns null when either side has no value (for example a stats object with Count 0), so
        // a missing metric drops only its own part. Example: model 92.4 against baseline 80.0
        // passes 12.4 to FormatSigned with one decimal.
        string Diff(string name, double? model, double? baseline) =>
            model is not { } m || baseline is not { } b
                ? null
                : $"{name} {PyMath.FormatSigned(m - b, 1)}";

        var parts = new[]
        {
            Diff("単回収", Total.TanshoReturn, pop.TanshoReturn),
            Diff("複回収", Total.FukushoReturn, pop.FukushoReturn),
        }.Where(p => p != null).ToList();
        // If both parts dropped out, the whole result is null instead of a bare prefix.
        return parts.Count > 0 ? "1番人気との差 " + string.Join("・", parts) : null;
    }

    /// <summary>参考基準の定義（名前, 人気順の頭数）。</summary>
    public static readonly (string Name, int N)[] BaselineDefinitions =
    {
        ("参考: 1番人気", 1),
        ("参考: 1〜3番人気", 3),
    };

    /// <summary>オッズ比例の参考基準の行名。</summary>
    public const string OddsBaselineLabel = "参考: オッズ比例";

    /// <summary>
    /// 買い目馬と、それに対する検証用レース集合から集計表を作る（純粋に計算）。
    /// <paramref name="axis"/> が null のときは内訳を作らない。
    /// </summary>
    public static BacktestReport Build(
        IReadOnlyList<BacktestRace> races, BacktestSelection selection, BacktestAxis axis)
    {
        // Ordinal race-code order makes the pick order the same whatever order the input list has.
        // Within a race, the order comes from Pick, which is score rank.
        var picks = races
            .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal)
            .SelectMany(r => selection.Pick(r))
            .ToList();

        // RaceCount counts every race passed in, including races where the selection picked
        // nothing.
        var report = new BacktestReport
        {
            RaceCount = races.Count,
            Picks = picks,
            Total = BacktestStats.Of(picks),
        };

        // 基準（軸が無くても常に作る）。
        report.Baselines = BaselineDefinitions
            .Select(b => new BacktestBreakdownRow(b.Name,
                BacktestStats.OfUmas(races.SelectMany(r => r.Umas)
                    .Where(u => u.Ninki.HasValue && u.Ninki.ToI <= b.N))))
            .ToList();
        // The odds-proportional row is appended after the Ninki rows, so it is always the last
        // baseline.
        report.Baselines.Add(new BacktestBreakdownRow(OddsBaselineLabel,
            BacktestStats.Expected(races)));

        if (axis != null)
        {
            // Only buckets that received at least one pick appear. Rows are ordered by the
            // bucket's Key, then by Label ordinally.
            report.Breakdown = picks
                .GroupBy(p => axis.Bucket(p))
                .OrderBy(g => g.Key.Key)
                .ThenBy(g => g.Key.Label, StringComparer.Ordinal)
                .Select(g => new BacktestBreakdownRow(g.Key.Label, BacktestStats.Of(g)))
                .ToList();
        }
        return report;
    }
}
