/*
 * Builds owner or breeder targets from codes and, for a prize-money cell, shows a context menu.
 * Its items open the detail view, a race-entry search or a horse search, each filtered by that
 * code. Every action goes through the FormMain passed in, and Show and Open return false and do
 * nothing when the form or the target is null.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>馬主・生産者マスターの行き先.</summary>
internal readonly record struct ShokinMasterTarget(bool IsBanushi, string Code)
{
    /// <summary>馬主マスターの行き先.</summary>
    public static ShokinMasterTarget? Banushi(string code) => string.IsNullOrWhiteSpace(code) ? null : new(true, code);

    /// <summary>生産者マスターの行き先.</summary>
    public static ShokinMasterTarget? Breeder(string code) => string.IsNullOrWhiteSpace(code) ? null : new(false, code);
}

/// <summary>
/// 賞金列のセルから馬主・生産者の詳細・戦歴・所有馬（生産馬）を開くメニュー.
/// </summary>
internal static class ShokinMasterMenu
{
    /// <summary>詳細・戦歴・所有馬（生産馬）のメニューを出す.</summary>
    public static bool Show(FormMain? main, Control owner, Point location, ShokinMasterTarget? target)
    {
        // With a null form or target no menu is shown, and the false result lets the caller handle
        // the click some other way.
        if (main is not { } m || target is not { } t) return false;
        // The label prefixes the first two captions, so they use owner or breeder wording.
        var label = t.IsBanushi ? "馬主" : "生産者";
        // The history item searches race entries and the third item searches horses, each filtered
        // by the owner code or the breeder code depending on IsBanushi.
        var menu = new ContextMenuStrip { Items =
        {
            { $"{label}詳細", null!, (_, _) => Open(main, t) },
            { $"{label}戦歴", null!, (_, _) => m.ShowRaceUmaSearch(t.IsBanushi
                ? new RaceUmaSearchCondition { BanushiCode = t.Code }
                : new RaceUmaSearchCondition { BreederCode = t.Code }) },
        } };
        menu.Items.Add(t.IsBanushi ? "所有馬" : "生産馬", null!,
            (_, _) => m.ShowUmaSearch(t.IsBanushi
                ? new UmaSearchCondition { BanushiCode = t.Code }
                : new UmaSearchCondition { BreederCode = t.Code }));
        // Passed to ContextMenuDisposal.DisposeWhenClosed before it is shown, since a new menu is
        // built on every call.
        ContextMenuDisposal.DisposeWhenClosed(menu);
        menu.Show(owner, location);
        return true;
    }

    /// <summary>馬主・生産者の詳細を開く.</summary>
    public static bool Open(FormMain? main, ShokinMasterTarget? target)
    {
        if (main is not { } m || target is not { } t) return false;
        if (t.IsBanushi) m.ShowBanushi(t.Code);
        else m.ShowBreeder(t.Code);
        return true;
    }
}
