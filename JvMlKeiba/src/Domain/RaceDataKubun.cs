/*
 * Wraps a race-data status code and derives full and short Japanese labels plus stage predicates
 * from it. The predicates group codes by lifecycle: 1–2 before the race, 3–7 with results (5–7
 * complete), 9 cancelled, 0 deleted, and A/B local or overseas races. IsStorable selects codes 2–7
 * and 9.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// レースデータの「成績確定区分」を表す値オブジェクト。
///   1 出走馬名表 / 2 出馬表 / 3 速報成績(3着まで) / 4 速報成績(5着まで) /
///   5 速報成績(全馬着順) / 6 速報成績(全馬着順+コーナ通過順) / 7 成績(月曜) /
///   9 レース中止 / 0 削除 / A 地方競馬 / B 海外国際レース。
/// </summary>
public readonly struct RaceDataKubun
{
    private readonly string _code;

    public RaceDataKubun(string code) => _code = code;

    public string Code => _code ?? "";

    /// <summary>「出走馬名表」「出馬表」「速報成績(3着まで確定)」等の日本語表記。未定義コードは Code そのまま。</summary>
    public string ToS()
    {
        switch (Code)
        {
            case "1": return "出走馬名表";
            case "2": return "出馬表";
            case "3": return "速報成績(3着まで確定)";
            case "4": return "速報成績(5着まで確定)";
            case "5": return "速報成績(全馬着順確定)";
            case "6": return "速報成績(全馬着順+コーナ通過順)";
            case "7": return "成績(月曜)";
            case "9": return "レース中止";
            case "0": return "削除";
            case "A": return "地方競馬";
            case "B": return "海外国際レース";
        }
        // Unlike the other code wrappers, an unknown code is returned unchanged rather than as an
        // empty string, so "8" displays as "8".
        return Code;
    }

    /// <summary>短い日本語ラベル (成績/速報成績/出馬表/馬名表/中止/削除/地方/海外)。未知コードは Code を返す。</summary>
    public string ToShort()
    {
        switch (Code)
        {
            case "1": return "馬名表";
            case "2": return "出馬表";
            case "3":
            case "4":
            case "5":
            case "6": return "速報成績";
            case "7": return "成績";
            case "9": return "中止";
            case "0": return "削除";
            case "A": return "地方";
            case "B": return "海外";
        }
        // Codes 3–6 all collapse to 速報成績; use ToS when the precision of the preliminary result
        // matters.
        return Code;
    }

    /// <summary>「結果がある」種別 (3/4/5/6/7) なら true。当日速報も含む。</summary>
    public bool HasResult => Code is "3" or "4" or "5" or "6" or "7";

    /// <summary>結果ありに加えて地方/海外 (A/B) も含める。</summary>
    public bool HasAnyResult => HasResult || Code is "A" or "B";

    /// <summary>全馬の着順が確定済み (5/6/7)。</summary>
    public bool IsFullResult => Code is "5" or "6" or "7";

    /// <summary>
    /// Code 1 counts as before the race, yet IsStorable leaves it out, while code 2 is both
    /// pre-race and storable.
    /// </summary>
    public bool IsBeforeRace => Code is "1" or "2";

    public bool IsEntryList => Code == "1";

    public bool IsCancelled => Code == "9";

    public bool IsDeleted => Code == "0";

    /// <summary>保存対象の種別 (出馬表/速報成績/成績/レース中止)。</summary>
    public bool IsStorable => Code is "2" or "3" or "4" or "5" or "6" or "7" or "9";
}
