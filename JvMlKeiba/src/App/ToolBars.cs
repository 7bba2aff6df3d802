/*
 * Builds the top toolbar and the items placed on it. Create scales the icon size from the owner's
 * DPI and calls KeepEnds, which pins every item before the first separator, including items added
 * later. ColumnsButton, AsColumns and the export menus set Overflow to Never on their own items.
 * Any other item after the first separator keeps its own Overflow setting, so those are the ones
 * that can move into the overflow menu. Export menu entries draw their icons at a DPI-scaled 16
 * px, while the buttons use the strip's ImageScalingSize. SearchExportMenu relies on the fixed
 * order of the four entries it passes to ExportMenu.
 */
using JvMlKeiba.Controls;

namespace JvMlKeiba.App;

/// <summary>
/// 画面上部のツールバーと、その上に並べる部品（ボタン・見出し・状態・出力メニュー・列の選択）。
/// 作ったツールバーは呼び出し側が Controls へ足す。
/// </summary>
public static class ToolBars
{
    /// <summary>出力メニューの品目のアイコンの辺（DPI に合わせた 16px 相当）。</summary>
    private const int MenuIcon = 16;

    /// <summary>アイコンの辺（DPI に合わせた 24px 相当）。</summary>
    private const int ToolIcon = 24;

    /// <summary>平らな描画・グリップなし・両端を残すツールバー。アイコンの辺は owner の DPI に合わせる。</summary>
    public static ToolStrip Create(Control owner)
    {
        // The size scales linearly with DPI: 24 px at 96 dpi and 24 × 144 / 96 = 36 px at 144 dpi.
        var icon = (int)Math.Round(ToolIcon * owner.DeviceDpi / 96d);
        var strip = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            ImageScalingSize = new Size(icon, icon),
            Renderer = new FlatToolStripRenderer(),
        };
        KeepEnds(strip);
        return strip;
    }

    /// <summary>このツールバーのアイコンの辺（px）。</summary>
    public static int IconSize(ToolStrip strip) => strip.ImageScalingSize.Width;

    /// <summary>
    /// 幅が足りないときに、先頭のまとまり（最初の区切りまで）と、列の選択・出力メニューを残し、
    /// 間の品目から「»」へ送る。品目を足すより前に呼んでよい。
    /// </summary>
    public static void KeepEnds(ToolStrip strip)
    {
        strip.CanOverflow = true;
        // KeepLead runs again on every addition because items added after KeepEnds also need the
        // flag. The direct call covers items that were already present.
        strip.ItemAdded += (_, _) => KeepLead(strip);
        KeepLead(strip);
    }

    private static void KeepLead(ToolStrip strip)
    {
        // The scan stops at the first separator. If there is no separator, every item is pinned
        // and nothing can overflow.
        foreach (ToolStripItem item in strip.Items)
        {
            if (item is ToolStripSeparator)
                return;
            item.Overflow = ToolStripItemOverflow.Never;
        }
    }

    /// <summary>ボタン。画像が無ければ文字だけ、あれば画像と文字。</summary>
    public static ToolStripButton Button(string text, Image? image, string? toolTip, Action click)
    {
        // The Text style is used when there is no image, so a null image never leaves an empty
        // slot next to the text.
        var button = new ToolStripButton(text, image)
        {
            DisplayStyle = image == null ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = toolTip,
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>入力欄の前に置く見出し。</summary>
    public static ToolStripLabel Label(string text) => new(text) { Margin = new Padding(6, 1, 2, 2) };

    /// <summary>コントロール（日付・コンボボックス・チェックボックスなど）をツールバーに載せる。</summary>
    public static ToolStripControlHost Host(Control control) => new(control) { Margin = new Padding(2, 1, 2, 1) };

    /// <summary>状態（件数・読み込み中・エラー）を出す文字欄。</summary>
    public static ToolStripLabel Status() => new() { Margin = new Padding(8, 1, 0, 2), TextAlign = ContentAlignment.MiddleLeft };

    /// <summary>状態の右に続ける品目（「続き」と件数のボタン）。状態の文字から少し離す。</summary>
    public static ToolStripItem[] AfterStatus(IEnumerable<ToolStripItem> items)
    {
        var array = items.ToArray();
        // Only the first item's left margin becomes 8, and its other three sides are kept. An
        // empty sequence returns an empty array unchanged.
        if (array.Length > 0)
            array[0].Margin = new Padding(8, array[0].Margin.Top, array[0].Margin.Right, array[0].Margin.Bottom);
        return array;
    }

    /// <summary>表に表示する列を選ぶボタン（幅が足りなくても残す）。</summary>
    public static ToolStripButton ColumnsButton(ToolStrip strip, string toolTip, Action click)
        => AsColumns(Button("表示", ToolIcons.ColumnVisibility(IconSize(strip)), toolTip, click));

    /// <summary>呼び出し側で作った列の選択の品目を、<see cref="ColumnsButton"/> と同じ扱い（幅が足りなくても残す）にする。</summary>
    public static T AsColumns<T>(T item) where T : ToolStripItem
    {
        // Pinning the item keeps the column chooser visible when the strip is too narrow.
        item.Overflow = ToolStripItemOverflow.Never;
        return item;
    }

    /// <summary>「出力」メニュー。excel が true の品目には Excel の、false には CSV のアイコンを付ける。</summary>
    public static ToolStripDropDownButton ExportMenu(ToolStrip strip, string toolTip,
        params (string Text, bool Excel, Action Run)[] items)
        => ExportMenu(strip, toolTip, items.Select(i => (i.Text, (Func<int, Image>)(i.Excel ? ToolIcons.Excel : ToolIcons.Csv), i.Run)).ToArray());

    /// <summary>「出力」メニュー。品目ごとにアイコン（辺 px を受けて描く）を選ぶ。</summary>
    public static ToolStripDropDownButton ExportMenu(ToolStrip strip, string toolTip,
        params (string Text, Func<int, Image> Icon, Action Run)[] items)
    {
        // Menu icons scale by the same rule as the toolbar icons but from a 16 px base, so they
        // are 24 px at 144 dpi.
        var menuSize = (int)Math.Round(MenuIcon * strip.DeviceDpi / 96d);
        var menu = new ToolStripDropDownButton("出力", ToolIcons.Save(IconSize(strip)))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = toolTip,
            Overflow = ToolStripItemOverflow.Never,
        };
        foreach (var (text, icon, run) in items)
            menu.DropDownItems.Add(new ToolStripMenuItem(text, icon(menuSize), (_, _) => run()));
        return menu;
    }

    /// <summary>
    /// 検索の画面の「出力」メニュー。読み込んだ分だけ出すか、続きをすべて読み込んでから出すかを選ぶ。
    /// export は (excel, all)。excelScope・csvScope は何を出すか（「全タブ」など。空なら書かない）。
    /// 続きが無いときは「すべて」を選べない。
    /// </summary>
    public static ToolStripDropDownButton SearchExportMenu(ToolStrip strip, Func<bool> hasMore,
        Action<bool, bool> export, string excelScope, string csvScope)
    {
        // For example, Text("Excel", "全タブ", "読み込んだ分") gives "Excel（全タブ・読み込んだ分）". An empty scope
        // drops both the scope and the "・", giving "Excel（読み込んだ分）".
        static string Text(string kind, string scope, string rows) => $"{kind}（{(scope == "" ? "" : scope + "・")}{rows}）";
        var menu = ExportMenu(strip, "検索の結果をファイルに保存します（先頭に検索の条件）",
            (Text("Excel", excelScope, "読み込んだ分"), true, () => export(true, false)),
            (Text("Excel", excelScope, "続きもすべて読み込む"), true, () => export(true, true)),
            (Text("CSV", csvScope, "読み込んだ分"), false, () => export(false, false)),
            (Text("CSV", csvScope, "続きもすべて読み込む"), false, () => export(false, true)));
        // hasMore is checked each time the menu opens, so the enabled state matches the current
        // search. Indices 1 and 3 are the "load everything" entries for Excel and CSV, following
        // the order passed above.
        menu.DropDownOpening += (_, _) =>
        {
            var more = hasMore();
            menu.DropDownItems[1].Enabled = more;
            menu.DropDownItems[3].Enabled = more;
        };
        return menu;
    }

    /// <summary>出力するファイルの先頭の条件に書く件数。続きを読み込んでいなければそう書く。</summary>
    public static string ExportCountText(int count, bool hasMore)
        => $"件数＝{count:0} 件" + (hasMore ? "（読み込んだ分のみ。続きは出力していません）" : "");
}
