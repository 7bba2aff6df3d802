/*
 * Holds training-trend results and upcoming runners.
 */
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>調教傾向の計算結果。</summary>
public sealed class ChokyoTrendResult
{
    public ChokyoTrend Trend = new();
    public List<ChokyoTrendEntry> Upcoming = new();
}

/// <summary>これから走る予定馬の、直近調教との差。</summary>
public sealed class ChokyoTrendEntry
{
    public RaceUma Race;
    public PreRaceChokyo? Chokyo;
    /// <summary>
    /// Empty until a difference is set.
    /// </summary>
    public string Difference = "";
}
