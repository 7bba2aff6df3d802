/*
 * Builds the shared toolbar for the horse pages, with buttons that jump to the other horse views
 * and a drop-down that opens the horse on external web pages. Code and name are passed as
 * delegates and read at click or open time. This way the bar stays correct after the page switches
 * to another horse. Web items are built once and re-enabled each time the drop-down opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

internal static class UmaToolBar
{
    /// <summary>
    /// current decides which page button is left out. Each button calls the matching FormMain
    /// method with the code read at click time.
    /// </summary>
    public static ToolStrip Create(Control owner, FormMain main, UmaPage current, Func<string> umaCode, Func<string> umaName)
    {
        ToolStrip bar = ToolBars.Create(owner);
        int size = ToolBars.IconSize(bar);
        // 自分自身のページへのボタンは出さない。Web は常に出す
        if (current != UmaPage.Uma) bar.Items.Add(Button("馬詳細", ToolIcons.Profile(size), "この馬の馬詳細を開きます", () => main.ShowUma(umaCode())));
        if (current != UmaPage.Chokyo) bar.Items.Add(Button("調教", ToolIcons.Chokyo(size), "この馬の坂路・ウッドの調教（出走も差し込む）を開きます", () => main.ShowUmaChokyo(umaCode())));
        if (current != UmaPage.Ketto) bar.Items.Add(Button("血統表", ToolIcons.Ketto(size), "この馬の5代血統表（系統つき）を開きます", () => main.ShowKettoTable(umaCode())));
        if (current != UmaPage.IndexGraph) bar.Items.Add(Button("指数グラフ", ToolIcons.IndexGraph(size), "この馬の RI・FI・LI・ELV・RLV のグラフを開きます", () => main.ShowIndexGraph(umaCode())));
        if (current != UmaPage.Analysis) bar.Items.Add(Button("詳細分析", ToolIcons.Analysis(size), "この馬の成績を切り口ごとに集計します（距離・馬場状態・競馬場・条件・間隔・人気など）", () => main.ShowUmaAnalysis(umaCode())));
        // 馬のページを外部サイトで開く
        var web = new ToolStripDropDownButton("Web", ToolIcons.Globe(size)) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "この馬のページ（netkeiba・競馬ブック）を Edge で開きます" };
        // The array is kept so the opening handler can toggle the same instances that were added
        // to the drop-down.
        var webItems = WebMenuItems(main, umaCode, umaName);
        web.DropDownItems.AddRange(webItems);
        // 品目は一度だけ作り、開くたびに使えるかを切り替える
        web.DropDownOpening += (_, _) => EnableWebMenuItems(webItems, umaCode(), umaName());
        bar.Items.Add(new ToolStripSeparator());
        bar.Items.Add(web);

        return bar;

        // A local helper for an image-and-text button whose Click runs the given action, ignoring
        // sender and event args.
        static ToolStripButton Button(string text, Image image, string tip, Action click)
        {
            var button = new ToolStripButton(text, image) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = tip };
            button.Click += (_, _) => click();
            return button;
        }
    }

    /// <summary>
    /// Web メニューの品目。馬コード・馬名は選ぶたびに引き直す。
    /// 使えるかの切り替えは <see cref="EnableWebMenuItems"/> で行う。
    /// </summary>
    public static ToolStripMenuItem[] WebMenuItems(FormMain main, Func<string> umaCode, Func<string> umaName) => new[]
    {
        new ToolStripMenuItem("netkeiba", null, (_, _) => OpenWeb(main, () => BrowserLauncher.Open(UmaWebLink.NetkeibaUrl(umaCode())!))),
        new ToolStripMenuItem("競馬ブック", null, (_, _) => OpenWeb(main, () => BrowserLauncher.OpenPost("https://p.keibabook.co.jp/db/search/horse", new Dictionary<string, string> { ["bamei"] = umaName() })))
    };

    /// <summary>空のパラメータで開けない品目を使えなくする</summary>
    public static void EnableWebMenuItems(ToolStripMenuItem[] items, string umaCode, string umaName)
    {
        // Disabling the item when the URL is null keeps the click handler from reaching the
        // null-forgiving URL.
        items[0].Enabled = UmaWebLink.NetkeibaUrl(umaCode) != null;
        items[1].Enabled = !string.IsNullOrEmpty(umaName);
    }

    private static void OpenWeb(FormMain main, Action open)
    {
        // Only process-start, I/O and access errors become a status message. Any other exception
        // still propagates to the caller.
        try { open(); }
        catch (Exception ex) when (ex is Win32Exception or System.IO.IOException or UnauthorizedAccessException) { main.SetStatus("ページを開けませんでした: " + ex.Message); }
    }
}
