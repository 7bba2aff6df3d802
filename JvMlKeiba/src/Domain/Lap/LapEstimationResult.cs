namespace JvMlKeiba.Domain.Lap;

/// <param name="Umaban">馬番</param>
/// <param name="Splits">区間タイム（秒）</param>
/// <param name="CumTimes">スタート地点からの累積タイム（秒）</param>
public sealed record LapEstimationResult(
    int Umaban,
    double[] Splits,
    double[] CumTimes);
