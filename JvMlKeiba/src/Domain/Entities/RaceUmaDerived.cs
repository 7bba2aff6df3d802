/*
 * Holds derived per-horse, per-race features. These are rotation and condition-change flags stored
 * as nullable ints, pace indices, career counts, the jockey's record at the same place, track and
 * distance, and corner-passing positions. Previous-race values are kept as text. The same-place
 * ratios are computed from the stored counts on each read.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Entities;

public sealed class RaceUmaDerived
{
    public RaceCode RaceCode;
    public string UmaCode = "";

    public string RaceDate = "";

    public int? DaysSinceLastRace;
    public int? Yasumiake;
    public int? YasumiakeLong;
    public int? YasumiakeVeryLong;
    public int? RotationCategory;
    public int? KishuChanged;
    public int? ChokyoshiChanged;
    public int? TrackChanged;
    public int? KyoriDiff;
    public int? GradeJoukenChanged;
    public int? BlinkerChanged;
    public int? SexChanged;
    public int? HinbaOnlyToMixed;
    public int? MixedToHinbaOnly;
    public int? TokubetsuToHiraba;
    public int? HirabaToTokubetsu;

    public double? Pci;
    public double? Pci3;
    public double? Rpci;
    public int TotalRaceCount;
    public int TotalWinCount;
    public int TotalRentaiCount;
    public int TotalFukushoCount;

    public int? SameKyoriRangeCount;
    public int? SameKyoriRangeWinCount;
    public int? SameKyoriRangeFukushoCount;

    public int? SameJoukenCount;
    public int? SameJoukenFukushoCount;
    public int? SameJouken3NinkiCount;

    public int? KishuTotalRaceCount;
    public int? KishuConsecutiveRaceCount;

    public int? TanshukuShocker;
    public int? IsFirstTrack;
    public int? IsFirstPlace;
    public int? IsFirstPlaceOnTrack;
    public int? IsFirstKyoriOnTrack;
    public int? IsLongestKyoriOnTrack;
    public int? IsShortestKyoriOnTrack;
    public int? IsFirstDirectionOnTrack;

    public int? Kyakushitsu;

    public int? PaceLevel;

    /// <summary>
    /// Empty when PaceLevel is null. Otherwise the stored int is cast to PaceLevel before it is
    /// shortened.
    /// </summary>
    public string PaceShort
        => PaceLevel is { } level ? Domain.Speed.PaceLevels.ToShort((Domain.Speed.PaceLevel)level) : "";

    public int? HighPaceSenko;
    public int? SlowPaceOikomi;
    public int? HighPaceDisadvantage;
    public int? SlowPaceDisadvantage;

    public int? KishuSamePlaceTrackKyoriTotal;

    public int? KishuSamePlaceTrackKyoriChaku1;
    public int? KishuSamePlaceTrackKyoriChaku2;
    public int? KishuSamePlaceTrackKyoriChaku3;
    public int? KishuSamePlaceTrackKyoriChakugai;

    /// <summary>
    /// Uses first places only as the numerator.
    /// </summary>
    public double? KishuSamePlaceTrackKyoriWinRatio
        => SameRatio(KishuSamePlaceTrackKyoriChaku1);

    /// <summary>
    /// Adds first and second places. It is null when either count is missing, even if the other one
    /// is known.
    /// </summary>
    public double? KishuSamePlaceTrackKyoriRentaiRatio
        => SameRatio(KishuSamePlaceTrackKyoriChaku1 is { } a && KishuSamePlaceTrackKyoriChaku2 is { } b ? a + b : null);

    /// <summary>
    /// Adds first to third places. Any missing count makes the whole ratio null.
    /// </summary>
    public double? KishuSamePlaceTrackKyoriFukushoRatio
        => SameRatio(KishuSamePlaceTrackKyoriChaku1 is { } a && KishuSamePlaceTrackKyoriChaku2 is { } b && KishuSamePlaceTrackKyoriChaku3 is { } c
            ? a + b + c : null);

    /// <summary>
    /// Null when the total or the numerator is missing. Otherwise ChakuCount.Ratio receives both,
    /// for example 3 and 12 for three places in twelve runs.
    /// </summary>
    private double? SameRatio(int? num)
        => KishuSamePlaceTrackKyoriTotal is { } total && num is { } n ? ChakuCount.Ratio(n, total) : null;

    public int? Corner1InnerOrder;

    public int? Corner2InnerOrder;
    public int? Corner3InnerOrder;
    public int? Corner4InnerOrder;

    /// <summary>
    /// Sets the inner order and abreast count for corners 1 to 4 as a pair. Any other corner number
    /// falls through and changes nothing.
    /// </summary>
    public void SetCornerPassing(int corner, int? innerOrder, int? abreastCount)
    {
        switch (corner)
        {
            case 1: Corner1InnerOrder = innerOrder; Corner1AbreastCount = abreastCount; break;
            case 2: Corner2InnerOrder = innerOrder; Corner2AbreastCount = abreastCount; break;
            case 3: Corner3InnerOrder = innerOrder; Corner3AbreastCount = abreastCount; break;
            case 4: Corner4InnerOrder = innerOrder; Corner4AbreastCount = abreastCount; break;
        }
    }

    public int? Corner1AbreastCount;
    public int? Corner2AbreastCount;
    public int? Corner3AbreastCount;
    public int? Corner4AbreastCount;

    public const int OuterAbreastMin = 3;

    public double? KinryoAvg;

    public double? KinryoAvgDiff;

    /// <summary>
    /// Only PrevRaceCode starts as an empty string. The other string fields here start as null.
    /// </summary>
    public string PrevRaceCode = "";
    public string PrevChakujun;
    public string PrevNinki;
    public string PrevOdds;

    public string PrevTime;

    public string PrevAgari;
    public string PrevTimeDiff;
    public string PrevCorner3;
    public string PrevCorner4;
    public int?PrevKyakushitsu;
    public string PrevJoukenCode;
    public string PrevGradeCode;

}
