/*
 * Shows the races of one chosen day in three tabs: a per-venue grid (開催別), a flat list that can be
 * sorted and filtered (一覧), and a grid of checked horses running that day (チェック馬). A date change
 * goes through SetDate or the date picker into Reload. Reload loads races, race comments and check
 * entries, then ApplyFilter builds _races from _allRaces and rebuilds the venue and check-horse
 * tabs from those two lists. Cells are never stored; each DrawCell handler reads _races, _kaisai,
 * _checkUmaRows, _raceComments and the baken sets when painting. Event subscriptions made during
 * construction are removed only in DetachEvents, and PrepareBeforeShow must run before the form is
 * shown to load its first day.
 */
using System.Drawing;
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using KaisaiColors = JvMlKeiba.Domain.KaisaiColors;
using Theme = JvMlKeiba.Domain.Theme;

namespace JvMlKeiba.App;

/// <summary>選択した日のレース一覧（開催別・一覧・チェック馬の 3 タブ）。</summary>
public class FormRaceList : Form, IPreparedChild
{
    /// <summary>
    /// Key under which hidden list-tab columns are stored; Reload also passes it to
    /// ScreenHistory.Record.
    /// </summary>
    private const string ListColumnsKey = "race_list";
    /// <summary>
    /// A separate key, so the list and check-horse tabs hide columns independently even though they
    /// share the first 12 column captions.
    /// </summary>
    private const string CheckUmaColumnsKey = "race_list_check_uma";
    private const string ColumnsToolTip = "選択中のタブの表に表示する列を選択します（開催別は選択できません）";
    /// <summary>
    /// Passed as the flag to every race-service query in this form.
    /// </summary>
    private const bool JraOnly = true;

    private readonly FormMain _main;
    private ToolStripButton _autoFetchButton = null!;
    /// <summary>
    /// Set by SetDate while it assigns the picker, so DateRace_ValueChanged skips its Reload and
    /// the day is loaded only once.
    /// </summary>
    private bool _suppressDateEvent;
    /// <summary>
    /// Passed by ref to ScreenHistory.Record on every Reload.
    /// </summary>
    private string? _historyKey;

    public FormRaceList(FormMain main)
    {
        // Must run first: SetupToolbar, SetupTabs and the grid settings below use the
        // designer-created fields.
        InitializeComponent();
        AppIcon.Apply(this);
        _main = main;
        // SetDate clamps every requested date into MinDate..MaxDate, so dates more than a year
        // ahead show the last allowed day.
        dateRace.MaxDate = DateTime.Today.AddYears(1);
        SetupToolbar();
        grid.FixedRows = 1;
        // Columns has 14 entries, so freezing 13 leaves only the comment column (13) scrolling
        // horizontally.
        grid.FixedCols = 13;
        grid.FixedColsAsHeader = false;
        ApplyListColumns();
        grid.DrawCell += Grid_DrawCell;
        grid.CellDoubleClicked += (_, r) => OpenEntries(r);
        grid.CellRightClicked += (_, r, location) =>
        {
            // Grid rows are shifted by the header, so row r maps to _races[r - 1].
            int i = r - 1;  // 0 行は見出し
            if (i >= 0 && i < _races.Count)
                RaceMenu.ShowRace(_main, grid, location, _races[i].RaceCode, _races[i]);
        };
        grid.HeaderClicked += Grid_HeaderClicked;
        grid.CellToolTip = (col, row) =>
        {
            // Only the comment column gets a tooltip; it shows the full comment, line breaks
            // included, while the cell shows it on one line.
            if (col != 13 || row < 1 || row - 1 >= _races.Count)
                return null;
            // No comment for the race gives a null tooltip.
            var c = _raceComments.GetValueOrDefault(_races[row - 1].RaceCode.Value);
            return c?.Comment;
        };
        grid.KeyDown += Grid_KeyDown;
        // SetupTabs must run before SetupCheckUma so the pages end up at indexes 0, 1 and 2, which
        // SelectedGrid and ChooseVisibleColumns rely on.
        SetupTabs();
        SetupCheckUma();
        // Each subscription here is removed in DetachEvents; a new one must be removed there too,
        // or this form stays referenced after closing.
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        _main.Services.DataStore.Changed += ReloadKeepingDate;
        _main.RaceCommentChanged += OnRaceCommentChanged;
        _main.OddsAutoFetchChanged += UpdateAutoFetchButton;
    }

    // ---------- チェック馬タブ ----------

    private readonly OddsGrid _checkUmaGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, FixedCols = 12, FixedColsAsHeader = false };
    /// <summary>
    /// Every checked horse of the day, including those in races the filter hides; ReloadCheckUma
    /// drops those.
    /// </summary>
    private List<RaceUma> _checkUmaEntries = [];
    /// <summary>表示中の行。各行はレースと馬を対で持つ。</summary>
    private List<(Race Race, RaceUma Entry)> _checkUmaRows = [];

    /// <summary>
    /// Indexes 0–11 are the race columns copied from Columns, so horse columns start at 12 and run
    /// to 19.
    /// </summary>
    private const int CuUmaban = 12;
    private const int CuUmaName = 13;
    private const int CuOdds = 14;
    private const int CuNinki = 15;
    private const int CuChakujun = 16;
    private const int CuKinryo = 17;
    private const int CuKishu = 18;
    private const int CuComment = 19;
    private const int CuCommentMaxChars = 200;

    /// <summary>
    /// Column indexes the column chooser never offers: 場 and R, plus 馬名 (13) on the check-horse
    /// tab.
    /// </summary>
    private static readonly int[] ListAlwaysShown = [0, 1];
    private static readonly int[] CheckUmaAlwaysShown = [0, 1, 13];

    /// <summary>一覧の列。</summary>
    private static readonly GridColumn[] Columns =
        [new("場", ColWidth.Full(2), HorizontalAlignment.Center), new("R", (ColWidth)2, HorizontalAlignment.Center),
         new("発走", (ColWidth)5, HorizontalAlignment.Center), new("レース名", ColWidth.Full(10), HorizontalAlignment.Left),
         new("種別", ColWidth.Full(3), HorizontalAlignment.Center), new("条件", ColWidth.Full(5), HorizontalAlignment.Left),
         new("記号", ColWidth.Full(3), HorizontalAlignment.Center), new("重量", ColWidth.Full(3), HorizontalAlignment.Center),
         new("距離", ColWidth.Text("芝0000"), HorizontalAlignment.Center), new("頭", (ColWidth)2, HorizontalAlignment.Center),
         new("状態", ColWidth.Full(2), HorizontalAlignment.Center), new("マーク", ColWidth.Full(3), HorizontalAlignment.Center),
         new("購入", ColWidth.Full(2), HorizontalAlignment.Center), new("コメント", ColWidth.Full(24), HorizontalAlignment.Left)];

    /// <summary>チェック馬タブの列。一覧の先頭 12 列（場からマークまで）に馬の列を続ける。</summary>
    private static readonly GridColumn[] CheckUmaColumns =
        [.. Columns.Take(12),
         new("番", (ColWidth)2, HorizontalAlignment.Center), new("馬名", ColWidth.Full(9), HorizontalAlignment.Left),
         new("単", (ColWidth)5, HorizontalAlignment.Right), new("人", (ColWidth)2, HorizontalAlignment.Center),
         new("着", (ColWidth)2, HorizontalAlignment.Center), new("斤量", (ColWidth)4, HorizontalAlignment.Right),
         new("騎手", ColWidth.Full(4), HorizontalAlignment.Left), new("コメント", ColWidth.Full(24), HorizontalAlignment.Left)];

    /// <summary>
    /// Adds the third tab and wires its grid to the check service; it needs _tabs to already hold
    /// the first two pages.
    /// </summary>
    private void SetupCheckUma()
    {
        TabPage checkUmaPage = new("チェック馬");
        checkUmaPage.Controls.Add(_checkUmaGrid);
        _tabs.TabPages.Add(checkUmaPage);
        // A second SelectedIndexChanged handler, alongside the one in SetupTabs that moves focus.
        _tabs.SelectedIndexChanged += (_, _) => UpdateColumnsButton();
        // _columnsButton already exists because SetupToolbar ran earlier in the constructor; tab 0
        // starts selected, so the button starts disabled.
        UpdateColumnsButton();
        ApplyCheckUmaColumns();
        _checkUmaGrid.DrawCell += CheckUmaGrid_DrawCell;
        _checkUmaGrid.CellDoubleClicked += (c, r) => OpenCheckUma(c, r);
        _checkUmaGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                OpenCheckUma(_checkUmaGrid.CurrentCol, _checkUmaGrid.CurrentRow);
                e.Handled = true;
            }
        };
        // The tooltip shows the untrimmed check comment, but only on the comment column.
        _checkUmaGrid.CellToolTip = (col, row) =>
            col == CuComment && CheckUmaRowAt(row) is { } x ? CheckComment(x.Entry) : null;
        // CheckTargetAt decides which cells act on a check; the lambda shows the race menu for a
        // right click anywhere except the comment column.
        Checks.Attach(_checkUmaGrid, CheckTargetAt, (c, r, location) =>
        {
            if (c != CuComment && CheckUmaRowAt(r) is { } x)
                RaceMenu.ShowRace(_main, _checkUmaGrid, location, x.Race.RaceCode, x.Race);
        });
        // Removed in DetachEvents.
        _main.Services.Check.Changed += OnCheckChanged;
    }

    /// <summary>いま表示しているタブのグリッド。</summary>
    private OddsGrid SelectedGrid =>
        _tabs.SelectedIndex switch { 0 => _kaisaiGrid, 1 => grid, _ => _checkUmaGrid };

    // 開催別タブでは列の選択はできない。
    private void UpdateColumnsButton()
    {
        // The venue tab's layout repeats blocks of merged columns, so it has no column settings
        // and the button is disabled there.
        if (_columnsButton is not null)
            _columnsButton.Enabled = _tabs.SelectedIndex != 0;
    }

    /// <summary>行 → そのレースと馬。見出しや範囲外は null。</summary>
    private (Race Race, RaceUma Entry)? CheckUmaRowAt(int row) =>
        row >= 1 && row - 1 < _checkUmaRows.Count ? _checkUmaRows[row - 1] : null;

    /// <summary>馬のチェックのコメント（無ければ空）。</summary>
    private static string CheckComment(RaceUma h) => Checks.Find(CheckKind.Uma, h.UmaCode)?.Comment ?? "";

    /// <summary>チェック馬の一覧を作り直す。並びは一覧と同じレース順 → 馬番。</summary>
    private void ReloadCheckUma()
    {
        // Maps each race code to the race and its position in _races, so check rows follow the
        // list tab's current sort and filter. Example: _races = [A, B] and entries B#3, A#7, B#1,
        // C#2 give rows A#7, B#1, B#3, and C is dropped because its race is filtered out.
        var order = _races.Select((r, i) => (r, i)).ToDictionary(x => x.r.RaceCode.Value, x => x, StringComparer.Ordinal);
        _checkUmaRows = _checkUmaEntries.Where(h => order.ContainsKey(h.RaceCode.Value))
            .OrderBy(h => order[h.RaceCode.Value].i).ThenBy(h => h.Umaban.ToI)
            .Select(h => (order[h.RaceCode.Value].r, h)).ToList();
        // One extra row for the header.
        _checkUmaGrid.RowCount = _checkUmaRows.Count + 1;
        FitCheckUmaColumns();
        // If the old selection now lies past the last row, the selection moves to the first data
        // row; with no rows it is left alone.
        if (_checkUmaRows.Count > 0 && _checkUmaGrid.CurrentRow - 1 >= _checkUmaRows.Count)
            _checkUmaGrid.SelectAt(0, 1);
        _checkUmaGrid.Invalidate();
    }

    /// <summary>チェック状態が変わったら、この日のチェック馬を取り直す。</summary>
    private void OnCheckChanged()
    {
        // Only the check entries are fetched again; the races and the filter stay as they are.
        _checkUmaEntries = _main.Services.RaceDayList.BuildCheckUmaEntries(ToDate8(SelectedDate));
        ReloadCheckUma();
    }

    private void FitCheckUmaColumns()
    {
        // Column 5 is 条件, shared with the list tab, and is sized to its texts up to JokenMaxChars.
        _checkUmaGrid.FitColumnToTexts(5, _checkUmaRows.Select(x => x.Race.Joken.ToS()), JokenMaxChars);
        // Line endings are replaced as in painting, so the measured width matches the drawn text.
        _checkUmaGrid.FitColumnToTexts(CuComment, _checkUmaRows.Select(x => CheckComment(x.Entry).ReplaceLineEndings(" ")), CuCommentMaxChars);
    }

    private void CheckUmaGrid_DrawCell(GridCellPaintArgs e)
    {
        // Header row, drawn from the unfiltered column definitions.
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_checkUmaGrid, e, CheckUmaColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(CheckUmaColumns, e.Col);
        // Rows past the data (the grid can be taller than its rows) are painted blank with the
        // column's style.
        if (CheckUmaRowAt(e.Row) is not var (r, h))
        {
            _checkUmaGrid.PaintCell(e, "", style);
            return;
        }
        // The Paint* helpers adjust the style through ref and return the text.
        var text = e.Col switch
        {
            CuUmaban => h.Umaban.ToS(),
            CuUmaName => CellColors.PaintUmaName(ref style, h),
            CuOdds => CellColors.PaintOdds(ref style, h),
            CuNinki => CellColors.PaintNinki(ref style, h),
            CuChakujun => CellColors.PaintChakujun(ref style, h),
            CuKinryo => h.Kinryo.ToS(),
            CuKishu => CellColors.PaintKishu(ref style, h),
            CuComment => CheckComment(h).ReplaceLineEndings(" "),
            _ => RaceCellText(r, e.Col, ref style) // 一覧と共通のレースの列
        };
        // The style passed here includes any colours the column helpers set.
        _checkUmaGrid.PaintCell(e, text, style);
    }

    /// <summary>馬名 → 馬、騎手 → 騎手、コメント → チェックの編集、それ以外 → 出馬表。</summary>
    private void OpenCheckUma(int col, int row)
    {
        // Header or out-of-range rows do nothing.
        if (CheckUmaRowAt(row) is not var (r, h))
            return;
        switch (col)
        {
            case CuUmaName:
                _main.ShowUma(h.UmaCode, r.RaceCode); break;
            // A horse with an empty KishuCode falls through to default and opens the race's
            // entries instead.
            case CuKishu when h.KishuCode != "":
                _main.ShowKishu(h.KishuCode); break;
            case CuComment:
                Checks.Edit(this, CheckKind.Uma, h.UmaCode, h.UmaName); break;
            default:
                _main.ShowEntries(r.RaceCode); break;
        }
    }

    /// <summary>チェック馬タブで右クリックしたセルのチェック対象（馬名 → 馬、騎手 → 騎手）。</summary>
    private (CheckKind Kind, string Code, string Name)? CheckTargetAt(int c, int r) =>
        CheckUmaRowAt(r) is { } x
            ? c switch
            {
                CuUmaName => Checks.UmaOf(x.Entry),
                CuKishu => (CheckKind.Kishu, x.Entry.KishuCode, x.Entry.Kishu),
                _ => null,
            }
            : null;

    /// <summary>列設定で隠した列の幅を 0 にする。</summary>
    /// <param name="alwaysShown">常に表示する列</param>
    private static GridColumn[] VisibleColumns(GridColumn[] columns, string key, int[] alwaysShown)
    {
        // Names saved as hidden for this key, compared by ordinal.
        var hidden = new HashSet<string>(ColumnVisibility.Hidden(key), StringComparer.Ordinal);
        // A hidden column gets a zero width rather than being removed, so fixed indexes such as
        // CuComment and PurchasedCol still point at the right columns. Example: if 条件 is hidden,
        // index 5 stays in place with ColWidth.Hidden.
        return columns.Select((c, i) => alwaysShown.Contains(i) || !hidden.Contains(ColumnName(columns, i)) ? c : c with { Width = ColWidth.Hidden }).ToArray();
    }

    /// <summary>列の名前（列設定で選ぶ単位）。チェック馬タブのコメント列は一覧のコメントと区別する。</summary>
    private static string ColumnName(GridColumn[] columns, int i) =>
        columns == CheckUmaColumns && i == CuComment ? "チェックのコメント" : columns[i].Caption;

    private void ApplyListColumns()
    {
        // VisibleColumns returns a new array, so the write below does not touch the static
        // Columns.
        var columns = VisibleColumns(Columns, ListColumnsKey, ListAlwaysShown);
        // With baken display off, the purchase column is hidden whatever the user chose.
        if (!ShowsBaken)
            columns[PurchasedCol] = columns[PurchasedCol] with { Width = ColWidth.Hidden };
        GridColumns.Apply(grid, columns);
        // Column widths are fitted to the current _races after the definitions are applied.
        FitColumns();
        grid.Invalidate();
    }

    private void ApplyCheckUmaColumns()
    {
        // The check-horse tab has no purchase column, so only the user's choice applies here.
        GridColumns.Apply(_checkUmaGrid, VisibleColumns(CheckUmaColumns, CheckUmaColumnsKey, CheckUmaAlwaysShown));
        FitCheckUmaColumns();
        _checkUmaGrid.Invalidate();
    }

    /// <summary>列設定の変更を一覧・チェック馬タブへ当てる。</summary>
    private void OnColumnVisibilityChanged(string key)
    {
        // Keys of other forms are ignored.
        if (key == ListColumnsKey)
            ApplyListColumns();
        else if (key == CheckUmaColumnsKey)
            ApplyCheckUmaColumns();
    }

    /// <summary>選択中のタブの表に表示する列を選ぶ。</summary>
    private void ChooseVisibleColumns()
    {
        // Index 2 is the check-horse tab; the venue tab (0) has no column choice.
        bool check = _tabs.SelectedIndex == 2;
        if (_tabs.SelectedIndex == 0)
            return;
        var columns = check ? CheckUmaColumns : Columns;
        var always = check ? CheckUmaAlwaysShown : ListAlwaysShown;
        // Each item pairs the stored column name with its displayed label. Always-shown columns
        // are left out, and so is the list tab's purchase column while baken display is off.
        var items = Enumerable.Range(0, columns.Length)
            .Where(i => !always.Contains(i) && (check || i != PurchasedCol || ShowsBaken)).Select(i => (ColumnName(columns, i), check ? CheckUmaColumnLabel(i) : ColumnName(columns, i))).ToList();
        ColumnVisibility.Choose(this, check ? CheckUmaColumnsKey : ListColumnsKey, items, check ? "場・R・馬名は常に表示します。" : "場・R は常に表示します。", check ? "チェック馬" : "一覧");
    }

    /// <summary>チェック馬タブの列設定での表示名。短い見出しには説明を添える。</summary>
    private static string CheckUmaColumnLabel(int i) => i switch
    {
        CuUmaban => "番（馬番）", CuOdds => "単（単勝オッズ）", CuNinki => "人（人気）", CuChakujun => "着（着順）",
        _ => ColumnName(CheckUmaColumns, i)
    };

    // ---------- 開催別タブ ----------

    private readonly OddsGrid _kaisaiGrid = new() { Dock = DockStyle.Fill, FixedRows = 2, FixedColsAsHeader = false, NoStripe = true, KeyRowStep = 2 };
    /// <summary>
    /// Pages are added later by SetupTabs and SetupCheckUma.
    /// </summary>
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>開催ごとのレース（レース番号 → レース）</summary>
    private List<(Place Place, string Key, Dictionary<int, Race> Races)> _kaisai = [];
    /// <summary>
    /// KaisaiColumns repeated once per venue; ReloadKaisai rebuilds it.
    /// </summary>
    private GridColumn[] _kaisaiColumns = [];

    // ---------- 一覧 ----------

    private List<Race> _allRaces = [], _races = [];
    /// <summary>
    /// Holds the list tab's sort column and key; ApplyFilter applies it after filtering.
    /// </summary>
    private readonly GridSortState<Race> _sort = new();
    /// <summary>
    /// Holds the filter on/off state; _filterButton toggles it and shows its state as a checkbox
    /// glyph in its text.
    /// </summary>
    private readonly CheckBox _filterCheck = new();
    private readonly ToolStripSplitButton _filterButton = new() { DisplayStyle = ToolStripItemDisplayStyle.Text };
    /// <summary>
    /// Race comments of the displayed day keyed by race code; they supply marks, comment text and
    /// filter input.
    /// </summary>
    private Dictionary<string, RaceComment> _raceComments = [];
    private HashSet<string> _bakenRaces = [];         // 馬券を買ったレース
    private HashSet<string> _bakenHitRaces = [];      // 的中したレース
    /// <summary>
    /// Filled by ReloadKaisai from _allRaces minus _races, so the venue tab can shade races the
    /// list hides.
    /// </summary>
    private HashSet<string> _filteredOut = [];        // フィルターで一覧から外れたレース
    private readonly ToolStripSplitButton _autoMarkButton = new("検討除外を自動設定") { DisplayStyle = ToolStripItemDisplayStyle.Text };
    private ToolStripButton? _columnsButton; // 開催別タブのときは無効
    /// <summary>この日の馬券の収支を開くボタン</summary>
    private readonly ToolStripButton _bakenButton = new("本日収支") { DisplayStyle = ToolStripItemDisplayStyle.Text };

    /// <summary>
    /// Time of day is dropped, so comparisons and 8-character dates use the day only.
    /// </summary>
    public DateTime SelectedDate => dateRace.Value.Date;

    /// <summary>
    /// Loads the first day before the form is shown.
    /// </summary>
    public void PrepareBeforeShow()
    {
        try { SetDate(InitialDate()); }
        catch { DetachEvents(); throw; } // Dispose では購読が外れない
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Width is the widest of the three grids plus a scrollbar, the window frame and 8 pixels
        // of margin; height is left unbounded with int.MaxValue.
        _main.FitChild(this, Math.Max(grid.GetGridWidth(), Math.Max(_kaisaiGrid.GetGridWidth(), _checkUmaGrid.GetGridWidth())) + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 8, int.MaxValue, true);
        ActiveControl = SelectedGrid;
    }
    /// <summary>
    /// Unsubscribes before the base close handling.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { DetachEvents(); base.OnFormClosed(e); }
    private void DetachEvents()
    {
        // Must match every += in the constructor, SetupToolbar and SetupCheckUma.
        _main.Services.DataStore.Changed -= ReloadKeepingDate;
        _main.RaceCommentChanged -= OnRaceCommentChanged;
        _main.Services.Baken.Changed -= OnBakenChanged;
        _main.OptionsSaved -= UpdateAutoMarkToolTip;
        _main.OptionsSaved -= OnOptionsSavedBaken;
        _main.OddsAutoFetchChanged -= UpdateAutoFetchButton;
        _main.Services.Check.Changed -= OnCheckChanged;
        ColumnVisibility.Changed -= OnColumnVisibilityChanged;
    }

    /// <summary>起動時の表示日: 今日にレースがあれば今日、無ければ次の開催日、それも無ければ前の開催日</summary>
    private DateTime InitialDate()
    {
        // Today as an 8-character date string.
        var today = ToDate8(DateTime.Today);
        var svc = _main.Services.Race;
        // Today counts only if it has races and is not a day with just the entry-name list.
        if (svc.GetByRaceDate(today, JraOnly).Count > 0 && !svc.IsEntryListOnly(today, JraOnly))
            return DateTime.Today;
        // Looks forward first, then backward; if neither finds a date, today is shown anyway.
        var d = svc.GetNeighborRaceDate(today, true, true, true) ?? svc.GetNeighborRaceDate(today, false, true, true);
        return d is null ? DateTime.Today : FromDate8(d);
    }

    /// <summary>他ウィンドウから指定日で開く</summary>
    public void ShowDate(string date8) => SetDate(FromDate8(date8));

    private void SetDate(DateTime date)
    {
        // Clamps into the picker's range; assigning an out-of-range Value would throw.
        if (date < dateRace.MinDate) date = dateRace.MinDate;
        if (date > dateRace.MaxDate) date = dateRace.MaxDate;
        // The flag makes the picker's ValueChanged skip Reload, so the Reload below runs once;
        // finally resets the flag even if the assignment throws.
        _suppressDateEvent = true;
        try { dateRace.Value = date; }
        finally { _suppressDateEvent = false; }
        Reload();
    }

    /// <summary>外部のデータ取得で変化があったら作り直す</summary>
    private void ReloadKeepingDate()
    {
        // Only changes marked OtherChanged reload the day.
        if (_main.Services.DataStore.LastChange.OtherChanged)
            Reload();
    }

    private void Reload()
    {
        // Every Reload starts from the service's races for the date; the filter is applied later,
        // in ApplyFilter.
        _allRaces = _main.Services.Race.GetByRaceDate(ToDate8(SelectedDate), JraOnly);
        // The common empty text, used only when the day has no races.
        var empty = _allRaces.Count == 0 ? EmptyTexts.NoRaces(_main) : null;
        if (_main.Services.Race.IsEntryListOnly(ToDate8(SelectedDate), JraOnly))
        {
            // This override applies even when races exist, so all three tabs show the explanation
            // instead of races.
            _allRaces = []; // 出走馬名表だけの日は出さない
            empty = $"{SelectedDate:M/d} は枠順がまだ確定していません（出走馬名表）。出馬表を取得すると表示します";
            _main.SetStatus(empty);
        }
        _kaisaiGrid.EmptyText = empty;
        // When races exist but the filter removes all of them, the list tab shows a filter
        // message.
        grid.EmptyText = empty ?? "フィルターに一致するレースがありません";
        _checkUmaGrid.EmptyText = empty ?? "この日に走るチェック馬はいません";
        _raceComments = _main.Services.RaceComment.GetByRaceDate(ToDate8(SelectedDate));
        // Rebuilt with the day, because check entries are per date.
        _checkUmaEntries = _main.Services.RaceDayList.BuildCheckUmaEntries(ToDate8(SelectedDate));
        Text = WindowTitle.Of("レース一覧", $"{SelectedDate:yyyy/MM/dd}");
        // Runs after Text is set, so the history entry gets the new title.
        ScreenHistory.Record(ref _historyKey, ListColumnsKey, ToDate8(SelectedDate), Text);
        ApplyFilter(keepSelection: false); // 日付を変えたときは先頭へ
        // The baken sets are rebuilt after the grids; RepaintBaken then redraws the purchase
        // cells.
        UpdateBakenButton();
    }

    // ---------- ツールバー ----------

    private void SetupToolbar()
    {
        toolTop.Renderer = new FlatToolStripRenderer();
        // Icon size scales from 24 px at 96 DPI; at 144 DPI it is round(36.0) = 36.
        int icon = (int)Math.Round(24 * DeviceDpi / 96d);
        toolTop.ImageScalingSize = new Size(icon, icon);
        // Sized from a sample long date string plus the drop-down button width and 16 px of
        // padding.
        dateRace.Width = TextRenderer.MeasureText("2026/12/31 (水)", dateRace.Font).Width + SystemInformation.VerticalScrollBarWidth + 16;
        buttonPrev.Image = ToolIcons.Prev(icon);
        buttonNext.Image = ToolIcons.Next(icon);
        buttonFetchLatest.Image = ToolIcons.Reload(icon);
        buttonFetchOdds.Image = ToolIcons.FetchOdds(icon);
        ToolBars.KeepEnds(toolTop);
        // The array order is the toolbar order. _autoFetchButton and _columnsButton are assigned
        // inline here, so they exist before UpdateAutoFetchButton and UpdateColumnsButton run.
        toolTop.Items.AddRange(new ToolStripItem[]
        {
            buttonPrev,
            new ToolStripControlHost(dateRace) { Margin = new Padding(2, 1, 2, 1) },
            buttonNext,
            buttonToday,
            new ToolStripSeparator(),
            buttonFetchLatest,
            buttonFetchOdds,
            _autoFetchButton = new ToolStripButton("自動取得", null, (_, _) => ToggleAutoFetch()) { DisplayStyle = ToolStripItemDisplayStyle.Text },
            new ToolStripSeparator(),
            DayListMenu(),
            new ToolStripSeparator(),
            _filterButton,
            new ToolStripSeparator(),
            _autoMarkButton,
            new ToolStripSeparator(),
            _bakenButton,
            _columnsButton = ToolBars.ColumnsButton(toolTop, ColumnsToolTip, ChooseVisibleColumns),
            BulkExportMenu(),
        });
        // The main part of the split button toggles the filter; the arrow opens the condition
        // editor.
        _filterButton.ButtonClick += (_, _) => _filterCheck.Checked = !_filterCheck.Checked;
        _filterButton.DropDownItems.Add("フィルター条件...", null, (_, _) => EditFilterCondition());
        _autoMarkButton.ButtonClick += (_, _) => AutoMark();
        _autoMarkButton.DropDownItems.Add(new ToolStripMenuItem("検討除外の条件...", null,
            (_, _) => EditAutoMarkRule()) { ToolTipText = "「検討除外を自動設定」で検討から除外するレースの条件を選択します" });
        _bakenButton.Click += (_, _) => _main.ShowBakenSummary(SelectedDate, SelectedDate);
        // These three subscriptions are removed in DetachEvents.
        _main.Services.Baken.Changed += OnBakenChanged;
        _main.OptionsSaved += UpdateAutoMarkToolTip;
        _main.OptionsSaved += OnOptionsSavedBaken;
        // Set before CheckedChanged is subscribed, so the saved value does not trigger
        // OnFilterChecked and a save at startup.
        _filterCheck.Checked = AppConfig.Instance.RaceListFilterEnabled;
        _filterCheck.CheckedChanged += (_, _) =>
        {
            OnFilterChecked();
            UpdateFilterButton();
        };
        // Runs after the initial Checked value is set, so the button text shows the saved state.
        UpdateFilterButton();
        UpdateFilterToolTip();
        UpdateAutoMarkToolTip();
        UpdateAutoFetchButton();
    }

    private ToolStripDropDownButton DayListMenu()
    {
        // Each item acts on the date shown when it is clicked, not the date when the menu was
        // built.
        ToolStripDropDownButton menu = new("この日の一覧") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        menu.DropDownItems.Add(new ToolStripMenuItem("騎手", null,
            (_, _) => _main.ShowKishuList(ToDate8(SelectedDate))) { ToolTipText = "表示中の開催日に乗る騎手の一覧（本日の騎手）" });
        menu.DropDownItems.Add(new ToolStripMenuItem("調教師", null,
            (_, _) => _main.ShowChokyoshiList(ToDate8(SelectedDate))) { ToolTipText = "表示中の開催日に管理馬が出走する調教師の一覧（本日の調教師）" });
        menu.DropDownItems.Add(new ToolStripMenuItem("出走馬", null,
            (_, _) => ShowDayRaceUmas()) { ToolTipText = "表示中の開催日の出走馬をすべて戦歴で開きます" });
        return menu;
    }

    /// <summary>
    /// ☑ or ☐ stands in for the checkbox state, since a split button has no check mark of its own.
    /// </summary>
    private void UpdateFilterButton() =>
        _filterButton.Text = (_filterCheck.Checked ? "☑" : "☐") + " フィルター";

    private void ToggleAutoFetch()
    {
        // Chooses by _main's state, not by this button's Checked; the button follows through
        // OddsAutoFetchChanged.
        if (_main.IsOddsAutoFetching)
            _main.StopOddsAutoFetch("手動");
        else
            _main.StartOddsAutoFetch(SelectedDate);
    }

    private void UpdateAutoFetchButton()
    {
        // Read from _main, so every open list shows the same state.
        var on = _main.IsOddsAutoFetching;
        _autoFetchButton.Checked = on;
        // Shows the day being fetched, which can differ from the day displayed.
        _autoFetchButton.Text = on ? $"自動取得中（{_main.OddsAutoFetchDay:M/d}）" : "自動取得";
        _autoFetchButton.ToolTipText = on
            ? "クリックすると自動取得を終了します"
            : "表示中の開催日のオッズ（間隔は [設定] - [オッズの自動取得の間隔]）と、10分ごとに速報（成績・馬体重・開催情報など）を自動で継続して取得します。全レースの成績がそろうと終了します。レース一覧を閉じても継続します";
    }

    /// <summary>検討除外ボタンの説明（現在の条件を添える）</summary>
    private void UpdateAutoMarkToolTip() =>
        _autoMarkButton.ToolTipText =
            "表示中の開催日のレースのうち、条件に一致するものに印「除外」と理由を設定します（印かコメントがもうあるレースは変更しません）。"
            + Environment.NewLine + "条件: " + AppConfig.Instance.RaceAutoMarkRule.Describe();

    /// <summary>[設定] を検討除外の条件の項目で開く</summary>
    private void EditAutoMarkRule() => _main.OpenOptions("検討除外の条件");

    // ---------- フィルター ----------

    private static RaceMarkFilter Filter => new(AppConfig.Instance.RaceListFilterEnabled, AppConfig.Instance.RaceListFilterMarks);

    /// <summary>
    /// Turning the filter on with no marks chosen asks for marks first.
    /// </summary>
    private void OnFilterChecked()
    {
        // 条件が未設定なら先に条件を選ばせる
        if (_filterCheck.Checked && AppConfig.Instance.RaceListFilterMarks.Length == 0
            && !EditFilterCondition())
        {
            // This assignment raises CheckedChanged again, and that nested call (now unchecked)
            // saves Enabled = false and reapplies the filter. Example: the user checks the box,
            // then cancels the mark dialog; the box ends unchecked and the config is saved as
            // disabled.
            _filterCheck.Checked = false;
            return;
        }
        // Filter reads AppConfig each time, so the config must be updated before ApplyFilter.
        AppConfig.Instance.RaceListFilterEnabled = _filterCheck.Checked;
        AppConfig.Instance.Save();
        ApplyFilter(keepSelection: true);
    }

    private bool EditFilterCondition()
    {
        // Null means the dialog was cancelled: the config stays as it was and false is returned.
        var marks = RaceMarkFilterDialog.Show(this, Filter.Marks);
        if (marks is null)
            return false;
        // Stored as a new array.
        AppConfig.Instance.RaceListFilterMarks = [.. marks];
        AppConfig.Instance.Save();
        UpdateFilterToolTip();
        ApplyFilter(keepSelection: true);
        return true;
    }

    private void UpdateFilterToolTip() =>
        _filterButton.ToolTipText = "クリックするとフィルターを適用・解除します。▼で条件を選択します"
            + Environment.NewLine + "表示する印: " + Filter.Describe();

    /// <summary>この日の速報を取得</summary>
    private void ButtonFetchLatest_Click(object? sender, EventArgs e) => _main.FetchRaceDayInfo(SelectedDate);

    /// <summary>この日のオッズを取得する。取得中に押すと中止する</summary>
    private bool _fetchingOdds;
    /// <summary>
    /// The first click starts the day's odds fetch; a click while _fetchingOdds is set is handled
    /// as a cancel request.
    /// </summary>
    private void ButtonFetchOdds_Click(object? sender, EventArgs e)
    {
        if (_fetchingOdds)
        {
            _main.CancelJv();
            return;
        }
        _fetchingOdds = true;
        // The original caption is saved so it can be restored after the fetch.
        var text = buttonFetchOdds.Text;
        buttonFetchOdds.Text = "中止";
        try { _main.FetchOddsDay(SelectedDate); }
        finally
        {
            _fetchingOdds = false;
            // The form can be closed during the fetch, so the button is restored only if the form
            // is not disposed.
            if (!IsDisposed) buttonFetchOdds.Text = text;
        }
    }

    // ---------- 印（検討除外） ----------

    private void AutoMark()
    {
        // A day with no shown races (including entry-list-only days) does nothing.
        if (_allRaces.Count == 0)
            return;
        try
        {
            _main.AutoMarkRaces(ToDate8(SelectedDate));
        }
        catch (Exception ex) when (ex is IOException or LightningDB.LightningException)
        {
            // Only IO and LightningDB errors become a warning; any other exception propagates.
            MessageBox.Show(this, "印を設定できませんでした。" + Environment.NewLine + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------- 一括出力 ----------

    /// <summary>表示中の日のすべてのレースをレースごとにファイルへ保存する</summary>
    private ToolStripDropDownButton BulkExportMenu()
    {
        // The fourth tuple's action does nothing; its submenu, built below, does the CSV export.
        var menu = ToolBars.ExportMenu(toolTop, "表示中の日の全レースの出馬表を、まとめてファイルに保存します",
            ("競馬新聞（PDF）", ToolIcons.Pdf, () => Bulk(RaceBulkExport.Kind.Shinbun)),
            ("競馬新聞・縦書き（PDF）", ToolIcons.Pdf, () => Bulk(RaceBulkExport.Kind.ShinbunTate)),
            ("Excel（全タブ・レースごとに 1 ファイル）", ToolIcons.Excel, () => Bulk(RaceBulkExport.Kind.Excel)),
            ("CSV（タブを選択・レースごとに 1 ファイル）", ToolIcons.Csv, () => { }), // サブメニュー側で処理
            ("JSON（レースごとに 1 ファイル）", ToolIcons.Json, () => Bulk(RaceBulkExport.Kind.Json)));
        menu.Text = "一括出力";
        // Index 3 is the CSV item; it depends on the tuple order above.
        var csv = (ToolStripMenuItem)menu.DropDownItems[3];
        // A placeholder, so the item has a submenu to open and raises DropDownOpening; it is
        // replaced on first open.
        csv.DropDownItems.Add("(dummy)");
        csv.DropDownOpening += (_, _) =>
        {
            // Rebuilt on every open, so it lists the tabs FormEntries currently shows.
            csv.DropDownItems.Clear();
            foreach (var tab in FormEntries.VisibleTabNames)
            {
                // Each menu item captures its own tab name.
                var t = tab;
                csv.DropDownItems.Add(t, null, (_, _) => Bulk(RaceBulkExport.Kind.Csv, t));
            }
        };
        return menu;
    }

    /// <summary>
    /// Exports the date shown when the menu item is clicked.
    /// </summary>
    private void Bulk(RaceBulkExport.Kind kind, string? tab = null) =>
        RaceBulkExport.Run(_main, this, ToDate8(SelectedDate), kind, tab);

    // ---------- 開催別 ----------

    private void SetupTabs()
    {
        // The designer added grid straight to the form; it is moved into the list tab page here.
        Controls.Remove(grid);
        TabPage kaisaiPage = new("開催別");
        kaisaiPage.Controls.Add(_kaisaiGrid);
        TabPage listPage = new("一覧");
        listPage.Controls.Add(grid);
        // This order fixes the venue tab at index 0 and the list at 1.
        _tabs.TabPages.AddRange([kaisaiPage, listPage]);
        Controls.Add(_tabs);
        // A Fill-docked control is laid out after the controls behind it, so bringing the tabs to
        // the front gives them the area below the toolbar.
        _tabs.BringToFront();
        _tabs.SelectedIndexChanged += (_, _) => ActiveControl = SelectedGrid; // タブ切替時もそのタブのグリッドへ

        // 見出し: 1 行目は開催ごとに全列を結合、2 行目は距離の見出しを内容列まで広げる
        int span = KaisaiColumns.Length;
        // With span 5, header row 0 merges each block into its first column (span 5, others 0).
        // Row 1 merges sub-columns 1 and 2. Example: col 6 has 6 % 5 = 1, so it spans 2 and col 7
        // gets 0.
        _kaisaiGrid.HeaderSpanOf = (row, col) => row == 0 ? (col % span == 0 ? span : 0)
            : col % span == 1 ? 2
            : col % span == 2 ? 0 : 1;
        // 本体: 上の行の距離セルを内容列まで広げる
        _kaisaiGrid.BodySpan = (row, col) => IsTopRow(row) && col % span == 1 ? 2
            : IsTopRow(row) && col % span == 2 ? 0 : 1;
        // A click anywhere in a race selects its whole 5×2 block. Example: col 7, row 5 is a lower
        // row (rows 4–5 are race 2), so the block starts at (5, 4).
        _kaisaiGrid.SelectionBlockOf = (col, row) => new((col / span) * span, row - (IsTopRow(row) ? 0 : 1), span, 2); // レース単位で選ぶ
        _kaisaiGrid.DrawCell += KaisaiGrid_DrawCell;
        _kaisaiGrid.CellDoubleClicked += (c, r) => OpenKaisaiEntries(c, r);
        // Header cells and missing race numbers give null from KaisaiRaceAt, so no menu appears
        // there.
        _kaisaiGrid.CellRightClicked += (c, r, location) =>
        {
            if (KaisaiRaceAt(c, r) is { } race)
                RaceMenu.ShowRace(_main, _kaisaiGrid, location, race.RaceCode, race);
        };
        // Enter opens the entries of the race at the current cell, as a double click does.
        _kaisaiGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                OpenKaisaiEntries(_kaisaiGrid.CurrentCol, _kaisaiGrid.CurrentRow);
                e.Handled = true;
            }
        };
    }

    /// <summary>開催別タブは 1 レースを 2 行で表す。その上の行か</summary>
    private bool IsTopRow(int row) => row >= _kaisaiGrid.FixedRows && (row - _kaisaiGrid.FixedRows) % 2 == 0;

    /// <summary>
    /// Builds the venue tab from all of the day's races, so races the filter hides still appear
    /// there but shaded.
    /// </summary>
    private void ReloadKaisai()
    {
        var shown = _races.Select(r => r.RaceCode.Value).ToHashSet();
        // Races present in the day but absent from the filtered, sorted list.
        _filteredOut = _allRaces.Where(r => !shown.Contains(r.RaceCode.Value)).Select(r => r.RaceCode.Value).ToHashSet();
        // Groups by venue code, keeps the first race of each race number, and sorts venues by
        // KaisaiColors.OrderOf.
        _kaisai = [.. _allRaces.GroupBy(r => r.RaceCode.Place.Code)
            .Select(g => (g.First().RaceCode.Place, g.First().RaceCode.ToKaisai(), g.GroupBy(r => r.RaceCode.RaceNumber).ToDictionary(x => x.Key, x => x.First())))
            .OrderBy(k => KaisaiColors.OrderOf(k.Item1))];
        // At least one block is kept, so the headers still draw when there are no races.
        int copies = Math.Max(1, _kaisai.Count);
        _kaisaiColumns = [.. Enumerable.Range(0, copies).SelectMany(_ => KaisaiColumns)];
        GridColumns.Apply(_kaisaiGrid, _kaisaiColumns);
        // Widens sub-columns 1 and 2 of each block, which the top rows merge for the race name, to
        // fit the sample line.
        for (int i = 0; i < copies; i++)
            _kaisaiGrid.FitSpanToText(i * KaisaiColumns.Length + 1, 2, LongestRaceLine);
        // 欠番があっても最大のレース番号まで行を取る
        int races = _kaisai.Count == 0 ? 0 : _kaisai.Max(k => k.Item3.Count == 0 ? 0 : k.Item3.Keys.Max());
        // Two rows per race up to the highest race number. Example: 12 races give 2 + 24 = 26
        // rows; a missing number leaves a blank pair.
        _kaisaiGrid.RowCount = _kaisaiGrid.FixedRows + races * 2;
        _kaisaiGrid.Invalidate();
    }

    /// <summary>
    /// Sub-column indexes within one venue block, matching the KaisaiColumns order.
    /// </summary>
    private const int ColNumber = 0;
    private const int ColCourse = 1;
    private const int ColRest = 2;
    private const int ColHasso = 3;
    private const int ColMark = 4;

    /// <summary>開催別タブの 1 開催ぶんの列</summary>
    private static readonly GridColumn[] KaisaiColumns =
        [new("R", (ColWidth)2, HorizontalAlignment.Center), new("距離", ColWidth.Full(4), HorizontalAlignment.Center),
         new("", ColWidth.Text("00頭 ハンデ （牝）（若手騎手）"), HorizontalAlignment.Left), new("発走", (ColWidth)5, HorizontalAlignment.Center),
         new("マーク", ColWidth.Full(3), HorizontalAlignment.Center)];
    /// <summary>レース名・条件の欄の幅を合わせる見本</summary>
    private const string LongestRaceLine = "ルミエールオータムＤ 3歳上リステッド";

    private Race? KaisaiRaceAt(int col, int row)
    {
        // Example: col 7, row 6 gives block 1 and race n = (6 - 2) / 2 + 1 = 3.
        int i = col / KaisaiColumns.Length;
        int n = (row - _kaisaiGrid.FixedRows) / 2 + 1;
        // The row check is needed because row 1 would give n = (1 - 2) / 2 + 1 = 1 (integer
        // division truncates toward zero) and match race 1.
        return row >= _kaisaiGrid.FixedRows && i < _kaisai.Count && _kaisai[i].Races.TryGetValue(n, out var r) ? r : null;
    }

    private void KaisaiGrid_DrawCell(GridCellPaintArgs e)
    {
        // group is the venue block, sub is the column inside it.
        int group = e.Col / KaisaiColumns.Length, sub = e.Col % KaisaiColumns.Length;
        if (e.Row == 0)
        {
            // The venue key is drawn only in each block's first column, which spans the block; a
            // placeholder block shows nothing.
            _kaisaiGrid.PaintCell(e, sub == 0 && group < _kaisai.Count ? _kaisai[group].Key : "", CellStyle.Aligned(HorizontalAlignment.Center));
            return;
        }
        if (e.Row == 1) // 列の見出し
        {
            // Sub-column 1's header spans two columns that hold the race name and conditions, so
            // it gets its own caption and left alignment.
            var name = sub == ColCourse ? "レース名・条件" : KaisaiColumns[sub].Caption;
            _kaisaiGrid.PaintCell(e, name, CellStyle.Aligned(sub == ColCourse ? HorizontalAlignment.Left : KaisaiColumns[sub].HeaderAlign));
            return;
        }
        // Cell style comes from the repeated column array, so each block gets the same alignment.
        var style = GridColumns.CellStyleOf(_kaisaiColumns, e.Col);
        var race = KaisaiRaceAt(e.Col, e.Row);
        var top = IsTopRow(e.Row);
        if (top && sub is ColNumber or ColHasso or ColMark) style.NoBottomLine = true; // 1 レースの上下の行の間に線を引かない
        if (!top) style.BottomLine = Theme.GroupLine; // レースの区切り線
        // The race-number column is painted like a header.
        if (sub == ColNumber) style.AsHeader = true;
        string text = "";
        if (race is not null)
        {
            // Checked once; it is used for the shading below.
            bool filteredOut = _filteredOut.Contains(race.RaceCode.Value);
            // 特別レースは背景を変える
            if (sub != ColNumber && race.Joken.IsTokubetsu)
                style.Back = KaisaiColors.TokubetsuBackColor;
            switch (sub)
            {
                // Only the top row shows the number, as text independent of the culture.
                case ColNumber: style.Bold = true; text = top ? race.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture) : ""; break; // 下の行は番号を繰り返さない
                case ColCourse:
                    // The top row shows the name (special races only), the type and the
                    // conditions; the bottom row shows the course badge.
                    if (top)
                    {
                        style.Align = HorizontalAlignment.Left;
                        text = (race.Joken.IsTokubetsu && race.RaceName is not "" ? race.RaceName + " " : "") + race.Shubetsu.ToShort() + race.Joken.ToS();
                    }
                    else { style.Back = CourseBadge.Back(race.Track); style.Text = CourseBadge.Fore(race.Track); text = CourseBadge.Text(race); }
                    break;
                case ColRest:
                    {
                        var tosu = race.Tosu > 0 ? race.Tosu.ToString(CultureInfo.InvariantCulture).PadLeft(2, '\u2007') + "頭" : "";
                        // The count, weight rule and symbol text are joined, skipping empty parts.
                        text = top ? "" : string.Join(" ", new[] { tosu, race.Juryo.ToS(), race.Kigo.LimitedText }.Where(t => !string.IsNullOrEmpty(t)));
                        break;
                    }
                case ColHasso:
                    // The top row shows the start time, the bottom row the result state.
                    text = top ? HassoText(race, ref style) : StateText(race);
                    break;
                default:
                    // Default is ColMark: the mark on top, the purchase text below.
                    text = top ? RaceMarkText(race, ref style) : PurchasedText(race, ref style);
                    break;
            }
            // フィルターで一覧から外れたレースは背景を変える（的中の購入表示は除く）
            if (filteredOut && sub != ColNumber)
            {
                // The bottom mark cell of a winning purchase keeps its hit colour instead of the
                // filter shading.
                if (sub != ColMark || top || !HighlightsBakenHit(race))
                {
                    style.Back = KaisaiColors.FilteredOutBackColor;
                    // The course badge's foreground colour is reset once its badge background is
                    // replaced.
                    if (sub == ColCourse && !top)
                        style.Text = SystemColors.WindowText;
                }
            }
        }
        _kaisaiGrid.PaintCell(e, text, style);
    }

    private void OpenKaisaiEntries(int col, int row)
    {
        // Empty cells open nothing.
        if (KaisaiRaceAt(col, row) is { } race)
            _main.ShowEntries(race.RaceCode);
    }

    private static bool ShowsBaken => AppConfig.Instance.RaceListShowBaken;

    /// <summary>この日の収支ボタンの説明と「購入」表示を作り直す</summary>
    private void UpdateBakenButton()
    {
        // Built for the displayed day only.
        var date = ToDate8(SelectedDate);
        var rows = _main.Services.Baken.BuildSummaryRows(date, date);
        // Any race with a summary row counts as purchased; the hit set is a subset of it.
        _bakenRaces = rows.Select(r => r.RaceCode.Value).ToHashSet();
        _bakenHitRaces = rows.Where(r => r.IsHit).Select(r => r.RaceCode.Value).ToHashSet();
        RepaintBaken();
        var total = BakenTotal.Of(rows);
        // Races whose result is not settled yet are counted for the tooltip.
        var pending = rows.Count(r => !r.IsSettled);
        _bakenButton.ToolTipText = "表示中の開催日の馬券の収支を開きます" + Environment.NewLine +
            (rows.Count == 0 ? "この日の馬券はありません"
                : $"{rows.Count} レース・収支 {FormBakenSummary.ProfitText(total.Profit)}（購入 {total.Amount:#,0}・払戻 {total.Return:#,0}）"
                  + (pending > 0 ? $"・未確定 {pending} レース" : ""));
    }

    /// <summary>購入の表示を描き直す</summary>
    private void RepaintBaken()
    {
        // Both grids show purchase text, so both are redrawn.
        _kaisaiGrid.Invalidate();
        grid.Invalidate();
    }

    /// <summary>設定の保存で購入列の表示有無が変わる</summary>
    private void OnOptionsSavedBaken()
    {
        // Re-evaluates ShowsBaken, showing or hiding the purchase column.
        ApplyListColumns();
        _kaisaiGrid.Invalidate();
    }

    private void OnBakenChanged(RaceCode raceCode)
    {
        // Changes to other days are ignored.
        if (raceCode.RaceDate == ToDate8(SelectedDate))
            UpdateBakenButton();
    }

    /// <summary>
    /// Rebuilds _races and then both other tabs, because each of them reads _races.
    /// </summary>
    private void ApplyFilter(bool keepSelection = true)
    {
        // The race code to reselect; it is null when the selection is not kept or the current row
        // is outside the data.
        var selected = !keepSelection || grid.CurrentRow - 1 is var i && i < 0 || i >= _races.Count ? null : _races[i].RaceCode.Value;
        // Filters first, then sorts; the filter reads its settings from AppConfig and the marks
        // from _raceComments.
        _races = _sort.Apply(Filter.Apply(_allRaces, _raceComments));
        grid.RowCount = _races.Count + 1;
        FitColumns();
        if (_races.Count > 0)
        {
            // A race that is no longer listed gives FindIndex −1, and Max clamps that to the first
            // row.
            int to = selected is null ? 0 : Math.Max(0, _races.FindIndex(r => r.RaceCode.Value == selected));
            grid.SelectAt(0, to + 1);
        }
        grid.Invalidate();
        // Rebuilt after _races is set, since both read it.
        ReloadKaisai();
        ReloadCheckUma();
    }

    // ---------- 一覧の表示 ----------

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            // The sort state adds its indicator to the header style of the sorted column.
            var style = CellStyle.Aligned(Columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref style);
            grid.PaintCell(e, Columns[e.Col].Caption, style);
            return;
        }
        var cell = GridColumns.CellStyleOf(Columns, e.Col);
        int row = e.Row - 1;
        // Rows past the data are painted empty.
        if (row >= _races.Count)
        {
            grid.PaintCell(e, "", cell);
            return;
        }
        var r = _races[row];
        // Purchase and comment are list-only columns; all other columns use the text shared with
        // the check-horse tab.
        string text = e.Col switch
        {
            PurchasedCol => PurchasedText(r, ref cell),
            CommentCol => CommentText(r),
            _ => RaceCellText(r, e.Col, ref cell),
        };
        grid.PaintCell(e, text, cell);
    }

    /// <summary>レースの列の文字と色。一覧とチェック馬タブで共通。</summary>
    private string RaceCellText(Race r, int col, ref CellStyle style) => col switch
    {
        0 => r.RaceCode.Place.ToS(),
        1 => r.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture),
        2 => HassoText(r, ref style),
        3 => r.RaceName,
        4 => r.Shubetsu.ToShort(),
        5 => r.Joken.ToS(),
        6 => r.Kigo.ShortText(r.RaceCode.Year),
        7 => r.Juryo.ToS(),
        8 => CourseText(r, ref style),
        9 => r.Tosu > 0 ? r.Tosu.ToString(CultureInfo.InvariantCulture) : "",
        10 => StateText(r),
        11 => RaceMarkText(r, ref style),
        _ => "",
    };

    /// <summary>
    /// "確定" appears only once result data exists.
    /// </summary>
    private static string StateText(Race r) => r.DataKubun.HasResult ? "確定" : "";

    private static string HassoText(Race r, ref CellStyle style)
    {
        // Colours come from the race, applied before the text is returned.
        CellColors.PaintHassoTime(ref style, r);
        return r.HassoTime.ToS();
    }

    private static string CourseText(Race r, ref CellStyle style)
    {
        // The track decides the cell colour, and the course text is returned unchanged.
        CellColors.PaintTrack(ref style, r.Track);
        return r.Course;
    }

    /// <summary>
    /// Same index as 条件 in Columns and in the check-horse columns.
    /// </summary>
    private const int JokenCol = 5;
    /// <summary>条件の列の最大表示文字数</summary>
    private const int JokenMaxChars = 10;
    /// <summary>
    /// Purchase (12) and comment (13) exist only in Columns; the check-horse columns copy just
    /// 0–11.
    /// </summary>
    private const int PurchasedCol = 12;
    private const int CommentCol = 13;
    private const int CommentMaxChars = 200;
    private const int HassoCol = 2;

    /// <summary>
    /// Only the 発走 header sorts; clicks on other headers are ignored.
    /// </summary>
    private void Grid_HeaderClicked(int col, int row)
    {
        // 発走の見出しで発走時刻順に並べ替える
        if (row == 0 && col == HassoCol)
        {
            // The sort key is minutes since midnight, so 15:40 gives 940; races with no start time
            // give null.
            _sort.Click(col, GridSortKey<Race>.Asc(r => r.HassoTime.HasValue ? r.HassoTime.Hour * 60 + r.HassoTime.Minute : null));
            // The selection is kept by race code across the re-sort.
            ApplyFilter();
        }
    }

    /// <summary>印のセル</summary>
    private string RaceMarkText(Race r, ref CellStyle style)
    {
        // Marks are always bold, even when empty.
        style.Bold = true;
        return _raceComments.GetValueOrDefault(r.RaceCode.Value)?.Mark ?? "";
    }

    /// <summary>馬券を買ったレースの「購入」表示（的中なら強調）</summary>
    private string PurchasedText(Race race, ref CellStyle cell)
    {
        // Empty when baken display is off or nothing was bought for this race.
        if (!ShowsBaken || !_bakenRaces.Contains(race.RaceCode.Value)) return "";
        CellColors.PaintBakenPurchased(ref cell, HighlightsBakenHit(race));
        return "購入";
    }

    /// <summary>
    /// Also false whenever baken display is off.
    /// </summary>
    private bool HighlightsBakenHit(Race race) => ShowsBaken && _bakenHitRaces.Contains(race.RaceCode.Value);

    private string CommentText(Race r) => _raceComments.GetValueOrDefault(r.RaceCode.Value)?.Comment.ReplaceLineEndings(" ") ?? ""; // 一覧は 1 行表示

    private void FitColumns()
    {
        grid.FitColumnToTexts(JokenCol, _races.Select(r => r.Joken.ToS()), JokenMaxChars);
        // Comments are measured with line breaks replaced, matching CommentText, and capped at
        // CommentMaxChars.
        grid.FitColumnToTexts(CommentCol, _races.Select(CommentText), CommentMaxChars);
    }

    /// <summary>
    /// Comments of other days do not affect this list.
    /// </summary>
    private void OnRaceCommentChanged(RaceCode raceCode)
    {
        if (raceCode.RaceDate != ToDate8(SelectedDate))
            return;
        // Reloaded in full, because marks can change which races pass the filter.
        _raceComments = _main.Services.RaceComment.GetByRaceDate(ToDate8(SelectedDate));
        ApplyFilter(keepSelection: true);
    }

    private void Grid_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;
        // Enter opens the current race's entries, like a double click.
        OpenEntries(grid.CurrentRow);
        e.Handled = true;
    }

    /// <summary>この日の出走馬をすべて戦歴で開く</summary>
    private void ShowDayRaceUmas()
    {
        // Searches all of the day's venues, including races the filter hides.
        var date = ToDate8(SelectedDate);
        RaceUmaSearchCondition condition = new() { RaceDateFrom = date, RaceDateTo = date };
        condition.PlaceCodes.UnionWith(_allRaces.Select(r => r.RaceCode.Place.Code));
        _main.ShowRaceUmaSearch(condition);
    }

    private void OpenEntries(int row)
    {
        // Header or rows past the data are ignored.
        int i = row - 1;
        if (i < 0 || i >= _races.Count)
            return;
        _main.ShowEntries(_races[i].RaceCode);
    }

    // ---------- 日付 ----------

    private void DateRace_ValueChanged(object? sender, EventArgs e)
    {
        // Changes made by SetDate are skipped here, because SetDate reloads itself.
        if (!_suppressDateEvent)
            Reload();
    }

    private void ButtonPrev_Click(object? sender, EventArgs e) => Step(false);

    private void ButtonNext_Click(object? sender, EventArgs e) => Step(true);

    private void ButtonToday_Click(object? sender, EventArgs e) => SetDate(DateTime.Today);

    /// <summary>
    /// Moves to the nearest race day before or after the one shown, or reports in the status bar
    /// when there is none.
    /// </summary>
    private void Step(bool forward)
    {
        var d = _main.Services.Race.GetNeighborRaceDate(ToDate8(SelectedDate), forward, true, true);
        if (d is null)
        {
            _main.SetStatus(forward ? "これより後の開催日はありません" : "これより前の開催日はありません");
            return;
        }
        SetDate(FromDate8(d));
    }

    private static string ToDate8(DateTime d) => Date8.ToDate8(d);

    /// <summary>
    /// An unparsable date string shows today.
    /// </summary>
    private static DateTime FromDate8(string d) => Date8.TryParse(d, out var date) ? date : DateTime.Today;

    // ---------- デザイナー ----------

    private System.ComponentModel.IContainer? components = null;
    /// <summary>
    /// Created in InitializeComponent; SetupToolbar adds the buttons and date picker to toolTop.
    /// </summary>
    private ToolStrip toolTop = null!;
    private ToolStripButton buttonPrev = null!;
    private DatePicker dateRace = null!;
    private ToolStripButton buttonNext = null!;
    private ToolStripButton buttonToday = null!;
    private ToolStripButton buttonFetchLatest = null!;
    private ToolStripButton buttonFetchOdds = null!;
    private OddsGrid grid = null!;

    protected override void Dispose(bool disposing)
    {
        // Only the designer container is disposed here; event subscriptions are removed in
        // DetachEvents.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the designer controls. The buttons get captions, tooltips and handlers but are placed
    /// on the toolbar later, and the grid added here is moved into a tab page by SetupTabs.
    /// </summary>
    private void InitializeComponent()
    {
        toolTop = new ToolStrip();
        buttonPrev = new ToolStripButton();
        buttonNext = new ToolStripButton();
        buttonToday = new ToolStripButton();
        buttonFetchLatest = new ToolStripButton();
        buttonFetchOdds = new ToolStripButton();
        dateRace = new DatePicker();
        grid = new OddsGrid();
        SuspendLayout();
        //
        // toolTop
        //
        toolTop.Dock = DockStyle.Top;
        toolTop.GripStyle = ToolStripGripStyle.Hidden;
        toolTop.ShowItemToolTips = true;
        toolTop.Name = "toolTop";
        toolTop.TabIndex = 0;
        //
        // buttonPrev
        //
        buttonPrev.DisplayStyle = ToolStripItemDisplayStyle.Image;
        buttonPrev.Name = "buttonPrev";
        buttonPrev.Text = "前の開催日";
        buttonPrev.ToolTipText = "前の開催日";
        buttonPrev.Click += ButtonPrev_Click;
        //
        // buttonNext
        //
        buttonNext.DisplayStyle = ToolStripItemDisplayStyle.Image;
        buttonNext.Name = "buttonNext";
        buttonNext.Text = "次の開催日";
        buttonNext.ToolTipText = "次の開催日";
        buttonNext.TextImageRelation = TextImageRelation.TextBeforeImage;
        buttonNext.Click += ButtonNext_Click;
        //
        // buttonToday
        //
        buttonToday.DisplayStyle = ToolStripItemDisplayStyle.Text;
        buttonToday.Name = "buttonToday";
        buttonToday.Text = "今日";
        buttonToday.Click += ButtonToday_Click;
        //
        // buttonFetchLatest
        //
        buttonFetchLatest.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        buttonFetchLatest.Name = "buttonFetchLatest";
        buttonFetchLatest.Text = "速報取得";
        buttonFetchLatest.ToolTipText = "表示中の開催日のレース情報・馬体重・開催情報（天候・馬場・取消・騎手変更など）を取得します";
        buttonFetchLatest.Click += ButtonFetchLatest_Click;
        //
        // buttonFetchOdds
        //
        buttonFetchOdds.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        buttonFetchOdds.Name = "buttonFetchOdds";
        buttonFetchOdds.Text = "オッズ取得";
        buttonFetchOdds.ToolTipText = "表示中の開催日の発走前のレースのオッズを取得します（取得中にもう一度クリックすると中止）";
        buttonFetchOdds.Click += ButtonFetchOdds_Click;
        //
        // dateRace
        //
        dateRace.CustomFormat = "yyyy/MM/dd (ddd)";
        dateRace.Format = DateTimePickerFormat.Custom;
        dateRace.MinDate = new DateTime(1986, 1, 1, 0, 0, 0, 0);
        dateRace.Name = "dateRace";
        dateRace.Size = new Size(150, 23);
        dateRace.ValueChanged += DateRace_ValueChanged;
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.Location = new Point(0, 40);
        grid.Name = "grid";
        grid.Size = new Size(760, 520);
        grid.TabIndex = 1;
        //
        // FormRaceList
        //
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(760, 560);
        Controls.Add(grid);
        Controls.Add(toolTop);
        Name = "FormRaceList";
        Text = "レース一覧";
        ResumeLayout(false);
        PerformLayout();
    }
}
