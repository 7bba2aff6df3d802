/*
 * Records one run's TrueSkill ratings for a horse: before the run, relative to the field, and
 * after the run. PreRaceRating simply returns UmaRateAfter, so the rating left by one run is the
 * pre-race value for the next.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>1走ごとの馬のレーティング（TrueSkill）。走る前・レース内の相対値・走った後と、その時点の状態。</summary>
public sealed class UmaRating
{
    public RaceCode RaceCode { get; set; }

    public string UmaCode { get; set; } = "";

    /// <summary>走る前のレート。</summary>
    public double UmaRateBefore { get; set; }

    /// <summary>出走馬の平均との差の割合（%）。</summary>
    public double RaceUmaRate { get; set; }

    /// <summary>走った後のレート。</summary>
    public double UmaRateAfter { get; set; }

    public double CurrentMu { get; set; }

    public double CurrentSigma { get; set; }

    public double MaxMu { get; set; }

    public double MaxSigma { get; set; }

    /// <summary>この走りまでの出走数。</summary>
    public int TotalRaces { get; set; }

    /// <summary>この走りの後、次のレースの前のレート（<see cref="UmaRateAfter"/>）。</summary>
    public double PreRaceRating => UmaRateAfter;
}
