/*
 * Adds horse entries to context menus and shows a mark picker. AddItems appends to an existing
 * menu rather than clearing it. Each handler calls FormMain with the horse code captured when the
 * menu is built. The Web submenu comes from UmaToolBar and has its enabled state set once here.
 * UmaMarkMenu builds a new menu for each call and passes the chosen mark to the caller's save
 * action.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>
/// 馬名の右クリックメニュー。馬のページ（馬詳細・戦歴・調教・血統表・指数グラフ・詳細分析）・Web・チェックを並べる。
/// </summary>
public static class UmaMenu
{
    /// <summary>
    /// menu の末尾に馬の品目を足す。raceCode があれば馬詳細はそのレースの出走として開く。
    /// </summary>
    public static void AddItems(ContextMenuStrip menu, FormMain main, IWin32Window owner,
        string umaCode, string umaName, RaceCode? raceCode = null)
    {
        // raceCode is passed through so the detail page opens for that race's entry. With null, it
        // opens with no race.
        menu.Items.Add("馬詳細", null, (_, _) => main.ShowUma(umaCode, raceCode));
        menu.Items.Add("戦歴", null, (_, _) => main.ShowRaceUmaSearch(new RaceUmaSearchCondition { UmaCode = umaCode }));
        menu.Items.Add("調教", null, (_, _) => main.ShowUmaChokyo(umaCode));
        menu.Items.Add("血統表", null, (_, _) => main.ShowKettoTable(umaCode));
        menu.Items.Add("指数グラフ", null, (_, _) => main.ShowIndexGraph(umaCode));
        menu.Items.Add("詳細分析", null, (_, _) => main.ShowUmaAnalysis(umaCode));
        menu.Items.Add(new ToolStripSeparator());
        var web = new ToolStripMenuItem("Web");
        // The lambdas return the captured values, so the Web items always act on this horse even
        // though UmaToolBar asks through functions.
        var webItems = UmaToolBar.WebMenuItems(main, () => umaCode, () => umaName);
        web.DropDownItems.AddRange(webItems);
        // The enabled state is set once while the menu is built, not each time it opens.
        UmaToolBar.EnableWebMenuItems(webItems, umaCode, umaName);
        menu.Items.Add(web);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Checks.MenuItem(owner, CheckKind.Uma, umaCode, umaName));
    }
}

/// <summary>馬の予想印を選ぶメニュー。</summary>
public static class UmaMarkMenu
{
    /// <summary>印（◎ ○ ▲ …）と「印を外す」を出し、選んだ印（外すなら空）を save へ渡す。今の印にはチェックを付ける。</summary>
    public static void Show(Control owner, Point location, string current, Action<string> save)
    {
        var menu = new ContextMenuStrip();
        // The current mark is normalized so it can be compared to the entries of UmaMarks. An
        // empty result means there is no mark, which disables "印を外す".
        var now = YosouMark.Normalize(current);
        foreach (var mark in YosouMark.UmaMarks)
            menu.Items.Add(new ToolStripMenuItem(mark, null, (_, _) => save(mark)) { Checked = mark == now });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("印を外す", null, (_, _) => save("")) { Enabled = now != "" });
        menu.DisposeWhenClosed();
        menu.Show(owner, location);
    }
}
