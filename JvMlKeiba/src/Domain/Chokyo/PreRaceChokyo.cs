/*
 * Gathers, for one runner and race, the works dated 1 to 28 days before the race. From those it
 * picks the final oikiri (1–7 days before) and the week-before oikiri (8–14 days before). The
 * counts, Pattern and DaysFromFinal are computed from Works, Final and Week on every read.
 * ChokyoTrend reads these values when it aggregates runs and checks differences.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Chokyo;

/// <summary>
/// レースの出走馬1頭に紐づく、直前調教の集計（直前28日ぶん）と直前1週・最終追い切り。
/// </summary>
public sealed class PreRaceChokyo
{
    /// <summary>
    /// The range is inclusive. Same-day works (0 days) and works after the race (negative) are
    /// never added.
    /// </summary>
    public const int Days = 28;

    public string RaceDate = "";

    /// <summary>期間の調教（追い切り以外も含む）</summary>
    public List<ChokyoWork> Works = new();

    /// <summary>最終追い切り（1〜7日前の追い切りで4Fの偏差値がもっとも高いもの）</summary>
    public ChokyoWork? Final;

    /// <summary>直前1週（8〜14日前の追い切りから同様に選んだもの）</summary>
    public ChokyoWork? Week;

    /// <summary>
    /// These counts cover every work in the window, not only oikiri; only OikiriCount and
    /// StrongCount filter.
    /// </summary>
    public int HanroCount => Works.Count(w => w.Course == ChokyoCourse.Hanro);
    public int WoodCount => Works.Count(w => w.Course == ChokyoCourse.Wood);
    public int OikiriCount => Works.Count(w => w.IsOikiri);
    public int StrongCount => Works.Count(w => w.IsStrong);

    /// <summary>最終追い切りがレースの何日前か。最終追い切りがなければ null</summary>
    public int? DaysFromFinal => Final == null ? null : DaysBefore(Final.Date, RaceDate);

    /// <summary>調教の形。例「坂路強 → ウッド弱」「なし → なし」</summary>
    public string Pattern => ChokyoPattern.Of(Week, Final);

    /// <summary>レース前28日の調教を集め、最終追い切り・直前1週を選ぶ</summary>
    public static PreRaceChokyo Build(string raceDate, IEnumerable<ChokyoWork> works)
    {
        var r = new PreRaceChokyo { RaceDate = raceDate };
        foreach (var w in works)
        {
            // The day distance is computed from date strings by Date8.Days.
            var d = DaysBefore(w.Date, raceDate);
            if (d >= 1 && d <= Days)
                r.Works.Add(w);
        }
        // Selection here differs from OikiriChokyoFeatures.Resolve: the highest 4F hensachi wins,
        // not the fastest time.
        r.Final = Best(r.Works, raceDate, 1, 7);
        r.Week = Best(r.Works, raceDate, 8, 14);
        return r;
    }

    /// <summary>
    /// Only oikiri are considered. Works with no hensachi sort last, and among equal hensachi the
    /// faster 4F wins. For example, hensachi 62 at 53.0 s beats 58 at 52.0 s. If no work has a
    /// hensachi, the fastest time is taken, and a missing time sorts last.
    /// </summary>
    private static ChokyoWork? Best(List<ChokyoWork> works, string raceDate, int from, int to) =>
        works.Where(w => w.IsOikiri)
            .Where(w => DaysBefore(w.Date, raceDate) is var d && d >= from && d <= to)
            .OrderByDescending(w => w.Haron4Hensachi ?? double.MinValue)
            .ThenBy(w => w.Haron4 ?? double.MaxValue)
            .FirstOrDefault();

    /// <summary>調教日からレース日までの日数</summary>
    public static int DaysBefore(string chokyoDate, string raceDate) => Date8.Days(chokyoDate, raceDate);
}
