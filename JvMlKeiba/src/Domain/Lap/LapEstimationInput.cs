namespace JvMlKeiba.Domain.Lap;

/// <param name="Umaban">馬番</param>
/// <param name="TotalTime">走破タイム（秒）</param>
/// <param name="Agari3f">上がり3F（秒）</param>
/// <param name="CornerRanks">コーナー通過順位</param>
public sealed record LapEstimationInput(
    int Umaban,
    double TotalTime,
    double? Agari3f,
    int?[] CornerRanks);
