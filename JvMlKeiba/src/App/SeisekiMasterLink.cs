/*
 * Turns a race entry's jockey or trainer code into a master-record target and opens it on the main
 * form. A target is null when there is nothing to open, and Open reports whether it acted.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>成績マスター（騎手・調教師）の行き先.</summary>
internal readonly record struct SeisekiMasterTarget(bool IsKishu, string Code);

/// <summary>
/// 騎手・調教師の成績マスターへの行き先を求めて開く.
/// </summary>
internal static class SeisekiMasterLink
{
    /// <summary>騎手マスターの行き先.</summary>
    public static SeisekiMasterTarget? Kishu(RaceUma h) => Target(true, h.KishuCode);

    /// <summary>調教師マスターの行き先.</summary>
    public static SeisekiMasterTarget? Chokyoshi(RaceUma h) => Target(false, h.ChokyoshiCode);

    public static SeisekiMasterTarget? Chokyoshi(string? chokyoshiCode) => Target(false, chokyoshiCode);

    /// <summary>
    /// Only the jockey and trainer columns have a target; every other column gives null.
    /// </summary>
    public static SeisekiMasterTarget? Of(RaceHistoryCol col, RaceUma h) => col switch
    {
        RaceHistoryCol.Kishu => Kishu(h),
        RaceHistoryCol.Chokyoshi => Chokyoshi(h),
        _ => null,
    };

    /// <summary>
    /// Rejects blank codes and codes made only of zeros: "00000" trims to "" and gives null, while
    /// "01020" passes and is kept as written.
    /// </summary>
    private static SeisekiMasterTarget? Target(bool isKishu, string? code) =>
        string.IsNullOrWhiteSpace(code) || code.Trim('0') == "" ? null : new SeisekiMasterTarget(isKishu, code);

    public static bool Open(FormMain? main, SeisekiMasterTarget? target)
    {
        // Returns false without acting when the form or the target is missing.
        if (main is not { } m || target is not { } t) return false;
        if (t.IsKishu) m.ShowKishu(t.Code);
        else m.ShowChokyoshi(t.Code);
        return true;
    }
}
