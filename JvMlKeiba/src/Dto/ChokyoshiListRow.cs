/*
 * One trainer row, with entries keyed by place and race number.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.Dto;

/// <summary>調教師一覧の1行(1調教師)データ。</summary>
public sealed class ChokyoshiListRow
{
    public string ChokyoshiCode = "";
    public string ChokyoshiName = "";
    /// <summary>調教師ランク。</summary>
    public ChokyoshiRank ChokyoshiRank = ChokyoshiRank.None;
    /// <summary>場名とレース番号をキーにした出走。</summary>
    public Dictionary<(string Place, int RaceNumber), ChokyoshiRaceEntry> Entries = new();
    public int RaceCount;
    public AnalyticsStatsSet Stats;

    /// <summary>
    /// Returns null when the trainer has no entry in that race.
    /// </summary>
    public ChokyoshiRaceEntry? FindEntry(string place, int raceNumber) => Entries.GetValueOrDefault((place, raceNumber));
}
