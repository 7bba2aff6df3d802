/*
 * One date on a horse's timeline: a training day carrying Hanro and its deviation scores, or a
 * race day marked by a non-null Race.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

public sealed class HanroTimelineItem
{
    public string Date = "";

    /// <summary>この日の調教</summary>
    public Hanro? Hanro;

    public double? Haron4Hensachi, Lap1Hensachi;

    /// <summary>追い切りの偏差値</summary>
    public double? OikiriHaron4Hensachi, OikiriLap1Hensachi;

    /// <summary>非 null は「この馬の経歴のうち、今走レース」</summary>
    public RaceUma? Race;

    public bool IsRace => Race != null;
}
