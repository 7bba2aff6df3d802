/*
 * Two day ranges, 1..7 and 8..14, which meet at 7/8 without overlap or gap.
 */
namespace JvMlKeiba.Domain.Chokyo;

public static class OikiriPeriod
{
    public const int FinalFrom = 1;
    public const int FinalTo = 7;
    public const int WeekFrom = 8;
    public const int WeekTo = 14;
}
