/*
 * Bet outcome states, plus the keys by which bet results can be summarized.
 */
namespace JvMlKeiba.Domain.Baken;

public enum BakenStatus
{
    Pending,
    Hit,
    Miss,
    Refunded,
}

public enum BakenSummaryKey
{
    Day,
    Month,
    Type,
    Place,
    Class,
}
