/*
 * Wraps fixed-width code strings from race and horse records in small read-only structs that check
 * them and turn them into display text or numbers. Each constructor stores the code, mostly
 * trimmed, and the accessors fall back through `_code ?? ""`, so a default-initialized struct
 * behaves like an empty code. Unknown or malformed codes give an empty string, 0 or null instead
 * of throwing. Several types expose a Choices list built by running each listed code through the
 * type's own display method, so the list and the display stay in step.
 */
using System;
using System.Globalization;
using System.Linq;

namespace JvMlKeiba.Domain
{
    /// <summary>数字文字列の判定と整数変換。</summary>
    internal static class VoText
    {
        public static bool IsDigits(string s) => VoUtil.IsAllDigits(s);
        /// <summary>
        /// NumberStyles.None rejects signs and surrounding whitespace, and any failure, including
        /// overflow, yields 0, so a result of 0 cannot be told apart from bad input.
        /// </summary>
        public static int ToInt(string s) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>性別。1=牡 2=牝 3=騙、0=不明。</summary>
    public readonly struct Sex
    {
        private readonly string _code;
        public Sex(string? code) { _code = (code ?? "").Trim(); }
        public string Code => _code ?? "";

        public string ToS() => Code switch { "1" => "牡", "2" => "牝", "3" => "騙", _ => "" };
        /// <summary>
        /// Unlike ToS, the long form also labels code "0".
        /// </summary>
        public string ToLong() => Code switch { "1" => "牡馬", "2" => "牝馬", "3" => "騙馬", "0" => "不明", _ => "" };
        public bool IsHinba => Code == "2";
        /// <summary>
        /// Non-numeric codes give 0, the same value as the unknown code.
        /// </summary>
        public int ToI => VoText.ToInt(Code);
        /// <summary>入力選択肢(コード → 表示)。</summary>
        public static ValueChoices Choices { get; } = ValueChoices.OfCodes(new[] { "1", "2", "3" }, c => new Sex(c).ToS());
    }

    /// <summary>東西。1=東 2=西 3=地 4=招、0=なし。</summary>
    public readonly struct Touzai
    {
        private readonly string _code;
        public Touzai(string? code) { _code = (code ?? "").Trim(); }
        public string Code => _code ?? "";

        public string ToS() => Code switch { "1" => "東", "2" => "西", "3" => "地", "4" => "招", _ => "" };
        /// <summary>
        /// Code "0" has a label only in the long form, and Choices uses ToLong, so "0" appears
        /// there with a label.
        /// </summary>
        public string ToLong() => Code switch { "1" => "関東", "2" => "関西", "3" => "地方", "4" => "招待", "0" => "なし", _ => "" };
        public int ToI => VoText.ToInt(Code);
        /// <summary>入力選択肢(コード → 表示)。</summary>
        public static ValueChoices Choices { get; } = ValueChoices.OfCodes(new[] { "1", "2", "3", "4", "0" }, c => new Touzai(c).ToLong());
    }

    /// <summary>馬齢。有効=1~30 の数値。</summary>
    public readonly struct Barei
    {
        private readonly string _code;
        public Barei(string? code) { _code = (code ?? "").Trim(); }
        /// <summary>
        /// Both checks are needed because ToInt maps bad text to 0; the range test then rejects 0
        /// and anything above 30, so "31" and "" both count as no value.
        /// </summary>
        public bool HasValue { get { var s = _code ?? ""; return VoText.IsDigits(s) && ToI is >= 1 and <= 30; } }
        public int ToI => VoText.ToInt(_code ?? "");
        public string ToS() => HasValue ? ToI.ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>毛色。コード 01~11。</summary>
    public readonly struct Keiro
    {
        private readonly string _code;
        public Keiro(string? code) { _code = (code ?? "").Trim(); }
        public string Code => _code ?? "";

        /// <summary>
        /// Codes must be in the two-digit zero-padded form, so "1" does not match "01"; ToI still
        /// parses "01" as 1.
        /// </summary>
        public string ToS() => Code switch
        {
            "01" => "栗毛", "02" => "栃栗毛", "03" => "鹿毛", "04" => "黒鹿毛", "05" => "青鹿毛",
            "06" => "青毛", "07" => "芦毛", "08" => "栗粕毛", "09" => "鹿粕毛", "10" => "青粕毛", "11" => "白毛",
            _ => "",
        };
        public int ToI => VoText.ToInt(Code);
        /// <summary>入力選択肢(コード → 表示)。</summary>
        public static ValueChoices Choices { get; } = ValueChoices.OfCodes(Enumerable.Range(1, 11).Select(i => i.ToString("D2", CultureInfo.InvariantCulture)), c => new Keiro(c).ToS());
    }

    /// <summary>馬記号コード。</summary>
    public readonly struct UmaKigou
    {
        private readonly string _code;
        public UmaKigou(string? code) { _code = (code ?? "").Trim(); }
        public string Code => _code ?? "";

        /// <summary>
        /// Each code maps to a long label and a short heading label. Codes not in the table,
        /// including gaps such as "13", produce empty text from both ToS and ToShort.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (string Long, string Short)> Map = new()
        {
            ["00"] = ("", ""),
            ["01"] = ("(抽)", ""),
            ["02"] = ("[抽]", ""),
            ["03"] = ("(父)", ""),
            ["04"] = ("(市)", ""),
            ["05"] = ("(地)", "(地)"),
            ["06"] = ("(外)", ""),
            ["07"] = ("(父)(抽)", ""),
            ["08"] = ("(父)(市)", ""),
            ["09"] = ("(父)(地)", "(地)"),
            ["10"] = ("(市)(地)", "(地)"),
            ["11"] = ("(外)(地)", "(地)"),
            ["12"] = ("(父)(市)(地)", "(地)"),
            ["15"] = ("(招)", "[招]"),
            ["16"] = ("(招)(外)", "[招]"),
            ["17"] = ("(招)(父)", "[招]"),
            ["18"] = ("(招)(市)", "[招]"),
            ["19"] = ("(招)(父)(市)", "[招]"),
            ["20"] = ("(父)(外)", ""),
            ["21"] = ("[地]", "[地]"),
            ["22"] = ("(外)[地]", "[地]"),
            ["23"] = ("(父)[地]", "[地]"),
            ["24"] = ("(市)[地]", "[地]"),
            ["25"] = ("(父)(市)[地]", "[地]"),
            ["26"] = ("[外]", "[外]"),
            ["27"] = ("(父)[外]", "[外]"),
            ["31"] = ("(持)", ""),
            ["40"] = ("(父)(外)(地)", "(地)"),
            ["41"] = ("(父)(外)[地]", "[地]"),
        };

        public string ToS() => Map.TryGetValue(Code, out var v) ? v.Long : "";
        public string ToShort() => Map.TryGetValue(Code, out var v) ? v.Short : "";
        public int ToI => VoText.ToInt(Code);
        /// <summary>入力選択肢(コード → 表示)。</summary>
        public static ValueChoices Choices { get; } = ValueChoices.OfCodes(Map.Keys.OrderBy(k => k, StringComparer.Ordinal), c => Map[c].Long is { Length: > 0 } s ? s : "なし");

        /// <summary>見出しの表示候補(重複を除く。空は含めない)。</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Shorts { get; } =
            Map.Values.Select(v => v.Short).Where(s => s != "").Distinct().ToArray();
    }

    /// <summary>ブリンカー使用区分。1=使用。</summary>
    public readonly struct Blinker
    {
        private readonly string _code;
        /// <summary>
        /// Unlike the other codes, this one is not trimmed, so only exactly "1" counts as blinker
        /// use.
        /// </summary>
        public Blinker(string? code) { _code = code ?? ""; }
        public string Code => _code ?? "";
        public bool IsBlinker => _code == "1";
    }

    /// <summary>走破タイム。4桁 m:ss.s(例 2045→2:04.5)。0000・9999 は無効。</summary>
    public readonly struct Time
    {
        private readonly string _code;
        public Time(string? code) { _code = (code ?? "").Trim(); }
        public string Code => _code ?? "";
        /// <summary>
        /// A value is valid only when it has exactly four characters, passes IsDigits and is not
        /// one of the two sentinel values. Otherwise every other member returns 0 or "".
        /// </summary>
        public bool HasValue => Code.Length == 4 && VoText.IsDigits(Code) && Code != "0000" && Code != "9999";
        /// <summary>
        /// "2045" gives Minutes 2, Secs 4 and Tenths 5, so ToSec is 124.5, ToI is 1245 tenths of a
        /// second, and ToS prints "2:04.5".
        /// </summary>
        public int Minutes => HasValue ? Code[0] - '0' : 0;
        public int Secs => HasValue ? VoText.ToInt(Code.Substring(1, 2)) : 0;
        public int Tenths => HasValue ? Code[3] - '0' : 0;
        public double ToSec => HasValue ? Minutes * 60 + Secs + Tenths / 10.0 : 0;
        public int ToI => HasValue ? (Minutes * 60 + Secs) * 10 + Tenths : 0;
        public string ToS() => HasValue ? $"{Minutes}:{Secs:D2}.{Tenths}" : "";
    }

    /// <summary>ハロンタイム。3桁 ss.s(例 345→34.5)。000・999 は無効。</summary>
    public readonly struct Haron
    {
        private readonly string _code;
        public Haron(string? code) { _code = (code ?? "").Trim(); }
        public string Code => _code ?? "";
        /// <summary>
        /// The first two characters are whole seconds and the last is tenths, so "345" gives ToSec
        /// 34.5 and ToS "34.5".
        /// </summary>
        public bool HasValue => Code.Length == 3 && VoText.IsDigits(Code) && Code != "000" && Code != "999";
        public double ToSec => HasValue ? VoText.ToInt(Code.Substring(0, 2)) + (Code[2] - '0') / 10.0 : 0;
        public string ToS() => HasValue ? $"{VoText.ToInt(Code.Substring(0, 2)):D2}.{Code[2]}" : "";
    }

    /// <summary>タイム差。符号+3桁(0.1秒単位)。9999 は無効。</summary>
    public readonly struct TimeDiff
    {
        private readonly string _code;
        public TimeDiff(string? code) { _code = (code ?? "").Trim(); }
        public string Code => _code ?? "";
        /// <summary>
        /// The code must be four characters in total, either a sign plus three digits or four
        /// unsigned digits; "9999" is rejected before the digit check.
        /// </summary>
        public bool HasValue { get { var s = Code; if (s.Length != 4) return false; if (s == "9999") return false; var h = s[0]; var body = h is '+' or '-' ? s.Substring(1) : s; return VoText.IsDigits(body); } }

        /// <summary>
        /// Returns empty when there is no sign. The `is '+' or '-'` is a single pattern on s[0], so
        /// HasValue guards both alternatives.
        /// </summary>
        private string Sign { get { var s = Code; return HasValue && s[0] is '+' or '-' ? s.Substring(0, 1) : ""; } }
        private int Abs => HasValue ? VoText.ToInt(Sign == "" ? Code : Code.Substring(1)) : 0;
        /// <summary>
        /// "-012" gives Abs 12 and ToF -1.2. An unsigned "0012" parses all four digits to 12,
        /// giving ToF 1.2.
        /// </summary>
        public double? ToF => HasValue ? (Sign == "-" ? -Abs : Abs) / 10.0 : null;
        /// <summary>
        /// Unsigned values are shown with a '+', so "0012" becomes "+1.2" and a zero difference
        /// becomes "+0.0".
        /// </summary>
        public string ToS() => HasValue ? (Sign == "" ? "+" : Sign) + (Abs / 10.0).ToString("0.0", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>着差。A=頭、D=同着、H=ハナ、K=クビ、T=大差、Z=10、数字 1~3 桁は分数表記に整形する。</summary>
    public readonly struct Chakusa
    {
        private readonly string _code;
        public Chakusa(string? code) { _code = (code ?? "").Trim(); }

        public string ToS()
        {
            var s = _code ?? "";
            return s switch
            {
                "A" => "頭",
                "D" => "同着",
                "H" => "ハナ",
                "K" => "クビ",
                "T" => "大差",
                "Z" => "10",
                _ => Parts(s),
            };
        }

        /// <summary>
        /// Digit codes are read by position: one digit is shown as is, two as a fraction, three as
        /// a whole part plus a fraction. So "12" gives "1/2" and "112" gives "1 1/2"; longer or
        /// non-digit codes give "".
        /// </summary>
        private static string Parts(string s)
        {
            if (!VoText.IsDigits(s)) return "";
            return s.Length switch
            {
                1 => s,
                2 => $"{s[0]}/{s[1]}",
                3 => $"{s[0]} {s[1]}/{s[2]}",
                _ => "",
            };
        }
    }
}
