/*
 * Bundles a race-condition code and a grade code, both normalised once in the constructor, and
 * derives labels, badge colours, filter choices and numeric ranks from them. ToS and ToShort
 * resolve the condition code in a fixed order: newcomer/maiden codes first, then open class via
 * the grade, then numeric classes read as prize amounts. GradeRank and ClassRank combine into a
 * single sortable number. The static choice lists are built by constructing throwaway instances,
 * so they stay in step with GradeName, GradeRank and ToS.
 */
using System.Drawing;
using System.Linq;

namespace JvMlKeiba.Domain;

/// <summary>
/// 競走条件コードと競走条件別グレードコードを束ねた VO。
/// </summary>
public readonly struct Joken
{
    private readonly string _jouken;
    private readonly string _grade;

    /// <summary>グレード優先度の基準文字列。先頭ほど上位。</summary>
    private const string GradeOrder = "ABCDEFGHL";

    public Joken(string joukenCode, string gradeCode)
    {
        // Trimming here, and upper-casing the grade, let every later comparison use exact string
        // equality; a lowercase "a" grade still counts as G1.
        _jouken = (joukenCode ?? "").Trim();
        _grade = (gradeCode ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The ?? guards cover a default struct, whose fields are null because the constructor never
    /// ran.
    /// </summary>
    public string JokenCode => _jouken ?? "";
    public string GradeCode => _grade ?? "";

    /// <summary>競走条件カテゴリ (701 / 703 / 005 / 010 / 016 / a / b / c / 999 / null) を返す。</summary>
    public string AnalyticsKey
    {
        get
        {
            string j = JokenCode;
            string g = GradeCode;
            // Condition codes win over grade. "701" with grade "A" gives "701", and "005" with
            // grade "A" gives "005". "999" with grade "A" gives "a", because the grade is checked
            // before 999.
            if (j is "701" || j is "702") return "701";
            if (j is "703" or "005" or "010" or "016") return j;
            if (g == "A") return "a";
            if (g == "B") return "b";
            if (g == "C") return "c";
            if (j == "999") return "999";
            // Callers must expect null here, for example for condition "999"-less codes like "020"
            // with no A/B/C grade.
            return null!;
        }
    }

    /// <summary>
    /// Any non-zero numeric condition code produces a non-empty ToS, such as "900万円下", so HasValue
    /// is true for it even if the code is not one of the listed ones.
    /// </summary>
    public bool HasValue => ToS() != "";

    /// <summary>G1/G2/G3/重賞/特別/J・G1.../リステッド を日本語表記で返す。</summary>
    public string GradeName
    {
        get
        {
            switch (GradeCode)
            {
                case "A": return "G1";
                case "B": return "G2";
                case "C": return "G3";
                case "D": return "重賞";
                case "E": return "特別";
                case "F": return "J・G1";
                case "G": return "J・G2";
                case "H": return "J・G3";
                case "L": return "リステッド";
            }
            return "";
        }
    }
    /// <summary>
    /// 短縮表示用グレード名。<see cref="GradeName"/> から "特別" を省き、L は "L" に短縮する。
    /// </summary>
    public string GradeShort => GradeCode switch { "E" => "", "L" => "L", _ => GradeName };

    /// <summary>グレードのバッジ色 (G1 青 / G2 赤 / G3 緑 / 重賞・L グレー / 他 Empty)。</summary>
    public Color GradeBackColor => GradeCode switch
    {
        "A" or "F" => Color.FromArgb(31, 95, 180),
        "B" or "G" => Color.FromArgb(200, 50, 60),
        "C" or "H" => Color.FromArgb(46, 139, 87),
        "D" or "L" => Color.FromArgb(107, 114, 128),
        _ => Color.Empty
    };

    /// <summary>グレードが G1 (A) か。</summary>
    public bool IsG1 => GradeCode == "A";

    /// <summary>グレードが重賞 (G1/G2/G3/重賞/L/J・G1-3) か。</summary>
    public bool IsJushoOrListed
    {
        get
        {
            switch (GradeCode)
            {
                case "A": case "B": case "C": case "D":
                case "F": case "G": case "H": case "L":
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// True for every mapped grade, including "E" (特別), because it only checks that GradeName is
    /// non-empty.
    /// </summary>
    public bool IsTokubetsu => GradeName != null && GradeName != "";

    /// <summary>
    /// グレードの優先度を返す (大きいほど上位)。A→9 / B→8 / ... / L→1 / それ以外 0。
    /// </summary>
    public int GradeRank
    {
        get
        {
            // Only single-character grades are ranked; "" or a longer code gives 0.
            if (GradeCode.Length != 1) return 0;
            int i = GradeOrder.IndexOf(GradeCode[0]);
            // The rank is the position counted from the end of GradeOrder. "A" is index 0, so 9 −
            // 0 = 9; "E" gives 9 − 4 = 5; "L" gives 9 − 8 = 1; a letter not in the string gives 0.
            return i < 0 ? 0 : GradeOrder.Length - i;
        }
    }

    /// <summary>
    /// 競走の格を数値化した複合値 (大きいほど格上)。条件コード (701〜703 は 1〜3 に読み替え) に
    /// 100 を掛け、<see cref="GradeRank"/> を加える。
    /// </summary>
    public int ClassRank
    {
        get
        {
            int cls = JoukenToI;
            // Folding 701–703 into 1–3 places them below the numeric classes. "703" with no grade
            // gives 300, "016" gives 1600, and "999" with grade "A" gives 99900 + 9 = 99909.
            if (cls >= 701 && cls <= 703) cls -= 700;
            return cls * 100 + GradeRank;
        }
    }

    /// <summary>競走条件コードを整数に変換する (非数は 0)。</summary>
    public int JoukenToI => VoUtil.ToInt(JokenCode, 0);

    /// <summary>条件コードが 999 (オープン) なら true。</summary>
    public bool IsOpenClass => JokenCode == "999";

    public string ToS()
    {
        switch (JokenCode)
        {
            case "701": return "新馬";
            case "702": return "未出走";
            case "703": return "未勝利";
        }
        if (IsOpenClass)
        {
            // For open races, grade "E" (特別) and an unknown grade whose GradeName is empty both
            // fall back to the generic オープン label.
            if (GradeCode == "" || GradeCode == "E") return "オープン";
            string grade = GradeName;
            return grade == "" ? "オープン" : grade;
        }
        // The condition code is read as a prize ceiling in units of 100. "005" becomes 500 (1勝クラス)
        // and "016" becomes 1600 (3勝クラス). Any other number such as "009" becomes "900万円下". A
        // non-numeric code becomes 0, which gives an empty label.
        int price = VoUtil.ToInt(JokenCode, 0) * 100;
        switch (price)
        {
            case 0: return "";
            case 500: return "1勝クラス";
            case 1000: return "2勝クラス";
            case 1600: return "3勝クラス";
            default: return $"{price}万円下";
        }
    }

    /// <summary>短縮表示用の名称。オープンは G1/G2/.../リス/OP、条件クラスは 1勝/2勝/3勝/N万。</summary>
    public string ToShort()
    {
        // This mirrors ToS with abbreviated forms; keep the two switches aligned when adding
        // codes.
        switch (JokenCode)
        {
            case "701": return "新馬";
            case "702": return "未走";
            case "703": return "未勝";
        }
        if (IsOpenClass)
        {
            return GradeCode switch
            {
                "A" => "G1",
                "B" => "G2",
                "C" => "G3",
                "D" => "重賞",
                "F" => "JG1",
                "G" => "JG2",
                "H" => "JG3",
                "L" => "リス",
                _ => "OP",
            };
        }
        // The same prize reading as ToS. "010" becomes 1000 (2勝) and an unlisted "009" becomes
        // "900万".
        int price = VoUtil.ToInt(JokenCode, 0) * 100;
        switch (price)
        {
            case 0:    return "";
            case 500:  return "1勝";
            case 1000: return "2勝";
            case 1600: return "3勝";
            default:   return $"{price}万";
        }
    }

    /// <summary>
    /// グレード絞り込み用の選択肢 (値は <see cref="GradeRank"/>、末尾に未設定「なし」)。
    /// </summary>
    public static ValueChoices GradeChoices { get; } =
        ValueChoices.OrderedOf(
            GradeOrder.Select(g => ((double)new Joken("", g.ToString()).GradeRank, new Joken("", g.ToString()).GradeName))
                      .Append((0, "なし")));

    /// <summary>
    /// 条件絞り込み用の選択肢 (条件コード → <see cref="ToS"/> の日本語名)。
    /// </summary>
    public static ValueChoices CodeChoices { get; } =
        ValueChoices.OfCodes(
            new[] { "701", "702", "703", "005", "010", "016", "999" },
            c => new Joken(c, "").ToS());
}
