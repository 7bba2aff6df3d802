/*
 * Averages the carried weights of race entries, converting from tenths of a kilogram. Averages
 * below 50 kg are replaced by 55 kg.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// 平均斤量。
/// </summary>
public static class KinryoAverage
{
    private const double Min = 50.0;      // 平均がこれ未満なら採用しない
    private const double Fallback = 55.0; // そのときに返す値

    /// <summary>
    /// A stored value of 550 converts to 55.0 kg.
    /// </summary>
    public static double ToKg(Kinryo kinryo) => kinryo.ToI / 10.0;

    /// <summary>平均斤量（kg）。平均が Min 未満ならフォールバック値。</summary>
    public static double Of(IEnumerable<RaceUma> raceUmaList)
    {
        // LINQ Average throws on an empty sequence, so at least one entry is required.
        var avg = raceUmaList.Average(e => ToKg(e.Kinryo));
        return avg < Min ? Fallback : avg;
    }
}
