/*
 * Holds static tables shared by every entries form, such as model names, 着度数 groups and block ids
 * that the tab builders index by position, and caches the built-in tab names from
 * ColumnGroupCatalog on first use. Instance methods handle toolbar actions: adding and editing
 * user tabs, resolving a user tab cell to the source tab's master target and enabling Web menu
 * items. A warning bar shows whether the race day's before-race steps are still needed and runs
 * them on click.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>出馬表画面：タブ・列グループの表と、ツールバーから呼ぶ操作。</summary>
public partial class FormEntries
{
    /// <summary>最後に選んだタブの位置。次に開く出馬表もこのタブで開く（-1 = 未選択）。</summary>
    private static int _lastTab = -1;

    /// <summary>軸馬オッズの券種（馬連→馬単→ワイド）。画面をまたいで覚えておく。</summary>
    private static JikuOddsKind _jikuOddsKind = JikuOddsKind.Umaren;

    // ----- モデルの列 -----

    /// <summary>モデルの列（偏差値・RPR）。</summary>
    internal static GridColumn[] ModelColumns() =>
    [
        new("偏", (ColWidth)5, HorizontalAlignment.Right),
        new("RPR", (ColWidth)5, HorizontalAlignment.Right),
    ];

    /// <summary>モデルの列（<see cref="ModelColumns"/>）の id。</summary>
    internal static readonly string[] ModelIds = EntriesColumnGroup.Ids("fbg20qfy", "ot1j3qsc");

    /// <summary>サマリーの先頭 6 グループのモデル名（1着・1-2着・1-3着・ランキング・逃げ・先行）。</summary>
    internal static readonly string[] SummaryModels = ["tansho", "rentai", "fukusho", "fukusho_ranking", "nige", "senko"];

    /// <summary>結果タブのモデルのグループ（見出し・モデル名・短い見出し・グループ id）。</summary>
    internal static readonly (string, string, string, string)[] ResultModels =
    [
        ("1着モデル", "tansho", "1着", "h07axa3m"),
        ("1-2着モデル", "rentai", "1-2着", "jazfxwqb"),
        ("1-3着モデル", "fukusho", "1-3着", "let8wdhv"),
        ("ランキング", "fukusho_ranking", "ランク", "ivg8y27o"),
        ("逃げモデル", "nige", "逃げ", "dgziisrf"),
        ("先行モデル", "senko", "先行", "nuh3vek2"),
    ];

    // ----- 成績のまとまり -----

    /// <summary>着度数タブのグループ（見出し・着度数の特徴量・グループ id）。</summary>
    internal static readonly (string, string, string)[] ChakudosuGroups =
    [
        ("芝", "shiba", "vqjxxvbo"),
        ("ダート", "dirt", "thd0wtfl"),
        ("障害", "shougai", "hbmuaptt"),
        ("同トラック", "same_track", "qxryon8j"),
        ("同場同ト", "same_place_same_track", "g02vdhld"),
        ("同条件", "same_jouken", "sun7av8b"),
        ("同条件同ト", "same_jouken_same_track", "ppxx71c9"),
        ("同ト同距離", "same_track_same_kyori", "jeqqa3qi"),
        ("同ト距離±200m", "same_track_same_kyori_range", "fpuw23yd"),
    ];

    /// <summary>過去1年の成績のブロック（総合・芝・ダート・同場同ト・同条件同ト）の id。</summary>
    internal static readonly string[] YearBlockIds = EntriesColumnGroup.Ids(
        "esok50ll", "sd9d2vey", "x0gsaxmk", "nuj0ewu1", "rfc048tt");

    /// <summary>騎手タブのブロック（<see cref="KishuBlock"/> の順）の id。年別の 5 つは <see cref="YearBlockIds"/> と同じ。</summary>
    internal static readonly string[] KishuBlockIds = EntriesColumnGroup.Ids(
        "p08kftt6",
        "esok50ll", "sd9d2vey", "x0gsaxmk", "nuj0ewu1", "rfc048tt",
        "ol1yxm13", "bpagxiuw", "p7317bd9", "g2lbc7rd", "qyckgavj", "sg9u5xwq", "xnizwkra");

    /// <summary>調教師タブのブロック（年別の 5 つ、続けて同ローテ・騎手変更・ブリンカー変更・条件変更・ローテ×条件変更）の id。</summary>
    internal static readonly string[] ChokyoshiBlockIds = EntriesColumnGroup.Ids(
        "esok50ll", "sd9d2vey", "x0gsaxmk", "nuj0ewu1", "rfc048tt",
        "ssk3843w", "u9taheak", "rtfkbh2d", "ewio4uje", "w78ujk32");

    /// <summary>騎手＋脚質タブのグループの特徴量の接頭辞（総合・同トラック・同トラック5人気以内・同トラック上位70%）。</summary>
    internal static readonly string[] KishuKyakushitsuPrefixes = ["", "same_track_", "ninki5_same_track_", "top70_same_track_"];

    /// <summary>血統タブの成績グループ（1 つ目の「血統」の後）の種牡馬成績の特徴量。</summary>
    internal static readonly string[] KettoGroups = ["sire_same_track", "sire_same_place_same_track", "sire_same_jouken_same_track"];

    // ----- タブ -----

    private static string[]? _tabNames;

    /// <summary>組み込みのタブの名前（並びの既定順）。</summary>
    internal static string[] TabNames => _tabNames ??= ColumnGroupCatalog().Select(c => c.Tab).ToArray();

    /// <summary>隠せないタブ。</summary>
    internal static readonly string[] FixedTabs = ["サマリー", ResultTab];

    /// <summary>ユーザー定義タブの数。</summary>
    private int UserPageCount => _userTabs.Count;

    /// <summary>ユーザー定義タブを足す。足したら真。</summary>
    private bool AddUserPage()
    {
        // Success is read from the growth of _userTabs.Count, not from AddUserTab itself.
        var before = UserPageCount;
        AddUserTab();
        return UserPageCount > before;
    }

    /// <summary>いまのタブの列を選ぶ。<paramref name="includeDefaults"/> ならユーザー定義タブの定義ごと編集する。選べたら真。</summary>
    private bool EditTabColumns(bool includeDefaults = false)
    {
        // With includeDefaults on a user tab page, the whole tab definition is edited, and the
        // result is always true.
        if (includeDefaults && tabs.SelectedTab is { } page && IsUserPage(page))
        {
            EditUserTab();
            return true;
        }
        // Otherwise only the visible columns of the current grid's EntriesTab are chosen; no tab,
        // or no choosable columns, gives false.
        if (EntriesTab.Of(CurrentGridOrNull) is not { HasChoosableColumns: true } tab) return false;
        tab.ChooseVisible(this);
        return true;
    }

    /// <summary>表示するタブを設定画面の出馬表の節で選ぶ。</summary>
    private void EditPages() => _main.ShowOptions(false, FormOptions.PageEntries);

    /// <summary>選んでいるユーザー定義タブを削除する。</summary>
    private void RemoveUserTabCurrent() => RemoveUserTab();

    /// <summary>タブの帯に並んでいる（見えている）タブの名前（テスト用）。</summary>
    internal List<string> StripTabsForTest()
        => tsTabs.Items.Cast<ToolStripItem>().Where(i => i.Visible).Select(i => i.Text ?? "").ToList();

    /// <summary>ユーザー定義タブのセルから開く成績マスター（参照先のタブの列のもの）。</summary>
    private SeisekiMasterTarget? UserTabMasterTarget(RaceUma h, int group, int item)
    {
        // Layout of the selected page; null when that page is not a user tab.
        var groups = _userTabs.FirstOrDefault(v => v.Page == tabs.SelectedTab)?.Groups;
        // Group and item indexes outside the layout give null.
        if (groups == null || group >= groups.Count || item >= groups[group].Columns.Length) return null;
        // Only items that reuse another tab's column map to that tab's target, through the source
        // group and item; other column kinds give null.
        return groups[group].Columns[item] is EntriesUserTabLayout.TabColumn tc
            ? SourceTab(tc.Tab)?.TabMasterTargetAt(h, tc.SourceGroup, tc.Item)
            : null;
    }

    // ----- ツールバー -----

    /// <summary>Web メニューを開くとき、このレースで URL の作れないサイトを押せなくする。</summary>
    private void BuildWebItems()
    {
        // The Web button is found by its text; without it, nothing changes.
        if (_nav.Items.OfType<ToolStripDropDownButton>().FirstOrDefault(b => b.Text == "Web") is not { } web) return;
        // Menu item i is paired with Sites[i]; a site is enabled only when BuildUrl returns a URL
        // for this race, and items past the site count are left alone.
        for (var i = 0; i < web.DropDownItems.Count && i < RaceWebLink.Sites.Count; i++)
            web.DropDownItems[i].Enabled = RaceWebLink.BuildUrl(RaceCode, RaceWebLink.Sites[i].Site) != null;
    }

    /// <summary>出走馬の勝負服を開く。</summary>
    private void OpenRaceShoubufuku()
    {
        if (_denma != null) _main.ShowShoubufuku(_denma);
    }

    // ----- 作業の帯 -----

    /// <summary>このレース日の「レース前の準備」が済んでいないときに出す帯。クリックで準備を走らせる。</summary>
    private void SetupWorkBar()
    {
        // UseMnemonic is off, so any & in the text is shown as is.
        _workLabel = new Label { Dock = DockStyle.Fill, AutoSize = false, UseMnemonic = false, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft };
        // Height is the label's preferred height plus 6 logical pixels; the bar stays hidden until
        // ReloadWorkBar finds needed steps.
        _workBar = new Panel { Dock = DockStyle.Top, Height = _workLabel.PreferredHeight + LogicalToDeviceUnits(6), Visible = false, BackColor = Warning.BackColor };
        _workBar.Controls.Add(_workLabel);
        // Clicking runs the before-race phase for this form's race date.
        _workLabel.Click += (_, _) => _main.RunPhase(WorkPhase.Before, RaceCode.RaceDate);
        Controls.Add(_workBar);
    }

    /// <summary>作業の帯を、このレース日の準備の状態に合わせる。確定したレースでは出さない。</summary>
    private void ReloadWorkBar(Race? race)
    {
        // Does nothing unless SetupWorkBar has run.
        if (_workBar == null || _workLabel == null) return;
        var work = _main.Services.RaceDayWork;
        // A race whose data already has a result gets no status, so no steps are needed and the
        // bar is hidden.
        var status = race is { DataKubun.HasResult: true } ? null : work.GetStatus(RaceCode.RaceDate);
        // Names of the before-phase steps whose status for this date reports IsNeeded, in StepsOf
        // order.
        var needed = status == null ? [] : work.StepsOf(WorkPhase.Before).Where(s => status.Of(s).IsNeeded()).Select(s => s.Name).ToList();
        _workBar.Visible = needed.Count > 0;
        // The needed step names are joined with ・ inside a message that names the phase.
        _workLabel.Text = needed.Count == 0 ? ""
            : $"このレース日の{RaceDayWorkService.PhaseName(WorkPhase.Before)}が済んでいません（{string.Join("・", needed)}）。クリックで実行します";
    }

    /// <summary>撮影用のマイ出馬表の項目: 出馬表のタブの列。</summary>
    private static EntriesUserItem TabColumnItem(string tabId, string? groupId, string columnId, string label = "") =>
        new() { TabId = tabId, GroupId = groupId, ColumnId = columnId, Label = label };

    /// <summary>撮影用のマイ出馬表の項目: 特徴量。</summary>
    private static EntriesUserItem FeatureItem(string feature, string label, int? digits = null,
        JvMlKeiba.Store.EntriesFeatureColor color = default, double? threshold = null) =>
        new() { Feature = feature, Label = label, Digits = digits, Color = color, Threshold = threshold };
}

/// <summary>ユーザータブの馬名の列: 近走のグループの列を馬名として扱うか。</summary>
internal static class EntriesUmaLayout
{
    /// <summary>
    /// Only past-run groups show their columns as horse names; the tab argument is not consulted.
    /// </summary>
    public static bool ShowsPastUmaName(EntriesUserTab tab, EntriesUserTabLayout.GroupKind kind) =>
        kind == EntriesUserTabLayout.GroupKind.PastRun;
}
