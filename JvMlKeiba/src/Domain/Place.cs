/*
 * Wraps a two-character racecourse code and answers questions about it: display names come from
 * the static Names table, while IsOmote, TypeCode, IsJra and IsChihou classify the code by fixed
 * lists or by its numeric value. A null code reads as empty through Code, and every member except
 * the constructor goes through Code rather than _code. Choices builds the 01–10 list on first
 * access, names each entry through ToS, and caches it in _choices. ToI turns the code into an int,
 * either by parsing digits or by joining character codes.
 */
using System.Globalization;
using System.Linq;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// 開催場所コード
/// 01:札幌 02:函館 03:福島 04:新潟 05:東京 06:中山 07:中京 08:京都 09:阪神 10:小倉
public readonly struct Place
{
    private readonly string _code;
    public Place(string code) { _code = code; }
    /// <summary>
    /// A default-constructed Place has _code null, so this maps it to "" and an unset value behaves
    /// like an empty code.
    /// </summary>
    public string Code => _code ?? "";

    /// 表開催（04:新潟 05:東京 06:中山 07:中京 08:京都 09:阪神）
    public bool IsOmote
    {
        get { string c = Code; return c == "04" || c == "05" || c == "06" || c == "07" || c == "08" || c == "09"; }
    }

    /// <summary>
    /// Empty gives 0, and all-digit codes parse directly, so "05" gives 5. Other codes join each
    /// character's UTF-16 value written in decimal, so "A0" becomes "65" + "48" = "6548", which
    /// gives 6548.
    /// </summary>
    public int ToI
    {
        get
        {
            if (Code == "") return 0;
            if (VoUtil.IsAllDigits(Code) && Code != "") return VoUtil.ToInt(Code, 0);
            // 非数字混在時は全文字の文字コードの連結を数値変換
            string comps = string.Concat(Code.Select(c => ((int)c).ToString(CultureInfo.InvariantCulture)));
            return int.Parse(comps, CultureInfo.InvariantCulture);
        }
    }

    /// 主催者分類 0:表開催 1:裏開催 2:その他（地方・海外）
    public int TypeCode
    {
        get
        {
            // IsOmote is checked first, so 04–09 give 0. Then 01, 02, 03 and 10 give 1, and
            // anything else gives 2, including empty and letter codes such as "A0".
            if (IsOmote) return 0;
            string c = Code;
            return (c == "01" || c == "02" || c == "03" || c == "10") ? 1 : 2;
        }
    }

    /// <summary>
    /// Range 1..10 formatted with D2 yields "01".."10". OfCodes parses each back to 1..10 as the
    /// value and takes the name from ToS.
    /// </summary>
    public static ValueChoices Choices => _choices ??= Domain.ValueChoices.OfCodes(Enumerable.Range(1, 10).Select(i => i.ToString("D2", CultureInfo.InvariantCulture)), c => new Place(c).ToS());
    private static ValueChoices? _choices;

    /// コード → (和名, 略称)
    private static readonly Dictionary<string, (string Name, string Short)> Names = new()
    {
        ["01"] = ("札幌", "札"), ["02"] = ("函館", "函"), ["03"] = ("福島", "福"), ["04"] = ("新潟", "新"), ["05"] = ("東京", "東"),
        ["06"] = ("中山", "中"), ["07"] = ("中京", "名"), ["08"] = ("京都", "京"), ["09"] = ("阪神", "阪"), ["10"] = ("小倉", "小"),
        ["30"] = ("門別", "門"), ["35"] = ("盛岡", "盛"), ["36"] = ("水沢", "水"), ["42"] = ("浦和", "浦"), ["43"] = ("船橋", "船"),
        ["44"] = ("大井", "大"), ["45"] = ("川崎", "川"), ["46"] = ("金沢", "金"), ["47"] = ("笠松", "笠"), ["48"] = ("名古", "名"),
        ["50"] = ("園田", "園"), ["51"] = ("姫路", "姫"), ["54"] = ("高知", "高"), ["55"] = ("佐賀", "佐"), ["56"] = ("荒尾", "荒"),
        ["57"] = ("中津", "中"), ["58"] = ("札幌", "札"), ["59"] = ("函館", "函"), ["60"] = ("新潟", "新"), ["61"] = ("中京", "中"),
        ["A0"] = ("他外", "他外"), ["A2"] = ("日本", "日本"), ["A4"] = ("アメ", "アメ"), ["A6"] = ("イギ", "イギ"), ["A8"] = ("フラ", "フラ"),
        ["B0"] = ("イン", "イン"), ["B2"] = ("アイ", "アイ"), ["B4"] = ("ニュ", "ニュ"), ["B6"] = ("オー", "オー"), ["B8"] = ("カナ", "カナ"),
        ["C0"] = ("イタ", "イタ"), ["C2"] = ("ドイ", "ドイ"), ["C5"] = ("オマ", "オマ"), ["C6"] = ("イラ", "イラ"), ["C7"] = ("ア首", "ア首"),
        ["C8"] = ("シリ", "シリ"), ["D0"] = ("スウ", "スウ"), ["D2"] = ("ハン", "ハン"), ["D4"] = ("ポル", "ポル"), ["D6"] = ("ロシ", "ロシ"),
        ["D8"] = ("ウル", "ウル"), ["E0"] = ("ペル", "ペル"), ["E2"] = ("アル", "アル"), ["E4"] = ("ブラ", "ブラ"), ["E6"] = ("ベル", "ベル"),
        ["E8"] = ("トル", "トル"), ["F0"] = ("韓国", "韓国"), ["F1"] = ("中国", "中国"), ["F2"] = ("チリ", "チリ"), ["F8"] = ("パナ", "パナ"),
        ["G0"] = ("香港", "香港"), ["G2"] = ("スペ", "スペ"), ["H0"] = ("西独", "西独"), ["H2"] = ("南ア", "南ア"), ["H4"] = ("スイ", "スイ"),
        ["H6"] = ("モナ", "モナ"), ["H8"] = ("フィ", "フィ"), ["I0"] = ("プエ", "プエ"), ["I2"] = ("コロ", "コロ"), ["I4"] = ("チェ", "チェ"),
        ["I6"] = ("チェ", "チェ"), ["I8"] = ("スロ", "スロ"), ["J0"] = ("エク", "エク"), ["J2"] = ("ギリ", "ギリ"), ["J4"] = ("マレ", "マレ"),
        ["J6"] = ("メキ", "メキ"), ["J8"] = ("モロ", "モロ"), ["K0"] = ("パキ", "パキ"), ["K2"] = ("ポー", "ポー"), ["K4"] = ("パラ", "パラ"),
        ["K6"] = ("サウ", "サウ"), ["K8"] = ("キプ", "キプ"), ["L0"] = ("タイ", "タイ"), ["L2"] = ("ウク", "ウク"), ["L4"] = ("ベネ", "ベネ"),
        ["L6"] = ("ユー", "ユー"), ["L8"] = ("デン", "デン"), ["M0"] = ("シン", "シン"), ["M2"] = ("澳門", "澳門"), ["M4"] = ("墺", "墺"),
        ["M6"] = ("約", "約"), ["M8"] = ("華", "華"), ["N0"] = ("東独", "東独"), ["N2"] = ("巴林", "巴林"), ["N4"] = ("カザ", "カザ"),
        ["N6"] = ("毛里", "毛里"),
    };

    /// 和名（未定義なら Code）
    public string ToS() => Code == "" ? "" : (Names.TryGetValue(Code, out var v) ? v.Name : Code);

    /// 略称（未定義なら Code）
    public string ToShort() => Code == "" ? "" : (Names.TryGetValue(Code, out var v) ? v.Short : Code);

    /// 定義済みの値か。
    public bool HasValue => Code != "" && Find(out _, out _);

    /// <summary>
    /// On a miss, both outputs fall back to the code itself, the same fallback ToS and ToShort use.
    /// HasValue reads only the returned bool.
    /// </summary>
    private bool Find(out string name, out string shortName)
    {
        if (Names.TryGetValue(Code, out var v)) { name = v.Name; shortName = v.Short; return true; }
        name = Code; shortName = Code; return false;
    }

    /// 地方競馬場（コードが 10 より大きい数字）
    public bool IsChihou => VoUtil.IsAllDigits(Code) && VoUtil.ToInt(Code, 0) > 10;
    /// JRA競馬場（コードが 01-10 の数字）
    public bool IsJra
    {
        // Letter codes such as "A0" return false before parsing. Because the parsed number is
        // compared rather than the text, "1" and "010" also count as 1 and 10.
        get
        {
            if (!VoUtil.IsAllDigits(Code)) return false;
            int n = VoUtil.ToInt(Code, 0);
            return n >= 1 && n <= 10;
        }
    }

    /// SELECT 一覧（表開催/裏開催/地方・海外）
    public static ValueChoices TypeChoices { get; } = ValueChoices.Of([(0, "表開催"), (1, "裏開催"), (2, "地方・海外")]);

    /// JRA場コード一覧
    public static readonly string[] JraCodes = ["01", "02", "03", "04", "05", "06", "07", "08", "09", "10"];
}
