/*
 * Groups nullable finish counts with the Win, Rentai and Fukusho smoothed ratios.
 */
namespace JvMlKeiba.Domain.Features;

public sealed record ChakuRatio(
    int? Total,
    int? Chaku1,
    int? Chaku2,
    int? Chaku3,
    int? Chakugai,
    SmoothedRatio Win,
    SmoothedRatio Rentai,
    SmoothedRatio Fukusho);
