/*
 * Holds one breeding horse's per-group ChakuCount tallies plus distance totals, and defines the
 * per-group statistics record: counts, ratios, average distances, smoothed ratios and Z scores.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Entities;

/// <summary>種牡馬分析の1グループ分の統計値（着数・率・平均距離・縮約率・Z）。</summary>
public sealed class HanshokuGroupStats
{
    public int Total;
    public int Chaku1, Chaku2, Chaku3, Chakugai;
    public double? WinRatio;
    public double? RentaiRatio;
    public double? FukushoRatio;
    public double? AvgKyoriWin;
    public double? AvgKyoriRentai;
    public double? AvgKyoriFukusho;
    /// <summary>
    /// These mirror the smoothed and Z fields of CourseKeyStats and are null until set.
    /// </summary>
    public double? WinRatioSmoothed;
    public double? RentaiRatioSmoothed;
    public double? FukushoRatioSmoothed;
    public double? WinRatioZ;
    public double? RentaiRatioZ;
    public double? FukushoRatioZ;
}

/// <summary>種牡馬分析のグループ別集計。</summary>
public sealed class HanshokuAnalytics
{
    public string RaceDate = "";
    public string HanshokuNum = "";

    /// <summary>長さ <see cref="HanshokuGroups.Count"/> のグループ別1着数集計。</summary>
    public ChakuCount[] Groups = new ChakuCount[HanshokuGroups.Count];

    /// <summary>グループ×3 の距離合計。</summary>
    public int[] KyoriSums = new int[HanshokuGroups.Count * 3];
}
