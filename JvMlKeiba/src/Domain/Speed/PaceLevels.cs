/*
 * Maps each pace level to a one-letter code, with upper case for the two extreme levels.
 */
namespace JvMlKeiba.Domain.Speed;

public static class PaceLevels
{
    /// <summary>
    /// Any other value yields an empty string.
    /// </summary>
    public static string ToShort(PaceLevel level) => level switch
    {
        PaceLevel.VeryHigh => "H",
        PaceLevel.High => "h",
        PaceLevel.Middle => "M",
        PaceLevel.Slow => "s",
        PaceLevel.VerySlow => "S",
        _ => "",
    };
}
