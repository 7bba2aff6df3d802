/*
 * Fifteen computed-data kinds; inserting one shifts the numeric value of every later member.
 */
namespace JvMlKeiba.Repository;

public enum ComputedKind
{
    RaceUmaDerived,
    RaceUmaLap,
    UmaRating,
    GraphPagerank,
    KishuAnalytics,
    KishuKyakushitsuAnalytics,
    ChokyoshiAnalytics,
    SireAnalytics,
    CourseAnalytics,
    HanroDailyStats,
    WoodDailyStats,
    RaceUmaRi,
    RaceUmaFi,
    RaceUmaLi,
    RaceLevel,
}
