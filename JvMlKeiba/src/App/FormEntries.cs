/*
 * Shows one race's entry table as a set of tabbed grids, with a header, bars and a payout row
 * above them. The constructor starts building the entry data and its prediction on a background
 * task while it creates the controls. Reload then takes that result, or builds a fresh one, and
 * pushes it into the header, the bars and every tab in a fixed order. Data store changes cause
 * either a full reload or, when only this race's odds changed, an odds refresh and repaint. Window
 * height follows the result grid's rows, and all event subscriptions are removed on close or when
 * preparation fails.
 */
using System.Globalization;
using System.Linq;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>出馬表画面。</summary>
public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{
    /// <summary>
    /// Null until the first Reload; each later Reload replaces it with a newly built or preloaded
    /// object.
    /// </summary>
    internal Denma? Denma => _denma;
    public RaceCode RaceCode { get; private set; }

    /// <summary>
    /// Replaced by the race's horse list on every Reload, and tabs address horses by their row
    /// index into it, as OpenUma does.
    /// </summary>
    List<RaceUma> _entries = [];
    HashSet<string> _kishuShuffled = [];
    readonly List<EntriesTab> _checkCommentTabs = [];
    readonly List<EntriesTab> _commentTabs = [];
    /// <summary>
    /// Keyed by horse code and refetched in ReloadCommentTabs; a horse with no entry shows an empty
    /// cell and tooltip.
    /// </summary>
    Dictionary<string, RaceUmaComment> _comments = [];
    readonly List<EntriesTab> _entriesTabs = [];
    Dictionary<string, UmaInfo> _infoByUmaCode = [];
    MiningPrediction _mining = new();
    /// <summary>
    /// Holds one view per RiKinds entry, rebuilt for every kind on each Reload.
    /// </summary>
    readonly Dictionary<RiKind, Dictionary<string, RiRaceView>> _riViews = [];
    Dictionary<string, int> _taisenIndex = [];
    /// <summary>
    /// Starts as an empty zero-by-zero array, so it is never null before the first reload.
    /// </summary>
    TaisenRecord[,] _taisenRecords = new TaisenRecord[0, 0];
    readonly List<UserTabView> _userTabs = [];
    Dictionary<RaceUma, Dictionary<string, double?>> _userTabFeatures = [];
    Dictionary<object, Dictionary<RaceUma, EntriesDisplayRule>> _userTabRules = [];

    public FormEntries(FormMain main, RaceCode raceCode, string? initialTab = null)
    {
        _main = main;
        RaceCode = raceCode;
        // 部品を作っている間に出馬表を集めておく（Reload が受け取る）
        _preloaded = Task.Run(BuildDenma);
        // RaceCode is assigned before Task.Run, because BuildDenma runs on another thread and
        // reads it.
        using (StageTimer.Measure("画面: 部品を作る"))
        {
            InitializeComponent();
            AppIcon.Apply(this);

        // AddPage inserts each new page before _insertBefore, or at the end when it is null, so
        // the order of these calls and of the reassignments below sets the tab order.
        _insertBefore = pageKishu;  // 共通項目は騎手タブの前に差し込む
        _entriesTabs.Add(AddSummaryTab());
        _entriesTabs.Add(AddChangeTab());
        foreach (var kind in RiKinds.All) _entriesTabs.Add(AddRiTab(kind));
        _entriesTabs.Add(AddRiLevelTab());
        _entriesTabs.Add(AddCornerTab());
        _entriesTabs.Add(AddTrackNinkiChakujunTab());
        _entriesTabs.Add(AddTaisenTab());
        _entriesTabs.Add(AddChakudosuTab());
        SetUpKishuTab();
        _insertBefore = pageChokyoshi;  // 騎手の脚質・履歴は調教師タブの前に差し込む
        AddKishuKyakushitsuTab();
        _entriesTabs.Add(AddKishuRirekiTab());
        SetUpChokyoshiTabs();
        _insertBefore = null;
        _entriesTabs.Add(AddInfoTab());
        AddMiningTab();
        AddKettoTab();
        AddCommentTabs();
        AddCheckCommentTabs();
        AddResultTab();
        AddLapTab();
        using (StageTimer.Measure("画面: ユーザー定義タブを作る"))
            BuildUserTabs();

        // クリックでこのレースのコース画面を出す
        panelHeader.CourseClick += (_, _) => _main.ShowCourse(_denma);
        panelHeader.ShowCountdown = true;
        SetupRaceCommentBar();
        SetupUmarenJikuBar();
        SetupHaraimodoshiRow();
        tsTabs.Padding = new Padding(panelHeader.Padding.Left, tsTabs.Padding.Top,
            tsTabs.Padding.Right, tsTabs.Padding.Bottom);
        SetupWorkBar();
        SetupNav();
        tsTabs.Hidden = IsTabHidden;
        tsTabs.Order = TabOrderComparison();
        tsTabs.Bind(tabs);
        // The remembered tab is restored only if its index still exists and the page is not
        // hidden; otherwise the first tab is selected. An initialTab name then overrides this, but
        // an unknown or hidden name leaves the selection as it is.
        if (_lastTab >= 0 && _lastTab < tabs.TabCount && !IsTabHidden(tabs.TabPages[_lastTab]))
            tabs.SelectedIndex = _lastTab;
        else
            tabs.SelectedTab = FirstTabPage();
        if (initialTab != null) SelectTabPage(initialTab);
        SetUpTabHiding();
        // Every tab switch records the index, repaints user-defined pages, syncs the row
        // selection, moves focus to the new grid and refits the height if it changed.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            _lastTab = tabs.SelectedIndex;
            if (IsUserPage(tabs.SelectedTab)) CurrentGrid!.Invalidate();
            SyncRowSelection();
            ActiveControl = CurrentGrid;
            UpdateColumnsButton();
            FitHeightIfChanged();
        };
        UpdateColumnsButton();
        // 行選択を受け持つグリッドを覚えておく
        _rowSelectionGrid = RowSelectionGridOrNull;
        // Each subscription made here has a matching removal in DetachEvents, which runs on close
        // or when PrepareBeforeShow fails.
        _main.Services.DataStore.Changed += OnDataChanged;
        EntriesUserTabs.Changed += OnUserTabsChanged;
        }
    }

    /// <summary>払戻を出す帯。レースメモの帯の位置に差し込む。</summary>
    void SetupHaraimodoshiRow()
    {
        // Starts hidden and is shown by Reload only when the race has payouts.
        _haraimodoshiRow = new RaceHeader
        {
            Visible = false,
            Padding = panelHeader.Padding,
        };
        Controls.Add(_haraimodoshiRow);
        // Taking the race comment bar's child index puts the row at that bar's place in docking
        // order, so SetupRaceCommentBar must have run first, as it does in the constructor.
        Controls.SetChildIndex(_haraimodoshiRow, Controls.GetChildIndex(_raceCommentBar));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // When PrepareBeforeShow has already loaded the data, it is not loaded a second time here.
        if (!_preparedBeforeShow) Reload();
        using var _m = StageTimer.Measure("画面: 大きさを合わせる");
        // Width is the current grid's content width plus a vertical scrollbar, the window frame
        // and a fixed cell padding allowance.
        var wantWidth = CurrentGrid!.GetGridWidth()
            + SystemInformation.VerticalScrollBarWidth + BorderWidth + CellPaddingSum;
        _main.FitChild(this, wantWidth, NeededHeight(), true);
        // FitHeightIfChanged does nothing until this is set, so tab switches before the first fit
        // never resize the window.
        _heightFitted = true;
        FitHeightToContent();
        ActiveControl = CurrentGrid;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        FitHeightToContent();
    }

    /// <summary>窓の枠の幅（外形とクライアント領域の差）。</summary>
    int BorderWidth => Width - ClientSize.Width;
    /// <summary>
    /// Fixed extra pixels added to the wanted width in OnLoad.
    /// </summary>
    const int CellPaddingSum = 12;

    /// <summary>結果欄の行がすべて入る窓の高さ</summary>
    int NeededHeight()
    {
        // Layout runs first so that tabs.DisplayRectangle reflects the current size before it is
        // measured.
        PerformLayout();
        var topGap = _resultGrid.RowHeight;
        // 結果欄の全行の高さ
        var resultGridHeight = _resultGrid.RowHeight * _resultGrid.RowCount;
        // 払い戻しは結果タブを開いていて、結果の出たレースの時だけ出る
        if (ReferenceEquals(tabs.SelectedTab, _resultGrid.Parent) == true && _denma?.Race?.DataKubun.HasResult == true)
            resultGridHeight += _resultExtras.NeededHeight(tabs.DisplayRectangle.Width);
        // 横スクロールバーの分
        resultGridHeight += Math.Max(topGap * 2, SystemInformation.HorizontalScrollBarHeight + LogicalToDeviceUnits(2));
        // The window's height minus the tab content area gives the fixed chrome, to which the
        // needed content height is added; e.g. a 600-pixel window with a 400-pixel content area
        // and 10 rows of 20 pixels, plus a 40-pixel scrollbar allowance, gives 200 + 240 = 440.
        return Height - tabs.DisplayRectangle.Height + resultGridHeight;
    }

    /// <summary>要る高さが前回合わせた時から変わった時だけ合わせ直す</summary>
    void FitHeightIfChanged()
    {
        // Compares against the last fitted value, so repeated tab switches with the same need
        // cause no resize.
        if (_heightFitted && NeededHeight() != _fittedHeight) FitHeightToContent();
    }

    /// <summary>中身に合わせた高さに揃える。</summary>
    internal void FitHeightToContent()
    {
        _fittedHeight = NeededHeight();
        _main.FitChildHeight(this, _fittedHeight);
    }

    OddsGrid? CurrentGrid
        => tabs.SelectedTab is { } t ? t.Controls.OfType<OddsGrid>().FirstOrDefault() : null;

    /// <summary>名前で指定したタブを前面へ出す。次に開く時のタブの記憶には触れない</summary>
    public void SelectTab(string name)
    {
        // Selecting a page fires SelectedIndexChanged, which overwrites _lastTab, so the earlier
        // value is put back afterwards.
        var before = _lastTab;
        SelectTabPage(name);
        _lastTab = before;
    }

    void SelectTabPage(string name)
    {
        // The first visible page whose text matches is selected; with no match the selection
        // stays.
        foreach (TabPage page in tabs.TabPages)
            if (page.Text == name && !IsTabHidden(page)) { tabs.SelectedTab = page; return; }
    }

    /// <summary>選んでいるタブページのグリッド（グリッドの無いページもある）。</summary>
    OddsGrid? CurrentGridOrNull
        => tabs.SelectedTab?.Controls.OfType<OddsGrid>().FirstOrDefault();

    /// <summary>いまのタブで表示する列を選ぶ</summary>
    internal void ChooseColumnsOfCurrentTab()
        => EntriesTab.Of(CurrentGridOrNull)?.ChooseVisible(this);

    /// <summary>アプリメニューの「列（項目）」の有効/無効を、いまのタブに合わせて直す</summary>
    void UpdateColumnsButton()
    {
        // Does nothing while the menu item has not been set.
        if (_itemColumns == null) return;
        _itemColumns.Enabled = EntriesTab.Of(CurrentGridOrNull)?.HasChoosableColumns == true;
    }

    /// <summary>
    /// Every page made here holds one grid filling the page, and a cell selection on it is passed
    /// on for the umaren axis bar.
    /// </summary>
    OddsGrid AddPage(string title)
    {
        var page = new TabPage(title);
        var pageGrid = new OddsGrid { Dock = DockStyle.Fill };
        pageGrid.SelectCell += (_, _) => OnRowSelectedForUmarenJiku(pageGrid);
        page.Controls.Add(pageGrid);
        // With no insertion point the page is appended; otherwise it takes the insertion page's
        // index and pushes that page right.
        tabs.TabPages.Insert(_insertBefore == null ? tabs.TabCount : tabs.TabPages.IndexOf(_insertBefore), page);
        return pageGrid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        DetachEvents();
        base.OnFormClosed(e);
    }

    void DetachEvents()
    {
        // 先読みが終わるのを待つ。失敗していても閉じる時には構わない
        try { TakePreloaded(); } catch (Exception ex) when (ex is IOException or LightningDB.LightningException or InvalidOperationException) { }
        _main.Services.DataStore.Changed -= OnDataChanged;
        _main.ComputedChanged -= Reload;
        _main.Services.Ketto.KeitoColorsChanged -= RepaintKetto;
        _main.OptionsSaved -= OnTabVisibilityChanged;
        _main.OptionsSaved -= UpdateOddsButton;
        DetachUmarenJiku();
        EntriesUserTabs.Changed -= OnUserTabsChanged;
    }

    void OnDataChanged()
    {
        // A full reload happens when anything beyond odds changed or nothing is loaded yet;
        // otherwise only this race's odds are refreshed in place.
        var change = _main.Services.DataStore.LastChange;
        // このレースのオッズが流れ込んだだけなら張り直しだけ。
        if (change.OtherChanged || _denma == null) Reload();
        else if (change.OddsChanged(RaceCode.Value))
        {
            // 外部オッズの有無やオッズの時刻が変わったら見出しを直す
            var before = _denma.Race?.ExternalOdds != null;
            // Both the external odds presence and the odds time text are captured before the
            // refresh so the header is redrawn only when one of them differs.
            var oddsTimeText = _denma.Race?.OddsTimeText;
            _main.Services.Denma.RefreshOdds(_denma);
            if (before != (_denma.Race?.ExternalOdds != null) || oddsTimeText != _denma.Race?.OddsTimeText)
                panelHeader.SetRace(_denma.Race, RaceCode, true);
            if (ShowUmarenJiku) ReloadUmarenJiku();
            // Grids on every page are repainted, not just the selected one, since odds may be
            // shown on any tab.
            foreach (TabPage page in tabs.TabPages)
                foreach (var g in page.Controls.OfType<OddsGrid>()) g.Invalidate();
        }
    }

    // --- データ -----------------------------------------------------------

    /// <summary>見えるようにする前にデータを取っておく（一覧→出馬表の切り替えが一拍で済むように）。</summary>
    public void PrepareBeforeShow()
    {
        // If loading fails the form will never be shown or closed, so subscriptions are removed
        // here before the exception is rethrown.
        try { Reload(); }
        catch
        {
            // 画面が開かれないので、ここで購読を外しておく
            DetachEvents();
            throw;
        }
        _preparedBeforeShow = true;
    }

    /// <summary>出馬表の組み立てと予測（画面を開く前から走らせる）。</summary>
    Denma BuildDenma()
    {
        // Runs on a thread pool thread when started from the constructor, so it touches only
        // services and RaceCode, not controls.
        Denma denma;
        using (StageTimer.Measure("データ: 出馬表"))
            denma = _main.Services.Denma.Build(RaceCode);
        using (StageTimer.Measure("データ: 予測"))
            _main.Services.Prediction.Predict(denma);
        return denma;
    }

    /// <summary>先に集めておいたデータを受け取る（まだなら終わるまで待つ）。二度目からは null</summary>
    Denma? TakePreloaded()
    {
        // Clearing the field makes every later call return null; GetResult blocks until the task
        // ends and rethrows its exception.
        var task = _preloaded;
        _preloaded = null;
        return task?.GetAwaiter().GetResult();
    }

    void Reload()
    {
        Denma denma;
        using (StageTimer.Measure("画面: データの待ち"))
            denma = TakePreloaded() ?? BuildDenma();
        _denma = denma;
        var race = denma.Race;
        _entries = denma.RaceUmaList;
        // Marks are applied to the horse list before any tab reads it below.
        _main.Services.UmaMark.ApplyTo(RaceCode, _entries);
        using (StageTimer.Measure("画面: 見出し")) panelHeader.SetRace(race, RaceCode, true);
        Text = WindowTitle.Race("出馬表", RaceCode, race);
        // 戻る/進むの履歴に載せる
        ScreenHistory.Record(ref _historyKey, "entries", RaceCode.Value, WindowTitle.Of("出馬表",
            race is { RaceName: not "" } ? $"{ScreenHistory.RaceText(RaceCode)} {race.RaceName}" : ScreenHistory.RaceText(RaceCode)));

        using (StageTimer.Measure("画面: ツールバー")) ReloadNav();
        using (StageTimer.Measure("画面: 作業の帯")) ReloadWorkBar(race);
        using (StageTimer.Measure("画面: レースメモの帯")) ReloadRaceCommentBar();
        // Payouts are set first so HasHaraimodoshi can decide whether the row is visible.
        _haraimodoshiRow!.SetHaraimodoshi(denma.Haraimodoshi);
        _haraimodoshiRow.Visible = _haraimodoshiRow.HasHaraimodoshi;
        ReloadUmarenJiku();

        using (StageTimer.Measure("画面: タブに追加"))
        {
            ReloadChangeTab();
            // Horse info and the per-kind views are rebuilt ahead of the tab reloads that follow.
            _infoByUmaCode = _main.Services.Uma.BuildInfoByUmaCode(_entries.Select(e => e.UmaCode));
            foreach (var kind in RiKinds.All) _riViews[kind] = RiRaceView.Of(_entries, kind);

            foreach (var et in _entriesTabs) et.Reload(_entries);
            ReloadTaisenTab();
            _kettoTab.Reload(_entries, KettoTitles(race));
            ReloadMiningTab();
            _kishuKyakushitsuTab.Reload(_entries, KishuKyakushitsuTitles(race));
            ReloadResultTab(race);
            ReloadLapTab(race);
            ReloadKishuTab(race);
            ReloadChokyoshiTabs(race);
            ReloadCommentTabs();
            ReloadCheckCommentTabs();
            using (StageTimer.Measure("画面: ユーザー定義タブに追加")) ReloadUserTabs();
            // Reloaded content can change the result grid's rows, so the height is rechecked last.
            FitHeightIfChanged();
        }
    }

    /// <summary>各行の「 # 」から後の注記を落とす</summary>
    internal static string WithoutNotes(string catalog)
        => string.Join("\n", catalog.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Split(" # ")[0].TrimEnd()));

    // --- コメントタブ ------------------------------------------------------

    internal static string CommentTabId(CommentKind kind) => kind.Key switch
    {
        "stable" => "pwn6zu1z",
        "result" => "vknlwhd1",
        "next_race" => "e6ja2hkn",
        "additional" => "ny7h7s5e",
        _ => "encuth8w",
    };

    /// <summary>
    /// One group with a single full-width column whose header is the comment kind's label.
    /// </summary>
    internal static EntriesColumnGroup[] CommentColumnGroups(CommentKind kind) => new[]
    {
        new EntriesColumnGroup("コメント",
            new[] { new GridColumn(kind.Label, ColWidth.Full(100), HorizontalAlignment.Left) },
            null, "h6sc3w96", EntriesColumnGroup.Ids(new[] { "xbo78hce" })),
    };

    /// <summary>
    /// Makes one tab per comment kind; cells read from _comments, and EditComment for that kind is
    /// passed as the per-horse edit action.
    /// </summary>
    void AddCommentTabs()
    {
        foreach (var kind in CommentKind.All)
        {
            var tab = new EntriesTab(AddPage(kind.Tab), CommentColumnGroups(kind),
                (RaceUma h, int group, int item, ref CellStyle style) => CommentText(kind, h, ref style),
                OpenUma, EntriesLeft.Basic, null, h => EditComment(kind, h), true, null, null, null)
            {
                TabId = CommentTabId(kind),
            };
            // The tooltip shows the stored text as is, while the cell replaces line breaks with
            // spaces.
            tab.RightToolTip = h => _comments.TryGetValue(h.UmaCode, out var comment) ? kind.Get(comment) : "";
            _commentTabs.Add(tab);
        }
    }

    void ReloadCommentTabs()
    {
        // Comments are refetched for the whole race, then every comment tab and user tab is
        // redrawn from them.
        _comments = _main.Services.RaceUmaComment.GetByRaceCode(RaceCode);
        foreach (var tab in _commentTabs) tab.Reload(_entries);
        RepaintUserTabs();
    }

    string CommentText(CommentKind kind, RaceUma h, ref CellStyle style)
    {
        var text = _comments.TryGetValue(h.UmaCode, out var comment) ? kind.Get(comment).ReplaceLineEndings(" ") : "";
        CellColors.PaintComment(ref style, kind, text);
        return text;
    }

    void EditComment(CommentKind kind, RaceUma h)
    {
        // GetOrEmpty yields a record even for a horse with no comment yet; cancelling the dialog
        // saves nothing and reloads nothing.
        var comment = _main.Services.RaceUmaComment.GetOrEmpty(RaceCode, h.UmaCode);
        using var dialog = new FormCommentEdit(kind.Label + "編集", h.UmaName, kind.Get(comment));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Surrounding whitespace is trimmed before saving, then all comment tabs are reloaded.
        kind.Set(comment, dialog.CommentText.Trim());
        _main.Services.RaceUmaComment.Save(comment);
        ReloadCommentTabs();
    }

    // --- 通過順タブ --------------------------------------------------------

    internal static EntriesColumnGroup[] CornerColumnGroups()
    {
        // Group 0 holds the averages and groups 1 to PastCount hold past runs; group i+1 is
        // labelled with i+1, so i = 0 gives 1走前.
        var groups = new EntriesColumnGroup[PastCount + 1];
        groups[0] = new EntriesColumnGroup("平均", new[]
            {
                new GridColumn("4C", (ColWidth)4, HorizontalAlignment.Right),
                new GridColumn("3C", (ColWidth)4, HorizontalAlignment.Right),
            },
            null, "kahc4t4j", EntriesColumnGroup.Ids(new[] { "slk67npp", "zzx41t7b" }));
        for (var i = 0; i < PastCount; i++)
            groups[i + 1] = new EntriesColumnGroup($"{i + 1}走前", new[]
                {
                    new GridColumn("PCI", (ColWidth)5, HorizontalAlignment.Right),
                    new GridColumn("ペ", ColWidth.Full(1), HorizontalAlignment.Center),
                    new GridColumn("脚", ColWidth.Full(1), HorizontalAlignment.Center),
                    new GridColumn("1C", (ColWidth)2, HorizontalAlignment.Center),
                    new GridColumn("2C", (ColWidth)2, HorizontalAlignment.Center),
                    new GridColumn("3C", (ColWidth)2, HorizontalAlignment.Center),
                    new GridColumn("4C", (ColWidth)2, HorizontalAlignment.Center),
                    new GridColumn("着", (ColWidth)2, HorizontalAlignment.Center),
                },
                null, "zkg9v9cv", EntriesColumnGroup.Ids(new[]
                {
                    "l4biy6kj", "d57cuj5l", "dinadz5w", "dmru95sg", "m0qnqh76", "zzx41t7b", "slk67npp", "ej6ibjux",
                }));
        return groups;
    }

    /// <summary>
    /// Group 0 has no past run; group g maps to past run g - 1 and is numbered g.
    /// </summary>
    EntriesTab AddCornerTab()
        => new(AddPage("通過順"), CornerColumnGroups(), CornerCellText, OpenUma, EntriesLeft.Basic, null, null, true, null, null,
            (h, group, item) => group < 1 ? null : PastRun(h, group - 1))
        {
            PastRunNumber = group => group < 1 ? null : group,
            TabId = CornerTabId,
        };

    /// <summary>
    /// In group 0, item 0 reads corner4_avg and item 1 reads corner3_avg, matching the 4C then 3C
    /// column order.
    /// </summary>
    static string CornerCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        if (group == 0)
        {
            var avg = h.Features?.Get(item == 0 ? "corner4_avg" : "corner3_avg");
            if (avg is { } value) CellColors.PaintRank(ref style, Rank.OfCornerAvg(value));
            return PyMath.FormatFloat(avg, 2);
        }
        var index = group - 1;
        // Horses with fewer past races than the group's index leave the cell empty.
        if (h.PastRaces == null || index >= h.PastRaces.Count) return "";
        var past = h.PastRaces[index];
        var isJra = past.RaceCode.Place.IsJra;
        // Runs outside JRA are drawn dimmed.
        CellColors.PaintDim(ref style, !isJra);
        switch ((CornerItem)item)
        {
            case CornerItem.Pci:
                return Pci.Text(past.Derived?.Pci);
            case CornerItem.Pace:
                return past.Derived?.PaceShort ?? "";
            case CornerItem.Kyakushitsu:
                return past.Kyakushitsu?.CategoryShort ?? "";
            case CornerItem.C1:
            case CornerItem.C2:
            case CornerItem.C3:
            case CornerItem.C4:
                // Corner columns sit after PCI, pace and running style, so item 3 (1C) reads
                // Positions[0] and item 6 (4C) reads Positions[3].
                var corner = item - 3;
                var position = past.Corner.Positions[corner];
                CellColors.PaintCornerPosition(ref style, corner, position, isJra);
                // A position of zero or less is shown as an empty cell.
                return position > 0 ? position.ToString(CultureInfo.InvariantCulture) : "";
            default:
                // Finishing position; rank coloring is applied only to JRA runs.
                if (isJra) CellColors.PaintRank(ref style, past.Chakujun.ToI);
                return past.Chakujun.ToShort();
        }
    }

    // --- クリック・右クリック --------------------------------------------

    void OpenUma(int i)
    {
        // Indexes outside the current horse list are ignored.
        if (i < 0 || i >= _entries.Count) return;
        _main.ShowUma(_entries[i].UmaCode, RaceCode);
    }

    /// <summary>馬名セルの右クリック。SHAP の内訳を先頭に出し、続けて馬のメニューを並べる</summary>
    public void ShowUmaMenu(RaceUma h, OddsGrid grid, Point location)
    {
        // The SHAP item comes first and a separator divides it from the shared horse menu items;
        // the menu disposes itself when it closes.
        var menu = new ContextMenuStrip
        {
            Items =
            {
                { "SHAP", null, (_, _) => _main.ShowPredictionBreakdown(_denma!, h) },
                new ToolStripSeparator(),
            },
        };
        UmaMenu.AddItems(menu, _main, this, h.UmaCode, h.UmaName, RaceCode);
        menu.DisposeWhenClosed();
        menu.Show(grid, location);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the designer's components are disposed here; subscriptions are removed in
        // OnFormClosed.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }
}
