/*
 * Wraps a track/course code and derives names, surface type, direction, badge colours and column
 * prefixes from it. A single private lookup, Find, holds every code's full name, type, short type
 * and direction. Each property calls Find afresh and keeps only the output it needs, so adding a
 * code there updates every property at once. TypeCode turns the type name into 0–3, and that
 * number drives the badge colour.
 */
using System.Drawing;
using System.Linq;

namespace JvMlKeiba.Domain;

public readonly struct Track
{
    private readonly string _code;

    public Track(string code) => _code = code;

    public string Code => _code ?? "";

    /// <summary>
    /// The turf defaults are set before the switch, so turf cases only assign name and direction.
    /// The default branch clears every output to "" and returns false, which is what HasValue
    /// relies on.
    /// </summary>
    private bool Find(out string name, out string type, out string shortName, out string direction)
    {
        type = "芝"; shortName = "芝"; direction = "";
        switch (Code)
        {
            case "10": name = "芝（直線）"; direction = "直線"; return true;
            case "11": name = "芝（左回り）"; direction = "左回り"; return true;
            case "12": name = "芝（左回り・外回り）"; direction = "左回り"; return true;
            case "13": name = "芝（左回り・内－外回り）"; direction = "左回り"; return true;
            case "14": name = "芝（左回り・外－内回り）"; direction = "左回り"; return true;
            case "15": name = "芝（左回り・内２周）"; direction = "左回り"; return true;
            case "16": name = "芝（左回り・外２周）"; direction = "左回り"; return true;
            case "17": name = "芝（右回り）"; direction = "右回り"; return true;
            case "18": name = "芝（右回り・外回り）"; direction = "右回り"; return true;
            case "19": name = "芝（右回り・内－外回り）"; direction = "右回り"; return true;
            case "20": name = "芝（右回り・外－内回り）"; direction = "右回り"; return true;
            case "21": name = "芝（右回り・内２周）"; direction = "右回り"; return true;
            case "22": name = "芝（右回り・外２周）"; direction = "右回り"; return true;
            case "23": name = "ダート（左回り）"; type = "ダート"; shortName = "ダ"; direction = "左回り"; return true;
            case "24": name = "ダート（右回り）"; type = "ダート"; shortName = "ダ"; direction = "右回り"; return true;
            case "25": name = "ダート（左回り・内回り）"; type = "ダート"; shortName = "ダ"; direction = "左回り"; return true;
            case "26": name = "ダート（右回り・外回り）"; type = "ダート"; shortName = "ダ"; direction = "右回り"; return true;
            case "27": name = "サンド（左回り）"; type = "サンド"; shortName = "サ"; direction = "左回り"; return true;
            case "28": name = "サンド（右回り）"; type = "サンド"; shortName = "サ"; direction = "右回り"; return true;
            case "29": name = "ダート（直線）"; type = "ダート"; shortName = "ダ"; direction = "直線"; return true;
            case "51": name = "障害（芝・襷）"; type = "障害"; shortName = "障"; direction = "芝・襷"; return true;
            case "52": name = "障害（芝・ダート）"; type = "障害"; shortName = "障"; direction = "芝・ダート"; return true;
            case "53": name = "障害（芝・左）"; type = "障害"; shortName = "障"; direction = "芝・左"; return true;
            case "54": name = "障害（芝）"; type = "障害"; shortName = "障"; direction = "芝"; return true;
            case "55": name = "障害（芝・外回り）"; type = "障害"; shortName = "障"; direction = "芝"; return true;
            case "56": name = "障害（芝・外－内回り）"; type = "障害"; shortName = "障"; direction = "芝"; return true;
            case "57": name = "障害（芝・内－外回り）"; type = "障害"; shortName = "障"; direction = "芝"; return true;
            case "58": name = "障害（芝・内２周以上）"; type = "障害"; shortName = "障"; direction = "芝"; return true;
            case "59": name = "障害（芝・外２周以上）"; type = "障害"; shortName = "障"; direction = "芝"; return true;
            default: name = ""; type = ""; shortName = ""; direction = ""; return false;
        }
    }

    public bool HasValue => Find(out _, out _, out _, out _);
    public string ToS() { Find(out var name, out _, out _, out _); return name; }
    public string Detail
    {
        get
        {
            string n = ToS();
            // Detail takes the text inside the full-width parentheses: "芝（左回り・外回り）" becomes
            // "左回り・外回り". A code with no name gives "".
            int i = n.IndexOf('（');
            return i < 0 ? "" : n.Substring(i + 1).TrimEnd('）');
        }
    }
    /// <summary>コード 11/17 で対象の競馬場なら Detail に「・内回り」を付与する。</summary>
    public string DetailAt(Place place)
    {
        switch (Code)
        {
            case "11": case "17":
                // Only plain left/right turf codes 11 and 17 are qualified. Code "11" at place
                // "04" yields "左回り・内回り", while other places or codes return Detail unchanged.
                if (System.Array.IndexOf(UchiSotoPlaces, place.Code) >= 0) return Detail + "・内回り";
                break;
        }
        return Detail;
    }
    /// <summary>
    /// Place codes whose code-11/17 courses get the 内回り suffix in DetailAt.
    /// </summary>
    private static readonly string[] UchiSotoPlaces = { "04", "06", "08", "09" };
    public string TypeName { get { Find(out _, out var t, out _, out _); return t; } }
    public string TypeShort { get { Find(out _, out _, out var s, out _); return s; } }
    public string Direction { get { Find(out _, out _, out _, out var d); return d; } }
    /// <summary>
    /// Takes the first character of Direction: "左回り" becomes "左", "直線" becomes "直", and the
    /// steeplechase "芝・襷" becomes "芝".
    /// </summary>
    public string DirectionShort => Direction is { Length: > 0 } d ? d.Substring(0, 1) : "";
    public bool IsChokusen => Direction == "直線";
    /// <summary>コース種別に応じた列名の接頭辞 (shiba/dirt/shougai)。</summary>
    public string ColumnPrefix => IsDirt ? "dirt" : (IsShogai ? "shougai" : "shiba");

    public bool IsShiba => TypeName == "芝";
    public bool IsDirt => TypeName == "ダート";
    public bool IsShogai => TypeName == "障害";
    /// <summary>
    /// Sand, steeplechase and unknown tracks map to TypeCode 2 or 3, so they get Color.Empty.
    /// </summary>
    public System.Drawing.Color BadgeBackColor => BadgeBackColorOf(TypeCode);
    /// <summary>TypeCode (0 芝 / 1 ダート / 2 障害) に対応するバッジ色。0/1 以外は Empty。</summary>
    public static System.Drawing.Color BadgeBackColorOf(int typeCode) => typeCode switch
    {
        0 => System.Drawing.Color.FromArgb(63, 155, 79),   // 芝 = 緑
        1 => System.Drawing.Color.FromArgb(176, 125, 79),  // ダート = 茶
        _ => System.Drawing.Color.Empty,
    };
    /// <summary>
    /// White text is used only on a coloured badge; an empty badge falls back to the system window
    /// text colour.
    /// </summary>
    public System.Drawing.Color BadgeTextColor => BadgeBackColor.IsEmpty ? SystemColors.WindowText : Color.White;
    /// <summary>「外回り」系のコースかを判定する。</summary>
    public bool IsOuter => Code switch
    {
        "12" or "22" or "16" or "26" or "18" or "55" or "59" => true,
        _ => false
    };
    /// <summary>1=外(12/22/16/26/18/55/59), 0=それ以外。</summary>
    public int UchiSoto => IsOuter ? 1 : 0;
    /// <summary>芝=0 / ダート=1 / 障害=2 / その他=3。</summary>
    public int TypeCode
    {
        get
        {
            // TypeCode is the index in TypeNames. "サンド" and the empty name of an unknown code are
            // not in the array, so both give 3.
            int idx = System.Array.IndexOf(TypeNames, TypeName);
            return idx < 0 ? 3 : idx;
        }
    }
    private static readonly string[] TypeNames = { "芝", "ダート", "障害" };
    /// <summary>
    /// The choice values are the TypeCode indexes 0, 1 and 2, so a filter value compares directly
    /// against TypeCode.
    /// </summary>
    public static ValueChoices TypeChoices { get; } = ValueChoices.Of(TypeNames.Select((n, i) => ((double)i, n)));
}
