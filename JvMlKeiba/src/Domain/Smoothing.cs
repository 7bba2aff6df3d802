namespace JvMlKeiba.Domain;

/// <summary>率の平滑化。全体の率 prior を M 回分の重みで足す</summary>
public static class Smoothing
{
    /// <summary>
    /// With prior 0.1, 5 of 10 gives (5 + 5) / 60 ≈ 0.167.
    /// </summary>
    public const int M = 50;

    /// <summary>回数と試行数から、平滑化後の率。試行が0のときは prior（全体の率）になる</summary>
    public static double Of(int successes, int total, double prior) =>
        (successes + M * prior) / (total + M);
}
