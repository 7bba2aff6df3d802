/*
 * Per-day jockey tallies: finish counts per analytics group, plus running-style counts stored as a
 * flat group-by-slot integer array that Stats slices for one group.
 */
namespace JvMlKeiba.Domain.Entities;

using JvMlKeiba.Domain.Analytics;

/// <summary>騎手の開催日ごとの着順集計。</summary>
public sealed class KishuAnalytics
{
    public string RaceDate = "";
    public string KishuCode = "";
    public ChakuCount[] Groups = new ChakuCount[AnalyticsGroups.Count];

    /// <summary>群名で引く。</summary>
    public ChakuCount this[string group] => Groups[AnalyticsGroups.IndexOf(group)];
    /// <summary>
    /// The overall tally is whatever sits at index 0 of Groups.
    /// </summary>
    public ChakuCount All => Groups[0];
}

/// <summary>騎手別の脚質別集計（12 群）。</summary>
public sealed class KishuKyakushitsuAnalytics
{
    public const int Slots = 9;
    public const int RaceCount = 0;
    public const int Corner3Sum = 1;
    public const int Corner3Count = 2;
    public const int Corner4Sum = 3;
    public const int Corner4Count = 4;
    public const int Nige = 5;
    public const int Senko = 6;
    public const int Sashi = 7;
    public const int Oikomi = 8;

    /// <summary>群の並び。</summary>
    public static readonly IReadOnlyList<string> Groups =
    [
        "", "shiba", "dirt", "shougai",
        "ninki5", "ninki5_shiba", "ninki5_dirt", "ninki5_shougai",
        "top70", "top70_shiba", "top70_dirt", "top70_shougai",
    ];

    public string RaceDate = "";
    public string KishuCode = "";

    /// <summary>群 × Slots の値。</summary>
    public int[] Values = new int[Groups.Count * Slots];

    /// <summary>その群の指標。</summary>
    public KishuKyakushitsuStats Stats(string group)
    {
        // Values is group-major with Slots values per group, so 12 groups give 108 entries. For
        // example, dirt (index 2) Corner4Sum sits at 2*9+3=21. An unknown group name returns Empty
        // rather than throwing.
        for (int g = 0; g < Groups.Count; g++)
            if (Groups[g] == group)
                return KishuKyakushitsuStats.Of(Values, g * Slots);
        return KishuKyakushitsuStats.Empty;
    }
}
