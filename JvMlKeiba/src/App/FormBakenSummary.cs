/*
 * Shows a profit-and-loss summary of entered betting tickets for a chosen period, bet type and
 * course, as cards of totals, a per-race table with a side table of that race's tickets, and one
 * grouped table per key in StatKeys. Run fetches the filtered races into _all and then calls
 * SetDrill, which picks the working set _raceRows, recomputes _total and redraws the cards and the
 * open tab. Double-clicking a grouped row narrows _raceRows to that group's races and switches to
 * the race tab. Sorting only reorders copies held in _shownRaces and _stats, and export reads
 * those same lists and totals.
 */
using System.Drawing;
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Services;
using static JvMlKeiba.Services.TableExport;

namespace JvMlKeiba.App;

/// <summary>馬券の収支の集計（<see cref="BakenSummary"/>）の画面。</summary>
public sealed class FormBakenSummary : Form
{
    const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    readonly FormMain _main;

    /// <summary>
    /// Both pickers come from NewDate; their ValueChanged handlers call Run unless SetPeriod is
    /// setting the pair.
    /// </summary>
    readonly DateTimePicker _from = NewDate();
    readonly DateTimePicker _to = NewDate();
    readonly ToolStripComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ToolStripComboBox _place = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ToolStripLabel _status = ToolBars.Status();
    readonly ToolStripButton _clearDrill;

    /// <summary>
    /// Holds one small panel per card; ShowCards rebuilds its contents on every SetDrill.
    /// </summary>
    readonly FlowLayoutPanel _cards = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
    readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Tab index i (from 1) shows StatKeys[i - 1], because the constructor adds the grouped tabs in
    /// this order after the race tab; CurrentKey and SaveExcel rely on that order.
    /// </summary>
    static readonly BakenSummaryKey[] StatKeys =
        [BakenSummaryKey.Day, BakenSummaryKey.Month, BakenSummaryKey.Type, BakenSummaryKey.Place, BakenSummaryKey.Class];

    readonly OddsGrid _raceGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    readonly OddsGrid _detailGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    readonly OddsGrid _statGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    readonly Label _detailTitle = new()
    {
        Dock = DockStyle.Top, AutoSize = false, Padding = new Padding(2, 4, 2, 2), UseMnemonic = false,
    };
    /// <summary>
    /// Panel2 holds the ticket table and is fixed, so resizing the form changes only the race
    /// table's width.
    /// </summary>
    readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel2 };

    /// <summary>期間・券種・競馬場で絞った全レース。</summary>
    List<BakenRaceRow> _all = [];
    /// <summary>表に出すレース（母集団をさらに絞ったものがあればそれ）。</summary>
    List<BakenRaceRow> _raceRows = [];
    /// <summary>何で絞っているかの説明（絞っていなければ空）。</summary>
    string _drill = "";
    /// <summary>
    /// Grouped rows for the open tab, in their current sort order and without the total row; StatAt
    /// indexes into this.
    /// </summary>
    List<BakenTotal> _stats = [];
    /// <summary>
    /// The race whose tickets the side table shows, or null when no data row is selected.
    /// </summary>
    BakenRaceRow? _detailRow;
    /// <summary>
    /// Totals of _raceRows, shown on the cards and as the bold first data row of every grouped
    /// table and export.
    /// </summary>
    BakenTotal _total = new();

    static readonly GridColumn[] RaceColumns =
    [
        new("日付", 10, AlignCenter),
        new("場", ColWidth.Full(2), AlignCenter),
        new("R", 2, AlignCenter),
        new("レース名", ColWidth.Full(10), AlignLeft),
        new("条件", ColWidth.Full(5), AlignLeft),
        new("購入した券種", ColWidth.Full(8), AlignLeft),
        new("点", 4, AlignRight),
        new("購入", 10, AlignRight),
        new("払戻", 10, AlignRight),
        new("収支", 10, AlignRight),
        new("結果", ColWidth.Full(4), AlignCenter),
    ];

    static readonly GridColumn[] DetailColumns =
    [
        new("券種", ColWidth.Full(3), AlignCenter),
        new("組", ColWidth.Half(14), AlignCenter),
        new("金額", 9, AlignRight),
        new("払戻", 10, AlignRight),
        new("収支", 10, AlignRight),
        new("結果", ColWidth.Full(3), AlignCenter),
    ];

    readonly GridSortState<BakenRaceRow> _raceSort = new();
    readonly GridSortState<BakenTotal> _statSort = new();
    /// <summary>
    /// Rebuilt by ShowTab because the first column's caption depends on the open tab's key.
    /// </summary>
    GridColumn[] _statColumns = [];
    /// <summary>
    /// _raceRows in display order; grid row r maps to _shownRaces[r - FixedRows], and the race CSV
    /// follows this order.
    /// </summary>
    List<BakenRaceRow> _shownRaces = [];
    /// <summary>
    /// Double-clicks left of this column open the entries screen; double-clicks on it or to its
    /// right open the ticket screen.
    /// </summary>
    const int PurchasedTypeCol = 5;

    public FormBakenSummary(FormMain main, DateTime? from = null, DateTime? to = null)
    {
        _main = main;
        Text = "馬券の収支";
        AppIcon.Apply(this);
        // Without arguments the period runs from the start of the current year to today.
        _from.Value = from ?? new DateTime(DateTime.Today.Year, 1, 1);
        _to.Value = to ?? DateTime.Today;

        var bar = ToolBars.Create(this);
        int px = ToolBars.IconSize(bar);
        _type.Items.Add("すべて");
        foreach (var type in BetType.All) _type.Items.Add(type.Name);
        _type.SelectedIndex = 0;
        _place.Items.Add("すべて");
        // Item index i holds course code i as two digits ("01" to "10"), so Run can rebuild the
        // code from SelectedIndex alone.
        for (int i = 1; i <= 10; i++) _place.Items.Add(new Place(i.ToString("D2", CultureInfo.InvariantCulture)).ToS());
        _place.SelectedIndex = 0;
        _type.SelectedIndexChanged += (_, _) => Run();
        _place.SelectedIndexChanged += (_, _) => Run();
        // The guard stops SetPeriod, which changes both pickers, from running the query once per
        // picker.
        _from.ValueChanged += (_, _) => { if (!_settingPeriod) Run(); };
        _to.ValueChanged += (_, _) => { if (!_settingPeriod) Run(); };

        // This clears only the narrowing: it goes back to _all without querying again.
        _clearDrill = ToolBars.Button("絞り込みを解除", ToolIcons.Clear(px),
            "区分の行から開いた絞り込みを解除して、すべてのレースを表示します", () => SetDrill("", null));
        _clearDrill.Visible = false;

        bar.Items.AddRange(
        [
            ToolBars.Label("期間"), ToolBars.Host(_from), ToolBars.Label("〜"), ToolBars.Host(_to),
            ToolBars.Button("今月", null, "今月の1日から今日まで", () => SetPeriod(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1))),
            ToolBars.Button("今年", null, "今年の1月1日から今日まで", () => SetPeriod(new DateTime(DateTime.Today.Year, 1, 1))),
            ToolBars.Button("すべて", null, "入力した馬券のすべて", () => SetPeriod(new DateTime(1986, 1, 1))),
            new ToolStripSeparator(),
            ToolBars.Label("券種"), _type,
            ToolBars.Label("競馬場"), _place,
            new ToolStripSeparator(),
            _clearDrill,
            _status,
        ]);
        bar.Items.Add(ToolBars.ExportMenu(bar, "集計をファイルに保存します（先頭に条件）",
            ("Excel（全タブ）", true, new Action(() => Export(true))),
            ("CSV（このタブ）", false, new Action(() => Export(false)))));

        // The race tab is always index 0; ShowTab, CurrentKey and Export all treat index 0 or
        // below as the race table.
        var pageRaces = new TabPage("レースごと");
        _split.Panel1.Controls.Add(_raceGrid);
        _split.Panel2.Controls.Add(_detailGrid);
        _split.Panel2.Controls.Add(_detailTitle);
        pageRaces.Controls.Add(_split);
        // Room for two lines of the title text plus the label's padding.
        _detailTitle.Height = _detailTitle.Font.Height * 2 + 8;
        _tabs.TabPages.Add(pageRaces);
        foreach (var key in StatKeys) _tabs.TabPages.Add(new TabPage(BakenSummary.KeyName(key)));
        _tabs.SelectedIndexChanged += (_, _) => ShowTab();

        GridColumns.Apply(_raceGrid, RaceColumns);
        _raceGrid.DrawCell += RaceGrid_DrawCell;
        _raceGrid.SelectCell += (_, _) => ShowDetail();
        _raceGrid.CellDoubleClicked += (col, row) =>
        {
            var race = RaceAt(row);
            if (race == null) return;
            // For example, double-clicking the date or race name opens the entries, while the
            // purchased-types column or anything to its right opens the tickets.
            if (col < PurchasedTypeCol) _main.ShowEntries(race.RaceCode);
            else _main.ShowBaken(race.RaceCode);
        };
        _raceGrid.CellRightClicked += (col, row, location) =>
        {
            var race = RaceAt(row);
            if (race != null) RaceMenu.ShowRace(_main, _raceGrid, location, race.RaceCode, race.Race);
        };
        // レースの表は見出しを押すと並び替える。
        _raceGrid.HeaderClicked += (col, _) =>
        {
            // Clicks outside the column range are ignored, so RaceKey only sees real columns.
            if (col < 0 || col >= RaceColumns.Length) return;
            _raceSort.Click(col, RaceKey(col));
            ShowRaceRows();
        };

        GridColumns.Apply(_detailGrid, DetailColumns);
        _detailGrid.DrawCell += DetailGrid_DrawCell;

        _statGrid.DrawCell += StatGrid_DrawCell;
        // The grouped grid is one control that moves between tabs, so these handlers are attached
        // once and read _statColumns and CurrentKey at click time.
        _statGrid.HeaderClicked += (col, _) =>
        {
            if (col < 0 || col >= _statColumns.Length) return;
            _statSort.Click(col, StatKey(col));
            ShowStats();
        };
        // 行をダブルクリックすると、その区分に絞り込んだレースの表を開く。
        _statGrid.CellDoubleClicked += (_, row) =>
        {
            var t = StatAt(row);
            if (t == null) return;
            // The drill label (such as the key's header, "＝" and the group label) becomes status
            // text, a condition line on export and part of the file name.
            SetDrill(BakenSummary.HeaderName(CurrentKey) + "＝" + t.Label, t.Rows);
            _tabs.SelectedIndex = 0;
        };

        // WinForms docks the last added control first, so the toolbar sits at the top, the cards
        // under it, and the tabs fill the rest.
        Controls.Add(_tabs);
        Controls.Add(_cards);
        Controls.Add(bar);
        // Both services outlive this form, so OnFormClosed must remove these handlers.
        _main.Services.Baken.Changed += OnBakenChanged;
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Run comes first so the grids have their columns and rows before their widths are
        // measured.
        Run();
        // 表の幅に合わせて大きさを決める。
        _main.FitChild(this, _raceGrid.GetGridWidth() + DetailWidth + _split.SplitterWidth
            + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 16, LogicalToDeviceUnits(760), true);
    }

    /// <summary>
    /// The ticket table's full width plus a vertical scroll bar and a 4-pixel margin.
    /// </summary>
    int DetailWidth => _detailGrid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + 4;

    // 表示されて大きさが決まってから分割位置を決める。
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // This gives the ticket panel DetailWidth but keeps at least 300 logical pixels for the
        // race table on a narrow form.
        _split.SplitterDistance = Math.Max(LogicalToDeviceUnits(300), _split.Width - _split.SplitterWidth - DetailWidth);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.Baken.Changed -= OnBakenChanged;
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    void OnBakenChanged(RaceCode raceCode) => Run();

    void OnDataChanged()
    {
        // Only changes that LastChange marks as OtherChanged trigger a new query.
        if (_main.Services.DataStore.LastChange.OtherChanged) Run();
    }

    bool _settingPeriod;

    /// <summary>
    /// Sets both ends of the period with the guard raised, then queries once; the finally block
    /// lowers the guard even if assigning a value throws.
    /// </summary>
    void SetPeriod(DateTime from)
    {
        _settingPeriod = true;
        try { _from.Value = from; _to.Value = DateTime.Today; }
        finally { _settingPeriod = false; }
        Run();
    }

    /// <summary>
    /// Clamped so that on the race tab (index 0) it returns StatKeys[0] rather than indexing at -1.
    /// </summary>
    BakenSummaryKey CurrentKey => StatKeys[Math.Max(0, _tabs.SelectedIndex - 1)];

    void Run()
    {
        // Index 0 is "すべて" and passes null; any other item is turned back into a BetType from its
        // name.
        BetType? type = _type.SelectedIndex > 0 ? BetType.FromName((string)_type.SelectedItem!) : null;
        // An empty string means every course; otherwise the index is the two-digit code, for
        // example index 5 gives "05".
        string place = _place.SelectedIndex > 0 ? _place.SelectedIndex.ToString("D2", CultureInfo.InvariantCulture) : "";
        _all = _main.Services.Baken.BuildSummaryRows(_from.Value.ToDate8(), _to.Value.ToDate8(), type, place);
        // A new query always drops any narrowing, because the old group rows come from the
        // previous result.
        SetDrill("", null);
    }

    /// <summary>絞り込んだレースの集まり（null ならすべてに戻す）。カードと表をこれで出し直す。</summary>
    void SetDrill(string label, List<BakenRaceRow>? rows)
    {
        // An empty label means no narrowing; it hides the clear button and is left out of the
        // status text, export conditions and file name.
        _drill = label;
        _raceRows = rows ?? _all;
        _clearDrill.Visible = label != "";
        _total = BakenTotal.Of(_raceRows, "合計", "");
        ShowCards();
        ShowTab();
    }

    /// <summary>収支を符号付きの円で表す。</summary>
    internal static string ProfitText(long value) => NumberText.SignedYen(value);

    void ShowCards()
    {
        // Unsettled races stay in the race count, but their amounts are reported separately as not
        // counted in the totals.
        var unsettled = _raceRows.Where(r => !r.IsSettled).ToList();
        _status.Text = (_drill == "" ? "" : _drill + "　") + $"{_raceRows.Count:0} レース"
            + (unsettled.Count == 0 ? ""
                : $"（未確定 {unsettled.Count} レース・{unsettled.Sum(r => r.Amount):#,0} 円は集計していない）");
        _cards.SuspendLayout();
        // The old cards are captured before Clear so they can be disposed of afterwards.
        var old = _cards.Controls.Cast<Control>().ToList();
        _cards.Controls.Clear();
        foreach (var box in old)
        {
            // Only fonts set explicitly on a child (the enlarged number font from Card) differ
            // from the panel's font; inherited fonts are left alone. They are collected before
            // Dispose because the children are gone afterwards.
            var fonts = box.Controls.Cast<Control>().Select(c => c.Font).Where(f => !ReferenceEquals(f, box.Font)).ToList();
            box.Dispose();
            foreach (var f in fonts) f.Dispose();
        }
        var t = _total;
        Card("レース", $"{t.Races:0}");
        Card("的中", $"{t.Hits:0}");
        Card("購入", $"{t.Amount:#,0}");
        Card("払戻", $"{t.Return:#,0}");
        Card("収支", ProfitText(t.Profit), BakenColor.Profit(t.Profit));
        Card("回収率", Percent(t.ReturnRatio));
        Card("的中率", Percent(t.HitRatio));
        _cards.ResumeLayout();
    }

    void Card(string caption, string value, Color? color = null)
    {
        var box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(4, 2, 14, 2) };
        box.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = SystemColors.GrayText, UseMnemonic = false });
        // Each card makes its own font at 1.4 times the form's size; ShowCards disposes of it when
        // the cards are rebuilt.
        var number = new Label { Text = value, AutoSize = true, Font = new Font(Font.FontFamily, Font.Size * 1.4f), UseMnemonic = false };
        if (color != null) number.ForeColor = color.Value;
        box.Controls.Add(number);
        _cards.Controls.Add(box);
    }

    void ShowTab()
    {
        if (_tabs.SelectedIndex <= 0) { ShowRaceRows(); return; }
        // Adding the shared grid to the selected page moves it there from whichever page held it
        // before.
        _tabs.SelectedTab!.Controls.Add(_statGrid);
        _statColumns =
        [
            new GridColumn(BakenSummary.HeaderName(CurrentKey), ColWidth.Full(7), AlignLeft),
            new GridColumn("レース", 6, AlignRight),
            new GridColumn("的中", 5, AlignRight),
            new GridColumn("点", 6, AlignRight),
            new GridColumn("購入", 10, AlignRight),
            new GridColumn("払戻", 10, AlignRight),
            new GridColumn("収支", 10, AlignRight),
            new GridColumn("回収率", 7, AlignRight),
            new GridColumn("的中率", 7, AlignRight),
            new GridColumn("最高払戻", 10, AlignRight),
        ];
        GridColumns.Apply(_statGrid, _statColumns);
        // The sort is reset on every tab switch or redraw, so each grouped table opens in grouping
        // order.
        _statSort.Reset();
        ShowStats();
    }

    void ShowRaceRows()
    {
        // Sorting works on a copy, so _raceRows keeps its original order for the totals, the
        // grouped tables and ByText.
        _shownRaces = _raceSort.Apply(_raceRows.ToList());
        _raceGrid.RowCount = _shownRaces.Count + _raceGrid.FixedRows;
        // Selects the first data row so that ShowDetail has a race to show whenever the list is
        // not empty.
        _raceGrid.SelectAt(0, _raceGrid.FixedRows);
        _raceGrid.Invalidate();
        ShowDetail();
    }

    BakenRaceRow? RaceAt(int row)
    {
        // With FixedRows = 1, grid row 1 maps to index 0; the header row and rows past the list
        // give null.
        int index = row - _raceGrid.FixedRows;
        return index >= 0 && index < _shownRaces.Count ? _shownRaces[index] : null;
    }

    /// <summary>レース名が分からないときは条件を出す。</summary>
    static string RaceName(BakenRaceRow r) => r.Race == null
        ? ""
        : r.Race.RaceNameFull != "" ? r.Race.RaceNameFull
        : r.Race.RaceName != "" ? r.Race.RaceName : r.Race.Joken.ToS();

    /// <summary>そのレースで買った券種の並び。</summary>
    static string TypesText(BakenRaceRow r) => string.Join("・", r.Bakens.Select(b => b.Item1.Type.Name).Distinct());

    /// <summary>
    /// Returns the display text for one cell and can change the style for colours; sorting and
    /// export pass a throwaway style.
    /// </summary>
    string RaceCell(BakenRaceRow r, int col, ref CellStyle style)
    {
        switch (col)
        {
            case 0: return RaceHistoryColumns.FormatDate(r.RaceCode.RaceDate);
            case 1: return r.RaceCode.Place.ToS();
            case 2: return r.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture);
            case 3: return r.Race?.RaceName ?? "";
            case 4: return r.Race?.Joken.ToS() ?? "";
            case 5: return TypesText(r);
            case 6: return r.Points.ToString(CultureInfo.InvariantCulture);
            case 7: return r.Amount.ToString("#,0", CultureInfo.InvariantCulture);
            // The payout and profit of an unsettled race are left blank rather than shown as zero.
            case 8: return r.IsSettled ? r.Return.ToString("#,0", CultureInfo.InvariantCulture) : "";
            case 9:
                if (!r.IsSettled) return "";
                CellColors.PaintBakenProfit(ref style, r.Profit);
                return ProfitText(r.Profit);
            // Column 10 and any higher index show the result status, coloured by status.
            default: CellColors.PaintBakenStatus(ref style, r.StatusName); return r.StatusName;
        }
    }

    void RaceGrid_DrawCell(GridCellPaintArgs e)
    {
        // Row 0 is the header; PaintHeader adds the sort mark for the sorted column.
        if (e.Row == 0)
        {
            var headerStyle = CellStyle.Aligned(RaceColumns[e.Col].HeaderAlign);
            _raceSort.PaintHeader(e.Col, ref headerStyle);
            _raceGrid.PaintCell(e, RaceColumns[e.Col].Caption, headerStyle);
            return;
        }
        var style = GridColumns.CellStyleOf(RaceColumns, e.Col);
        var r = RaceAt(e.Row);
        _raceGrid.PaintCell(e, r == null ? "" : RaceCell(r, e.Col, ref style), style);
    }

    /// <summary>レースの表の列ごとの並べ方。</summary>
    IGridSortKey<BakenRaceRow> RaceKey(int col)
    {
        switch (col)
        {
            case 0: case 1: case 2:
                // Columns 0 to 2 share one key: the eight-digit date parsed as a number, times
                // 100, plus the race number. For example, race 11 sorts as date × 100 + 11, so
                // races sort by date and then by race number, newest first.
                return GridSortKey<BakenRaceRow>.Desc(r => double.Parse(r.RaceCode.RaceDate, CultureInfo.InvariantCulture) * 100 + r.RaceCode.RaceNumber);
            case 4:
                // 条件の区分の並び順。
                return GridSortKey<BakenRaceRow>.Asc(r => (double)RaceUmaSearchCondition.JoukenGroups.Select(g => g.Item1).ToList().IndexOf(r.ClassName));
            case 6: return GridSortKey<BakenRaceRow>.Desc(r => (double)r.Points);
            case 7: return GridSortKey<BakenRaceRow>.Desc(r => (double)r.Amount);
            // Unsettled races give null here and in the profit key, so they do not sort as a zero
            // payout.
            case 8: return GridSortKey<BakenRaceRow>.Desc(r => r.IsSettled ? r.Return : null);
            case 9: return GridSortKey<BakenRaceRow>.Desc(r => r.IsSettled ? r.Profit : null);
            case 10:
                // 的中、返還あり、不的中の順。
                return GridSortKey<BakenRaceRow>.Asc(r => (double)(r.StatusName switch { "的中" => 0, "返還あり" => 1, "不的中" => 2, _ => 3 }));
            // The race name and purchased-types columns sort by their displayed text.
            default: return TextKey(col);
        }
    }

    IGridSortKey<BakenRaceRow> TextKey(int col) =>
        GridSortKey<BakenRaceRow>.ByText(_raceRows, r => { var style = new CellStyle(); return RaceCell(r, col, ref style); });

    void ShowDetail()
    {
        // CurrentRow is a grid row, so the header or an empty grid gives null and the side table
        // is cleared.
        _detailRow = RaceAt(_raceGrid.CurrentRow);
        _detailTitle.Text = _detailRow == null
            ? "左の行を選択すると、そのレースの買い目を表示します（ダブルクリックで馬券の画面を開きます）"
            : $"{RaceHistoryColumns.FormatDate(_detailRow.RaceCode.RaceDate)} {_detailRow.RaceCode.Place.ToS()}{_detailRow.RaceCode.RaceNumber}R {RaceName(_detailRow)} の買い目";
        // One row per ticket, plus the header row.
        _detailGrid.RowCount = (_detailRow?.Bakens.Count ?? 0) + _detailGrid.FixedRows;
        _detailGrid.Invalidate();
    }

    void DetailGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            _detailGrid.PaintCell(e, DetailColumns[e.Col].Caption, CellStyle.Aligned(DetailColumns[e.Col].HeaderAlign));
            return;
        }
        var style = GridColumns.CellStyleOf(DetailColumns, e.Col);
        int index = e.Row - _detailGrid.FixedRows;
        // Rows beyond the ticket list are painted blank.
        if (_detailRow == null || index < 0 || index >= _detailRow.Bakens.Count)
        {
            _detailGrid.PaintCell(e, "", style);
            return;
        }
        var (baken, result) = _detailRow.Bakens[index];
        string text = e.Col switch
        {
            0 => baken.Type.Name,
            1 => baken.ComboText,
            2 => baken.Amount.ToString("#,0", CultureInfo.InvariantCulture),
            3 => result.IsSettled ? result.Return.ToString("#,0", CultureInfo.InvariantCulture) : "",
            4 => result.IsSettled ? ProfitText(result.Return - baken.Amount) : "",
            _ => result.StatusName,
        };
        // 券種の列は券種の色、確定した収支は損益の色、ほかは的中のときだけ結果の色（結果の列は常に）。
        if (e.Col == 0) CellColors.PaintBetType(ref style, baken.Type);
        else if (e.Col == 4 && result.IsSettled) CellColors.PaintBakenProfit(ref style, result.Return - baken.Amount);
        else CellColors.PaintBakenStatus(ref style, result.StatusName == "的中" || e.Col == 5 ? result.StatusName : "");
        _detailGrid.PaintCell(e, text, style);
    }

    void ShowStats()
    {
        _stats = _statSort.Apply(BakenSummary.Group(_raceRows, CurrentKey));
        // The extra row holds the total: row FixedRows shows _total, and the groups start one row
        // lower. For example, with 3 groups RowCount is 5: header, total, then three groups.
        _statGrid.RowCount = _stats.Count + _statGrid.FixedRows + 1;
        _statGrid.Invalidate();
    }

    BakenTotal? StatAt(int row)
    {
        // Skips the header and the total row, so with FixedRows = 1 grid row 2 maps to _stats[0],
        // and the total row gives null.
        int index = row - _statGrid.FixedRows - 1;
        return index >= 0 && index < _stats.Count ? _stats[index] : null;
    }

    /// <summary>
    /// Cells of a grouped row; columns 0 to 9 match the ten headers in ShowTab and StatTable, and
    /// column 9 and above show the highest payout.
    /// </summary>
    static string StatCell(BakenTotal t, int col, ref CellStyle style)
    {
        switch (col)
        {
            case 0: return t.Label;
            case 1: return t.Races.ToString("0", CultureInfo.InvariantCulture);
            case 2: return t.Hits.ToString("0", CultureInfo.InvariantCulture);
            case 3: return t.Points.ToString("0", CultureInfo.InvariantCulture);
            case 4: return t.Amount.ToString("#,0", CultureInfo.InvariantCulture);
            case 5: return t.Return.ToString("#,0", CultureInfo.InvariantCulture);
            case 6: CellColors.PaintBakenProfit(ref style, t.Profit); return ProfitText(t.Profit);
            case 7: return Percent(t.ReturnRatio);
            case 8: return Percent(t.HitRatio);
            default: return t.MaxReturn.ToString("#,0", CultureInfo.InvariantCulture);
        }
    }

    void StatGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            var headerStyle = CellStyle.Aligned(_statColumns[e.Col].HeaderAlign);
            _statSort.PaintHeader(e.Col, ref headerStyle);
            _statGrid.PaintCell(e, _statColumns[e.Col].Caption, headerStyle);
            return;
        }
        var style = GridColumns.CellStyleOf(_statColumns, e.Col);
        // The total row is painted bold and read from _total, so sorting never moves it.
        var t = e.Row == _statGrid.FixedRows ? _total : StatAt(e.Row);
        if (e.Row == _statGrid.FixedRows) style.Bold = true;
        _statGrid.PaintCell(e, t == null ? "" : StatCell(t, e.Col, ref style), style);
    }

    /// <summary>集計の表の列ごとの並べ方（合計の行は並べ替えない）。</summary>
    IGridSortKey<BakenTotal> StatKey(int col)
    {
        switch (col)
        {
            // 区分の列は集計したときの元の順。
            case 0: return GridSortKey<BakenTotal>.Asc(t => _stats.Count == 0 ? 0 : BakenSummary.Group(_raceRows, CurrentKey).FindIndex(x => x.Label == t.Label));
            case 1: return GridSortKey<BakenTotal>.Desc(t => t.Races);
            case 2: return GridSortKey<BakenTotal>.Desc(t => t.Hits);
            case 3: return GridSortKey<BakenTotal>.Desc(t => t.Points);
            case 4: return GridSortKey<BakenTotal>.Desc(t => t.Amount);
            case 5: return GridSortKey<BakenTotal>.Desc(t => t.Return);
            case 6: return GridSortKey<BakenTotal>.Desc(t => t.Profit);
            case 7: return GridSortKey<BakenTotal>.Desc(t => t.ReturnRatio);
            case 8: return GridSortKey<BakenTotal>.Desc(t => t.HitRatio);
            default: return GridSortKey<BakenTotal>.Desc(t => t.MaxReturn);
        }
    }

    /// <summary>集計をファイルに保存する（CSV は今開いているタブ、レースは今並んでいる順で）。</summary>
    void Export(bool excel)
    {
        // The condition lines head every exported sheet and record the period, the bet type and
        // course as shown in the combo boxes, and any narrowing.
        var condition = new List<string>
        {
            "馬券の収支",
            $"{_from.Value:yyyy/MM/dd}〜{_to.Value:yyyy/MM/dd}",
            $"券種＝{_type.SelectedItem}",
            $"競馬場＝{_place.SelectedItem}",
        };
        if (_drill != "") condition.Add(_drill);
        // Excel は全タブ、CSV は今開いているタブだけ。
        string? saved;
        if (excel)
        {
            saved = ExcelSave.Run(this, "馬券の収支を保存", ExportFileName + ".xlsx",
                file => SaveExcel(file, [.. condition]));
        }
        else
        {
            // On the race tab the CSV holds the races in their shown order; on a grouped tab it
            // holds that key's groups.
            var table = _tabs.SelectedIndex <= 0 ? RaceTable() : StatTable(CurrentKey);
            // The table name is added so CSVs saved from different tabs get different names.
            string path = ExportFileName + "_" + table.Name + ".csv";
            saved = OutputFileSave.Run(this, "馬券の収支を保存", "CSV (*.csv)|*.csv", "Excel", path,
                file => TableExport.SaveCsv(file, [.. condition], table));
        }
        // The status line is updated only when the save call returns a path.
        if (saved != null) _main.SetStatus(saved + " に保存しました");
    }

    string ExportFileName =>
        FileNames.Safe($"馬券の収支_{_from.Value:yyyyMMdd}-{_to.Value:yyyyMMdd}" + (_drill != "" ? "_" + _drill : ""));

    Table RaceTable()
    {
        var rows = new List<IReadOnlyList<string>>();
        rows.Add(RaceColumns.Select(c => c.Caption).ToList());
        foreach (var r in _shownRaces)
            rows.Add(Enumerable.Range(0, RaceColumns.Length).Select(c => { var style = new CellStyle(); return RaceCell(r, c, ref style); }).ToList());
        return new Table("レースごと", rows, 1);
    }

    Table StatTable(BakenSummaryKey key)
    {
        // Groups are recomputed in grouping order, so the grouped exports ignore the grid's
        // current sort; the total row comes first.
        var groups = BakenSummary.Group(_raceRows, key);
        var rows = new List<IReadOnlyList<string>>
            { new[] { BakenSummary.HeaderName(key), "レース", "的中", "点", "購入", "払戻", "収支", "回収率", "的中率", "最高払戻" } };
        foreach (var t in new[] { _total }.Concat(groups))
            rows.Add(Enumerable.Range(0, 10).Select(c => { var style = new CellStyle(); return StatCell(t, c, ref style); }).ToList());
        return new Table(BakenSummary.KeyName(key), rows, 1);
    }

    void SaveExcel(string file, List<string> condition) =>
        TableExport.SaveExcel(file, condition, [RaceTable(), .. StatKeys.Select(StatTable)]);

    static string Percent(double? ratio) => Domain.Analytics.RateText.OfRatio(ratio);

    static DateTimePicker NewDate() => DatePickers.Create(false, false);
}
