/*
 * Builds competitive-horse search conditions from the codes held on a horse record and opens the
 * search with them. Blank or all-zero codes give null, and callers treat null as "not linkable".
 */
using System;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 馬コードから競走馬検索の条件を作る・開くまで。
/// 空コードはリンクにしない。
/// </summary>
internal static class UmaSearchLink
{
    /// <summary>
    /// Index 0–5 picks FCode, MCode, FfCode, FmCode, MfCode, MmCode in that order. A null horse or
    /// any other index gives null.
    /// </summary>
    public static UmaSearchCondition? Ketto(global::JvMlKeiba.Domain.Entities.Uma? u, int index) => u == null ? null : index switch
    {
        0 => Code(u.FCode, (c, v) => c.FCode = v),
        1 => Code(u.MCode, (c, v) => c.MCode = v),
        2 => Code(u.FfCode, (c, v) => c.FfCode = v),
        3 => Code(u.FmCode, (c, v) => c.FmCode = v),
        4 => Code(u.MfCode, (c, v) => c.MfCode = v),
        5 => Code(u.MmCode, (c, v) => c.MmCode = v),
        _ => null
    };

    public static UmaSearchCondition? Banushi(global::JvMlKeiba.Domain.Entities.Uma? u) => Code(u?.BanushiCode, (c, v) => c.BanushiCode = v);

    public static UmaSearchCondition? Breeder(global::JvMlKeiba.Domain.Entities.Uma? u) => Code(u?.BreederCode, (c, v) => c.BreederCode = v);

    /// <summary>
    /// The setter writes the code into exactly one field of a fresh condition, so each condition
    /// filters on a single code.
    /// </summary>
    private static UmaSearchCondition? Code(string? code, Action<UmaSearchCondition, string> set)
    {
        // 空のコード（すべて0のものを含む）はリンクにしない
        if (string.IsNullOrWhiteSpace(code) || code.Trim('0') == "") return null;
        // Reached only for a code that has a non-zero character, for example "0000000000" has
        // already returned null above.
        var c = new UmaSearchCondition();
        set(c, code);
        return c;
    }

    /// <summary>競走馬検索を開く。条件が無ければ false</summary>
    public static bool Open(FormMain main, UmaSearchCondition? condition)
    {
        // Returns false without opening anything when there is no condition or no form.
        if (condition == null || main == null) return false;
        main.ShowUmaSearch(condition);
        return true;
    }
}
