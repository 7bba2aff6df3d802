/*
 * Wraps a race-type code combining breed (サラ/アラ/障害) and age bracket. ToS gives the full name,
 * ToShort gives only the age bracket, and HasValue and the age predicates are derived from the raw
 * code.
 */
namespace JvMlKeiba.Domain;

public readonly struct Shubetsu
{
    private readonly string _code;

    public Shubetsu(string code) => _code = code;

    public string Code => _code ?? "";
    /// <summary>Code が定義済み値のいずれかなら true。</summary>
    public bool HasValue => ToS() != "";

    public string ToS()
    {
        switch (Code)
        {
            case "11": return "サラ系2歳";
            case "12": return "サラ系3歳";
            case "13": return "サラ系3歳上";
            case "14": return "サラ系4歳上";
            case "18": return "障害3歳上";
            case "19": return "障害4歳上";
            case "21": return "アラ系2歳";
            case "22": return "アラ系3歳";
            case "23": return "アラ系3歳上";
            case "24": return "アラ系4歳上";
        }
        // Any unlisted code, such as "15", gives an empty string, which also makes HasValue false.
        return "";
    }

    /// <summary>Code が 2 歳 (サラ 11 / アラ 21) なら true。</summary>
    public bool Is2sai => Code == "11" || Code == "21";

    /// <summary>Code が 3 歳 (サラ 12 / アラ 22) なら true。</summary>
    public bool Is3sai => Code == "12" || Code == "22";

    /// <summary>出走種別名を表示用に短縮する (例: "サラ系3歳上"→"3歳上"、未知コードは "")。</summary>
    public string ToShort()
    {
        switch (Code)
        {
            case "11": case "21": return "2歳";
            case "12": case "22": return "3歳";
            // Steeplechase code 18 shares 3歳上 with the flat codes, and 19 shares 4歳上, so the short
            // form drops the breed/steeplechase distinction.
            case "13": case "23": case "18": return "3歳上";
            case "14": case "24": case "19": return "4歳上";
        }
        return "";
    }
}
