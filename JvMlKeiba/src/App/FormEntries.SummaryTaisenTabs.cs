/*
 * Builds the cell text and styles for the entries form's summary, head-to-head (対戦成績) and ト/人/着
 * tabs, and manages tab hiding, tab order and the pivot-horse odds bar. Cell functions receive a
 * horse, a column group and an item index, and paint the CellStyle passed by ref as they choose
 * the text. Tab visibility and order are read from AppConfig each time they are needed.
 * OrderedTabKeys feeds the comparer that picks the first visible page and orders the tab strip,
 * and OnTabVisibilityChanged rebuilds that comparer after options are saved. ReloadTaisenTab fills
 * the index map and the n×n record matrix that RecordOf and TaisenCellText read. Selecting a row
 * sets the pivot horse and race, and ReloadUmarenJiku refetches its odds for the current kind.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{
    /// <summary>計算サマリーのセル — 指数の欄はモデルの値、それ以外は特徴量から文字と色を決める。</summary>
    static string SummaryCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        var summary = (SummaryGroup)group;
        // Groups 0 to 5 are model columns: the group number indexes SummaryModels, and whether the
        // item is 0 is passed on as a flag; every later group reads features.
        if (group <= 5) return EntriesTab.ModelText(h, SummaryModels[group], item == 0, ref style);
        // A horse without features shows blank in every non-model cell.
        if (h.Features is not { } f) return "";
        switch (summary)
        {
            case SummaryGroup.Kishu:
                // A missing count shows "0"; Int truncates any fraction.
                return Int(f.Get(item == 0 ? "kishu_consecutive_race_count" : "kishu_total_race_count") ?? 0);
            case SummaryGroup.RaceGroup:
                switch (item)
                {
                    case 0:
                        // A value of 1 shows △ with the warning colour, 2 shows ▽, and anything
                        // else, missing included, shows blank.
                        switch (f.Get("grade_jouken_changed"))
                        {
                            case 1d: CellColors.PaintWarning(ref style); return "△";
                            case 2d: return "▽";
                            default: return "";
                        }
                    case 1:
                        return Int(f.Get("num_of_past_races") ?? 0);
                    case 2:
                        // A missing value or 0 days both show "初" instead of a number.
                        if (f.Get("days_since_last_race") is not { } days || days == 0) return "初";
                        if (Warning.OfDaysSinceLastRace((int)days)) CellColors.PaintWarning(ref style);
                        return Int(days);
                    default:
                        // The two-run flag is tested first, so if both flags are 1 the cell shows
                        // "②".
                        return f.Get("yasumiake_2sou") == 1 ? "②" : f.Get("yasumiake_3sou") == 1 ? "③" : "";
                }
            case SummaryGroup.Track:
                switch (item)
                {
                    case 0 or 1 or 2:
                        // Items 0, 1 and 2 each test a different first-time flag; only a value of
                        // exactly 1 shows "初".
                        if (f.Get(item switch { 0 => "is_first_place_on_track", 1 => "is_first_direction_on_track", _ => "is_first_track" }) != 1) return "";
                        CellColors.PaintWarning(ref style);
                        return "初";
                    case 3:
                        return f.Get("track_changed") == 1 ? "変" : "";
                    default:
                        // Bold, warning and rank-1 painting can all apply to the same cell, in
                        // this order.
                        if (f.Get("is_longest_kyori_on_track") == 1 || f.Get("is_shortest_kyori_on_track") == 1) style.Bold = true;
                        var kyoriDiff = f.Get("kyori_diff");
                        if (kyoriDiff is { } diff && Warning.OfKyoriDiff(diff)) CellColors.PaintWarning(ref style);
                        if (f.Get("tanshuku_shocker") == 1) CellColors.PaintRank(ref style, 1);
                        // The distance difference is printed with no decimals; a missing value
                        // still goes to FormatFloat.
                        return PyMath.FormatFloat(kyoriDiff, 0);
                }
            case SummaryGroup.SameJouken:
            {
                // Item 0 reads the plain count, item 1 the 3ninki count, and any later item the
                // fukusho count; only item 0 can get the warning colour.
                var count = f.Get(item switch { 0 => "same_jouken_count", 1 => "same_jouken_3ninki_count", _ => "same_jouken_fukusho_count" }) ?? 0;
                if (item == 0 && Warning.OfSameJoukenCount(count)) CellColors.PaintWarning(ref style);
                return Int(count);
            }
            case SummaryGroup.Position:
            {
                // Item 0 shows the corner-3 average and later items the corner-4 average, both to
                // two decimals and coloured by Rank.OfCornerAvg.
                var corner = f.Get(item == 0 ? "corner3_avg" : "corner4_avg");
                if (corner is { } avg) CellColors.PaintRank(ref style, Rank.OfCornerAvg(avg));
                return PyMath.FormatFloat(corner, 2);
            }
            case SummaryGroup.SlowStart:
            {
                var ratio = f.Get("past10_slow_start_ratio");
                if (ratio is { } r && Warning.OfSlowStartRatio(r)) CellColors.PaintWarning(ref style);
                return PyMath.FormatFloat(ratio, 2);
            }
            case SummaryGroup.Kyakushitsu:
                return PastKyakushitsu(h, item, ref style);
            case SummaryGroup.Level:
            {
                // Items 0 and 1 show the member level and result level of LastLevel; item 2 and
                // later show the ability difference.
                if (item < 2) return RaceHistoryColumns.LevelText(item == 0 ? LastLevel(h)?.MemberLevel : LastLevel(h)?.ResultLevel, ref style);
                if (f.Get("race_ability_vs_last1race_race_ability_diff") is not { } abilityDiff) return "";
                // The colour is taken from the negated difference, while the text keeps its sign
                // with one decimal.
                CellColors.PaintRaceLevel(ref style, -abilityDiff);
                return PyMath.FormatSigned(abilityDiff, 1);
            }
            default:
            {
                // Items 0 and 1 read ri_ability and items 2 and 3 read ri_expected; even items
                // show the value and odd items show the rank. For example, item 3 shows the
                // ri_expected rank.
                var ri = f.Ranked(item < 2 ? "ri_ability" : "ri_expected");
                var low = ri.Rank is { } rank && Rank.IsLowRank(rank);
                if (item % 2 == 0)
                {
                    if (ri.Value is not { } value) return "";
                    // The value is rounded to one decimal before IndexColor.Ri, so the colour
                    // matches the printed number.
                    var x = PyMath.Round(value, 1);
                    style.Text = IndexColor.Ri(x);
                    CellColors.PaintDim(ref style, low);
                    return PyMath.FormatFloat(x, 1);
                }
                if (ri.Rank is not { } order) return "";
                CellColors.PaintRank(ref style, order);
                CellColors.PaintDim(ref style, low);
                return order.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>i 走前の脚質 — 地方は下線、出遅れ・ダッシュ無しは強調色、不利は太字。</summary>
    static string PastKyakushitsu(RaceUma h, int i, ref CellStyle style)
    {
        // An index at or beyond the number of past runs gives a blank cell.
        if (h.PastRaces is not { } past || i >= past.Count) return "";
        var run = past[i];
        // A run at a non-JRA venue is underlined.
        if (!run.RaceCode.Place.IsJra) style.Underline = true;
        if (run.Kyakushitsu is { } k) CellColors.PaintRank(ref style, Rank.OfKyakushitsu(k.CategoryId));
        if (run.CommentFlags is { } flags)
        {
            if (flags.Deokure || flags.NoDash) style.Text = IndexColor.Emphasis;
            if (flags.StartDisadvantage || flags.Disadvantage) style.Bold = true;
        }
        return run.Kyakushitsu?.CategoryShort ?? "";
    }

    /// <summary>
    /// The cast truncates toward zero, so 2.9 gives "2" and -1.5 gives "-1", formatted with the
    /// invariant culture.
    /// </summary>
    static string Int(double v) => ((long)v).ToString(CultureInfo.InvariantCulture);

    /// <summary>出馬表のタブ名すべて — 固定のタブにユーザータブを足したもの。</summary>
    internal static IReadOnlyList<string> AllTabKeys =>
        TabNames.Concat(EntriesUserTabs.All.Select(t => t.Id)).Distinct().ToList();

    /// <summary>指定のタブが「隠す」設定になっていれば真。</summary>
    static bool IsTabHidden(TabPage page) => IsTabHidden(TabKeyOf(page));

    /// <summary>FixedTabs は隠せない。</summary>
    static bool IsTabHidden(string tab) =>
        !FixedTabs.Contains(tab) && AppConfig.Instance.HiddenEntriesTabs is { } hidden && hidden.Contains(tab);

    /// <summary>見えているタブのうち並び順で先頭のもの。</summary>
    TabPage FirstTabPage()
        => tabs.TabPages.Cast<TabPage>().Where(p => !IsTabHidden(p)).OrderBy(p => p, Comparer<TabPage>.Create(TabOrderComparison()))
            .First();

    /// <summary>保存された並び順に沿ったタブ名 — 順に載っていないユーザータブは末尾へ。</summary>
    internal static List<string> OrderedTabKeys
    {
        get
        {
            var saved = AppConfig.Instance.EntriesTabOrder;
            // A user tab counts as new when it is absent from the saved order, or when no order is
            // saved at all.
            var added = EntriesUserTabs.All.Select(t => t.Id).Where(id => saved is null || !saved.Contains(id)).ToList();
            // New user tabs are removed before Arrange and appended after it, so they always end
            // up after every arranged tab.
            var all = EntriesTabOrder.Arrange(AllTabKeys.Except(added).ToList(), saved);
            all.AddRange(added);
            return all;
        }
    }

    /// <summary>見えるタブの見出しを並び順で。</summary>
    internal static IEnumerable<string> VisibleTabNames => OrderedTabKeys.Where(t => !IsTabHidden(t)).Select(EntriesUserTabs.LabelOf);

    /// <summary>タブの並び順の比較子 — OrderedTabKeys に無いタブは後ろへ。</summary>
    static Comparison<TabPage> TabOrderComparison()
    {
        var order = OrderedTabKeys;
        return (a, b) => Index(a).CompareTo(Index(b));
        // The order list is captured when the comparer is created, so a comparer made before a
        // settings change keeps the old order. Tabs not in the list get int.MaxValue and sort
        // last.
        int Index(TabPage p) => order.IndexOf(TabKeyOf(p)) is var i and >= 0 ? i : int.MaxValue;
    }

    /// <summary>設定保存時にタブの表示を直し、各表に現在行ラインの設定を渡す。</summary>
    void SetUpTabHiding()
    {
        // Each grid gets a lambda that reads the config whenever it is called, so a saved change
        // takes effect without reassigning it.
        _main.OptionsSaved += OnTabVisibilityChanged;
        foreach (TabPage page in tabs.TabPages) foreach (var grid in page.Controls.OfType<OddsGrid>())
            grid.ShowCurrentRowLine = () => AppConfig.Instance.EntriesCurrentRowLine;
    }

    [Conditional("DEBUG")]
    private void CheckTabNames()
    {
    }

    /// <summary>設定画面の出馬表ページを開く。</summary>
    internal void ChooseTabs() => _main.OpenOptions("出馬表");

    /// <summary>
    /// Overwrites the shared config's hidden-tab list; OrderTabsForShot does the same for the tab
    /// order.
    /// </summary>
    internal static void HideTabsForShot(params string[] names) => AppConfig.Instance.HiddenEntriesTabs = names;

    /// <inheritdoc cref="HideTabsForShot(string[])"/>
    internal static void OrderTabsForShot(params string[] names) => AppConfig.Instance.EntriesTabOrder = names;

    /// <summary>並び順を共有する表なら現在の表、そうでなければ null。</summary>
    OddsGrid? RowSelectionGridOrNull => EntriesTab.Of(CurrentGridOrNull)?.SharesSort == true ? CurrentGridOrNull : null;

    /// <summary>前に選んでいた表の行選択を現在の表へ移す。</summary>
    void SyncRowSelection()
    {
        // Only grids that share sorting take part. Switching to any other grid leaves
        // _rowSelectionGrid untouched, so the next sharing grid copies from the last sharing one.
        if (RowSelectionGridOrNull is not { } grid) return;
        if (_rowSelectionGrid is not null && !ReferenceEquals(_rowSelectionGrid, grid)) grid.CopyRowSelectionFrom(_rowSelectionGrid);
        _rowSelectionGrid = grid;
    }

    internal static void SetCurrentRowLineForShot(bool show) => AppConfig.Instance.EntriesCurrentRowLine = show;

    internal void SelectCellForShot(int col, int row) => CurrentGridOrNull?.SelectAt(col, row);

    internal void SelectTabForShot(string title) => SelectTabPage(title);

    internal Control? CurrentGridForShot => CurrentGridOrNull;

    /// <summary>タブの表示・並びの設定が変わったとき。</summary>
    void OnTabVisibilityChanged()
    {
        // 開いているタブが隠されたら先頭のタブへ移す（記憶しているタブは保つ）
        if (tabs.SelectedTab is { } cur && IsTabHidden(cur))
        {
            var keep = _lastTab;
            // First() needs at least one page that is not hidden; tabs in FixedTabs never count as
            // hidden.
            tabs.SelectedTab = FirstTabPage();
            _lastTab = keep;
        }
        // A fresh comparer is needed because the old one holds the order captured when it was
        // made.
        tsTabs.Order = TabOrderComparison();
        tsTabs.Refresh(tabs);
        CurrentGridOrNull?.Invalidate();
    }

    /// <summary>対戦成績タブの列 — 合計の列と、出走馬ごとの列。</summary>
    internal static EntriesColumnGroup[] TaisenColumnGroups()
    {
        // One column object is shared by every per-horse group.
        var umaban = new GridColumn("", ColWidth.Full(3), HorizontalAlignment.Center);
        var groups = new List<EntriesColumnGroup>
        {
            new("計", [new GridColumn("計", ColWidth.Text("99-99-9"), HorizontalAlignment.Center)],
                null, "owrbrin9", EntriesColumnGroup.Ids("kpl682zy")),
        };
        // TaisenMax horse groups are created up front; ReloadTaisenTab sets their captions and
        // hides the slots it does not use.
        for (var i = 0; i < TaisenMax; i++) groups.Add(new("", [umaban], null, null, null)); // 見出しは読み込み時に入れる
        return [.. groups];
    }

    /// <summary>対戦成績タブを作る。</summary>
    EntriesTab AddTaisenTab() =>
        _taisenTab = new EntriesTab(AddPage("対戦成績"), TaisenColumnGroups(), TaisenCellText, OpenUma,
            commonModels: true, sortKey: (int group, int _) => EntriesSortKey.Desc(h => RecordOf(h, group)?.WinRate))
        {
            // Only the total group (0) offers a column choice.
            GroupChoice = static g => g == 0 ? EntriesGroupChoice.Columns : EntriesGroupChoice.None,
            TabId = TaisenTabId,
        };

    /// <summary>開いているレースの対戦成績を引き直す。</summary>
    void ReloadTaisenTab()
    {
        var taisen = _main.Services.Taisen.Build(_denma);
        var entries = taisen.Entries;
        int n = entries.Count;
        // If a horse code appears twice, the map keeps the index of its first entry.
        _taisenIndex = entries.Select((h, i) => (h.UmaCode, i)).GroupBy(x => x.UmaCode).ToDictionary(g => g.Key, g => g.First().i);
        _taisenRecords = new TaisenRecord[n, n];
        // The diagonal (a == b) is never computed and keeps the default record.
        for (var a = 0; a < n; a++) for (var b = 0; b < n; b++)
            if (a != b) _taisenRecords[a, b] = Taisen.RecordOf(a, b, taisen.Races);
        // Gives "計" plus TaisenMax captions. A slot past the entry count, or an entry without an
        // umaban, gets a blank caption.
        var captions = new[] { "計" }.Concat(Enumerable.Range(0, TaisenMax)
            .Select(i => i < n && entries[i].Umaban.HasValue ? entries[i].Umaban.ToS() : "")).ToArray();
        _taisenTab.Reload(_entries!, captions);
        // Group g above 0 is entry g-1. For example, group 1 shows the first three characters of
        // the first entry's name.
        _taisenTab.SetCaptions((g, _) => g == 0 ? "計" : g - 1 < n ? TaisenShortName(entries[g - 1].UmaName) : "");
        // With 12 entries, groups 0 to 12 stay visible and every later slot is hidden.
        _taisenTab.SetVisible((g, _) => g == 0 || g - 1 < n);
    }

    /// <summary>列見出しに載せる馬名の先頭 3 文字。</summary>
    static string TaisenShortName(string name) => name.Length <= 3 ? name : name[..3];

    /// <summary>馬 h の対戦成績 — group 0 は合計、それ以外は group-1 番目の馬との成績。</summary>
    Dto.TaisenRecord? RecordOf(RaceUma h, int group)
    {
        if (!_taisenIndex.TryGetValue(h.UmaCode, out var i)) return null;
        var n = _taisenRecords.GetLength(0);
        // The total adds the horse's whole row, including its own default diagonal record, using
        // the record's + operator.
        if (group == 0) { var sum = new Dto.TaisenRecord(); for (var k = 0; k < n; k++) sum += _taisenRecords[i, k]; return sum; }
        var j = group - 1;
        // Returns null for the horse's own column and for groups past the matrix size.
        return j >= n || j == i ? null : _taisenRecords[i, j];
    }

    string TaisenCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        // The self column is checked before RecordOf, which would return null there, so it shows
        // "-" instead of blank.
        if (group > 0 && _taisenIndex.TryGetValue(h.UmaCode, out var i) && i == group - 1) return "-";   // 自身の欄
        if (RecordOf(h, group) is not { } r) return "";
        CellColors.PaintTaisenRecord(ref style, r);
        return r.ToS();
    }

    /// <summary>「ト/人/着」タブの列 — 走ごとに場・距離・人気・着順。</summary>
    internal static EntriesColumnGroup[] TrackNinkiChakujunColumnGroups()
    {
        // Builds one group per past run, PastCount in all, each with venue, distance, popularity
        // and finish columns.
        var groups = new EntriesColumnGroup[PastCount];
        for (var p = 0; p < PastCount; p++) groups[p] = new EntriesColumnGroup($"{p + 1}走前",
            [
                new GridColumn("場", ColWidth.Full(1), HorizontalAlignment.Center),
                new GridColumn("距離", ColWidth.Text("芝0000"), HorizontalAlignment.Center),
                new GridColumn("人", (ColWidth)2, HorizontalAlignment.Center),
                new GridColumn("着", (ColWidth)2, HorizontalAlignment.Center),
            ],
            null, "zkg9v9cv", EntriesColumnGroup.Ids("qmvtpt0y", "wk2k4ihh", "u000uap5", "ej6ibjux"));
        return groups;
    }

    /// <summary>「ト/人/着」タブを作る。</summary>
    EntriesTab AddTrackNinkiChakujunTab() =>
        new(AddPage("ト/人/着"), TrackNinkiChakujunColumnGroups(), TrackNinkiChakujunCellText, OpenUma,
            EntriesLeft.Basic, null, null, true, null, null, (h, group, _) => PastRun(h, group))
        {
            PastRunNumber = group => group + 1,
            TabId = TrackNinkiChakujunTabId,
        };

    /// <summary>「ト/人/着」のセル — 地方の走は淡く、JRA の走は距離・人気・着順で色を付ける。</summary>
    static string TrackNinkiChakujunCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        // The stripe is set before the early return, so blank finish cells are striped too.
        if (item == 3) style.Tint = Theme.ColumnTint;        // 着の縞
        if (h.PastRaces == null || group >= h.PastRaces.Count) return "";
        var past = h.PastRaces[group];
        var jraPast = past.RaceCode.Place.IsJra;
        // Runs outside JRA are dimmed for every item.
        CellColors.PaintDim(ref style, !jraPast);
        switch (item)
        {
            case 0: return past.RaceCode.Place.ToShort();
            case 1:
                if (past.Race == null) return "";
                // If the track type differs from today's race, the distance is dimmed instead of
                // getting a track colour.
                if (h.Race != null && past.Race.Track.TypeCode != h.Race.Track.TypeCode)
                    CellColors.PaintDim(ref style, true);       // 今走とトラックが違う
                else if (jraPast) CellColors.PaintTrack(ref style, past.Race.Track);
                return past.Race.Course;
            // Popularity and finish get rank colours only for JRA runs.
            case 2: if (jraPast) CellColors.PaintRank(ref style, past.Ninki.ToI); return past.Ninki.ToS();
            default: if (jraPast) CellColors.PaintRank(ref style, past.Chakujun.ToI); return past.Chakujun.ToShort();
        }
    }

    /// <summary>軸馬からのオッズのバーを出すかどうかの設定。</summary>
    static bool ShowUmarenJiku => AppConfig.Instance.EntriesUmarenJiku;

    internal static void SetUmarenJikuForShot(bool show) => AppConfig.Instance.EntriesUmarenJiku = show;

    /// <summary>1 着馬を軸馬にする。</summary>
    internal void SetWinnerJikuForShot() { if (_entries?.FirstOrDefault(h => h.Chakujun.ToI == 1) is { } w) { _jikuUmaCode = w.UmaCode; _jikuRaceCode = RaceCode.Value; UpdateUmarenJikuBar(); } }

    internal void NextJikuOddsKindForShot() => OnJikuOddsKindClick();

    /// <summary>
    /// _jikuOddsKind is static, so the odds kind is shared by every FormEntries instance.
    /// </summary>
    internal static void ResetJikuOddsKindForShot() => _jikuOddsKind = JikuOddsKind.Umaren;

    /// <summary>軸馬オッズのバーを作り、設定保存に備える。</summary>
    void SetupUmarenJikuBar()
    {
        // The bar starts hidden and is docked along the bottom of the form.
        _umarenJikuBar = new UmarenJikuBar { Dock = DockStyle.Bottom, Visible = false, Title = _jikuOddsKind.Title };
        _umarenJikuBar.TitleClick += OnJikuOddsKindClick;
        Controls.Add(_umarenJikuBar);
        _main.OptionsSaved += OnUmarenJikuOptionChanged;
    }

    /// <summary>
    /// Undoes the OptionsSaved subscription made in SetupUmarenJikuBar.
    /// </summary>
    void DetachUmarenJiku() => _main.OptionsSaved -= OnUmarenJikuOptionChanged;

    /// <summary>現在の表で選ばれた馬を軸馬にする。</summary>
    void OnRowSelectedForUmarenJiku(OddsGrid grid)
    {
        // Events from grids other than the current one are ignored, and reselecting the same horse
        // in the same race does nothing.
        if (!ReferenceEquals(grid, CurrentGridOrNull) || EntriesTab.Of(grid)?.CurrentUma is not { } h) return;
        if (h.UmaCode == _jikuUmaCode && RaceCode.Value == _jikuRaceCode) return;
        _jikuUmaCode = h.UmaCode;
        _jikuRaceCode = RaceCode.Value;
        // The pivot horse is recorded even while the bar is switched off; the bar only refreshes
        // when the setting is on.
        if (ShowUmarenJiku) UpdateUmarenJikuBar();
    }

    /// <summary>バーの見出しクリックでオッズの券種を次へ切り替える。</summary>
    void OnJikuOddsKindClick()
    {
        _jikuOddsKind = _jikuOddsKind.Next;
        _umarenJikuBar.Title = _jikuOddsKind.Title;
        ReloadUmarenJiku();
        // Changing the kind can change the bar's contents, so the form height is refit.
        FitHeightIfChanged();
    }

    /// <summary>軸馬オッズを読み直す — レースが替わっていれば軸馬を外す。</summary>
    void ReloadUmarenJiku()
    {
        // Moving to another race clears the pivot horse, but the odds kind stays.
        if (RaceCode.Value != _jikuRaceCode) _jikuUmaCode = null;
        if (_umarenJikuBar is not null) _umarenJikuBar.Title = _jikuOddsKind.Title;
        // Odds are fetched only when the bar setting is on; otherwise they are cleared to null.
        _jikuOdds = ShowUmarenJiku ? _main.Services.Odds.FindJikuOdds(RaceCode, _jikuOddsKind) : null;
        UpdateUmarenJikuBar();
    }

    /// <summary>設定保存時、バーの表示設定が変わっていれば読み直す。</summary>
    void OnUmarenJikuOptionChanged()
    {
        // Compares the bar's current visibility with the setting; when they already match, a save
        // does not reload anything.
        if (_umarenJikuBar.Visible == ShowUmarenJiku) return;
        ReloadUmarenJiku();
        FitHeightIfChanged();
    }
}
