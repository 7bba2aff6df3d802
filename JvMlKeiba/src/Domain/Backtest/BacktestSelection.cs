/*
 * Picks the horses to bet on from one race. It ranks the horses that have a prediction under Model
 * by Raw score and gives them 1-based ranks. It then keeps the first TopN and applies the
 * threshold filters, where each null threshold means no limit. The filters run after TopN, so TopN
 * 1 with a failing threshold returns nothing for that race rather than falling back to rank 2.
 */
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Domain.Backtest;

/// <summary>レースから「買う馬」を機械的に決める条件（[ML-18]）。集計対象を種目・年で絞る規則はここに持たない。</summary>
public sealed class BacktestSelection
{
    public string Model = "";

    /// <summary>レース内順位がこれ以内の馬（null で全員）。</summary>
    public int? TopN = 1;

    /// <summary>種目別の最低偏差値（アンド条件）。</summary>
    public double? MinHensachi;

    /// <summary>最低レーティング（絶対指数）。</summary>
    public double? MinRpr;

    /// <summary>期待値 = 勝率 × 単勝オッズ 以上（従来フィルタ）。</summary>
    public double? MinExpectedReturn;

    /// <summary>単勝オッズの上限（例: 5 で 5 倍超を除外 [ML-34]）。</summary>
    public double? MaxOdds;

    /// <summary>
    /// 1 レースから買い目馬を選ぶ。頭数の少ないレースも除外しない（[det-15]）。
    /// </summary>
    public IEnumerable<BacktestPick> Pick(BacktestRace race)
    {
        // Horses with no prediction for Model are dropped before ranking, so rank and gap are
        // computed among scored horses only. OrderByDescending is stable, so equal Raw values keep
        // their input order.
        var scored = race.Umas
            .Where(u => u.Predictions.ContainsKey(Model))
            .OrderByDescending(u => u.Predictions[Model].Raw)
            .ToList();
        // The order comes from Raw but the gap is measured in Hensachi, and every pick from the
        // race carries the same gap.
        double? gap = scored.Count < 2
            ? null
            : scored[0].Predictions[Model].Hensachi - scored[1].Predictions[Model].Hensachi;
        IEnumerable<BacktestPick> picks =
            scored.Select((u, i) => new BacktestPick(u, i + 1, u.Predictions[Model], gap));
        // Take comes before the filters, so only ranks 1..n are ever considered.
        if (TopN is { } n) picks = picks.Take(n);
        // A missing ExpectedReturn counts as 0. When MaxOdds is set, horses without odds are
        // excluded.
        return picks.Where(p =>
            (MinHensachi == null || p.Prediction.Hensachi >= MinHensachi) &&
            (MinRpr == null || p.Prediction.Raw >= MinRpr) &&
            (MinExpectedReturn == null ||
                (p.Prediction.ExpectedReturn ?? 0) >= MinExpectedReturn) &&
            (MaxOdds == null || (p.Uma.Odds.HasValue && p.Uma.Odds.ToF <= MaxOdds)));
    }
}
