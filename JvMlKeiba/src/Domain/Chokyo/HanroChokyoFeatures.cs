/*
 * Builds per-day, per-training-location slope (hanro) timing statistics and turns a horse's slope
 * works before a race into hensachi features. HanroDailyStatsBuilder is fed rows of timing strings
 * in Metrics order, optionally keeping only oikiri rows, and Build snapshots the accumulator into
 * HanroDailyStats. HanroChokyoFeatures.Resolve picks the fastest usable work 1–7 and 8–14 days
 * before the race, fetches that day's stats through a caller-supplied lookup, and derives
 * hensachi, progress and days to race.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Chokyo;

/// <summary>坂路調教（4F・ラスト1ハロンなど）の1日×調教地別の統計。</summary>
public sealed class HanroDailyStats
{
    /// <summary>指標名。坂路の調教時計と同じ並び。</summary>
    public static readonly string[] Metrics = { "haron4", "haron3", "haron2", "lap4", "lap3", "lap2", "lap1" };

    public string ChokyoDate = "";
    public string TcKubun = "";
    public int SampleCount;
    /// <summary>
    /// One entry per Metrics name, at the same index; the fixed accessors below depend on that
    /// order.
    /// </summary>
    public ChokyoMetricStats[] Stats = new ChokyoMetricStats[Metrics.Length];

    /// <summary>
    /// Index 0 is "haron4" and index 6 is "lap1" in Metrics.
    /// </summary>
    public ChokyoMetricStats Haron4 => Stats[0];
    public ChokyoMetricStats Lap1 => Stats[6];

    /// <summary>
    /// 追い切りに限り、追い切りの統計から 4F・ラスト1Fの偏差値を求める。
    /// 調教か統計がないとき、または追い切りでないときは両方 null。
    /// </summary>
    public static (double? Haron4, double? Lap1) OikiriHensachiOf(Hanro? hanro, HanroDailyStats? oikiriStats)
    {
        // A missing work or missing day stats gives no values, rather than being passed on to
        // HensachiOf.
        if (hanro == null || oikiriStats == null)
            return (null, null);
        // Unlike Resolve, this path applies ChokyoOikiri's MinCount and oikiri gates.
        return ChokyoOikiri.HensachiOf(
            hanro.HaronTime4, hanro.LapTime1, oikiriStats.SampleCount,
            oikiriStats.Haron4, oikiriStats.Lap1);
    }
}

/// <summary>坂路調教を日付×調教地別に集計する。</summary>
public sealed class HanroDailyStatsBuilder
{
    private readonly string _date;
    private readonly string _tc;
    private readonly bool _oikiriOnly;
    private readonly ChokyoMetricAccumulator _acc = new(HanroDailyStats.Metrics.Length);

    /// <param name="oikiriOnly">追い切りだけ数える。</param>
    public HanroDailyStatsBuilder(string date, string tc, bool oikiriOnly = false)
    {
        _date = date;
        _tc = tc;
        _oikiriOnly = oikiriOnly;
    }

    public void Add(IReadOnlyList<string> values)
    {
        // values[0] is haron4 in Metrics order, so with oikiriOnly set, rows with a 4F time of
        // 60.0 s or more, or with no time, are skipped before accumulation.
        if (_oikiriOnly && !ChokyoOikiri.Is(values[0]))
            return;
        _acc.Add(values);
    }

    /// <summary>
    /// SampleCount counts only the rows that passed the filter, so the MinCount gate later sees the
    /// filtered count.
    /// </summary>
    public HanroDailyStats Build() => new()
    {
        ChokyoDate = _date,
        TcKubun = _tc,
        SampleCount = _acc.Count,
        Stats = _acc.Build(),
    };
}

/// <summary>レース直前（最終追い切り・直前1週）の坂路調教の特徴量。</summary>
public sealed class HanroChokyoFeatures
{
    /// <summary>特徴量名（<see cref="Values"/> と同じ順）。</summary>
    public static readonly string[] Names =
    {
        "chokyo_final_4f_day_hensachi", "chokyo_final_last1f_day_hensachi",
        "chokyo_week_4f_day_hensachi", "chokyo_week_last1f_day_hensachi",
        "chokyo_4f_progress", "chokyo_last1f_progress", "chokyo_final_days_to_race",
    };

    public double? Final4fDayHensachi;
    public double? FinalLast1fDayHensachi;
    public double? Week4fDayHensachi;
    public double? WeekLast1fDayHensachi;
    public double? Progress4f;
    public double? ProgressLast1f;
    public int? FinalDaysToRace;

    /// <summary>
    /// The order must match Names; the integer FinalDaysToRace is widened to double?.
    /// </summary>
    public double?[] Values => new double?[]
    {
        Final4fDayHensachi, FinalLast1fDayHensachi, Week4fDayHensachi, WeekLast1fDayHensachi,
        Progress4f, ProgressLast1f, FinalDaysToRace,
    };

    /// <summary>
    /// 直前調教の特徴量を求める。
    ///
    /// 「最終」は 1〜7 日前の坂路のうち4Fがもっとも速いもの、
    /// 「直前1週」は 8〜14 日前のうち4Fがもっとも速いもの。
    /// </summary>
    public static HanroChokyoFeatures Resolve(IReadOnlyList<Hanro>? hanroList, string raceDate, Func<string, string, HanroDailyStats?> stats)
    {
        var f = new HanroChokyoFeatures();
        // An empty list or an unparseable race date returns features that are all null.
        if (hanroList == null || hanroList.Count == 0 || !Date8.TryParse(raceDate, out var race))
            return f;

        // The windows do not overlap: 1–7 days before the race for the final work, 8–14 days for
        // the week before.
        var final = PickFastest(hanroList, race, 1, 7);
        var week = PickFastest(hanroList, race, 8, 14);
        if (final != null)
        {
            // The lookup may return null; s?.Haron4 then passes null to ChokyoHensachi.Of. No
            // sample-count gate is applied here.
            var s = stats(final.ChokyoDate, final.TcKubun.Code);
            f.Final4fDayHensachi = ChokyoHensachi.Of(final.HaronTime4.Seconds, s?.Haron4);
            f.FinalLast1fDayHensachi = ChokyoHensachi.Of(final.LapTime1.Seconds, s?.Lap1);
            // A final work 5 days before the race gives 5.
            f.FinalDaysToRace = (race - Date8.Parse(final.ChokyoDate)).Days;
        }
        if (week != null)
        {
            var s = stats(week.ChokyoDate, week.TcKubun.Code);
            f.Week4fDayHensachi = ChokyoHensachi.Of(week.HaronTime4.Seconds, s?.Haron4);
            f.WeekLast1fDayHensachi = ChokyoHensachi.Of(week.LapTime1.Seconds, s?.Lap1);
        }
        if (final != null && week != null)
        {
            // The values are non-null because PickFastest keeps only IsUsable works. A negative
            // value means the final work was faster; for example, final 52.3 minus week 53.1 gives
            // -0.8.
            f.Progress4f = PyMath.Round(final.HaronTime4.Seconds!.Value - week.HaronTime4.Seconds!.Value, 2);
            f.ProgressLast1f = PyMath.Round(final.LapTime1.Seconds!.Value - week.LapTime1.Seconds!.Value, 2);
        }
        return f;
    }

    /// <summary>4F・ラスト1ハロンがそろった調教のみ特徴量に使う。</summary>
    public static bool IsUsable(Hanro h) => h.HaronTime4.Seconds != null && h.LapTime1.Seconds != null;

    private static Hanro? PickFastest(IReadOnlyList<Hanro> list, DateTime race, int minDays, int maxDays)
    {
        // Both bounds are inclusive. With minDays 1 and maxDays 7, dates from race−7 through
        // race−1 are kept, compared as ordinal strings against ToDate8 output.
        var from = Date8.ToDate8(race.AddDays(-maxDays));
        var to = Date8.ToDate8(race.AddDays(-minDays));
        Hanro? best = null;
        double? bestHaron4 = null;
        foreach (var h in list)
        {
            if (!IsUsable(h) || string.CompareOrdinal(h.ChokyoDate, from) < 0 || string.CompareOrdinal(h.ChokyoDate, to) > 0)
                continue;
            var v = h.HaronTime4.Seconds!.Value;
            // The strict < keeps the first of equally fast works in list order.
            if (bestHaron4 is { } b && !(v < b))
                continue;
            best = h;
            bestHaron4 = v;
        }
        return best;
    }
}
