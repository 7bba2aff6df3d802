/*
 * Defines a single training work (ChokyoWork) with its course, oikiri flag, raw times and
 * hensachi, and the pattern strings built from such works. It also holds wood daily statistics and
 * the per-course oikiri feature vector. WoodDailyStatsBuilder keeps only rows whose 4F time (index
 * 6) is oikiri and snapshots the accumulator. OikiriChokyoFeatures.Resolve mirrors the slope
 * version but reads the hensachi already stored on each work, so callers split works with OfCourse
 * and resolve once per course.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Chokyo;

/// <summary>追い切りのコース種別。</summary>
public enum ChokyoCourse
{
    /// <summary>
    /// The underlying values 0 and 1 index the course rows of ChokyoTrend's weekday table.
    /// </summary>
    Hanro,
    Wood,
}

/// <summary>
/// レースまでの調教1本（坂路・ウッド）の最小限の情報と偏差値。
/// </summary>
public sealed class ChokyoWork
{
    public ChokyoCourse Course;

    /// <summary>4Fが60秒未満なら追い切りとみなす。</summary>
    public bool IsOikiri;

    /// <summary>4Fの偏差値。</summary>
    public double? Haron4Hensachi;

    /// <summary>ラスト1ハロンの偏差値。</summary>
    public double? Lap1Hensachi;

    /// <summary>4Fの生の時計。もっとも速い調教を選ぶときに使う。</summary>
    public double? Haron4;

    /// <summary>ラスト1ハロンの生の時計。</summary>
    public double? Lap1;

    /// <summary>追い切りで、4Fの偏差値が <see cref="ChokyoOikiri.StrongHensachi"/> 以上なら「強め」。</summary>
    public bool IsStrong => IsOikiri && Haron4Hensachi is >= ChokyoOikiri.StrongHensachi;

    /// <summary>
    /// 同一調教の重複排除に使うキー（馬・日付・時刻・コース）。
    /// </summary>
    public string Key => $"{UmaCode}{Date}{Time}{(Course == ChokyoCourse.Hanro ? 'H' : 'W')}";

    /// <summary>
    /// コース文字（坂路・ウッド）。
    /// </summary>
    public string CourseText => ChokyoPattern.CourseText(Course);

    /// <summary>
    /// UmaCode, Date and Time are concatenated in Key with no separator, followed by H or W for the
    /// course.
    /// </summary>
    public string UmaCode = "";
    public string Date = "";
    public string Time = "";
}

/// <summary>調教の形を表す文字列。</summary>
public static class ChokyoPattern
{
    /// <summary>
    /// Used when there is no work, so a run with neither week nor final work has the pattern "なし →
    /// なし".
    /// </summary>
    public const string None = "なし";

    /// <summary>コース文字（坂路・ウッド）を返す。</summary>
    public static string CourseText(ChokyoCourse course) => course == ChokyoCourse.Hanro ? "坂路" : "ウッド";

    /// <summary>
    /// 1本の調教を「(コース)(強/弱)」または「なし」の形にする
    /// （強めは <see cref="ChokyoWork.IsStrong"/>）。
    /// </summary>
    public static string Of(ChokyoWork? work) => work is null
        ? None
        : CourseText(work.Course) + (work.IsStrong ? "強" : "弱");

    /// <summary>週の調教 → 最終追い切り の形。</summary>
    public static string Of(ChokyoWork? week, ChokyoWork? final) => Of(week) + " → " + Of(final);
}

/// <summary>1日×調教地×コース別のウッド調教時計の統計。</summary>
public sealed class WoodDailyStats
{
    /// <summary>指標名。index i が haron(10 - i)、lap(19 - i)。haron10/haron9/haron8/haron7/haron6/haron5/haron4/haron3/haron2/lap10/lap9/lap8/lap7/lap6/lap5/lap4/lap3/lap2/lap1 の順。</summary>
    public static readonly string[] Metrics = { "haron10", "haron9", "haron8", "haron7", "haron6", "haron5", "haron4", "haron3", "haron2", "lap10", "lap9", "lap8", "lap7", "lap6", "lap5", "lap4", "lap3", "lap2", "lap1" };

    public string ChokyoDate = "";
    public string TcKubun = "";
    public string Course = "";
    public int SampleCount;
    public ChokyoMetricStats[] Stats = new ChokyoMetricStats[Metrics.Length];

    /// <summary>
    /// Haron(4) reads Stats[6] ("haron4") and Lap(1) reads Stats[18] ("lap1"). The furlong ranges
    /// are 2–10 for Haron and 1–10 for Lap.
    /// </summary>
    public ChokyoMetricStats Haron(int furlong) => Stats[10 - furlong];
    public ChokyoMetricStats Lap(int furlong) => Stats[19 - furlong];

    public ChokyoMetricStats Haron4 => Haron(4);
    public ChokyoMetricStats Lap1 => Lap(1);

    /// <summary>
    /// The Wood entity's time arrays are indexed by furlong number here. MinCount and the oikiri
    /// gate are applied through ChokyoOikiri.
    /// </summary>
    public static (double? Haron4, double? Lap1) HensachiOf(JvMlKeiba.Domain.Entities.Wood? wood, WoodDailyStats? stats)
    {
        if (wood == null || stats == null)
            return (null, null);
        return ChokyoOikiri.HensachiOf(
            wood.HaronTime[4], wood.LapTime[1], stats.SampleCount,
            stats.Haron4, stats.Lap1);
    }
}

/// <summary>ウッド調教の追い切りを日付×調教地×コース別に集計する。</summary>
public sealed class WoodDailyStatsBuilder
{
    private readonly string _date;
    private readonly string _tc;
    private readonly string _course;
    private readonly ChokyoMetricAccumulator _acc = new(WoodDailyStats.Metrics.Length);

    public WoodDailyStatsBuilder(string date, string tc, string course)
    {
        _date = date;
        _tc = tc;
        _course = course;
    }

    public void Add(IReadOnlyList<string> values)
    {
        // values[6] is haron4 in Metrics order, so every wood row is filtered to oikiri; unlike
        // the slope builder, this filter cannot be turned off.
        if (!ChokyoOikiri.Is(values[6]))
            return;
        _acc.Add(values);
    }

    /// <summary>
    /// SampleCount counts only the oikiri rows that were accumulated.
    /// </summary>
    public WoodDailyStats Build() => new()
    {
        ChokyoDate = _date,
        TcKubun = _tc,
        Course = _course,
        SampleCount = _acc.Count,
        Stats = _acc.Build(),
    };
}

/// <summary>
/// レース直前（最終追い切り・直前1週）の追い切り特徴量。
///
/// 坂路の特徴量（<see cref="HanroChokyoFeatures"/>）と同じ定義で、
/// 調教1本ごとに付いた偏差値を使う。坂路・ウッドは <see cref="OfCourse"/> で分けて渡す。
/// </summary>
public sealed class OikiriChokyoFeatures
{
    /// <summary>坂路側の特徴量名（<see cref="HanroChokyoFeatures.Names"/> と同じ順）。</summary>
    public static readonly string[] HanroNames = NamesOf("hanro");

    /// <summary>ウッド側の特徴量名（<see cref="HanroChokyoFeatures.Names"/> と同じ順）。</summary>
    public static readonly string[] WoodNames = NamesOf("wood");

    /// <summary>
    /// Prefixes the same seven suffixes as HanroChokyoFeatures.Names, so both hanro and wood
    /// vectors line up with Values.
    /// </summary>
    public static string[] NamesOf(string prefix) => new[]
    {
        $"{prefix}_final_4f_day_hensachi", $"{prefix}_final_last1f_day_hensachi",
        $"{prefix}_week_4f_day_hensachi", $"{prefix}_week_last1f_day_hensachi",
        $"{prefix}_4f_progress", $"{prefix}_last1f_progress", $"{prefix}_final_days_to_race",
    };

    public double? Final4fDayHensachi;
    public double? FinalLast1fDayHensachi;
    public double? Week4fDayHensachi;
    public double? WeekLast1fDayHensachi;
    public double? Progress4f;
    public double? ProgressLast1f;
    public int? FinalDaysToRace;

    /// <summary>
    /// Same order as NamesOf.
    /// </summary>
    public double?[] Values => new double?[]
    {
        Final4fDayHensachi, FinalLast1fDayHensachi, Week4fDayHensachi, WeekLast1fDayHensachi,
        Progress4f, ProgressLast1f, FinalDaysToRace,
    };

    /// <summary>
    /// レースの直前調教（最終追い切り・直前1週）を求める。「最終」は1〜7日前の調教のうち4Fがもっとも速いもの、
    /// 「直前1週」は8〜14日前のうち4Fがもっとも速いもの。
    /// </summary>
    public static OikiriChokyoFeatures Resolve(IReadOnlyList<ChokyoWork>? works, string raceDate)
    {
        var f = new OikiriChokyoFeatures();
        // Empty or missing works, or a bad race date, give an all-null vector.
        if (works == null || works.Count == 0 || !Date8.TryParse(raceDate, out var race))
            return f;

        var final = PickFastest(works, race, 1, 7);
        var week = PickFastest(works, race, 8, 14);
        if (final != null)
        {
            // The hensachi are taken as stored on the work and stay null if the work had none; no
            // day-stats lookup happens here.
            f.Final4fDayHensachi = final.Haron4Hensachi;
            f.FinalLast1fDayHensachi = final.Lap1Hensachi;
            f.FinalDaysToRace = (race - Date8.Parse(final.Date)).Days;
        }
        if (week != null)
        {
            f.Week4fDayHensachi = week.Haron4Hensachi;
            f.WeekLast1fDayHensachi = week.Lap1Hensachi;
        }
        if (final != null && week != null)
        {
            // Haron4 and Lap1 are non-null because PickFastest skipped works missing either value.
            f.Progress4f = PyMath.Round(final.Haron4!.Value - week.Haron4!.Value, 2);
            f.ProgressLast1f = PyMath.Round(final.Lap1!.Value - week.Lap1!.Value, 2);
        }
        return f;
    }

    /// <summary>坂路調教と同じ選び方（4Fが指定の日数窓内でもっとも速いもの）。</summary>
    private static ChokyoWork? PickFastest(IReadOnlyList<ChokyoWork> works, DateTime race, int minDays, int maxDays)
    {
        var from = Date8.ToDate8(race.AddDays(-maxDays));
        var to = Date8.ToDate8(race.AddDays(-minDays));
        ChokyoWork? best = null;
        foreach (var w in works)
        {
            if (w.Haron4 == null || w.Lap1 == null || string.CompareOrdinal(w.Date, from) < 0 || string.CompareOrdinal(w.Date, to) > 0)
                continue;
            // Both operands are non-null at this point; a tie is not < and so keeps the earlier
            // work.
            if (best != null && !(w.Haron4 < best.Haron4))
                continue;
            best = w;
        }
        return best;
    }

    /// <summary>指定コースの調教だけを取り出す。</summary>
    public static List<ChokyoWork> OfCourse(IEnumerable<ChokyoWork>? works, ChokyoCourse course) =>
        works?.Where(w => w.Course == course).ToList() ?? new List<ChokyoWork>();
}
