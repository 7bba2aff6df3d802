/*
 * Resolves named relative periods against a base date at search time, first as DateTime pairs and
 * then as yyyyMMdd strings. Dates, the empty name used for explicit dates, is not in All, so
 * IsKnown is false for it and Resolve returns null.
 */
namespace JvMlKeiba.Domain;

/// <summary>検索の期間の絞り込み。直近4週・今年・去年・過去3年・過去5年などは、
/// 日付を決め打ちせず基準日から検索の時点で求める</summary>
public static class SearchPeriod
{
    public const string Dates = "";
    public const string FourWeeks = "直近4週";
    public const string ThisYear = "今年";
    public const string LastYear = "去年";
    public const string Years3 = "過去3年";
    public const string Years5 = "過去5年";

    public const int FourWeeksDays = 28;

    public static readonly IReadOnlyList<string> All =
        [FourWeeks, ThisYear, LastYear, Years3, Years5];

    public static bool IsKnown(string? name) => name != null && All.Contains(name);

    /// <summary>名前の期間を、基準日 baseDate から日付に直す。名前の期間でないときは null</summary>
    public static (DateTime From, DateTime To)? Resolve(string? name, DateTime baseDate)
    {
        // Time of day is dropped, and every range ends on the base day except LastYear.
        var today = baseDate.Date;
        switch (name)
        {
            // Counts both ends: the base day minus 27 days through the base day makes 28 days.
            case FourWeeks: return (today.AddDays(-FourWeeksDays + 1), today);
            case ThisYear: return (new DateTime(today.Year, 1, 1), today);
            case LastYear: return (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31));
            // Starting one day after the same date three years back keeps the span at exactly
            // three years.
            case Years3: { var f = today.AddYears(-3); return (f.AddDays(1), today); }
            case Years5: { var f = today.AddYears(-5); return (f.AddDays(1), today); }
            default: return null;
        }
    }

    /// <summary>期間の名前を8桁の日付（yyyyMMdd）に直す</summary>
    public static (string From, string To)? Resolve8(string? name, DateTime baseDate) =>
        Resolve(name, baseDate) is { } r ? (Date8.ToDate8(r.From), Date8.ToDate8(r.To)) : null;
}
