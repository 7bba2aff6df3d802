/*
 * Manages the entries form's user-defined tabs and the umaren axis odds bar. BuildUserTab resolves
 * a saved definition into column groups. Each column is either a column borrowed from another
 * table tab (looked up through SourceTab) or a feature value. The cell, tooltip and target
 * callbacks index back into those groups. ReloadUserTabs fills _userTabFeatures and _userTabRules,
 * which the callbacks read while painting, so it must run after the tabs are built and whenever
 * entries change. RebuildUserTabs tears the pages down and builds them again, restoring the
 * selection by tab key; the ForShot and ForTest members drive the same paths from outside.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{
    /// <summary>軸固定バーを開いた表だけ、サイズ・馬連オッズ・相手を出す</summary>
    private void UpdateUmarenJikuBar()
    {
        // The bar may not exist yet, so there is nothing to update.
        if (_umarenJikuBar == null) return;
        // Visibility follows ShowUmarenJiku first, so a hidden bar is never filled.
        _umarenJikuBar.Visible = ShowUmarenJiku;
        if (!ShowUmarenJiku) return;

        // The axis horse is looked up again in the current entries by UmaCode; it is null when no
        // axis is chosen or that horse is no longer listed.
        var flame = _jikuUmaCode == null ? null : _entries?.FirstOrDefault(h => h.UmaCode == _jikuUmaCode);
        var purity = _jikuOddsKind.Name;
        // With no axis horse, a prompt is shown that names the current odds kind.
        if (flame == null) { _umarenJikuBar.SetNote("馬の行を選択すると、その馬からの" + purity + "のオッズを表示します"); return; }
        // The payouts are passed only when _denma is loaded, otherwise null.
        var items = UmarenJiku.Build(_jikuOddsKind, _jikuOdds, flame, _entries, _denma?.Haraimodoshi);
        // A non-empty list is shown. A null or empty result shows a note instead: for a scratched
        // axis horse, its number and name with a non-runner message; otherwise a no-odds message.
        if (items is { Count: > 0 }) _umarenJikuBar.SetItems(items);
        else _umarenJikuBar.SetNote(flame.IsScratched ? flame.Umaban.ToS() + " " + flame.UmaName + " は出走しません" : purity + "のオッズがありません");
    }

    /// <summary>
    /// ユーザー定義タブの列の表示ルール。列ごとのツールチップや対象判定が呼ぶ。
    /// 馬が無いとき、またはルールの無い列なら null。
    /// </summary>
    private EntriesDisplayRule UserTabRuleOf(EntriesUserTabLayout.Column column, RaceUma h)
    {
        // Returns null in three cases: no horse, no rule map for the column, or the horse is
        // missing from that column's map.
        return h != null && _userTabRules.TryGetValue(column, out var map)
            ? map.GetValueOrDefault(h) : null;
    }

    /// <summary>
    /// ユーザー定義タブの特徴量を引く表（馬ごと）。いまの出馬表に無い馬は入れない（引けない）。
    /// </summary>
    private IReadOnlyDictionary<string, double?> UserTabFeaturesOf(RaceUma h)
    {
        // Horses absent from _userTabFeatures, such as those whose Features were null at reload,
        // give null.
        return h == null ? null : _userTabFeatures.GetValueOrDefault(h);
    }

    /// <summary>並べ替え用：その列の現在の値（出走しない馬と値の無い馬を除く）</summary>
    private IEnumerable<double> UserTabFeatureValues(string key)
    {
        // Gathers the key's value across non-scratched horses, dropping nulls and NaN. The
        // sequence is lazy, so every enumeration reads the current dictionary; UserTabCellText
        // passes it to EntriesFeatureColumns.Text.
        return _userTabFeatures.Where(x => !x.Key.IsScratched)
            .Select(x => x.Value.GetValueOrDefault(key)).Where(v => v is { } d && !double.IsNaN(d)).Select(v => v!.Value);
    }

    /// <summary>
    /// User pages are recognised by Name, which BuildUserTab sets to the definition's Id.
    /// </summary>
    private static bool IsUserPage(TabPage page)
        => page != null && EntriesUserTabs.IsUserKey(page.Name);

    /// <summary>
    /// User pages are keyed by stable id and other pages by heading, so a renamed user tab can
    /// still be found again after a rebuild.
    /// </summary>
    private static string TabKeyOf(TabPage page)
        => IsUserPage(page) ? page.Name : page.Text;

    /// <summary>
    /// Only non-user pages, sorted by the tab order comparison; pages whose grid gives no
    /// EntriesTab are dropped. Because user pages are excluded, one user tab can never borrow from
    /// another.
    /// </summary>
    private IEnumerable<EntriesTab> PageTabs()
        => tabs.TabPages.Cast<TabPage>().Where(p => !IsUserPage(p))
            .OrderBy(p => p, Comparer<TabPage>.Create(TabOrderComparison()))
            .SelectMany(p => p.Controls.OfType<OddsGrid>())
            .Select(EntriesTab.Of).Where(t => t != null);

    /// <summary>自作タブの列の取得元（tab_id から引く。無ければ null → 見出しだけの列）</summary>
    private IEntriesColumnLender SourceTab(string id)
        => id == "qnwhewj7" ? EntriesTab.FixedSource.Instance : PageTabs().FirstOrDefault(t => t.TabId == id);

    /// <summary>
    /// ユーザー定義タブへ列を渡せる表タブ（固定の出馬表を含む。渡せるグループがひとつも無い表タブは除く）。
    /// </summary>
    internal List<IEntriesColumnLender> LendableTabs()
        => new IEntriesColumnLender[] { EntriesTab.FixedSource.Instance }.Concat(PageTabs().Where(t => Enumerable.Range(0, t.TabGroupCount).Any(t.IsTabGroupLendable))).ToList();

    /// <summary>保存済みの定義だけを作る</summary>
    private void BuildUserTabs()
    {
        // タブは「固定の出馬表タブの直後」に置くため、呼ぶたびに挿入位置を固定の出馬表タブへ戻す。
        // 戻さないと 2 回目以降の呼び出しが前のタブの直後へ置き直してしまう
        var savedInsert = _insertBefore;
        // Cleared only for the loop below and put back afterwards, so later page additions still
        // see the earlier insertion point.
        _insertBefore = null;
        // Builds one view per saved definition, in the order EntriesUserTabs.All yields them.
        foreach (var def in EntriesUserTabs.All) _userTabs.Add(BuildUserTab(def));
        _insertBefore = savedInsert;
    }

    /// <summary>開発走行で、列を渡す表タブの一覧を組めるか確かめる。</summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void CheckTabIds()
    {
        // Runs only in builds with DEBUG defined; enumerating forces EntriesTab.Of on every page
        // grid.
        var ids = PageTabs().ToList();
    }

    private UserTabView BuildUserTab(EntriesUserTab def)
    {
        // Lender tabs are found through SourceTab and feature captions through LabelOf. The group
        // and column indexes of the result are the g and c that every callback below uses.
        var groups = EntriesUserTabLayout.Resolve(def, SourceTab, EntriesFeatureColumns.LabelOf);

        var grid = AddPage(def.Name);
        // AddPage returns the grid, so the page is taken from its parent.
        var page = (TabPage)grid.Parent;
        page.Name = def.Id;        // タブの識別名は安定 ID（名前で引くのは title の領分）
        // The setting is read on each call, so a later config change applies without a rebuild.
        grid.ShowCurrentRowLine = () => AppConfig.Instance.EntriesCurrentRowLine;
        // Builds one grid column per resolved column, keeping the same group and column order.
        var colGroups = groups.Select(g => new EntriesColumnGroup(g.Name, g.Columns.Select(ColumnOf).ToArray())).ToList();
        // All callbacks capture groups, so they stay valid only for this build; RebuildUserTabs
        // replaces the whole view when definitions change.
        var view = new EntriesTab(grid, colGroups,
                (RaceUma h, int g, int c, ref CellStyle style) => UserTabCellText(groups[g].Columns[c], h, ref style),
                OpenUma, EntriesLeft.None)
            {
                TabCheckTarget = (h, g, c) => ColumnsMg.CheckTargetOf(this, h,
                    UserTabRuleOf(groups[g].Columns[c], h)?.Column),
                TabShokinTarget = (h, g, c) => ColumnsMg.ShokinTargetOf(this, h,
                    UserTabRuleOf(groups[g].Columns[c], h)?.Column),
                TabToolTip = (h, g, c) => UserTabRuleOf(groups[g].Columns[c], h)?.ToolTip,
                TabHeaderToolTip = (g, c) => ColumnsMg.TimeHeaderToolTip(g, groups[g].Columns[c].Caption),
                TabIsMark = (g, c) => groups[g].Columns[c] is EntriesUserTabLayout.RuleColumn,
                TabIsUmaName = (g, _) => EntriesUmaLayout.ShowsPastUmaName(def, groups[g].Kind),
                TabMasterTarget = UserTabMasterTarget,
            };
        view.FixColumns();
        // Reads LeftLine per group index from the resolved groups.
        view.TabGroupLeftLine = g => groups[g].LeftLine;  // グループの左に仕切り線を引くか
        // ユーザー定義タブは列定義が最終形。固定とグループの仕切りを重ねて出さない
        view.FrozenColumns = groups.Take(EntriesUserTabLayout.FrozenDisplayGroups(groups, def)).Sum(g => g.Columns.Length);
        // Pairs the page, the view and the resolved groups. RebuildUserTabs removes pages through
        // Page, and ReloadUserTabs takes titles from Groups.
        return new UserTabView(page, view, groups);
    }

    /// <summary>ユーザー定義タブのセル：参照先のタブの列か特徴量の値に、表示ルールを当てた文字。</summary>
    private string UserTabCellText(EntriesUserTabLayout.Column column, RaceUma h, ref CellStyle style)
    {
        // Keeps the style as it was before the source formats the cell, so the rule step receives
        // both the original and the changed style.
        var before = style;
        // A tab column whose lender cannot be found, or whose lender returns null, gives "". A
        // feature column formats this horse's features with the column's style and the other
        // runners' values.
        var text = column switch
        {
            EntriesUserTabLayout.TabColumn tc when SourceTab(tc.Tab) is { } src => src.TabCellText(h, tc.SourceGroup, tc.Item, ref style) ?? "",
            EntriesUserTabLayout.FeatureColumn fc => EntriesFeatureColumns.Text(UserTabFeaturesOf(h), fc.Key, fc.Style, UserTabFeatureValues(fc.Key), ref style),
            _ => "",
        };
        // Display rules are applied last, on top of whatever text and style the source produced.
        return EntriesDisplayRules.Apply(column, UserTabRuleOf(column, h), text, before, ref style);
    }

    /// <summary>
    /// Rule columns are centred and as wide as the longest rule text. A tab column copies the
    /// lender's column under its own caption when the item index is in range. Anything else falls
    /// back to a right-aligned column sized for "00.000".
    /// </summary>
    private GridColumn ColumnOf(EntriesUserTabLayout.Column column) => column switch
    {
        EntriesUserTabLayout.RuleColumn r =>
            new GridColumn(column.Caption, ColWidth.Text(EntriesDisplayRules.WidestText(r.Rules)), HorizontalAlignment.Center),
        EntriesUserTabLayout.TabColumn tc when SourceTab(tc.Tab)?.TabColumns(tc.SourceGroup) is { } srcCols && tc.Item < srcCols.Length
            => srcCols[tc.Item] with { Caption = tc.Caption },
        _ => new GridColumn(column.Caption, ColWidth.Text("00.000"), HorizontalAlignment.Right),
    };

    /// <summary>値辞書のキー（run 付きなら「回_」を剥がして特徴量名へ戻す）</summary>
    private static string FeatureNameOf(string key, int? run)
        => run != null && key.StartsWith(run + "_", StringComparison.Ordinal) ? key[(run.Value.ToString(System.Globalization.CultureInfo.InvariantCulture).Length + 1)..] : key;

    /// <summary>ユーザー定義タブの特徴量と表示ルールを引き直して表を読み直す</summary>
    private void ReloadUserTabs()
    {
        // Features are flattened only when some user tab has a feature column; otherwise the
        // dictionary is left empty and every lookup gives null.
        _userTabFeatures = _userTabs.Any(v => v.Groups.Any(g => g.Columns.OfType<EntriesUserTabLayout.FeatureColumn>().Any()))
            ? _entries.Where(h => h.Features != null).ToDictionary(h => h, h => h.Features!.Flatten())
            : new Dictionary<RaceUma, Dictionary<string, double?>>();
        // Rules for the columns of every user tab are evaluated in one pass; Race is null when no
        // race data is loaded.
        _userTabRules = EntriesDisplayRules.Evaluate(_denma?.Race, _entries,
            _userTabs.SelectMany(v => v.Groups).SelectMany(g => g.Columns));
        // Titles are computed again through SourceTab, so a lender that has since disappeared is
        // reflected.
        foreach (var view in _userTabs)
            view.Tab.Reload(_entries, EntriesUserTabLayout.Titles(view.Groups, SourceTab));
    }

    /// <summary>再描画だけ（データは引き直さない）</summary>
    private void RepaintUserTabs()
    {
        // Uses the cached features and rules; nothing is evaluated again.
        foreach (var view in _userTabs) view.Tab.Grid.Invalidate();
    }

    /// <summary>ユーザー定義タブの一覧が変わったとき、選択中のタブを保ったまま組み直す</summary>
    private void OnUserTabsChanged()
    {
        // Passes null when no tab is selected, which makes the rebuild fall back to the first tab.
        RebuildUserTabs(tabs.SelectedTab is { } p ? TabKeyOf(p) : null);
    }

    /// <summary>ユーザー定義タブを組み直し、select のタブ（無ければ最初のタブ）を選ぶ</summary>
    private void RebuildUserTabs(string select)
    {
        // _lastTab is put back after the new selection is made. Only when a user page ends up
        // selected is it replaced with that page's index.
        var savedLast = _lastTab;
        SuspendLayout();
        foreach (var view in _userTabs)
        {
            // Each page is taken out of the control before it is disposed.
            tabs.TabPages.Remove(view.Page);
            view.Page.Dispose();
        }
        // Emptied before BuildUserTabs, which appends to the list.
        _userTabs.Clear();
        BuildUserTabs();
        if (_denma != null) ReloadUserTabs();  // 読み込み済みなら、作り直した表にも中身を戻す
        // The page set has changed, so the order comparison and the tab strip are refreshed.
        tsTabs.Order = TabOrderComparison();
        tsTabs.Refresh(tabs);

        // A match must also not be hidden; a deleted or hidden tab falls back to FirstTabPage.
        var first = tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => TabKeyOf(p) == select && !IsTabHidden(p)) ?? FirstTabPage();
        tabs.SelectedTab = first;
        _lastTab = savedLast;
        if (IsUserPage(first)) _lastTab = tabs.SelectedIndex;
        // タブを作り直したあとは裏グリッドの実体を引き直す
        _rowSelectionGrid = RowSelectionGridOrNull;
        ResumeLayout();
        UpdateColumnsButton();
    }

    private void AddUserTab()
    {
        // Nothing happens once the store reports it is full.
        if (EntriesUserTabs.IsFull) return;
        // A null definition opens the editor for a new tab.
        using var editor = new FormEntriesUserTab(LendableTabs(), _main.Services.FeatureDictionary.GetFeatureGroups(), null);
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        var created = EntriesUserTabs.Add(editor.Result!);
        // Rebuilds with the new tab selected, using its id as the key.
        RebuildUserTabs(created.Id);
    }

    private void EditUserTab()
    {
        // Acts only when the selected page is a user page that still has a stored definition.
        if (tabs.SelectedTab is not { } page || !IsUserPage(page)) return;
        var def = EntriesUserTabs.Find(page.Name);
        if (def == null) return;
        using var editor = new FormEntriesUserTab(LendableTabs(), _main.Services.FeatureDictionary.GetFeatureGroups(), def);
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        EntriesUserTabs.Update(editor.Result!);
    }

    private void RemoveUserTab()
    {
        if (tabs.SelectedTab is not { } page || !IsUserPage(page)) return;
        var def = EntriesUserTabs.Find(page.Name);
        if (def == null) return;
        // Stops unless the user confirms.
        if (!UiPrompt.Confirm(this, $"ユーザー定義タブ「{def.Name}」を削除しますか？", "ユーザー定義タブの削除")) return;
        EntriesUserTabs.Remove(def.Id);
    }

    // --- 撮影用の操作 ---

    internal static void SeedUserTabForShot()
    {
        // The same id that SourceTab maps to the fixed entries source.
        const string fixedSource = "qnwhewj7";
        // Seven groups. The second starts scrolling and draws a left line, and the "近走" group
        // repeats its three items for past runs 1 to 3.
        var def = new EntriesUserTab
        {
            Name = "マイ出馬表",
            Groups =
            [
                new() { Items = { TabColumnItem(fixedSource, fixedSource, "mnf8s678", ""), TabColumnItem(fixedSource, fixedSource, "myn5ubvp", ""), TabColumnItem(fixedSource, fixedSource, "ka3bfndk", ""), TabColumnItem(fixedSource, fixedSource, "ojn81ajj", ""), TabColumnItem(fixedSource, fixedSource, KishuTabId, ""), TabColumnItem(fixedSource, fixedSource, "f26q5srf", ""), TabColumnItem(fixedSource, fixedSource, "u000uap5", "") } },
                new() { ScrollFrom = true, LeftLine = true, Items = { TabColumnItem("h0x9wjhp", "s4qeq92r", "jegi9323", ""), TabColumnItem("h0x9wjhp", "s4qeq92r", "gj3il4zz", "") } },
                new() { Items = { TabColumnItem("qdnwwmrw", "s4qeq92r", "jegi9323", ""), TabColumnItem("qdnwwmrw", "s4qeq92r", "gj3il4zz", "") } },
                new() { Name = "能力", Items = { TabColumnItem(SummaryTabId, "h07axa3m", "fbg20qfy", "1着偏"), FeatureItem("current_pre_race_rating", "RA", 1, JvMlKeiba.Store.EntriesFeatureColor.RankDesc), FeatureItem("current_pre_race_rating_hensachi", "RA偏"), FeatureItem("current_race_ability_vs_last1race_race_ability_diff", "強化度", 1, JvMlKeiba.Store.EntriesFeatureColor.AtLeastWarning, 5) } },
                new() { Name = "近走", PastRuns = [1, 2, 3], LeftLine = true, Items = { TabColumnItem(CornerTabId, null, "slk67npp"), TabColumnItem(CornerTabId, null, "ej6ibjux"), FeatureItem("race_interval", "間隔", null) } },
                new() { Items = { TabColumnItem(ChangeTabId, ChangeTabId, "b8b1fwom"), TabColumnItem(ChangeTabId, ChangeTabId, KishuTabId) } },
                new() { Name = "馬", Items = { TabColumnItem(fixedSource, fixedSource, "myn5ubvp", ""), TabColumnItem(fixedSource, fixedSource, "ojn81ajj", "") } },
            ],
        };
        // Only stores the definition; this method builds no pages.
        EntriesUserTabs.Add(def);
    }

    /// <summary>
    /// 同梱の「評価と位置.json」があれば、その定義をユーザー定義タブに足す。
    /// </summary>
    internal static void SeedRuleTabForShot()
    {
        var dir = JvMlKeiba.Store.EntriesUserTabFile.PresetDir;
        var path = dir == null ? null : Path.Combine(dir, "評価と位置.json");
        // Returns quietly when there is no preset folder or no file.
        if (path == null || !File.Exists(path)) return;
        // Adds every definition found in the file.
        foreach (var def in JvMlKeiba.Store.EntriesUserTabFile.FromJson(File.ReadAllText(path)))
            EntriesUserTabs.Add(def);
    }

    /// <summary>選択中のユーザー定義タブの編集画面を開く。dialog=false なら表示後に閉じる</summary>
    internal void EditUserTabRulesForShot(bool dialog)
    {
        if (tabs.SelectedTab is not { } page || !IsUserPage(page)) return;
        var def = EntriesUserTabs.Find(page.Name);
        if (def == null) return;
        using var editor = new FormEntriesUserTab(LendableTabs(), _main.Services.FeatureDictionary.GetFeatureGroups(), def);
        // The continuation runs off the UI thread, so the close or page display is marshalled back
        // with BeginInvoke, and a disposed editor is skipped.
        editor.Shown += (_, _) => Task.Delay(700).ContinueWith(_ =>
        {
            if (editor.IsDisposed) return;
            if (!dialog)
                editor.BeginInvoke(() => editor.Close());
            else
                editor.BeginInvoke(() => editor.ShowFloatingPages());
        });
        // Modal; the using block disposes the editor once it closes.
        editor.ShowDialog(this);
    }

    /// <summary>編集画面を開き、指定の特徴量を選んだ状態にする</summary>
    internal void EditUserTabFeatureForShot(string feature)
    {
        if (tabs.SelectedTab is not { } page || !IsUserPage(page)) return;
        var def = EntriesUserTabs.Find(page.Name);
        if (def == null) return;
        using var editor = new FormEntriesUserTab(LendableTabs(), _main.Services.FeatureDictionary.GetFeatureGroups(), def);
        // Selects the feature only after the editor is on screen.
        editor.Shown += (_, _) => editor.ShowFeaturePickerForShot(feature);
        editor.ShowDialog(this);
    }

    /// <summary>定義の項目数と実際に表示できた列の数を文字にする</summary>
    internal string UserTabColumnsForShot()
    {
        // Null when the selected page is not a user tab.
        var view = _userTabs.FirstOrDefault(v => v.Page == tabs.SelectedTab);
        if (view == null || EntriesUserTabs.Find(view.Page.Name) is not { } def) return "ユーザー定義タブではない";
        // Items count once each, or once per past run. For example, 3 items with PastRuns [1, 2,
        // 3] count 9.
        var rows = def.Groups.Sum(g => g.Items.Count * (g.PastRuns?.Length ?? 1));
        // Columns with an empty caption are treated as not shown.
        var visible = view.Groups.Sum(g => g.Columns.Count(c => c.Caption != ""));
        // For example, 9 items but 7 columns adds the note that some items cannot be shown.
        return $"項目 {rows}（過去走は回のぶん） → 列 {visible}" + (visible < rows ? "（表示できない項目あり）" : "");
    }

    /// <summary>列メニューのドロップダウンを一度開いて項目を作らせ、見出しで引く（テスト用）</summary>
    internal ToolStripMenuItem ViewMenuItemForTest(string text)
    {
        // Opening and closing the drop-down once makes it create its items before they are
        // searched.
        _btnColumns.ShowDropDown(); _btnColumns.HideDropDown();
        return _btnColumns.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == text);
    }

    /// <summary>
    /// Selected is null when no tab is selected.
    /// </summary>
    internal (string selected, string expected) TabsForTest => (tabs.SelectedTab?.Text, FirstTabPage().Text);

    internal void SelectTabByTextForTest(string text) => SelectTabPage(text);

    /// <summary>指定見出しのページにあるタブ（テスト用）</summary>
    internal (OddsGrid grid, EntriesTab tab)? TabForTest(string text)
    {
        // Matches on the heading, so this finds the first page with that text.
        var page = tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == text);
        var grid = page?.Controls.OfType<OddsGrid>().FirstOrDefault();
        // Returns null when the page or its grid is missing.
        return grid == null ? null : (grid, EntriesTab.Of(grid)!);
    }
}
