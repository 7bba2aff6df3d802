/*
 * One row of the training list. It is a slope (Hanro) row, a wood-course row, or a race row when
 * neither is set. Its accessors read whichever source is present.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>調教一覧用データ。</summary>
public sealed class ChokyoListItem
{
    public Hanro? Hanro;
    public Wood? Wood;
    /// <summary>レース行のときの出走。</summary>
    public RaceUma? Race;
    public Uma Uma;
    public double? Haron4Hensachi;
    public double? Lap1Hensachi;
    /// <summary>直後の出走。</summary>
    public RaceUma? NextRace;

    /// <summary>
    /// Course reports Wood whenever Hanro is null, race rows included.
    /// </summary>
    public bool IsRace => Hanro is null && Wood is null;
    public ChokyoCourse Course => Hanro is null ? ChokyoCourse.Wood : ChokyoCourse.Hanro;
    public string UmaCode => Hanro?.UmaCode ?? Wood?.UmaCode ?? Race?.UmaCode ?? "";
    /// <summary>
    /// Prefers the slope date, then the wood date, then the race date.
    /// </summary>
    public string Date => Hanro?.ChokyoDate ?? Wood?.ChokyoDate ?? Race?.RaceCode.RaceDate ?? "";
    public string Time => Hanro?.ChokyoTime ?? Wood?.ChokyoTime ?? "";
    public TrainingCenter TcKubun => Hanro is not null ? Hanro.TcKubun : Wood?.TcKubun ?? new TrainingCenter("");
    /// <summary>レース行でなく、4ハロンが追い切りの水準か。</summary>
    public bool IsOikiri => !IsRace && ChokyoOikiri.Is(Haron(4));

    static readonly Second Empty = new Second("");

    /// <summary>
    /// Wood times are indexed by furlong count from 2 up to length-1, while slope supports only 2–4
    /// furlongs. Anything else gives Empty.
    /// </summary>
    public Second Haron(int f) => Wood is not null
        ? ((f >= 2 && f < Wood!.HaronTime.Length) ? Wood!.HaronTime[f] : Empty)
        : Hanro is null ? Empty : (f switch { 4 => Hanro.HaronTime4, 3 => Hanro.HaronTime3, 2 => Hanro.HaronTime2, _ => Empty });
    /// <summary>
    /// Wood laps start at index 1; slope supports laps 1–4.
    /// </summary>
    public Second Lap(int f) => Wood is not null
        ? ((f >= 1 && f < Wood!.LapTime.Length) ? Wood!.LapTime[f] : Empty)
        : Hanro is null ? Empty : (f switch { 4 => Hanro.LapTime4, 3 => Hanro.LapTime3, 2 => Hanro.LapTime2, 1 => Hanro.LapTime1, _ => Empty });
    public Second? Lap1 => Lap(1);
}
