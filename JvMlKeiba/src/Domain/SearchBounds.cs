/*
 * Turns a birth date or birth year into the earliest race date worth searching, a set number of
 * years later, as yyyyMMdd, with "" meaning no lower bound; Later combines two such bounds.
 */
namespace JvMlKeiba.Domain;

/// <summary>生年月日・生年から何年後を検索期間の下限にするか（騎手15年、調教師25年、繁殖牝馬2年）。
/// 生年月日・生年が分からないときは空（下限なし）</summary>
public static class SearchDateFloor
{
    public const int KishuYears = 15;
    public const int ChokyoshiYears = 25;
    public const int HanshokuYears = 2;

    public static string FromBirthDate(string birthDate, int years)
    {
        return Date8.TryParse(birthDate ?? "", out var d) ? Date8.ToDate8(d.AddYears(years)) : "";
    }

    public static string FromBirthYear(string birthYear, int years)
    {
        // Only unsigned digits count, and years up to 1800 are treated as unknown; the result is
        // January 1 of the later year.
        return int.TryParse(birthYear ?? "", System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var y) && y > 1800
            ? (y + years).ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + "0101" : "";
    }

    public static string Later(string a, string b)
    {
        if (!string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b))
            return string.CompareOrdinal(a, b) < 0 ? b : a;
        return string.IsNullOrEmpty(a) ? b ?? "" : a;
    }
}
