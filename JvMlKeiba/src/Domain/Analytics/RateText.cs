/*
 * Formats a ratio or percentage as percent text with one decimal, or returns the none text when
 * the value is null.
 */
namespace JvMlKeiba.Domain.Analytics;

public static class RateText
{
    private const int Digits = 1;

    /// <summary>
    /// The ratio is scaled to a percentage first, e.g. 0.256 is formatted from 25.6.
    /// </summary>
    public static string OfRatio(double? ratio, string none = "") => ratio is { } value ? PyMath.Format(value * 100, Digits) : none;

    public static string OfPercent(double? percent, string none = "") => percent is { } value ? PyMath.Format(value, Digits) : none;
}
