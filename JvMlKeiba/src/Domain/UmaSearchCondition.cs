/*
 * Holds the horse search filters a caller fills in. HasAny decides whether to search at all,
 * Matches tests each Uma record, and DescribeItems lists the active filters as Japanese
 * label＝value text. Unused string filters are "" and unused ranges are null, and every test in
 * Matches lets an unused filter pass. Name fields match as ordinal substrings, code fields match
 * exactly, and ranges are inclusive at both ends. Breeder and owner names go through
 * NameText.Normalize before matching, while the other name filters are used as entered.
 */
using System.Linq;
using System.Collections.Generic;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// 馬情報の検索条件を1つにまとめたもの。
/// 絞り込みを足すなら、ここに項目を足し、HasAny／Matches／DescribeItems へ反映する。
/// （文字列は「ない」を ""、数値の範囲は「ない」を null で表す）
public sealed class UmaSearchCondition
{
    public string UmaName = "";        // 馬名
    public string UmaCode = "";        // 馬コード
    public string ChokyoshiName = "";  // 調教師名
    public string ChokyoshiCode = "";  // 調教師コード
    public string BreederName = "";    // 生産者名
    public string BreederCode = "";    // 生産者コード
    public string BanushiName = "";    // 馬主名
    public string BanushiCode = "";    // 馬主コード
    /// <summary>
    /// DescribeItems only names "1", "2" and "3". Any other non-empty value is still matched
    /// exactly against u.Sex.Code but is left out of the description.
    /// </summary>
    public string Sex = "";                       // 性別コード（牡／牝／騙のいずれか1つ）
    public string KeiroCode = "";                 // 毛色コード
    /// <summary>
    /// Each entry is compared with the horse's UmaKigou.ToShort() value, so entries must be
    /// abbreviations. An empty set applies no filter.
    /// </summary>
    public HashSet<string> Kigou = new();         // 馬記号（略称の集合）
    public string FName = "";          // 父名
    public string FCode = "";          // 父馬コード
    public string FfName = "";         // 父父名
    public string FfCode = "";         // 父父馬コード
    public string FmName = "";         // 父母名
    public string FmCode = "";         // 父母馬コード
    public string MName = "";          // 母名
    public string MCode = "";          // 母馬コード
    public string MfName = "";         // 母父名
    public string MfCode = "";         // 母父馬コード
    public string MmName = "";         // 母母名
    public string MmCode = "";         // 母母馬コード
    /// <summary>
    /// Both bounds are compared ordinally with Uma.BirthDate, so they must have the same
    /// fixed-width digit layout for the range to order correctly. DescribeItems reformats only
    /// eight-character values.
    /// </summary>
    public string BirthDateFrom = "";  // 生年月日（から）
    public string BirthDateTo = "";    // 生年月日（まで）
    public string DelKubun = "";       // 競走馬抹消区分コード

    /// 本賞金累計の範囲（単位＝万円）。null なら「ない」。
    public long? HonshoukinFrom;
    /// <summary>
    /// Bounds are in units of 10,000 yen. Matches multiplies them by 100 to compare with the
    /// record's amount in 100-yen units, so 500 becomes 50,000.
    /// </summary>
    public long? HonshoukinTo;

    /// 中央成績の1着の回数の範囲。null なら「ない」。
    public int? ChakuJra1From;
    public int? ChakuJra1To;

    /// 検索項目のどれかが指定されているか（どれも指定なしのときは検索しない）。
    public bool HasAny =>
        new[] { UmaName, UmaCode, ChokyoshiName, ChokyoshiCode, BreederName, BreederCode,
                BanushiName, BanushiCode, Sex, KeiroCode, FName, FCode, FfName, FfCode, FmName,
                FmCode, MName, MCode, MfName, MfCode, MmName, MmCode, BirthDateFrom, BirthDateTo, DelKubun }
            .Any(s => s != "")
        || Kigou.Count > 0
        || HonshoukinFrom.HasValue || HonshoukinTo.HasValue
        || ChakuJra1From.HasValue || ChakuJra1To.HasValue;

    /// 指定された条件を日本語で並べる。指定のない項目は並べない。
    /// どの順でも並べてよいもの（並び順が意味を持たないもの）は、
    /// 癖のない方向（コードの昇順）で並べる。
    public IReadOnlyList<string> DescribeItems()
    {
        // 日付は画面と同じ書き方（2026/01/01）に直す。
        string Date(string g) => g.Length == 8 ? $"{g[..4]}/{g[4..6]}/{g[6..]}" : g;

        var items = new List<string>();
        // Empty values are skipped, which is why the Sex and DelKubun switches return "" for codes
        // they do not name: those codes drop out of the list.
        void Text(string name, string value) { if (!string.IsNullOrEmpty(value)) items.Add(name + "＝" + value); }
        // An item is added when either end is set, and a missing end shows blank. For example,
        // HonshoukinFrom = 100 alone gives 本賞金累計（万円）＝100〜.
        void Between(string name, string from, string to) { if (!string.IsNullOrEmpty(from) || !string.IsNullOrEmpty(to)) items.Add($"{name}＝{from}〜{to}"); }
        Text("馬名", UmaName);
        Text("馬コード", UmaCode);
        Text("調教師名", ChokyoshiName);
        Text("調教師コード", ChokyoshiCode);
        Text("生産者名", BreederName);
        Text("生産者コード", BreederCode);
        Text("馬主名", BanushiName);
        Text("馬主コード", BanushiCode);
        Text("性別", Sex switch { "1" => "牡馬", "2" => "牝馬", "3" => "騙馬", _ => "" });
        Text("毛色", KeiroCode == "" ? "" : new Keiro(KeiroCode).ToS());
        // Sorted ordinally so the text does not depend on the HashSet's enumeration order.
        if (Kigou.Count > 0) items.Add("馬記号＝" + string.Join("・", Kigou.OrderBy(k => k, StringComparer.Ordinal)));
        Text("父名", FName);
        Text("父馬コード", FCode);
        Text("父父名", FfName);
        Text("父父馬コード", FfCode);
        Text("父母名", FmName);
        Text("父母馬コード", FmCode);
        Text("母名", MName);
        Text("母馬コード", MCode);
        Text("母父名", MfName);
        Text("母父馬コード", MfCode);
        Text("母母名", MmName);
        Text("母母馬コード", MmCode);
        Between("本賞金累計（万円）", HonshoukinFrom?.ToString(System.Globalization.CultureInfo.InvariantCulture), HonshoukinTo?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Eight-character values are split 4/2/2 with slashes. Any other length, including "",
        // passes through unchanged.
        Between("生年月日", Date(BirthDateFrom), Date(BirthDateTo));
        Between("中央1着回数", ChakuJra1From?.ToString(System.Globalization.CultureInfo.InvariantCulture), ChakuJra1To?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Text("競走馬抹消区分", DelKubun switch { "0" => "現役", "1" => "抹消", _ => "" });
        return items;
    }

    /// 条件に合う馬か。
    public bool Matches(Uma u)
    {
        // Conditions are checked in groups and the method returns false at the first failure.
        // Contains treats a null record value as "".
        if (!Contains(u.Name, UmaName)
            || !Same(u.UmaCode, UmaCode)
            || !Contains(u.ChokyoshiName, ChokyoshiName) || !Same(u.ChokyoshiCode, ChokyoshiCode)
            || !Contains(u.BreederName, NameText.Normalize(BreederName)) || !Same(u.BreederCode, BreederCode)
            || !Contains(u.BanushiName, NameText.Normalize(BanushiName)) || !Same(u.BanushiCode, BanushiCode)
            || !Same(u.Sex.Code, Sex)
            || !Same(u.Keiro.Code, KeiroCode))
            return false;
        // A horse matches when its abbreviation is any one of the selected marks.
        if (Kigou.Count > 0 && !Kigou.Contains(u.UmaKigou.ToShort())) return false;
        if (!Contains(u.FName, FName) || !Same(u.FCode, FCode)
            || !Contains(u.FfName, FfName) || !Same(u.FfCode, FfCode)
            || !Contains(u.FmName, FmName) || !Same(u.FmCode, FmCode)
            || !Contains(u.MName, MName) || !Same(u.MCode, MCode)
            || !Contains(u.MfName, MfName) || !Same(u.MfCode, MfCode)
            || !Contains(u.MmName, MmName) || !Same(u.MmCode, MmCode))
            return false;
        // The record's prize total is in 100-yen units, while the filter bounds are in 10,000-yen
        // units.
        long honshokin = u.HonshoukinHeichi.Hyakuen;  // 本賞金累計（百円単位）
        if (HonshoukinFrom.HasValue && honshokin < HonshoukinFrom.Value * 100L) return false;
        if (HonshoukinTo.HasValue && honshokin > HonshoukinTo.Value * 100L) return false;
        // Ordinal string comparison stands in for date comparison, which is valid only for
        // equal-length digit strings.
        if (BirthDateFrom != "" && string.CompareOrdinal(u.BirthDate, BirthDateFrom) < 0) return false;
        if (BirthDateTo != "" && string.CompareOrdinal(u.BirthDate, BirthDateTo) > 0) return false;
        if (ChakuJra1From.HasValue && u.ChakuJra.Chaku1 < ChakuJra1From.Value) return false;
        if (ChakuJra1To.HasValue && u.ChakuJra.Chaku1 > ChakuJra1To.Value) return false;
        // An empty DelKubun passes every horse. "0" or "1" must equal the record's code exactly.
        if (!Same(u.DelKubun, DelKubun)) return false;
        return true;
    }

    /// 文字列条件は部分一致（指定がなければ常に一致）。
    private static bool Contains(string value, string part)
        => part == "" || (value ?? "").Contains(part, StringComparison.Ordinal);

    /// コード条件は完全一致（指定がなければ常に一致）。
    private static bool Same(string value, string code) => code == "" || value == code;
}
