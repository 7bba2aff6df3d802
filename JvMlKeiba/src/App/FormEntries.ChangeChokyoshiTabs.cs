/*
 * Part of the entries form that defines the 着度数, 条件変更, check-comment and trainer tabs, plus the
 * catalog of every built-in tab's column groups. Each tab pairs an array of column groups with a
 * cell-text callback that gets the horse, group index and item index and may set a CellStyle by
 * reference for bold text or colours. Reload methods fill state read by those callbacks, such as
 * the jockey set used by ChangeCellText and the race-specific titles of the trainer tabs.
 * ColumnGroupCatalog lists the tabs in their default order, and ColumnIdCatalogText turns it into
 * a text table of group and column ids.
 */
using System;
using System.Globalization;
using ClosedXML.Excel;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Services;
using Dto = JvMlKeiba.Dto;
using JvMlKeiba.Plugin;

namespace JvMlKeiba.App;

/// <summary>顔ぶれと指数。</summary>
public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{
    /// <summary>
    /// Both trainer tab objects are created in SetUpChokyoshiTabs; ReloadChokyoshiTabs dereferences
    /// them with !, so setup has to run before the first reload.
    /// </summary>
    private EntriesStatsTab? _chokyoshiTab;
    private EntriesStatsTab? _chokyoshiKishuTab;
    /// <summary>サマリーグループ。</summary>
    internal const string SummaryTabId = "fyl8ccgo";
    /// <summary>条件変更グループ。</summary>
    internal const string ChangeTabId = "vb2rgw4f";
    /// <summary>RIレベルグループ。</summary>
    internal const string RiLevelTabId = "mpte88ho";
    /// <summary>通過順グループ。</summary>
    internal const string CornerTabId = "szr5guj1";
    /// <summary>ト/人/着グループ。</summary>
    internal const string TrackNinkiChakujunTabId = "mx1nzyqv";
    /// <summary>対戦成績グループ。</summary>
    internal const string TaisenTabId = "s83h3jui";
    /// <summary>着度数グループ。</summary>
    internal const string ChakudosuTabId = "j4x36lga";
    /// <summary>騎手グループ。</summary>
    internal const string KishuTabId = "ii8bbbur";
    /// <summary>騎手＋脚質グループ。</summary>
    internal const string KishuKyakushitsuTabId = "jqad655p";
    /// <summary>騎手履歴グループ。</summary>
    internal const string KishuRirekiTabId = "ayoxc1ql";
    /// <summary>調教師グループ。</summary>
    internal const string ChokyoshiTabId = "dwqisu09";
    /// <summary>調＋騎グループ。</summary>
    internal const string ChokyoshiKishuTabId = "i0ahlxsf";
    /// <summary>情報グループ。</summary>
    internal const string InfoTabId = "mzh31pdi";
    /// <summary>マイニンググループ。</summary>
    internal const string MiningTabId = "eyqxe57c";
    /// <summary>血統グループ。</summary>
    internal const string KettoTabId = "ka175jtl";
    /// <summary>結果グループ。</summary>
    internal const string ResultTabId = "bg2x73d1";
    /// <summary>推定ラップグループ。</summary>
    internal const string LapTabId = "pec1qnqf";
    /// <summary>
    /// Short aliases used in the GridColumn definitions below.
    /// </summary>
    const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private readonly FormMain _main;
    private Dto.Denma? _denma;
    private TabPage? _insertBefore;
    /// <summary>
    /// Shared as the result tab's display name by ColumnGroupCatalog and FixedTabs.
    /// </summary>
    public const string ResultTab = "結果";
    // --- 画面の高さを中身に合わせる ---
    private bool _heightFitted;
    private int _fittedHeight;
    private ToolStripDropDownButton? _btnColumns;
    private ToolStripMenuItem? _itemColumns;
    private bool _preparedBeforeShow;

    private Task<Dto.Denma>? _preloaded;
    private string? _historyKey;
    private RaceHeader? _haraimodoshiRow;
    private System.ComponentModel.IContainer? components = null;
    private RaceHeader panelHeader;
    private TabButtonStrip tsTabs;
    private PageTabControl tabs;
    private TabPage pageKishu;
    private OddsGrid gridKishu;
    private TabPage pageChokyoshi;
    private OddsGrid gridChokyoshi;
    private TabPage pageChokyoshiKishu;
    private OddsGrid gridChokyoshiKishu;
    private EntriesTab? _kettoTab;
    private OddsGrid? _kettoGrid;
    private EntriesStatsTab? _kishuTab;
    private EntriesTab? _kishuKyakushitsuTab;
    private EntriesTab? _lapTab;
    private Panel _raceCommentBar;
    private ComboBox _raceMark;
    private TextBox _raceComment;
    private EntriesTab? _miningTab;
    private ToolStrip _nav;
    private ToolStripButton _btnOdds;
    private ToolStripButton _btnShowOdds;
    private ToolStripButton _btnPosition;
    private ToolStripButton _btnNextRace;
    private ToolStripButton _btnSameName;
    private ToolStripSplitButton _btnShowOddsSplit;
    private const string SameNameTip = "このレースと同じ名前（レース名の完全一致）の、このレースの日から10年前までのレースを、レース検索の画面に表示します（レース名が変更された年は含みません）";
    private RaceNavButtons? _raceNav;
    private EntriesTab? _resultTab;
    private OddsGrid? _resultGrid;
    private RaceTimeBar? _resultExtras;
    private Label? _resultPending;
    private const int PastCount = 10;
    /// <summary>
    /// Display name of the RI level tab in ColumnGroupCatalog.
    /// </summary>
    internal const string RiLevelTab = "RIレベル";
    private OddsGrid? _rowSelectionGrid;
    private const int TaisenMax = 18;
    private const int TaisenNameLength = 3;
    private EntriesTab? _taisenTab;
    private UmarenJikuBar? _umarenJikuBar;
    private string? _jikuUmaCode;
    private string? _jikuRaceCode;
    private JikuOddsSource? _jikuOdds;
    internal const string RuleTabNameForShot = "★評価と位置";
    private Panel? _workBar;
    private Label? _workLabel;

    // ----- 着度数 -----

    /// <summary>着度数グループの列。1 着・2 着・3 着・着外の件数と連率・複率。すべて右揃え。</summary>
    internal static EntriesColumnGroup[] ChakudosuColumnGroups()
    {
        // One group per ChakudosuGroups entry, titled by its first element and keyed by its third,
        // all with the same six columns and the same six column ids; with nine entries this gives
        // nine groups.
        var groups = new EntriesColumnGroup[ChakudosuGroups.Length];
        for (var i = 0; i < groups.Length; i++)
        {
            groups[i] = new EntriesColumnGroup(ChakudosuGroups[i].Item1, new[]
            {
                new GridColumn("1", (ColWidth)3, AlignRight),
                new GridColumn("2", (ColWidth)3, AlignRight),
                new GridColumn("3", (ColWidth)3, AlignRight),
                new GridColumn("外", (ColWidth)3, AlignRight),
                new GridColumn("連率", ColWidth.Percent, AlignRight),
                new GridColumn("複率", ColWidth.Percent, AlignRight),
            }, null, ChakudosuGroups[i].Item3, EntriesColumnGroup.Ids(
                "q5nl1f06", "qyfejx2p", "o9d8xmli",
                "y26vi64r", "u4xkjy3s", "jau1muaz"));
        }
        return groups;
    }

    /// <summary>着度数タブ。</summary>
    private EntriesTab AddChakudosuTab() => new(
        AddPage("着度数"), ChakudosuColumnGroups(), ChakudosuCellText, OpenUma,
        EntriesLeft.Basic) { TabId = ChakudosuTabId };

    private static string ChakudosuCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        // The feature key is the second element of the group's tuple; c is null when the horse has
        // no features, so every cell then falls back below.
        var c = h.Features?.Chaku(ChakudosuGroups[group].Item2);
        // Items 0 to 3 are counts, shown as 0 when missing; item 4 is the Rentai ratio and any
        // later item is the Fukusho ratio.
        if (item < 4)
        {
            var n = item switch { 0 => c?.Chaku1, 1 => c?.Chaku2, 2 => c?.Chaku3, _ => c?.Chakugai };
            return (n ?? 0).ToString(CultureInfo.InvariantCulture);
        }
        // 連率・複率
        return RateText.OfRatio(item == 4 ? c?.Rentai.Raw : c?.Fukusho.Raw);
    }

    // ----- 条件変更 -----

    /// <summary>条件変更グループの列。コードは <see cref="ChangeItem"/>。</summary>
    internal static EntriesColumnGroup[] ChangeColumnGroups()
    {
        // Column position is the item index that ChangeCellText casts to ChangeItem, so this list
        // and that enum must stay in the same order; the jockey and trainer columns take
        // KishuTabId and ChokyoshiTabId as their column ids.
        return new[]
        {
            new EntriesColumnGroup("前走からの条件変更", new[]
            {
                new GridColumn("トラック", ColWidth.Full(3), AlignCenter),
                new GridColumn("", ColWidth.Full(1), AlignCenter),
                new GridColumn("距差", (ColWidth)5, AlignRight),
                new GridColumn("騎手", ColWidth.Full(9), AlignLeft),
                new GridColumn("", ColWidth.Full(1), AlignCenter),
                new GridColumn("斤量", (ColWidth)5, AlignRight),
                new GridColumn("条", ColWidth.Full(1), AlignCenter),
                new GridColumn("間", (ColWidth)3, AlignRight),
                new GridColumn("B", ColWidth.Full(2), AlignCenter),
                new GridColumn("競馬場", ColWidth.Full(5), AlignCenter),
                new GridColumn("調教師", ColWidth.Full(9), AlignLeft),
                new GridColumn("記号", ColWidth.Full(7), AlignCenter),
                new GridColumn("平場・特別", ColWidth.Full(5), AlignCenter),
                new GridColumn("その他", ColWidth.Full(4), AlignCenter),
            }, null, ChangeTabId, EntriesColumnGroup.Ids(
                "b8b1fwom", "ol0fc3na",
                "efxj7sqq", KishuTabId,
                "dhlamao9", "pcccwy7o",
                "ux0vg5im", "eq1a9lnd",
                "ygt89dlq", "qmvtpt0y",
                ChokyoshiTabId, "b8lgwqm5",
                "j2bi3g4q", "r326rs8c")),
        };
    }

    /// <summary>条件変更タブ。</summary>
    private EntriesTab AddChangeTab() => new(
        AddPage("条件変更"), ChangeColumnGroups(), ChangeCellText, OpenUma,
        EntriesLeft.Basic) { TabId = ChangeTabId };

    /// <summary>
    /// Fills _kishuShuffled, which ChangeCellText reads to bold jockey changes, so the set matches
    /// the current _entries only after this runs.
    /// </summary>
    private void ReloadChangeTab()
    {
        // 前走の騎手がこのレースで別の馬に乗っている騎手の集合（セルを太字にする）
        var prevKishu = new List<string>();
        var thisKishu = new HashSet<string>();
        foreach (var h in _entries)
        {
            var p = PreviousRace.Find(h.PastRaces);
            if (!PreviousRace.IsKishuChanged(h, p)) continue;
            prevKishu.Add(p.KishuCode);
            thisKishu.Add(h.KishuCode);
        }
        // Example: horse A moved from jockey X to Y and horse B from Z to X; prevKishu is X,Z and
        // thisKishu is Y,X, so the set is just X and the cells of both A and B are bolded.
        _kishuShuffled = prevKishu.Where(thisKishu.Contains).ToHashSet();
    }

    private string ChangeCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        // Without features the whole row is blank, including columns that only compare with the
        // previous race.
        var f = h.Features;
        if (f == null) return "";
        var p = PreviousRace.Find(h.PastRaces); // 前走（無ければ null）
        switch ((ChangeItem)item)
        {
            case ChangeItem.Track: // 馬場変更
                // A missing track type on either side shows as ?, for example 芝→?.
                if (!PreviousRace.IsTrackChanged(h.Race, p)) return "";
                return $"{p.Race?.Track.TypeShort ?? "?"}→{h.Race?.Track.TypeShort ?? "?"}";
            case ChangeItem.FirstTrack: // 初芝・初ダ
                return f.Get("is_first_track") == 1 ? "初" : "";
            case ChangeItem.KyoriDiff: // 距離差
                var kd = f.Get("kyori_diff");
                // A zero or missing distance difference stays blank; other values go through
                // PyMath.FormatSigned with no decimals.
                return kd == 0 || kd == null ? "" : PyMath.FormatSigned(kd.Value, 0);
            case ChangeItem.Kishu: // 騎手変更
                if (!PreviousRace.IsKishuChanged(h, p)) return "";
                // Bold when either the previous or the current jockey appears in _kishuShuffled.
                if (_kishuShuffled.Contains(p.KishuCode) || _kishuShuffled.Contains(h.KishuCode)) style.Bold = true; // 入れ替わり
                return (p.Kishu != "" ? p.Kishu : "?") + "→" + h.Kishu;
            case ChangeItem.FirstKishu: // 初騎乗
                if (p == null || !UmaRaceRecords.IsFirstKishu(h, h.PastRaces)) return "";
                return "初";
            case ChangeItem.Kinryo: // 斤量差
                // Both weights are needed; the difference is formatted with one decimal, and a
                // zero difference is blank.
                if (p == null || !p.Kinryo.HasValue || !h.Kinryo.HasValue) return "";
                var kinDiff = h.Kinryo.ToF - p.Kinryo.ToF;
                return kinDiff == 0 ? "" : PyMath.FormatSigned(kinDiff, 1);
            case ChangeItem.GradeJouken: // 番組条件変更
                var gj = f.Get("grade_jouken_changed");
                // A feature value of 1 shows △ and 2 shows ▽; anything else, or a missing value,
                // is blank.
                return gj == 1 ? "△" : gj == 2 ? "▽" : "";
            case ChangeItem.Days: // 前走からの日数
                if (f.Get("days_since_last_race") is not { } days) return "";
                // The day count is truncated to int both for the warning test and for the text.
                if (Warning.OfDaysSinceLastRace((int)days)) CellColors.PaintWarning(ref style);
                return ((int)days).ToString(CultureInfo.InvariantCulture);
            case ChangeItem.Blinker: // B始め（「B」よりそちらを優先）／B
                // first_blinker is tested before blinker, so a horse with both shows 初B with
                // rank-1 colouring.
                if (f.Get("first_blinker") == 1) { CellColors.PaintRank(ref style, 1); return "初B"; }
                return f.Get("blinker") == 1 ? "B" : "";
            case ChangeItem.Place: // 競馬場変更
                // Places are compared through their ToS strings; no previous race, or the same
                // place, gives a blank cell.
                if (p == null || p.RaceCode.Place.ToS() == h.RaceCode.Place.ToS()) return "";
                return p.RaceCode.Place.ToS() + "→" + h.RaceCode.Place.ToS();
            case ChangeItem.Chokyoshi: // 調教師変更
                return p != null && f.Get("chokyoshi_changed") == 1 ? (p.Chokyoshi != "" ? p.Chokyoshi : "?") + "→" + h.Chokyoshi : "";
            case ChangeItem.Kigou: // 記号変更（牝馬限定⇄混合）
                if (f.Get("hinba_only_to_mixed") == 1) return "牝馬限定→混合";
                return f.Get("mixed_to_hinba_only") == 1 ? "混合→牝馬限定" : "";
            case ChangeItem.Other: // 去勢明け
                // Needs a previous race; the sex codes from then and now are handed to
                // IsSexChanged.
                return p != null && RaceUmaDerivedCalculator.IsSexChanged(h.Sex.Code, p.Sex.Code) ? "去勢明け" : "";
            // Any item value not matched above falls here, including Hiraba.
            default: // ChangeItem.Hiraba: 平場・特別変更
                if (f.Get("hiraba_to_tokubetsu") == 1) return "平場→特別";
                return f.Get("tokubetsu_to_hiraba") == 1 ? "特別→平場" : "";
        }
    }

    // ----- チェック -----

    internal static string CheckCommentTabId(CheckCommentTab kind) => kind.Kind switch
    {
        CheckKind.Uma => "o0fr31k7",
        CheckKind.Kishu => "hpmtq2py",
        _ => "ia3rpw1j",
    };

    /// <summary>チェックコメントの列。</summary>
    internal static EntriesColumnGroup[] CheckCommentColumnGroups(CheckCommentTab kind) => new[]
    {
        new EntriesColumnGroup("チェック", new[] { new GridColumn(kind.Label, ColWidth.Full(100), AlignLeft) }, null, "edcxo20t",
            EntriesColumnGroup.Ids("h6sc3w96")),
    };

    /// <summary>チェックコメントのタブを種類ごとに足す。</summary>
    private void AddCheckCommentTabs()
    {
        // One tab per CheckCommentTab.All entry, each keyed by CheckCommentTabId and kept in
        // _checkCommentTabs for reloading.
        foreach (var kind in CheckCommentTab.All)
        {
            // The cell callback ignores group and item and shows the kind's comment for the horse;
            // activating a row opens the check editor for the target that TargetOf picks.
            var tab = new EntriesTab(AddPage(kind.Tab), CheckCommentColumnGroups(kind),
                (h, _, _, ref _) => kind.CommentOf(h), OpenUma,
                EntriesLeft.Basic, activate: h => { var (uid, name) = kind.TargetOf(h); Checks.Edit(this, kind.Kind, uid, name); }) { TabId = CheckCommentTabId(kind) };
            tab.RightToolTip = kind.CommentOf;
            _checkCommentTabs.Add(tab);
        }
    }

    private void ReloadCheckCommentTabs()
    {
        // Passes null as titles, unlike the trainer tabs, which pass race-specific names.
        foreach (var tab in _checkCommentTabs) tab.Reload(_entries, null);
    }

    // ----- 調教師 -----

    private static bool HasChokyoshiData(RaceUma h)
        => h.ChokyoshiAnalytics?.All.Total > 0;

    private void SetUpChokyoshiTabs()
    {
        // Blocks 0 to 4 are the yearly groups and 5 to 9 are the derived groups at b−5, matching
        // the ten ChokyoshiBlockIds; for example, block 7 reads same_blinker_changed_.
        _chokyoshiTab = new EntriesStatsTab(gridChokyoshi, ChokyoshiTabId, ChokyoshiBlockIds, HasChokyoshiData,
            (h, b) => b < 5 ? YearBlockValue(h, h.ChokyoshiAnalytics?.Groups, b) : ChokyoshiDerivedBlockValue(h, b - 5), OpenUma);
        // The trainer-and-jockey tab uses only the five yearly blocks, taken from
        // ChokyoshiKishuAnalytics, while HasChokyoshiData still checks the trainer's own
        // analytics.
        _chokyoshiKishuTab = new EntriesStatsTab(gridChokyoshiKishu, ChokyoshiKishuTabId, YearBlockIds, HasChokyoshiData,
            (h, b) => YearBlockValue(h, h.ChokyoshiKishuAnalytics?.Groups, b), OpenUma);
    }

    /// <summary>見出しをこのレースの競馬場・馬場で作り直して読み込む。</summary>
    private void ReloadChokyoshiTabs(Race race)
    {
        var (basho, baba, _, barabaBasho) = EntriesStatsTab.TitleParts(RaceCode, race);
        // The five yearly titles are shared; the trainer tab appends five derived titles to reach
        // ten, one per block.
        string[] names = { $"総合（過去1年）", $"芝（過去1年）", $"ダート（過去1年）", $"{basho}・{baba}（過去1年）", $"{barabaBasho}・{baba}（過去1年）" };
        _chokyoshiTab!.Reload(_entries, names.Concat(new[] { "同ローテ", "騎手変更有無一致", "ブリンカー変更有無一致", "条件変更有無一致", "ローテーション×条件変更有無一致" }).ToArray());
        _chokyoshiKishuTab!.Reload(_entries, names);
    }

    /// <summary>年別成績の 1 列。該当する群が無ければ空欄。</summary>
    private StatsBlockValue YearBlockValue(RaceUma h, ChakuCount[]? groups, int block)
    {
        if (groups == null) return new StatsBlockValue(null, null, "", false); // レース前
        // Block 3 maps to same_place_same_track_, and every block of 4 or more maps to
        // same_jouken_same_track_.
        string suffix = block switch { 0 => "", 1 => "shiba_", 2 => "dirt_", 3 => "same_place_same_track_", _ => "same_jouken_same_track_" };
        var i = AnalyticsGroups.Find(AnalyticsSelection.YearGroup(suffix, h.Race, h));
        // A group index that is not found, or that lies at or beyond ChokyoshiCount, gives an
        // empty value instead of reading groups.
        if (i < 0 || i >= AnalyticsGroups.ChokyoshiCount) return new StatsBlockValue(null, null, "", false);
        return StatsBlockValue.Of(groups[i], ChakuCount.Ratio);
    }

    /// <summary>調教師タブで年別の後に並ぶ列。</summary>
    private static StatsBlockValue ChokyoshiDerivedBlockValue(RaceUma h, int block)
    {
        var analytics = h.ChokyoshiDerivedAnalytics;
        var d = h.Derived;
        // Missing analytics, a missing Derived value, no matching group name or a zero total all
        // show a dash, unlike YearBlockValue, which leaves the cell empty.
        if (analytics == null || d == null) return StatsBlockValue.Dash;

        string prefix = block switch
        {
            0 => "same_rotation_",
            1 => "same_kishu_changed_",
            2 => "same_blinker_changed_",
            3 => "same_grade_jouken_changed_",
            _ => "same_rotation_grade_jouken_",
        };
        // The group name is built from the prefix and the horse's derived values; for example,
        // block 0 uses same_rotation_.
        var name = AnalyticsSelection.ChokyoshiDerivedGroup(prefix, d);
        if (name == null) return StatsBlockValue.Dash;
        var count = analytics[name];
        if (count.Total == 0) return StatsBlockValue.Dash;
        return StatsBlockValue.Of(count, ChokyoshiDerivedAnalytics.Ratio);
    }

    // ----- 列の id の対応表 -----

    /// <summary>タブごとの ID・タブ名・列グループの一覧。</summary>
    internal static IEnumerable<(string TabId, string Tab, EntriesColumnGroup[] Groups)> ColumnGroupCatalog()
    {
        // The order of the yields is the default tab order, since TabNames is built from this
        // sequence; RiKinds, CommentKind and CheckCommentTab each add one tab per kind.
        yield return (SummaryTabId, "サマリー", SummaryColumnGroups());
        yield return (ChangeTabId, "条件変更", ChangeColumnGroups());
        foreach (var kind in RiKinds.All) yield return (RiTabId(kind), RiKinds.Name(kind), RiColumnGroups(kind));
        yield return (RiLevelTabId, RiLevelTab, RiLevelColumnGroups());
        yield return (CornerTabId, "通過順", CornerColumnGroups());
        yield return (TrackNinkiChakujunTabId, "ト/人/着", TrackNinkiChakujunColumnGroups());
        yield return (TaisenTabId, "対戦成績", TaisenColumnGroups());
        yield return (ChakudosuTabId, "着度数", ChakudosuColumnGroups());
        yield return (KishuTabId, "騎手", EntriesStatsTab.ColumnGroups(KishuBlockIds));
        yield return (KishuKyakushitsuTabId, "騎手＋脚質", KishuKyakushitsuColumnGroups());
        yield return (KishuRirekiTabId, "騎手履歴", KishuRirekiColumnGroups());
        yield return (ChokyoshiTabId, "調教師", EntriesStatsTab.ColumnGroups(ChokyoshiBlockIds));
        yield return (ChokyoshiKishuTabId, "調＋騎", EntriesStatsTab.ColumnGroups(YearBlockIds));
        yield return (InfoTabId, "情報", InfoColumnGroups());
        yield return (MiningTabId, "マイニング", MiningColumnGroups());
        yield return (KettoTabId, "血統", KettoColumnGroups());
        foreach (var kind in CommentKind.All) yield return (CommentTabId(kind), kind.Tab, CommentColumnGroups(kind));
        foreach (var kind in CheckCommentTab.All) yield return (CheckCommentTabId(kind), kind.Tab, CheckCommentColumnGroups(kind));
        yield return (ResultTabId, ResultTab, ResultColumnGroups());
        yield return (LapTabId, "推定ラップ", LapColumnGroups());
    }

    /// <summary>列 id の対応表の本文。1 行 1 グループで
    /// <c>タブのキー グループのキー: 列の id …（×N） # タブ名 グループ名: 列見出し …</c>。
    /// 同じキー・同じ列のグループが続くときは 1 行にまとめて <c>×N</c> を付ける。</summary>
    internal static string ColumnIdCatalogText()
    {
        // Formats one line with the ids before # and the names after it. The ×N suffix appears
        // only when N is above 1, and TrimEnd drops the trailing space when there are no column
        // ids. An empty group title prints a note that the names vary by race, and empty captions
        // print as （続き）.
        static string Line(string tabId, string groupId, IEnumerable<string> columnIds, int repeat, string tab, string group,
            IEnumerable<string> captions) =>
            $"{tabId} {groupId}: {string.Join(" ", columnIds)}{(repeat > 1 ? $" ×{repeat}" : "")}".TrimEnd()
            + $" # {tab} {(group != null && group.Length > 0 ? group : "（名前はレースごとに異なる）")}: {string.Join(" ", captions.Select(c => c == "" ? "（続き）" : c))}";

        var lines = new List<string>();
        // The fixed left columns come first, one line per group, always with a repeat of 1.
        var fixedSource = EntriesTab.FixedSource.Instance;      // 左の固定列
        for (var i = 0; i < fixedSource.GroupCount; i++)
        {
            lines.Add(Line(fixedSource.Id, fixedSource.GroupId(i), fixedSource.ColumnIds(i), 1,
                fixedSource.Title, fixedSource.GroupTitle(i), fixedSource.Captions(i)));
        }
        foreach (var (tabId, tab, groups) in ColumnGroupCatalog())
        {
            // id を持たないグループは対応表に載せない
            foreach (var rows in groups
                .Where(g => g.Id != null)
                .GroupBy(g => (g.Id!, string.Join(" ", g.ColumnIds ?? Array.Empty<string>()))))
            {
                var first = rows.First();
                lines.Add(Line(tabId, rows.Key.Item1, first.ColumnIds ?? Array.Empty<string>(), rows.Count(),
                    tab, rows.Count() > 1 ? first.Title + "〜" : first.Title, first.ColumnIds == null
                        ? Array.Empty<string>()
                        : first.Columns.Select(c => c.Caption)));
            }
        }
        // Lines are joined with LF, and the text ends with a newline.
        return string.Join("\n", lines) + "\n";
    }

}
