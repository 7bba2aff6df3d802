/*
 * Classifies works as oikiri (4F under 60.0 s) and gives hensachi only for days with at least
 * MinCount samples. The file then aggregates race results by training pattern. ChokyoTrend.Add
 * takes one horse×race PreRaceChokyo. It counts each distinct work once by course and weekday,
 * adds the run to the total and per-pattern rows, and feeds the training counts into Good or Bad
 * and into All. DifferenceOf compares a new PreRaceChokyo against those accumulated shares and
 * All's averages, and says nothing until MinRunsForDifference runs are in.
 */
#nullable enable
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Chokyo;

/// <summary>
/// 追い切りの分類（<see cref="ChokyoOikiri.Haron4Under"/> 基準）。
/// </summary>
public static class ChokyoOikiri
{
    /// <summary>
    /// The test is strict: 59.9 s counts as oikiri, 60.0 s does not.
    /// </summary>
    public const double Haron4Under = 60.0;

    /// <summary>
    /// 偏差値を付ける最小のサンプル数。
    /// これより少ない日は統計が安定しないため、偏差値を出さない（null を返す）。
    /// </summary>
    public const int MinCount = 10;

    /// <summary>
    /// 「強め」追い切りの最低偏差値。
    /// </summary>
    public const double StrongHensachi = 60.0;

    /// <summary>
    /// The string is wrapped in Second, so the result follows that type's parsed Seconds value.
    /// </summary>
    public static bool Is(string haron4) => Is(new Second(haron4));

    /// <summary>
    /// A Second with no Seconds value is never oikiri.
    /// </summary>
    public static bool Is(Second haron4) => haron4.Seconds is { } v && v < Haron4Under;

    /// <summary>
    /// 追い切りに限り、4ハロン・ラスト1ハロンの偏差値を返す。
    /// 日のサンプル数が <see cref="MinCount"/> 未満、または時計が
    /// <see cref="Haron4Under"/>（4F 60.0秒）以上なら両方 null。
    /// </summary>
    public static (double? Haron4, double? Lap1) HensachiOf(
        Second haron4, Second lap1, int sampleCount,
        ChokyoMetricStats haron4Stats, ChokyoMetricStats lap1Stats)
    {
        // Both values are gated only on the 4F time and the day's sample count. For example,
        // sampleCount 9 gives (null, null) even for a 52-second work, while a slow lap1 still gets
        // a value when 4F is oikiri.
        if (sampleCount < MinCount || !Is(haron4))
            return (null, null);
        return (ChokyoHensachi.Of(haron4.Seconds, haron4Stats), ChokyoHensachi.Of(lap1.Seconds, lap1Stats));
    }
}

/// <summary>
/// 出走成績を調教の形と着順（3着以内・4着以下）で分けて集める。
///
/// 1頭 × 1レース = <see cref="PreRaceChokyo"/> 1件を受け取り、
/// 合計・形ごとの成績と、着順区分ごとの調教特徴を加える。
/// 調教本数はコース・曜日別にも数える（同じ調教は1回だけ）。
/// </summary>
public sealed class ChokyoTrend
{
    /// <summary>
    /// A pattern seen in under 5% of runs is flagged as rare. For example, 2 of 50 runs is 0.04, so
    /// it is rare.
    /// </summary>
    public const double RarePatternShare = 0.05;

    /// <summary>「普段より多い/少ない」を判断し始めるために必要なレース数</summary>
    public const int MinRunsForDifference = 20;

    /// <summary>「普段より少ない」とみなす比率</summary>
    public const double FewRatio = 0.5;

    /// <summary>「普段より多い」とみなす比率</summary>
    public const double ManyRatio = 1.5;

    /// <summary>曜日の並び（月曜始まり）。</summary>
    public static readonly DayOfWeek[] Weekdays =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    // [コース, 曜日]
    private readonly int[,] _weekday = new int[2, 7];
    /// <summary>
    /// Keys of works already counted across all Add calls. A work that falls in the windows of
    /// several races is counted once in WorkCount and _weekday, but still once per run in the
    /// groups.
    /// </summary>
    private readonly HashSet<string> _seenWorks = new(StringComparer.Ordinal);
    /// <summary>
    /// Pattern string mapped to its result row; rows are created the first time a pattern is seen.
    /// </summary>
    private readonly Dictionary<string, RaceUmaSummaryRow> _patterns = new(StringComparer.Ordinal);

    public RaceUmaSummaryRow Total { get; } = new() { Label = "合計" };
    public ChokyoTrendGroup Good { get; } = new() { Label = "3着以内" };
    public ChokyoTrendGroup Bad { get; } = new() { Label = "4着以下" };
    public ChokyoTrendGroup All { get; } = new() { Label = "全体" };

    /// <summary>
    /// Used as the denominator in PatternShare and as the threshold check in DifferenceOf.
    /// </summary>
    public int RunCount => Total.Total;

    /// <summary>集計に取り込んだ調教本数</summary>
    public int WorkCount { get; private set; }

    /// <param name="h">馬（着順は 1 以上が確定済みのもの）</param>
    public void Add(RaceUma h, PreRaceChokyo c)
    {
        // Runs without a positive finishing position are dropped before anything is counted, so
        // works, totals, patterns and groups all cover the same runs.
        if (h.Chakujun.ToI <= 0)
            return;

        foreach (var k in c.Works)
        {
            if (!_seenWorks.Add(k.Key))
                continue;
            WorkCount++;
            // (int)Course selects row 0 for Hanro and row 1 for Wood, matching the 2×7 array;
            // WeekdayIndex supplies the column 0–6.
            _weekday[(int)k.Course, WeekdayIndex(k.Date)]++;
        }
        Total.Add(h);

        var pattern = c.Pattern;
        if (!_patterns.TryGetValue(pattern, out var p))
            _patterns[pattern] = p = new RaceUmaSummaryRow { Label = pattern };
        p.Add(h);

        (h.Chakujun.ToI <= 3 ? Good : Bad).Add(c);
        // All receives every accepted run; its averages are the baseline that DifferenceOf
        // compares against.
        All.Add(c);
    }

    /// <summary>
    /// Uses the position in Weekdays, so Monday maps to 0 and Sunday to 6, unlike DayOfWeek, where
    /// Sunday is 0.
    /// </summary>
    private static int WeekdayIndex(string date8) => Array.IndexOf(Weekdays, Date8.Parse(date8).DayOfWeek);

    /// <summary>調教本数に対する曜日の割合</summary>
    public double? WeekdayShare(ChokyoCourse course, int weekdayIndex)
        => WorkCount <= 0 ? null : (double)_weekday[(int)course, weekdayIndex] / WorkCount;

    /// <summary>調教本数に対するコース（坂路・ウッド）の割合</summary>
    public double? CourseShare(ChokyoCourse course)
        => WorkCount <= 0 ? null : (double)Enumerable.Range(0, 7).Sum(i => _weekday[(int)course, i]) / WorkCount;

    /// <summary>調教の形の一覧（レース数の多い順）</summary>
    public List<RaceUmaSummaryRow> Patterns
        => _patterns.Values.OrderByDescending(r => r.Total).ThenBy(r => r.Label, StringComparer.Ordinal).ToList();

    /// <summary>その形の全レースに占める割合（0〜1）</summary>
    public double PatternShare(string pattern)
        => RunCount > 0 && _patterns.TryGetValue(pattern, out var r) ? (double)r.Total / RunCount : 0;

    /// <summary>
    /// 普段の調教と違うこと。
    /// - 最終追い切りなし
    /// - この厩舎で珍しい形（割合 RarePatternShare 未満）
    /// - 追い切りの件数が普段の半分未満・1.5倍超
    /// - 強い追い切りなし
    /// 普段通りなら「普段の形」、集計が少ないあいだは空文字。
    /// </summary>
    public string DifferenceOf(PreRaceChokyo c)
    {
        // Below 20 runs the result is "", which IsDifferent treats as "not different".
        if (RunCount < MinRunsForDifference)
            return "";

        var parts = new List<string>();
        if (c.Final == null)
            parts.Add("最終追い切りなし");
        // A pattern never added gives share 0 and is therefore reported as rare.
        var share = PatternShare(c.Pattern);
        if (share < RarePatternShare)
            parts.Add($"珍しい形（この厩舎で {PyMath.FormatFloat(share * 100, 1)}%）");
        // The od > 0 check skips the count comparison when the baseline has no oikiri at all. With
        // od = 2.0, 0 oikiri (under 1.0) is "few" and 4 or more (over 3.0) is "many".
        if (All.OikiriAverage is { } od and > 0)
        {
            if (c.OikiriCount < od * FewRatio)
                parts.Add($"追い切りが少ない（{c.OikiriCount}本。普段は {PyMath.FormatFloat(od, 1)}本）");
            else if (c.OikiriCount > od * ManyRatio)
                parts.Add($"追い切りが多い（{c.OikiriCount}本。普段は {PyMath.FormatFloat(od, 1)}本）");
        }
        // A missing strong work is reported only when the baseline averages at least one strong
        // work per run.
        if (c.StrongCount == 0 && All.StrongAverage is { } sd and >= 1)
            parts.Add("強い追い切りなし");
        // All findings are joined with "・"; if none applies, the fixed "普段の形" is returned, which
        // IsDifferent also treats as not different.
        return parts.Count > 0 ? string.Join("・", parts) : "普段の形";
    }

    public static bool IsDifferent(string difference) => difference is not "" and not "普段の形";
}

/// <summary>
/// 馬の調教特徴量（追い切り・強め）を蓄積する集計グループ。
/// </summary>
public sealed class ChokyoTrendGroup
{
    public string Label = "";
    public int Count;
    /// <summary>
    /// The counts are summed as long and later divided by Count, so each average is per run, with
    /// zero counts included.
    /// </summary>
    private long _hanro, _wood, _oikiri, _strong;
    private double _final4f, _final1f;
    /// <summary>
    /// These are kept apart from Count because only runs that carry a value take part. For example,
    /// 4 runs with final 4F hensachi 55 and 65 on two of them average to 60, not 30.
    /// </summary>
    private int _final4fN, _final1fN;
    private long _days;
    private int _daysN;

    public void Add(PreRaceChokyo c)
    {
        Count++;
        _hanro += c.HanroCount;
        _wood += c.WoodCount;
        _oikiri += c.OikiriCount;
        _strong += c.StrongCount;
        // 偏差値・日数が出ていないものは平均に混ぜない
        if (c.Final?.Haron4Hensachi is { } d4)
        {
            _final4f += d4;
            _final4fN++;
        }
        if (c.Final?.Lap1Hensachi is { } d1)
        {
            _final1f += d1;
            _final1fN++;
        }
        // DaysFromFinal is null when there is no final oikiri, so such runs are left out of the
        // days average.
        if (c.DaysFromFinal is { } days)
        {
            _days += days;
            _daysN++;
        }
    }

    /// <summary>
    /// Returns null instead of dividing by zero when nothing has been added, or when no run had the
    /// value.
    /// </summary>
    private double? Avg(double sum, int n) => n <= 0 ? null : sum / n;

    public double? HanroAverage => Avg(_hanro, Count);
    public double? WoodAverage => Avg(_wood, Count);
    public double? OikiriAverage => Avg(_oikiri, Count);
    public double? StrongAverage => Avg(_strong, Count);
    public double? Final4fHensachiAverage => Avg(_final4f, _final4fN);
    public double? Final1fHensachiAverage => Avg(_final1f, _final1fN);
    public double? DaysFromFinalAverage => Avg(_days, _daysN);
}
