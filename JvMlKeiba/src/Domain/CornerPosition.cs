/*
 * Turns a corner order string into per-horse points and supplies the colors used to draw them.
 * Parse walks the string once, keeping a running gap that each separator raises before the next
 * horse or bracketed group is emitted. ByUmaban picks one corner's string from a list of
 * CornerOrder records and indexes Parse's output by horse number. CourseBadge and ChipColors hold
 * badge text and color choices, with CourseBadge falling back to ChipColors.Neutral when a track
 * defines no badge background.
 */
using System.Collections.Generic;
using System.Drawing;

using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// Diff is the accumulated gap from the front of the order. InnerOrder is the 1-based position
/// inside a bracketed group and AbreastCount is the group size; both are 1 for a horse outside
/// brackets.
/// </summary>
public readonly record struct CornerPoint(int Umaban, double Diff, int InnerOrder, int AbreastCount);

/// <summary>
/// コーナー順位文字列の解析。馬番の間の区切りで先頭からの差を積み上げる:
/// 区切りなし・「,」が DiffMin、「-」が DiffMid、「=」が DiffMuch。
/// 「(a,b,c)」は横並びで、括弧内の順に InnerOrder を 1 から振る。
/// </summary>
public static class CornerPosition
{
    public const double DiffMin = 1.5;  // 「,」・区切りなしの差
    public const double DiffMid = 3.0;  // 「-」の差
    public const double DiffMuch = 6.0; // 「=」の差

    /// <summary>
    /// Uses a single pass with a cursor i: before every item except the first, a separator is read
    /// and added to diff, then the item is either a bracketed group or one number. Example
    /// "1,2-(3,4)=5" gives 1 at 0, 2 at 1.5, 3 and 4 at 4.5 with InnerOrder 1 and 2 of 2, and 5 at
    /// 10.5. Null or empty input gives an empty list.
    /// </summary>
    public static List<CornerPoint> Parse(string? juni)
    {
        var list = new List<CornerPoint>();
        var s = juni ?? "";
        // Everything after the first run of three spaces is dropped, then the remaining single
        // spaces are removed so they never act as separators.
        var idx = s.IndexOf("   ", System.StringComparison.Ordinal);
        if (idx >= 0) s = s[..idx];
        s = s.Replace(" ", "");
        int i = 0;
        double diff = 0;
        bool first = true;
        while (i < s.Length)
        {
            if (!first)
            {
                // An item directly after another with no separator still adds DiffMin but does not
                // consume the character, so that character is then read as the next item.
                char sep = s[i];
                if (sep == ',') { diff += DiffMin; i++; }
                else if (sep == '-') { diff += DiffMid; i++; }
                else if (sep == '=') { diff += DiffMuch; i++; }
                else { diff += DiffMin; }
                // A trailing separator ends parsing without adding a point.
                if (i >= s.Length) break;
            }
            first = false;
            if (s[i] == '(')
            {
                i++;
                var nums = new List<int>();
                string cur = "";
                // Inside brackets only digits and commas matter; other characters are skipped, and
                // a missing ')' just runs to the end of the string.
                while (i < s.Length && s[i] != ')')
                {
                    char ch = s[i++];
                    if (char.IsAsciiDigit(ch)) cur += ch;
                    else if (ch == ',' && cur != "")
                    {
                        nums.Add(int.Parse(cur, System.Globalization.CultureInfo.InvariantCulture));
                        cur = "";
                    }
                }
                if (cur != "") nums.Add(int.Parse(cur, System.Globalization.CultureInfo.InvariantCulture));
                for (int k = 0; k < nums.Count; k++)
                    list.Add(new CornerPoint(nums[k], diff, k + 1, nums.Count));
                // Steps past ')'; if the bracket was never closed this moves i beyond the end and
                // the outer loop exits.
                i++;
            }
            else
            {
                // A leading '*' is skipped before the number.
                if (s[i] == '*') i++;
                string cur = "";
                while (i < s.Length && char.IsAsciiDigit(s[i])) cur += s[i++];
                // When no digits follow, any character other than a bracket or separator is
                // skipped so the loop always advances; those four are left for the next pass to
                // handle in the separator step.
                if (cur != "") list.Add(new CornerPoint(int.Parse(cur, System.Globalization.CultureInfo.InvariantCulture), diff, 1, 1));
                else if (i < s.Length && s[i] is not ('(' or ',' or '-' or '=')) i++;
            }
        }
        return list;
    }

    /// <summary>
    /// If several records share the requested corner, the last one wins. A null list is treated as
    /// empty and a blank string gives an empty dictionary. A horse number that appears twice keeps
    /// its later point.
    /// </summary>
    public static Dictionary<int, CornerPoint> ByUmaban(IReadOnlyList<CornerOrder> orders, int corner)
    {
        var result = new Dictionary<int, CornerPoint>();
        string? juni = null;
        foreach (var o in orders ?? System.Array.Empty<CornerOrder>())
            if (o.Corner == corner) juni = o.Juni;
        if (string.IsNullOrWhiteSpace(juni)) return result;
        foreach (var p in Parse(juni)) result[p.Umaban] = p;
        return result;
    }

    /// <summary>馬場(芝・ダート)別の地色。</summary>
    public static Color FieldColor(Track track) => track.IsDirt ? Color.SandyBrown : Color.LimeGreen;
    public static Color GridColor(Track track) => track.IsDirt ? Color.BurlyWood : Color.LightGreen;

    /// <summary>着順マーカーの文字色。黒で統一する。</summary>
    public static Color MarkerInk => Color.Black;

    /// <summary>
    /// Places 1 to 3 get their own colors; any other value, including 0 or a negative, gets white.
    /// </summary>
    public static Color MarkerColor(int chakujun) => chakujun switch
    {
        1 => Color.Yellow,
        2 => Color.LightBlue,
        3 => Color.Tan,
        _ => Color.White,
    };
}

/// <summary>コースバッジ。</summary>
public static class CourseBadge
{
    public static string Text(Race race) => race.CourseSummary;

    /// <summary>背景色: 馬場ごとの色(Track の定義)。未定義の馬場は中立色。</summary>
    public static Color Back(Track track) => track.BadgeBackColor.IsEmpty ? ChipColors.Neutral : track.BadgeBackColor;

    /// <summary>文字色: 馬場の色に添えたテキスト色(Track の定義)。</summary>
    public static Color Fore(Track track) => track.BadgeTextColor;
}

/// <summary>チップの配色ルール。</summary>
public static class ChipColors
{
    /// <summary>中立色。</summary>
    public static Color Neutral => Theme.Pick(Color.FromArgb(228, 231, 235), Color.FromArgb(58, 63, 71));

    /// <summary>強調色。</summary>
    public static Color Accent => Theme.Pick(Color.FromArgb(255, 227, 153), Color.FromArgb(90, 74, 26));

    /// <summary>薄色。</summary>
    public static Color Dim => Theme.Pick(Color.FromArgb(96, 102, 112), Color.FromArgb(168, 174, 184));

    /// <summary>文字色(白)。</summary>
    public static Color OnGrade => Color.White;
}
