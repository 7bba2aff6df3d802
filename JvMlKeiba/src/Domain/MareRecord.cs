/*
 * Holds the start and win counts of a broodmare's racing career. It turns them into a short label
 * (ToS) and into a grouping band with a sort order (Band). Both methods check Known first. When
 * the record is not known, they fall back to the import origin. When it is known, a mare with no
 * starts at all is reported apart from one that ran without winning.
 */
using System.Globalization;

namespace JvMlKeiba.Domain;

/// <summary>1頭の繁殖馬の競走成績の要約。</summary>
public sealed class MareRecord
{
    /// <summary>中央競馬の出走数。</summary>
    public int JraRaces;

    /// <summary>中央競馬の勝数。</summary>
    public int JraWins;

    /// <summary>地方・海外の出走数。</summary>
    public int OtherRaces;

    /// <summary>
    /// Wins outside JRA are split into local and overseas, while OtherRaces holds one combined
    /// start count for both.
    /// </summary>
    public int ChihouWins;
    public int KaigaiWins;

    /// <summary>内容が取れていて、上の数は成績として意味がある（出走数が 0 は「走っていない」であって「知らない」とは違う）。</summary>
    public bool Known;

    /// <summary>成績の短い表示。</summary>
    public string ToS()
    {
        if (!Known)
        {
            // For an unknown record, an imported mare shows its country plus 産, using 外国 for a
            // code missing from Countries. A domestic mare shows nothing.
            return ImportSanchi == "" ? "" : (Countries.TryGetValue(ImportSanchi, out string? c) ? c : "外国") + "産";
        }
        if (JraRaces == 0 && OtherRaces == 0)
        {
            return "未出走";
        }
        var parts = new List<string>();
        if (JraRaces > 0)
        {
            // For example, 2 JRA wins and 1 local win give 中央2勝・地方1勝.
            parts.Add(JraWins > 0 ? "中央" + Wins(JraWins) : "中央未勝利");
        }
        if (ChihouWins > 0)
        {
            parts.Add("地方" + Wins(ChihouWins));
        }
        if (KaigaiWins > 0)
        {
            parts.Add("海外" + Wins(KaigaiWins));
        }
        // The list is empty only when the mare ran solely outside JRA and won nowhere.
        return parts.Count > 0 ? string.Join("・", parts) : "未勝利";
    }

    /// <summary>集計用の帯（見出しと並び順）。</summary>
    public (string Label, int Order)? Band()
    {
        if (!Known)
        {
            // Imported mares with unknown records get their own band, sorted after all the others.
            // Unknown domestic mares get no band.
            return ImportSanchi == "" ? null : ("輸入", 7);
        }
        if (JraRaces == 0 && OtherRaces == 0)
        {
            return ("未出走", 0);
        }
        // JRA wins take precedence. Non-JRA wins matter only when there are none, so 0 JRA wins
        // and 2 overseas wins fall in band order 2.
        return JraWins switch
        {
            >= 4 => ("中央4勝以上", 5),
            >= 2 => ("中央2〜3勝", 4),
            1 => ("中央1勝", 3),
            _ => ChihouWins + KaigaiWins > 0 ? ("地方・海外で勝利", 2) : ("未勝利", 1),
        };
    }

    /// <summary>産地が外国の略名か（3 字以下で、日本の市町村・都道府県名で終わらない）。</summary>
    public static bool IsForeignSanchi(string sanchi) =>
        !string.IsNullOrEmpty(sanchi)
        && sanchi.Length <= 3
        && !sanchi.EndsWith('町')
        && !sanchi.EndsWith('村')
        && !sanchi.EndsWith('市')
        && !sanchi.EndsWith('県')
        && !sanchi.EndsWith('道')
        && !sanchi.EndsWith('都')
        && !sanchi.EndsWith('府');

    private static string Wins(int n) => n.ToString(CultureInfo.InvariantCulture) + "勝";

    /// <summary>輸入馬の産地（国の略名）。国内産では空。</summary>
    public string ImportSanchi = "";

    /// <summary>
    /// Keys are the short country codes held in ImportSanchi.
    /// </summary>
    private static readonly Dictionary<string, string> Countries = new()
    {
        ["米"] = "米国", ["愛"] = "愛国", ["英"] = "英国", ["仏"] = "仏国", ["亜"] = "亜国",
        ["独"] = "独国", ["豪"] = "豪州", ["加"] = "加国", ["伯"] = "伯国", ["智"] = "智国", ["新"] = "NZ", ["伊"] = "伊国",
    };

    /// <summary>馬コードの先頭4桁（生年）が1984年より前か。</summary>
    public static bool BeforeChakudosu(string umaCode) =>
        umaCode.Length >= 4 && int.TryParse(umaCode.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int seisan) && seisan < 1984;
}
