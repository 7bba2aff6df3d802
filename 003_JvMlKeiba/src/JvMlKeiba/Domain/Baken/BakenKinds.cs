namespace JvMlKeiba.Domain.Baken;

public enum BakenAllocation
{
    Flat,
    Even,
    Manual,
}

public enum BakenMode
{
    Normal,
    Box,
    Nagashi,
    Multi,
    Formation,
}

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
