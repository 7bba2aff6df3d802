/*
 * Estimates each runner's 200 m splits by rescaling the race's leader laps. The last three laps
 * are stretched to fit the runner's final 3F, and the earlier laps to fit the rest of the runner's
 * time. From the rescaled splits, Build stores per-lap values, adjusted first three laps and their
 * first-half 3F sum. Estimate works on plain numbers and can be used alone.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Lap;

namespace JvMlKeiba.Services;

/// <summary>
/// レース馬ごとの推定ラップ。レースのラップ（先頭の馬の 200m ごとの時計）を、上がり3F の前と後とに分け、
/// それぞれを馬の時計（走破タイム − 上がり3F, 上がり3F）に合うように伸び縮みさせる。
/// 距離が 200m で割り切れないレースは最初の区間が短いので、前半の補正値はその区間を 200m に直す。
/// </summary>
public static class RaceUmaLapBuilder
{
    /// <summary>1レースの全馬の推定ラップ。ラップの無いレースと、走破タイムの無い馬は除く。</summary>
    public static List<RaceUmaLap> Build(Race race, IReadOnlyList<RaceUma> umaList)
    {
        var list = new List<RaceUmaLap>();
        // Lap codes that do not parse to a value are dropped before conversion to seconds.
        var raceLaps = race.LapTimes.Select(c => new Haron(c)).Where(h => h.HasValue).Select(h => h.ToSec).ToArray();
        // At least four laps are needed: three for the final 3F and one before them.
        if (raceLaps.Length < 4 || !race.Kyori.HasValue) return list;
        // The first section is the remainder of the distance by 200. For example, 1150 m gives 150
        // and 1600 m gives 200.
        var firstLength = race.Kyori.ToI % 200 == 0 ? 200 : race.Kyori.ToI % 200;
        foreach (var h in umaList)
        {
            // Runners with no time, or with a scratch or abnormal result, are skipped.
            if (!h.Time.HasValue || h.Chakujun.IsScratchedIjo) continue;
            var input = new LapEstimationInput(h.Umaban.ToI, h.Time.ToSec, h.Agari.HasValue ? h.Agari.ToSec : null, []);
            var est = Estimate(raceLaps, input);
            if (est == null) continue;
            var lap = new RaceUmaLap { RaceCode = race.RaceCode, UmaCode = h.UmaCode, Agari3f = input.Agari3f, Time = input.TotalTime };
            // Only the first MaxLaps splits fit in the stored array.
            for (var i = 0; i < est.Splits.Length && i < RaceUmaLap.MaxLaps; i++) lap.Laps[i] = Math.Round(est.Splits[i], 2);
            // The short first section is scaled to 200 m. For example, 9.0 s over 150 m becomes
            // 12.0 s.
            lap.HoseiLap01 = Math.Round(est.Splits[0] * 200.0 / firstLength, 2);
            lap.HoseiLap02 = Math.Round(est.Splits[1], 2);
            lap.HoseiLap03 = Math.Round(est.Splits[2], 2);
            // The first-half 3F is the sum of the three already-rounded adjusted laps, rounded
            // again.
            lap.HoseiZenhan3f = Math.Round(lap.HoseiLap01.Value + lap.HoseiLap02.Value + lap.HoseiLap03.Value, 2);
            list.Add(lap);
        }
        return list;
    }

    /// <summary>
    /// 1頭の区間タイム。上がり3F があれば最後の 3 区間をそれに、残りを走破タイム − 上がり3F に合わせて比例配分する。
    /// 上がり3F が無ければ全体を走破タイムに合わせる。
    /// </summary>
    public static LapEstimationResult? Estimate(IReadOnlyList<double> raceLaps, LapEstimationInput input)
    {
        var n = raceLaps.Count;
        // Fewer than four laps, or a total time of zero or less, gives null.
        if (n < 4 || input.TotalTime <= 0) return null;
        var splits = new double[n];
        // The final 3F is used only when it is positive and below the total. Otherwise the whole
        // race is scaled to the total. For example, if the early race laps sum to 60.0 and the
        // runner's total minus final 3F is 61.5, every early lap is multiplied by 61.5/60.
        if (input.Agari3f is double agari && agari > 0 && agari < input.TotalTime)
        {
            Scale(raceLaps, 0, n - 3, input.TotalTime - agari, splits);
            Scale(raceLaps, n - 3, n, agari, splits);
        }
        else
        {
            Scale(raceLaps, 0, n, input.TotalTime, splits);
        }
        var cum = new double[n];
        // cum[i] is the elapsed time at the end of section i.
        for (var i = 0; i < n; i++) cum[i] = (i > 0 ? cum[i - 1] : 0) + splits[i];
        return new LapEstimationResult(input.Umaban, splits, cum);
    }

    private static void Scale(IReadOnlyList<double> laps, int from, int to, double total, double[] into)
    {
        var sum = 0.0;
        for (var i = from; i < to; i++) sum += laps[i];
        // Each lap keeps its share of the range's sum. If the sum is 0, the total is split evenly,
        // so 36.0 over three laps gives 12.0 each.
        for (var i = from; i < to; i++) into[i] = sum > 0 ? laps[i] * total / sum : total / (to - from);
    }
}
