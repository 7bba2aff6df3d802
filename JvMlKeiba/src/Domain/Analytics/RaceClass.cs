/*
 * Builds a class label from an age group picked by the type code and a suffix picked by the
 * condition or grade code, returning null for any combination without a label.
 */
namespace JvMlKeiba.Domain.Analytics;

/// <summary>競走種別・条件・グレードからクラス名を求める。</summary>
public static class RaceClass
{
    private const string Age2 = "2歳", Age3 = "3歳", Age3Up = "3歳以上および4歳以上";

    private static readonly (string Age, string[] Suffixes)[] SuffixesByAge =
    [
        (Age3Up, ["1勝", "2勝", "3勝", "オープン", "G3/G2", "G1"]),
        (Age3, ["新馬", "未勝利", "1勝", "オープン", "G3/G2", "G1"]),
        (Age2, ["新馬", "未勝利", "1勝", "オープン", "G3/G2", "G1"]),
    ];

    /// <summary>
    /// Holds all 18 labels Of can return, grouped by age in the order above.
    /// </summary>
    public static readonly IReadOnlyList<string> DisplayOrder =
        SuffixesByAge.SelectMany(a => a.Suffixes.Select(s => a.Age + s)).ToArray();

    public static string? Of(string? shubetsuCode, string? joukenCode, string? gradeCode)
    {
        if (string.IsNullOrEmpty(shubetsuCode) || string.IsNullOrEmpty(joukenCode)) return null;
        var age = shubetsuCode!.PadLeft(2, '0') switch
        {
            "11" => Age2, "12" => Age3, "13" => Age3Up, _ => null,
        };
        if (age is null) return null;
        string? suffix;
        // Condition "999" takes its suffix from the grade instead: grade "B" with type "13" gives
        // "3歳以上および4歳以上G3/G2".
        if (joukenCode == "999")
        {
            suffix = (gradeCode ?? "") switch
            {
                "E" or "L" => "オープン", "B" or "C" => "G3/G2", "A" => "G1", _ => null,
            };
        }
        else
        {
            // Some suffixes fit only certain ages: "010" with type "13" gives "3歳以上および4歳以上2勝", but
            // with type "11" gives null.
            suffix = joukenCode switch
            {
                "701" => age != Age3Up ? "新馬" : null,
                "703" => age != Age3Up ? "未勝利" : null,
                "005" => "1勝",
                "010" => age == Age3Up ? "2勝" : null,
                "016" => age == Age3Up ? "3勝" : null,
                _ => null,
            };
        }
        return suffix is null ? null : age + suffix;
    }
}
