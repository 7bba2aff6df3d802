/*
 * Holds one horse's lap figures: up to MaxLaps lap values, aggregate times and corrected laps.
 * Last1f to Last3f skip null laps, so they count back from the last recorded lap.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>ラップ指標。</summary>
public sealed class RaceUmaLap
{
    public RaceCode RaceCode;
    public string UmaCode = "";

    public double? Agari3f;

    public double? Time;

    /// <summary>
    /// Fast means below 12.0 on dirt and below 11.0 otherwise.
    /// </summary>
    public static bool IsFast(double lap, Track track) => lap < (track.IsDirt ? 12.0 : 11.0);

    public double? Last1f
        => LastAt(1);

    public double? Last2f
        => LastAt(2);

    public double? Last3f
        => LastAt(3);

    /// <summary>
    /// Null when fewer than n laps are recorded.
    /// </summary>
    private double? LastAt(int n)
    {
        var laps = Laps.Where(l => l.HasValue).ToList();
        return laps.Count < n ? null : laps[^n];
    }

    public double?[] Laps = new double?[MaxLaps];

    public const int MaxLaps = 20;

    public double? HoseiLap01;

    public double? HoseiLap02;
    public double? HoseiLap03;

    public double? HoseiZenhan3f;
}
