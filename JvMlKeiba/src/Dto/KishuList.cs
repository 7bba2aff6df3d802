/*
 * Models the jockey list table: each row holds a jockey's stats and a map from (place, race
 * number) to that ride, and the list adds a date and an entry-list-only flag. Lookups by race
 * number go through the row's main place, which is the place of the dictionary's first key.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.Dto;

/// <summary>騎手一覧で、1 レースぶんの騎乗と着順</summary>
public sealed class KishuRaceEntry
{
    public RaceCode RaceCode;
    public int ChakujunValue;
    public string Chakujun = "";

    /// <summary>着順が無い（または 0）なら騎乗ありの「○」、あれば着順</summary>
    public string Mark => Chakujun != "" && Chakujun != "0" ? Chakujun : "○";
}

/// <summary>管理の「騎手一覧」の、テーブルで出すものの型</summary>
public sealed class KishuListRow
{
    /// <summary>主たる場のレース数</summary>
    public int RaceCount;
    /// <summary>主たる場での成績</summary>
    public AnalyticsStatsSet Stats = null!;
    /// <summary>(場, レース番号) ごとの騎乗と着順</summary>
    public Dictionary<(string Place, int RaceNumber), KishuRaceEntry> Entries = new();

    /// <summary>Entries の最初の場（無ければ null）</summary>
    public string? MainPlace => Entries.Count > 0 ? Entries.Keys.First().Place : null;

    /// <summary>
    /// Looks only in the main place; returns null when Entries is empty or that race number has no
    /// ride there.
    /// </summary>
    public KishuRaceEntry? FindEntry(int raceNumber)
    {
        var p = MainPlace;
        return p != null && Entries.TryGetValue((p, raceNumber), out var e) ? e : null;
    }

    public string KishuCode = "", KishuName = "";
    public KishuRank KishuRank = KishuRank.None;
}

/// <summary>管理の「騎手一覧」</summary>
public sealed class KishuList
{
    public bool IsEntryListOnly;
    public string RaceDate = "";
    public List<KishuListRow> Rows = new();
}
