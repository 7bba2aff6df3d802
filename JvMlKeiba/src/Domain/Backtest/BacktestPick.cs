using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Domain.Backtest;

/// <summary>
/// 選定規則で選ばれた 1 件。Rank はレース内のスコア順位（1 始まり）。
/// </summary>
/// <param name="TopGap">
/// その出走を含むレースでの、スコア 1 位と 2 位の偏差値の差。出走が 2 頭に満たなければ null。
/// </param>
public sealed record BacktestPick(
    BacktestUma Uma, int Rank, ModelPrediction Prediction, double? TopGap = null);
