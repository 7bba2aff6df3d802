/*
 * Domain constants and small enums: first data years, distance and member-change thresholds, and
 * the recent period with its label. The enums have no explicit values, so their ordinals follow
 * declaration order.
 */
namespace JvMlKeiba.Domain;

public static class DataYears
{
    public const int Start = 2010;
    public const int TrainingStart = 2011;
}

public enum EntryWatchKind
{
    Danger,
    Attention,
}

public enum FlopFactor
{
    LowRiRank,
    StrongerMembers,
    LongLayoff,
    TrackChange,
    JogaiAke,
    LowModelRank,
}

public static class KyoriChange
{
    public const int LargeM = 400;
    public const int SameRangeM = 200;
}

public static class MemberChange
{
    /// <summary>
    /// Both thresholds are negative, and MuchStronger (-10) lies below StrongerMax (-5).
    /// </summary>
    public const double StrongerMax = -5d;
    public const double MuchStronger = -10d;
}

public enum NextRaceSignalKind
{
    Target,
    Caution,
}

public enum PrcMovieKind
{
    Normal,
    Patrol,
    Multi,
    Paddock,
}

public static class RecentPeriod
{
    /// <summary>
    /// Label describes Days, so changing one without the other leaves the displayed text out of
    /// step.
    /// </summary>
    public const int Days = 180;
    public const string Label = "6か月";
}
