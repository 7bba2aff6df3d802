/*
 * Gathers everything known about one horse in one race: entry and result fields, pedigree,
 * analytics, training, ratings, model predictions and its past races as nested RaceUma objects.
 * Three parallel rating tracks (Ri, Fi, Li) are kept in separate fields and reached by RiKind
 * through RiOf, SetRi, PreRaceOf, ExpectedOf and SetPreRace, where any kind other than Fi or Li
 * falls back to the Ri fields. The computed properties are re-evaluated on every read with no
 * caching, and they give null, false or a None rank when their source is missing.
 */
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.Domain.Entities;

public sealed class RaceUma
{
    public RaceCode RaceCode;
    public RaceDataKubun DataKubun;
    public Wakuban Wakuban;
    public Umaban Umaban;
    public UmaKigou UmaKigou;
    public Sex Sex;
    public Barei Barei;
    public Keiro Keiro;
    public Kinryo Kinryo;
    public bool IsToujitsuKishuChanged;

    public string UmaCode = "";
    public string UmaName = "";
    public string KishuCode = "";
    public string Kishu = "";
    public string KishuBefore = "";
    public string MinaraiCode = "";
    public string ChokyoshiCode = "";
    public string Chokyoshi = "";
    public Touzai Touzai;
    public string BanushiCode = "";
    public string BanushiName = "";

    public Blinker Blinker;
    public string Fukushoku = "";
    public string AiteUmaName = "";
    public string AiteUmaCode = "";
    public Bataiju Bataiju;
    public Odds Odds;
    public Ninki Ninki;
    public bool IsExternalOdds;
    public string YosouMark = "";
    public Chakujun Chakujun;
    public Time Time;
    public Haron Agari;
    public TimeDiff TimeDiff;
    public Chakusa Chakusa;

    public string FCode = "";
    public string MfCode = "";
    public string FName = "";
    public string MName = "";
    public string MRecord = "";
    public string MfName = "";

    public Corner Corner;

    /// <summary>本賞金。</summary>
    public Shoukin Honshoukin;

    public Race Race;

    public RaceUmaDerived Derived;

    public KishuAnalytics KishuAnalytics;

    public KishuKyakushitsuAnalytics KishuKyakushitsuAnalytics;

    public KishuRecentAnalytics KishuRecentAnalytics;

    public ChokyoshiAnalytics ChokyoshiAnalytics;
    public ChokyoshiKishuAnalytics ChokyoshiKishuAnalytics;

    public ChokyoshiDerivedAnalytics ChokyoshiDerivedAnalytics;

    public List<RaceUma> PastRaces;

    public Domain.Chokyo.HanroChokyoFeatures? HanroChokyo;
    public Domain.Chokyo.OikiriChokyoFeatures? HanroOikiri;
    public Domain.Chokyo.OikiriChokyoFeatures? WoodOikiri;
    public RaceUmaComment Comment;
    public GraphPagerank GraphPagerank;
    public UmaRating Rating;
    public RaceUmaRi Ri;
    public RaceUmaLap Lap;
    public UmaRating PreRaceRating;

    public RiState? PreRaceRi;

    public IReadOnlyList<FlopFactor> FlopFactors;

    public double? ExpectedRi;

    public double? ExpectedRiOffset;

    public RaceUmaRi Fi;

    public RaceUmaRi Li;

    public System.Nullable<JvMlKeiba.Domain.Ri.RiState> PreRaceFi;

    public System.Nullable<JvMlKeiba.Domain.Ri.RiState> PreRaceLi;

    public double? ExpectedFi;

    public double? ExpectedFiOffset;

    public double? ExpectedLi;

    public double? ExpectedLiOffset;

    public Features.RaceUmaFeatures Features;

    public Dictionary<string, ModelPrediction> Predictions;

    public HanshokuAnalytics SireAnalytics;

    public HanshokuAnalytics BmsAnalytics;

    public Keito FKeito;
    public Keito MfKeito;

    /// <summary>
    /// False when Derived is null, when KishuChanged is null, or when it holds any value other than
    /// 1.
    /// </summary>
    public bool IsKishuChangedFromPrev
        => Derived?.KishuChanged == 1;

    /// <summary>
    /// Reads the first_blinker feature, and is false when Features is null or the feature is not
    /// exactly 1.
    /// </summary>
    public bool IsFirstBlinker
        => Features?.Get("first_blinker") == 1;

    /// <summary>
    /// Null when no Race is attached. A Chakujun of zero or less is passed as null, so a horse
    /// without a finishing position is classified with no finish given.
    /// </summary>
    public Kyakushitsu? Kyakushitsu
        => Race is null ? null : Domain.Kyakushitsu.Create(Corner, Chakujun.ToI > 0 ? Chakujun.ToI : null, Race.ShussoTosu);

    /// <summary>
    /// Both comments reach Parse as null when Comment itself is null.
    /// </summary>
    public CommentFlags? CommentFlags
        => Domain.CommentFlags.Parse(Comment?.AdditionalComment, Comment?.PersonalComment);

    public RaceUmaRi RiOf(RiKind kind) => kind switch
    {
        RiKind.Fi => Fi,
        RiKind.Li => Li,
        _ => Ri,
    };

    public void SetRi(RiKind kind, RaceUmaRi value)
    {
        switch (kind)
        {
            case RiKind.Fi: Fi = value; break;
            case RiKind.Li: Li = value; break;
            default: Ri = value; break;
        }
    }

    public RiState? PreRaceOf(RiKind kind) => kind switch
    {
        RiKind.Fi => PreRaceFi,
        RiKind.Li => PreRaceLi,
        _ => PreRaceRi,
    };

    public (double?, double?) ExpectedOf(RiKind kind) => kind switch
    {
        RiKind.Fi => (ExpectedFi, ExpectedFiOffset),
        RiKind.Li => (ExpectedLi, ExpectedLiOffset),
        _ => (ExpectedRi, ExpectedRiOffset),
    };

    /// <summary>
    /// Writes the pre-race state, the expected value and its offset together for one kind, so the
    /// three stay consistent within a track. ExpectedOf reads the same pair back.
    /// </summary>
    public void SetPreRace(RiKind kind, RiState? state, double? expected, double? offset)
    {
        switch (kind)
        {
            case RiKind.Fi:
                PreRaceFi = state;
                ExpectedFi = expected;
                ExpectedFiOffset = offset;
                break;
            case RiKind.Li:
                PreRaceLi = state;
                ExpectedLi = expected;
                ExpectedLiOffset = offset;
                break;
            default:
                PreRaceRi = state;
                ExpectedRi = expected;
                ExpectedRiOffset = offset;
                break;
        }
    }

    /// <summary>
    /// Taken from the trainer's overall rentai ratio and run count, and None when no trainer
    /// analytics are attached.
    /// </summary>
    public ChokyoshiRank ChokyoshiRank
        => ChokyoshiAnalytics is null
            ? Domain.ChokyoshiRank.None
            : Domain.ChokyoshiRank.Calculate(ChokyoshiAnalytics.All.RentaiRatio, ChokyoshiAnalytics.All.Total);

    /// <summary>
    /// Uses the jockey's overall rentai ratio, run count and win count, and is None when no jockey
    /// analytics are attached.
    /// </summary>
    public KishuRank KishuRank
        => KishuAnalytics is null
            ? Domain.KishuRank.None
            : Domain.KishuRank.Calculate(KishuAnalytics.All.RentaiRatio, KishuAnalytics.All.Total, KishuAnalytics.All.Chaku1);

    /// <summary>
    /// Odds times the tansho model's DisplayRaw. For example, odds of 4.0 and DisplayRaw 0.3 give
    /// 1.2. It is null when the odds are missing, when Predictions is null, or when there is no
    /// tansho entry.
    /// </summary>
    public double? TanshoEx
        => Odds.HasValue && Predictions is not null && Predictions.TryGetValue("tansho", out var prediction)
            ? Odds.ToF * prediction.DisplayRaw
            : null;

    /// <summary>
    /// A null TanshoEx compares as false, so a missing value never counts as below one.
    /// </summary>
    public bool IsTanshoExBelowOne
        => TanshoEx < 1;

    /// <summary>
    /// Empty when there is no expected value. Anything that rounds to 10 or more at two decimals is
    /// capped, so 9.996 shows as 9.99 rather than 10.00.
    /// </summary>
    public string TanshoExToS()
    {
        if (TanshoEx is not { } ex) return "";
        return Domain.Analytics.PyMath.Round(ex, 2) >= 10 ? "9.99" : Domain.Analytics.PyMath.Format(ex, 2);
    }

    public string SexAge
        => Sex.ToS() + Barei.ToS();

    public bool HasResult
        => DataKubun.HasAnyResult;

    public bool IsScratched
        => Chakujun.IsScratchedIjo;
}
