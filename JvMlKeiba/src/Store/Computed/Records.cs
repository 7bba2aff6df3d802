namespace JvMlKeiba.Store.Computed;

// ComputedStore が StructStore<T> に置く 1 行の構造体。大きさ（バイト数）はファイルの頭に記録され、
// 項目を変えると StructSizeChangedException で作り直しを促す。
// 文字列は固定長の ASCII（FixedAscii）で、…S はその読み出し。

/// <summary>出走馬ごとのラップ（race_uma_lap）。値の無いところは NaN。</summary>
public struct RaceUmaLapRecord
{
    /// <summary>
    /// Field order defines the row bytes: 16 + 10 code bytes, then 26 doubles. Moving or resizing a
    /// field no longer matches rows already written.
    /// </summary>
    public Ascii16 RaceCode;
    public Ascii10 UmaCode;
    public RaceUmaLapValues Values;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
    public readonly string UmaCodeS => FixedAscii.Read(UmaCode.AsSpan());
}

/// <summary>出走馬ごとの派生特徴量（race_uma_derived）。値の無いところは int.MinValue / -1 / NaN。前走の文字列は HasPrev が 1 のときだけ意味を持つ。</summary>
public struct RaceUmaDerivedRecord
{
    public Ascii16 RaceCode;
    public Ascii10 UmaCode;
    public Ascii8 RaceDate;
    /// <summary>
    /// These fields are written through FixedAscii, so a value longer than its field throws; for
    /// example, five characters into PrevOdds (4 bytes).
    /// </summary>
    public Ascii16 PrevRaceCode;
    public Ascii2 PrevChakujun;
    public Ascii2 PrevNinki;
    public Ascii4 PrevOdds;
    public Ascii4 PrevTime;
    public Ascii3 PrevAgari;
    public Ascii4 PrevTimeDiff;
    public Ascii2 PrevCorner3;
    public Ascii2 PrevCorner4;
    public Ascii3 PrevJoukenCode;
    public Ascii1 PrevGradeCode;
    public int DaysSinceLastRace;
    public int KyoriDiff;
    public int TotalRaceCount;
    public int TotalWinCount;
    public int TotalRentaiCount;
    public int TotalFukushoCount;
    public int SameKyoriRangeCount;
    public int SameKyoriRangeWinCount;
    public int SameKyoriRangeFukushoCount;
    public int SameJoukenCount;
    public int SameJoukenFukushoCount;
    public int SameJouken3NinkiCount;
    public int KishuTotalRaceCount;
    public int KishuConsecutiveRaceCount;
    public int KishuSamePlaceTrackKyoriTotal;
    public int KishuSamePlaceTrackKyoriChaku1;
    public int KishuSamePlaceTrackKyoriChaku2;
    public int KishuSamePlaceTrackKyoriChaku3;
    public int KishuSamePlaceTrackKyoriChakugai;
    public double Pci;
    public double Pci3;
    public double Rpci;
    public double KinryoAvg;
    public double KinryoAvgDiff;
    public sbyte Yasumiake;
    public sbyte YasumiakeLong;
    public sbyte YasumiakeVeryLong;
    public sbyte RotationCategory;
    public sbyte KishuChanged;
    public sbyte ChokyoshiChanged;
    public sbyte TrackChanged;
    public sbyte GradeJoukenChanged;
    public sbyte BlinkerChanged;
    public sbyte SexChanged;
    public sbyte HinbaOnlyToMixed;
    public sbyte MixedToHinbaOnly;
    public sbyte TokubetsuToHiraba;
    public sbyte HirabaToTokubetsu;
    public sbyte PrevKyakushitsu;
    public sbyte TanshukuShocker;
    public sbyte IsFirstTrack;
    public sbyte IsFirstPlace;
    public sbyte IsFirstPlaceOnTrack;
    public sbyte IsFirstKyoriOnTrack;
    public sbyte IsFirstDirectionOnTrack;
    public sbyte IsLongestKyoriOnTrack;
    public sbyte IsShortestKyoriOnTrack;
    public sbyte Kyakushitsu;
    public sbyte HighPaceSenko;
    public sbyte SlowPaceOikomi;
    public sbyte HighPaceDisadvantage;
    public sbyte SlowPaceDisadvantage;
    public sbyte PaceLevel;
    public sbyte Corner1InnerOrder;
    public sbyte Corner2InnerOrder;
    public sbyte Corner3InnerOrder;
    public sbyte Corner4InnerOrder;
    public sbyte Corner1AbreastCount;
    public sbyte Corner2AbreastCount;
    public sbyte Corner3AbreastCount;
    public sbyte Corner4AbreastCount;
    public byte HasPrev;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
    public readonly string UmaCodeS => FixedAscii.Read(UmaCode.AsSpan());
    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string PrevRaceCodeS => FixedAscii.Read(PrevRaceCode.AsSpan());
    public readonly string PrevChakujunS => FixedAscii.Read(PrevChakujun.AsSpan());
    public readonly string PrevNinkiS => FixedAscii.Read(PrevNinki.AsSpan());
    public readonly string PrevOddsS => FixedAscii.Read(PrevOdds.AsSpan());
    public readonly string PrevTimeS => FixedAscii.Read(PrevTime.AsSpan());
    public readonly string PrevAgariS => FixedAscii.Read(PrevAgari.AsSpan());
    public readonly string PrevTimeDiffS => FixedAscii.Read(PrevTimeDiff.AsSpan());
    public readonly string PrevCorner3S => FixedAscii.Read(PrevCorner3.AsSpan());
    public readonly string PrevCorner4S => FixedAscii.Read(PrevCorner4.AsSpan());
    public readonly string PrevJoukenCodeS => FixedAscii.Read(PrevJoukenCode.AsSpan());
    public readonly string PrevGradeCodeS => FixedAscii.Read(PrevGradeCode.AsSpan());
}

/// <summary>RI / FI / LI（race_uma_ri ほか）。Runs は計算後の走数（計算前は Runs - 1）。</summary>
public struct RaceUmaRiRecord
{
    public Ascii16 RaceCode;
    public Ascii10 UmaCode;
    public double Ri;
    public double RaceEffect;
    public double AbilityBefore;
    public double SdBefore;
    public double AbilityAfter;
    public double SdAfter;
    public int Runs;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
    public readonly string UmaCodeS => FixedAscii.Read(UmaCode.AsSpan());
}

/// <summary>出走馬の任意印（race_uma_mark）。印は UTF-8 で 16 バイトまで。</summary>
public struct RaceUmaMarkRecord
{
    public Ascii16 RaceCode;
    public Ascii10 UmaCode;
    /// <summary>
    /// 16 UTF-8 bytes; FixedUtf8.Write throws for a longer mark.
    /// </summary>
    public Utf8Mark Mark;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
    public readonly string UmaCodeS => FixedAscii.Read(UmaCode.AsSpan());
    public readonly string MarkS => FixedUtf8.Read(Mark.AsSpan());
}

/// <summary>レースコメント（race_comment）。本文は TextHeap の Offset から Length バイト。</summary>
public struct RaceCommentRecord
{
    public Ascii16 RaceCode;
    /// <summary>
    /// Byte position in the append-only TextHeap. Rewriting a comment stores a new Offset, and the
    /// old text stays in the heap.
    /// </summary>
    public long Offset;
    public int Length;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
}

/// <summary>出走馬コメント（race_uma_comment）。本文は TextHeap の Offset から Length バイト（0 は本文なし）。</summary>
public struct RaceUmaCommentRecord
{
    public Ascii16 RaceCode;
    public Ascii10 UmaCode;
    public long Offset;
    /// <summary>
    /// A Length of 0 reads back as an empty array.
    /// </summary>
    public int Length;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
    public readonly string UmaCodeS => FixedAscii.Read(UmaCode.AsSpan());
}

/// <summary>馬レーティング（uma_rating）。</summary>
public struct UmaRatingRecord
{
    public Ascii16 RaceCode;
    public Ascii10 UmaCode;
    public double UmaRateBefore;
    public double RaceUmaRate;
    public double UmaRateAfter;
    public double CurrentMu;
    public double CurrentSigma;
    public double MaxMu;
    public double MaxSigma;
    public int TotalRaces;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
    public readonly string UmaCodeS => FixedAscii.Read(UmaCode.AsSpan());
}

/// <summary>当日騎手集計（kishu_analytics）。Counts は群ごとに 総数/1着/2着/3着/着外 の 5 つ。</summary>
public struct KishuAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii5 KishuCode;
    /// <summary>
    /// 485 counts = 97 groups × 5. Group g uses indexes 5g..5g+4 in the order total, 1st, 2nd, 3rd,
    /// out; group 2 is 10..14.
    /// </summary>
    public AnalyticsCounts Counts;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string KishuCodeS => FixedAscii.Read(KishuCode.AsSpan());
}

/// <summary>当日騎手直近集計（kishu_recent_analytics）。Counts は群ごとに 5 つ。</summary>
public struct KishuRecentAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii5 KishuCode;
    /// <summary>
    /// 40 = 8 groups of 5, in the same order.
    /// </summary>
    public RecentCounts Counts;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string KishuCodeS => FixedAscii.Read(KishuCode.AsSpan());
}

/// <summary>騎手脚質集計（kishu_kyakushitsu_analytics）。Values は群 × 9 の値。</summary>
public struct KishuKyakushitsuAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii5 KishuCode;
    /// <summary>
    /// 108 = 12 groups × 9; group g starts at 9g.
    /// </summary>
    public KishuKyakushitsuValues Values;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string KishuCodeS => FixedAscii.Read(KishuCode.AsSpan());
}

/// <summary>当日調教師集計（chokyoshi_analytics）。Counts は 73 群 × 5。</summary>
public struct ChokyoshiAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii5 ChokyoshiCode;
    /// <summary>
    /// 73 × 5 = 365; group 72 is 360..364.
    /// </summary>
    public ChokyoshiCounts Counts;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string ChokyoshiCodeS => FixedAscii.Read(ChokyoshiCode.AsSpan());
}

/// <summary>調教師派生集計（chokyoshi_derived_analytics）。Counts は群ごとに 5 つ。</summary>
public struct ChokyoshiDerivedAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii5 ChokyoshiCode;
    /// <summary>
    /// 155 = 31 groups × 5.
    /// </summary>
    public ChokyoshiDerivedCounts Counts;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string ChokyoshiCodeS => FixedAscii.Read(ChokyoshiCode.AsSpan());
}

/// <summary>調教師 x 騎手のペア集計（chokyoshi_kishu_analytics）。Counts は 73 群 × 5。</summary>
public struct ChokyoshiKishuAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii5 ChokyoshiCode;
    public Ascii5 KishuCode;
    /// <summary>
    /// Same 73 × 5 layout as ChokyoshiAnalyticsRecord, additionally keyed by KishuCode.
    /// </summary>
    public ChokyoshiCounts Counts;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string ChokyoshiCodeS => FixedAscii.Read(ChokyoshiCode.AsSpan());
    public readonly string KishuCodeS => FixedAscii.Read(KishuCode.AsSpan());
}

/// <summary>当日繁殖集計（sire_analytics / bms_analytics）。Counts は群 × 5、KyoriSums は群 × 3。</summary>
public struct HanshokuAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii10 HanshokuNum;
    /// <summary>
    /// 355 = 71 groups × 5.
    /// </summary>
    public HanshokuCounts Counts;
    /// <summary>
    /// 213 = 71 × 3 over the same 71 groups; group g's sums are 3g..3g+2.
    /// </summary>
    public HanshokuKyoriSums KyoriSums;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string HanshokuNumS => FixedAscii.Read(HanshokuNum.AsSpan());
}

/// <summary>コース別集計（course_analytics）。各 Slots の先頭 …Count 個が使われている。</summary>
public struct CourseAnalyticsRecord
{
    public Ascii8 RaceDate;
    public Ascii2 JyoCD;
    public Ascii2 TrackCD;
    public Ascii4 Kyori;
    /// <summary>
    /// Only the first UmabanCount of the 18 slots are in use; a count above 18 makes the indexer
    /// throw.
    /// </summary>
    public CourseUmabanSlots Umaban;
    public byte UmabanCount;
    public CourseKyakushitsuSlots Kyakushitsu;
    /// <summary>
    /// At most 6 of these slots exist.
    /// </summary>
    public byte KyakushitsuCount;
    public CourseWakubanKyakushitsuSlots WakubanKyakushitsu;
    /// <summary>
    /// At most 60 of these slots exist.
    /// </summary>
    public byte WakubanKyakushitsuCount;
    public int CornerPositionRaceCount;
    public CourseCornerPositionCounts CornerPosition;

    public readonly string RaceDateS => FixedAscii.Read(RaceDate.AsSpan());
    public readonly string JyoCDS => FixedAscii.Read(JyoCD.AsSpan());
    public readonly string TrackCDS => FixedAscii.Read(TrackCD.AsSpan());
    public readonly string KyoriS => FixedAscii.Read(Kyori.AsSpan());
}

/// <summary>レースレベル（race_level）。値の無いところは NaN。</summary>
public struct RaceLevelRecord
{
    public Ascii16 RaceCode;
    public double WinnerRi;
    public double Top3Ri;
    public double MemberAbility;
    public double WinnerLevel;
    public double Top3Level;
    public double MemberLevel;
    public double ResultRi;
    public double ResultLevel;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
}

/// <summary>馬別戦績グラフのページランク（graph_pagerank）。</summary>
public struct GraphPagerankRecord
{
    public Ascii16 RaceCode;
    public Ascii10 UmaCode;
    public double Score;

    public readonly string RaceCodeS => FixedAscii.Read(RaceCode.AsSpan());
    public readonly string UmaCodeS => FixedAscii.Read(UmaCode.AsSpan());
}

/// <summary>坂路の日別統計（hanro_daily_stats）。Values は指標ごとに 平均/標準偏差/最小 の 3 つ（無いところは NaN）。</summary>
public struct HanroDailyStatsRecord
{
    public Ascii8 ChokyoDate;
    public Ascii1 TcKubun;
    public int SampleCount;
    /// <summary>
    /// 21 = 7 measures × mean/sd/min; measure m sits at 3m, 3m+1 and 3m+2.
    /// </summary>
    public HanroDailyStatsValues Values;

    public readonly string ChokyoDateS => FixedAscii.Read(ChokyoDate.AsSpan());
    public readonly string TcKubunS => FixedAscii.Read(TcKubun.AsSpan());
}

/// <summary>ウッドの日別統計（wood_daily_stats）。Values は指標ごとに 平均/標準偏差/最小 の 3 つ（無いところは NaN）。</summary>
public struct WoodDailyStatsRecord
{
    public Ascii8 ChokyoDate;
    public Ascii1 TcKubun;
    public Ascii1 Course;
    public int SampleCount;
    /// <summary>
    /// 57 = 19 measures × 3, in the same order as the hanro values.
    /// </summary>
    public WoodDailyStatsValues Values;

    public readonly string ChokyoDateS => FixedAscii.Read(ChokyoDate.AsSpan());
    public readonly string TcKubunS => FixedAscii.Read(TcKubun.AsSpan());
    public readonly string CourseS => FixedAscii.Read(Course.AsSpan());
}
