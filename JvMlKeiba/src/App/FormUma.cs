/*
 * Shows one horse's details in a form: a profile line, an optional check line, an info strip
 * (record grid, pedigree view, sire and broodmare-sire tables, siblings grid), an optional race
 * panel, and tabbed history grids. Reload is the single path that rebuilds everything: it resolves
 * _denma and _current from RaceCode, builds _history only up to that race's date, applies marks,
 * loads Jogai rows, fills the panels, sorts into _shown and merges into _rows before the tabs
 * reload. Grid row 0 is the header, so grid row r maps to _rows[r - 1], and race rows map back to
 * _shown by IndexOf. Event subscriptions made in the constructor are removed in OnFormClosed, and
 * navigation changes UmaCode or RaceCode before a deferred Reload.
 */
using System.Data;
using System.Text.RegularExpressions;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

public class FormUma : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>
    /// UmaCode and RaceCode have private setters because NavigateTo and ShowLatest change them in
    /// place before reloading; Shows compares against them so other forms can locate this one.
    /// </summary>
    public string UmaCode { get; private set; }
    public RaceCode? RaceCode { get; private set; }
    /// <summary>
    /// _history keeps the service order; _shown is the copy ordered by _sort, and every grid index
    /// used by menus and clicks refers to _shown, not _history.
    /// </summary>
    private List<RaceUma> _history = [];
    private List<RaceUma> _shown = [];
    private readonly RaceHistorySort _sort = new();
    /// <summary>
    /// Hidden until ShowCheckLine finds a check comment; the constructor moves it next to
    /// flowProfile in the docking order.
    /// </summary>
    private readonly FlowLayoutPanel _checkLine = new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(8, 0, 8, 2), Visible = false
    };
    /// <summary>
    /// Filled by ReloadInfo and read by the siblings grid's draw, check and open handlers, which
    /// all bound-check against its Count.
    /// </summary>
    private List<Uma> _siblings = [];
    /// <summary>
    /// _rows is what the main grid paints; it equals _shown unless Jogai rows are interleaved by
    /// RebuildRows.
    /// </summary>
    private List<HistoryRow> _rows = [];
    private List<Jogai> _jogais = [];

    /// <summary>
    /// RebuildRows creates each row with exactly one of the two values set, so a null Jogai means a
    /// race row and a null RaceUma means a Jogai row.
    /// </summary>
    private readonly record struct HistoryRow(RaceUma? RaceUma, Jogai? Jogai);
    private readonly FormMain _main;
    private Uma? _uma;
    private Dto.Denma? _denma;
    private RaceUma? _current;
    /// <summary>
    /// Static, so it is shared by every instance: a newly opened form starts on the tab last chosen
    /// in any of them, if that index still exists.
    /// </summary>
    private static int _lastTab;
    /// <summary>
    /// Passed by ref to ScreenHistory.Record, which can update it on each ShowProfile call.
    /// </summary>
    private string? _historyKey;
    private readonly List<RaceRowsTab> _historyTabs = [];
    /// <summary>
    /// Keyed by RaceCode.Value; replaced as a whole in ReloadTabs and read by CommentText and the
    /// comment tabs' tooltips.
    /// </summary>
    private Dictionary<string, RaceUmaComment> _comments = new();

    public FormUma(FormMain main, string umaCode, RaceCode? raceCode = null)
    {
        // InitializeComponent must run first because every following line configures grid, tabs or
        // the flow panels it creates.
        InitializeComponent();
        AppIcon.Apply(this);
        _main = main;
        UmaCode = umaCode;
        RaceCode = raceCode;
        grid.FixedRows = 1;
        // ApplyColumns runs before DrawCell is hooked, so ColumnLayout and Columns are set before
        // any paint reads them.
        ApplyColumns();
        grid.DrawCell += Grid_DrawCell;
        grid.CellDoubleClicked += OpenGridCell;
        // A right-click on a Jogai row with a race opens the race menu directly; otherwise an
        // out-of-range column becomes a null column and ShowRaceMenu rejects header or Jogai rows
        // through the -1 index.
        grid.CellRightClicked += (c, r, location) =>
        {
            if (JogaiAt(r) is { Race: not null } jogai)
                RaceMenu.Show(_main, grid, location, jogai.RaceCode, jogai.Race, null);
            else
                ShowRaceMenu(c >= 0 && c < ColumnLayout.Length ? ColumnLayout[c] : null,
                    ShownIndexAt(r), grid, location);
        };
        // Lets a Jogai row merge its trailing cells into one text cell; see HistoryBodySpan.
        grid.BodySpan = HistoryBodySpan;
        grid.HeaderClicked += (c, r) =>
        {
            if (c >= 0 && c < ColumnLayout.Length)
                SortBy(ColumnLayout[c]);
        };
        // Returns null for the header, for Jogai rows and for columns outside ColumnLayout, so
        // only race cells get a check tooltip.
        grid.CellNoteToolTip = (c, r) =>
        {
            if (c < 0 || c >= ColumnLayout.Length || ShownIndexAt(r) < 0)
                return null;
            return Checks.ToolTipOf(ColumnLayout[c], _shown[ShownIndexAt(r)]);
        };
        grid.KeyDown += Grid_KeyDown;
        SetUpInfo();
        SetupNav();
        SetUpTabs();
        tsTabs.Bind(tabs, null);
        // Restores the static tab index only when this form has at least that many tabs.
        if (_lastTab < tabs.TabCount)
            tabs.SelectedIndex = _lastTab;
        tabs.SelectedIndexChanged += (s, e) => _lastTab = tabs.SelectedIndex;
        // Each handler added here is removed in OnFormClosed; the sources outlive this form, so a
        // missing removal would keep a closed form referenced and refreshed.
        _main.Services.DataStore.Changed += OnDataChanged;
        _main.UmaMarkChanged += OnUmaMarkChanged;
        _main.Services.Ketto.KeitoColorsChanged += RepaintKetto;
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        _main.Services.Check.Changed += OnCheckChanged;
        _main.OptionsSaved += OnOptionsSaved;
        // Adding the line and then moving it to flowProfile's child index shifts flowProfile one
        // index later, so the profile docks first and the check line sits directly below it
        // instead of above the toolbar.
        Controls.Add(_checkLine);
        Controls.SetChildIndex(_checkLine, Controls.GetChildIndex(flowProfile));
    }

    private void ShowCheckLine()
    {
        _checkLine.SuspendLayout();
        // Controls.Clear alone detaches the old labels without disposing them, so they are
        // disposed first.
        foreach (var ctl in _checkLine.Controls.Cast<Control>().ToList())
            ctl.Dispose();
        _checkLine.Controls.Clear();
        var check = Checks.Find(CheckKind.Uma, UmaCode);
        var show = !string.IsNullOrEmpty(check?.Comment);
        if (show)
        {
            // Caps the width at the client width, but never below 400 logical units; a height of 0
            // leaves the height unbounded.
            _checkLine.MaximumSize = new Size(Math.Max(ClientSize.Width, LogicalToDeviceUnits(400)), 0);
            // Line breaks in the comment are flattened to spaces; without a check colour the back
            // colour is default and the text colour is derived only when a colour exists.
            InfoLabels.AddPair(_checkLine, "チェック", check!.Comment!.ReplaceLineEndings(" "), check.Color ?? default,
                check.Color is { } c ? KeitoColors.TextColorOn(c) : default, false);
        }
        _checkLine.Visible = show;
        _checkLine.ResumeLayout();
    }

    /// <summary>
    /// ShowProfile redraws the check line itself, so either branch refreshes it.
    /// </summary>
    private void OnCheckChanged()
    {
        if (_uma != null)
            ShowProfile(_uma);
        else
            ShowCheckLine();
    }

    /// <summary>
    /// The main grid and each history tab have their own column key, so only the matching grids
    /// re-apply columns.
    /// </summary>
    private void OnColumnVisibilityChanged(string key)
    {
        if (key == ColumnsKey)
            ApplyColumns();
        foreach (var tab in _historyTabs.Where(t => t.ColumnsKey == key))
            tab.ApplyColumns();
    }

    private void ChooseVisibleColumns()
    {
        var page = tabs.SelectedTab;
        // The history page has no RaceRowsTab, so a null here means the main grid's columns are
        // chosen instead.
        var tab = _historyTabs.FirstOrDefault(t => t.Grid.Parent == page);
        if (tab != null)
            tab.ChooseVisible(this, page.Text);
        else
            RaceHistoryColumns.ChooseVisible(this, ColumnsKey, RaceHistoryColumns.UmaHistory, page?.Text);
    }

    internal const string ColumnsKey = "uma_history";
    /// <summary>
    /// ColumnLayout[c] always describes grid column c; the two arrays are rebuilt together in
    /// ApplyColumns and must stay in step.
    /// </summary>
    private RaceHistoryCol[] ColumnLayout = default!;
    private GridColumn[] Columns = default!;

    private void ApplyColumns()
    {
        // Starts from the full UmaHistory layout and drops the columns hidden under ColumnsKey.
        ColumnLayout = RaceHistoryColumns.Visible(RaceHistoryColumns.UmaHistory,
            ColumnVisibility.Hidden(ColumnsKey, null));
        Columns = RaceHistoryColumns.Of(ColumnLayout);
        GridColumns.Apply(grid, Columns);
        grid.Invalidate();
    }

    public bool Shows(string umaCode, RaceCode? raceCode)
        => UmaCode == umaCode && RaceCode?.Value == raceCode?.Value;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reload runs before measuring so RowCount and the panels' preferred sizes reflect real
        // data.
        Reload();
        var dw = Width - ClientSize.Width;
        var dh = Height - ClientSize.Height;
        // The width is the wider of the grid plus a scrollbar and the info strip, plus the frame
        // difference dw and 4 pixels.
        var gridWidth = Math.Max(grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth, flowInfo.PreferredSize.Width);
        // RowCount already includes the header, so with 5 races it reserves Min(6, 20) + 1 = 7 row
        // heights; hidden check and race panels add nothing.
        _main.FitChild(this, gridWidth + dw + 4,
            _nav.Height + flowProfile.Height + (_checkLine.Visible ? _checkLine.Height : 0) + flowInfo.Height + (flowRace.Visible ? flowRace.Height : 0) + tsTabs.Height
            + grid.RowHeight * (Math.Min(grid.RowCount, 20) + 1) + SystemInformation.HorizontalScrollBarHeight + dh, true);
        ActiveControl = grid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        _main.UmaMarkChanged -= OnUmaMarkChanged;
        _main.Services.Ketto.KeitoColorsChanged -= RepaintKetto;
        ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        _main.Services.Check.Changed -= OnCheckChanged;
        _main.OptionsSaved -= OnOptionsSaved;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        var change = _main.Services.DataStore.LastChange;
        // Any non-odds change rebuilds everything; the cheaper path below only applies to odds.
        if (change.OtherChanged)
        {
            Reload();
            return;
        }
        // After Reload, _current is only non-null when RaceCode is set, so RaceCode! is valid once
        // _current is.
        if (_current == null || !change.OddsChanged(RaceCode!.Value.Value))
            return;
        // Refreshes the odds inside the existing _denma and updates only the two odds labels,
        // leaving the panel untouched.
        _main.Services.Denma.RefreshOdds(_denma!);
        ShowOdds(_current);
    }

    private void Reload()
    {
        _denma = null;
        _current = null;
        // If the horse is not in that race's list, _current stays null and the form behaves like
        // the unbound view: no race panel, no date cutoff.
        if (RaceCode is { } raceCode)
        {
            _denma = _main.Services.Denma.Build(raceCode);
            _current = _denma.RaceUmaList.FirstOrDefault(e => e.UmaCode == UmaCode);
        }
        // Races on or after the bound race's date are not included, so the history shows only what
        // preceded it.
        var beforeDate = _current != null ? RaceCode!.Value.RaceDate : null;
        _history = _main.Services.Uma.BuildRaceHistory(UmaCode, beforeDate);
        // Marks are applied before sorting because the Mark column and sorting read them from the
        // entries.
        _main.Services.UmaMark.ApplyToHistory(UmaCode, _history);
        LoadJogais(beforeDate);
        _uma = _main.Services.Uma.GetByUmaCode(UmaCode);
        ShowProfile(_uma);
        ReloadInfo(_uma);
        // Must follow the _history assignment, since ReloadHanshoku takes its cutoff date from
        // _history[0].
        ReloadHanshoku(_uma);
        ReloadRace();
        // _shown must be rebuilt before RebuildRows and ReloadTabs, which both read it.
        _shown = _sort.Apply(_history);
        RebuildRows();
        ReloadTabs();
    }

    private void SortBy(RaceHistoryCol col)
    {
        // Columns that cannot be sorted ignore header clicks entirely.
        if (!RaceHistorySort.CanSort(col))
            return;
        _sort.Click(col);
        // One RaceHistorySort instance is shared with every tab, so re-sorting here reorders the
        // main grid and all tabs together.
        _shown = _sort.Apply(_history);
        RebuildRows();
        grid.SelectAt(0, 1);
        foreach (var tab in _historyTabs)
        {
            tab.Reload(_shown);
            tab.Grid.SelectAt(0, 2);
        }
    }

    /// <summary>
    /// Null when the profile line returned only the code, so the toolbar and check editor fall back
    /// to UmaCode.
    /// </summary>
    private string? _umaName;

    private void ShowProfile(Uma? uma)
    {
        var name = UmaProfileLine.Fill(flowProfile, _main, uma, UmaCode, false, true, null);
        ShowCheckLine();
        _umaName = name == UmaCode ? null : name;
        // The race part of the title appears only when the horse was found in that race.
        Text = WindowTitle.Of("馬詳細", _current != null ? $"{name}（{RaceCode!.Value.ToDisplay()}）" : name);
        // A bound view records the code together with the race code value, so bound and unbound
        // views of the same horse get separate history entries.
        if (RaceCode is { } raceCode)
            ScreenHistory.Record(ref _historyKey, "uma", UmaCode + "," + raceCode.Value, WindowTitle.Of("馬詳細", name + "（" + ScreenHistory.RaceText(raceCode) + "）"));
        else
            ScreenHistory.Record(ref _historyKey, "uma", UmaCode, Text);
    }

    private void Grid_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;
        OpenGridCell(grid.CurrentCol, grid.CurrentRow);
        e.Handled = true;
    }

    /// <summary>
    /// Jogai rows open their race and skip the column logic used for race rows.
    /// </summary>
    private void OpenGridCell(int col, int row)
    {
        if (JogaiAt(row) is { } jogai)
        {
            OpenJogai(jogai);
            return;
        }
        OpenCell(col, ShownIndexAt(row));
    }

    private void OpenCell(int col, int i)
    {
        if (i < 0 || i >= _shown.Count)
            return;
        // Column-specific master links take priority; SeisekiMasterLink.Open returns false when
        // the cell has none.
        if (col is >= 0 && col < ColumnLayout.Length
            && SeisekiMasterLink.Open(_main, SeisekiMasterLink.Of(ColumnLayout[col], _shown[i])))
            return;
        // The opponent column opens that horse only when an opponent code is present; otherwise
        // the click falls through to the race.
        if (col is >= 0 && col < ColumnLayout.Length && ColumnLayout[col] == RaceHistoryCol.AiteUmaName && _shown[i].AiteUmaCode != "")
        {
            _main.ShowUma(_shown[i].AiteUmaCode);
            return;
        }
        OpenRace(i);
    }

    private void ShowRaceMenu(RaceHistoryCol? col, int i, Control owner, Point location)
    {
        if (i < 0 || i >= _shown.Count)
            return;
        var entity = _shown[i];
        // The race menu appears only when no column is given or the column neither shows a check
        // menu nor has a master link.
        if (col is { } c && (Checks.ShowMenu(owner, location, c, entity) || SeisekiMasterLink.Of(c, entity) != null))
            return;
        RaceMenu.Show(_main, owner, location, entity.RaceCode, entity.Race, null);
    }

    private void OpenRace(int i)
    {
        if (i < 0 || i >= _shown.Count)
            return;
        _main.ShowEntries(_shown[i].RaceCode);
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // The header paints each column caption with the sort indicator applied to its style by
        // _sort.
        if (e.Row == 0)
        {
            var head = CellStyle.Aligned(Columns[e.Col].HeaderAlign);
            _sort.PaintHeader(ColumnLayout[e.Col], ref head);
            grid.PaintCell(e, Columns[e.Col].Caption, head);
            return;
        }
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        var i = e.Row - 1;
        var text = "";
        // Rows past _rows paint empty; Jogai rows and race rows use different text builders, each
        // of which may restyle the cell through the ref style.
        if (i < _rows.Count)
            text = _rows[i].Jogai is { } jogai
                ? RaceHistoryColumns.JogaiText(ColumnLayout[e.Col], jogai, ref style, CurrentRace)
                : HistoryText(ColumnLayout[e.Col], _rows[i].RaceUma!, ref style);
        grid.PaintCell(e, text, style);
    }

    /// <summary>
    /// Null in the unbound view, so history text builders only receive a race when the form is tied
    /// to one.
    /// </summary>
    private Race? CurrentRace => _current == null ? null : _denma?.Race;

    private string HistoryText(RaceHistoryCol col, RaceUma h, ref CellStyle style)
        => RaceHistoryColumns.Text(col, h, ref style, CurrentRace);

    private static string FormatDate(string? date8) => RaceHistoryColumns.FormatDate(date8);

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Designer generated code

    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel flowProfile;
    private FlowLayoutPanel flowInfo;
    private FlowLayoutPanel flowRace;
    private TabButtonStrip tsTabs;
    private PageTabControl tabs;
    private TabPage pageHistory;
    private OddsGrid grid;

    /// <summary>
    /// Controls are added in reverse display order: tabs fills what is left and flowProfile, added
    /// last, docks at the very top.
    /// </summary>
    private void InitializeComponent()
    {
        flowProfile = new FlowLayoutPanel();
        flowInfo = new FlowLayoutPanel();
        flowRace = new FlowLayoutPanel();
        tsTabs = new TabButtonStrip();
        tabs = new PageTabControl();
        pageHistory = new TabPage();
        grid = new OddsGrid();
        tabs.SuspendLayout();
        pageHistory.SuspendLayout();
        SuspendLayout();
        // 
        // flowProfile
        // 
        flowProfile.AutoSize = true;
        flowProfile.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flowProfile.Dock = DockStyle.Top;
        flowProfile.Name = "flowProfile";
        flowProfile.Padding = new Padding(8, 6, 8, 2);
        flowProfile.TabIndex = 0;
        // 
        // flowInfo
        // 
        flowInfo.AutoSize = true;
        flowInfo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flowInfo.Dock = DockStyle.Top;
        flowInfo.Name = "flowInfo";
        flowInfo.Padding = new Padding(8, 2, 8, 4);
        flowInfo.TabIndex = 1;
        // 
        // flowRace
        // 
        flowRace.AutoSize = true;
        flowRace.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flowRace.Dock = DockStyle.Top;
        flowRace.FlowDirection = FlowDirection.TopDown;
        flowRace.WrapContents = false;
        flowRace.Name = "flowRace";
        flowRace.Padding = new Padding(8, 2, 8, 4);
        flowRace.TabIndex = 2;
        flowRace.Visible = false;
        // 
        // tsTabs
        // 
        tsTabs.Dock = DockStyle.Top;
        tsTabs.Name = "tsTabs";
        tsTabs.TabIndex = 3;
        // 
        // tabs
        // 
        tabs.Controls.Add(pageHistory);
        tabs.Dock = DockStyle.Fill;
        tabs.Name = "tabs";
        tabs.SelectedIndex = 0;
        tabs.ShowTabs = false;
        tabs.TabIndex = 4;
        // 
        // pageHistory
        // 
        pageHistory.Controls.Add(grid);
        pageHistory.Name = "pageHistory";
        pageHistory.TabIndex = 0;
        pageHistory.Text = "戦績";
        // 
        // grid
        // 
        grid.Dock = DockStyle.Fill;
        grid.Name = "grid";
        grid.TabIndex = 0;
        // 
        // FormUma
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1300, 760);
        Controls.Add(tabs);
        Controls.Add(tsTabs);
        Controls.Add(flowRace);
        Controls.Add(flowInfo);
        Controls.Add(flowProfile);
        Name = "FormUma";
        Text = "馬詳細";
        pageHistory.ResumeLayout(false);
        tabs.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private FlowLayoutPanel? _hanshokuPanel;
    private Label? _labelSire, _labelBms;
    private OddsGrid? _gridSire, _gridBms;

    /// <summary>
    /// Both tables read their stats through closures, so the arrays replaced by ReloadHanshoku are
    /// picked up on the next paint without re-wiring.
    /// </summary>
    private void SetUpHanshokuGrid()
    {
        _hanshokuPanel = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            // 右端に余白を置いて、兄弟馬の表と間を空ける
            Margin = new Padding(0, 0, 12, 0)
        };
        (_labelSire, _gridSire) = AddHanshokuTable(() => _sireStats);
        (_labelBms, _gridBms) = AddHanshokuTable(() => _bmsStats);
    }

    private (Label Label, OddsGrid Grid) AddHanshokuTable(Func<HanshokuGroupStats[]?> stats)
    {
        var labelTitle = new Label { AutoSize = true, UseMnemonic = false, Font = new Font(Font, FontStyle.Bold), Margin = Padding.Empty };
        var table = new OddsGrid { FixedRows = 1, Margin = new Padding(0, 0, 0, 4), TabStop = false };
        GridColumns.Apply(table, HanshokuColumns);
        // One row per HanshokuRows entry plus the header; the size fits all columns and rows
        // exactly with 2 pixels for the border.
        table.RowCount = HanshokuRows.Length + 1;
        table.Size = new Size(table.GetGridWidth() + 2, table.RowHeight * table.RowCount + 2);
        table.DrawCell += e => DrawHanshoku(table, e, stats());
        _hanshokuPanel!.Controls.Add(labelTitle);
        _hanshokuPanel.Controls.Add(table);
        return (labelTitle, table);
    }

    private void ReloadHanshoku(Uma? uma)
    {
        // The cutoff date is that of _history[0] when there is history, else the bound race's
        // date, else today converted with Date8.ToDate8.
        var date = _history.Count > 0 ? _history[0].RaceCode.RaceDate : _current != null ? RaceCode!.Value.RaceDate : Date8.ToDate8(DateTime.Today);
        var analytics = _main.Services.HanshokuAnalytics;
        // Each distinct group is requested once even if several display rows share it.
        var groups = HanshokuRows.Select(r => HanshokuGroups.Find(r.Group)).Distinct().ToArray();
        // Without a horse both stats are null and the tables show only their row keys.
        _sireStats = uma == null ? null : analytics.BuildLatestStats(HanshokuKind.Sire, uma.FCode, date, groups);
        _bmsStats = uma == null ? null : analytics.BuildLatestStats(HanshokuKind.Bms, uma.MfCode, date, groups);
        _labelSire!.Text = "父 " + uma?.FName;
        _labelBms!.Text = "母父 " + uma?.MfName;
        _gridSire!.Invalidate();
        _gridBms!.Invalidate();
    }

    private static void DrawHanshoku(OddsGrid table, GridCellPaintArgs e, HanshokuGroupStats[]? stats)
    {
        // A null ratio is passed on as 0, and a distance that is null or 0 shows as blank; others
        // are formatted with no decimals.
        string Ratio(double? r) => RateText.OfRatio(r ?? 0, "");
        string Kyori(double? k) => k.GetValueOrDefault() == 0 ? "" : PyMath.Format(k!.Value, 0);
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(table, e, HanshokuColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(HanshokuColumns, e.Col);
        // Grid row r shows HanshokuRows[r - 1], and its stats are looked up through the group, not
        // the row position.
        var (key, group) = HanshokuRows[e.Row - 1];
        var stat = stats?[HanshokuGroups.Find(group)];
        // Column 0 always shows the row key; the remaining columns are blank when no stats exist,
        // and the last arm covers column 6.
        var text = e.Col switch
        {
            0 => key,
            _ when stat == null => "",
            1 => $"{stat!.Chaku1}-{stat.Chaku2}-{stat.Chaku3}-{stat.Chakugai}",
            2 => Ratio(stat!.WinRatio),
            3 => Ratio(stat!.RentaiRatio),
            4 => Ratio(stat!.FukushoRatio),
            5 => Kyori(stat!.AvgKyoriWin),
            _ => Kyori(stat!.AvgKyoriRentai)
        };
        table.PaintCell(e, text, style);
    }

    /// <summary>
    /// Seven columns, matching the seven cases in DrawHanshoku's switch in order.
    /// </summary>
    private static readonly GridColumn[] HanshokuColumns =
    [
        new("", ColWidth.Full(1), AlignCenter), new("1-2-3-外", ColWidth.Text("000-000-000-0000"), AlignCenter),
        new("勝率", (ColWidth)6, AlignRight), new("連対率", (ColWidth)6, AlignRight),
        new("複勝率", (ColWidth)6, AlignRight), new("勝平距", (ColWidth)6, AlignRight),
        new("連平距", (ColWidth)6, AlignRight)
    ];
    private static readonly (string Key, string Group)[] HanshokuRows = [("芝", "shiba"), ("ダ", "dirt")];

    private HanshokuGroupStats[]? _sireStats, _bmsStats;

    private OddsGrid? _gridSeiseki;
    private OddsGrid? _gridKyodai;
    private KettoView _ketto = default!;
    private Label? _labelKyodai;

    private void SetUpInfo()
    {
        // No header row: 8 rows of three label/value column pairs, one pair per SeisekiCells
        // column.
        _gridSeiseki = new OddsGrid { FixedRows = 0, Margin = new Padding(0, 0, 12, 0), TabStop = false };
        var t = ColWidth.Text("00-00-00-00");
        _gridSeiseki.SetColumnCharWidths([ColWidth.Full(4), t, ColWidth.Full(4), t, ColWidth.Full(4), t]);
        _gridSeiseki.RowCount = 8;
        _gridSeiseki.DrawCell += GridSeiseki_DrawCell;
        _gridSeiseki.Size = new Size(_gridSeiseki.GetGridWidth() + 2, _gridSeiseki.RowHeight * 8 + 2);

        // The pedigree view shares the record grid's row height so the two line up side by side.
        _ketto = new KettoView { RowHeight = _gridSeiseki.RowHeight, Margin = new Padding(0, 0, 12, 0) };
        _ketto.ColumnWidth = _gridSeiseki.CharWidthToPixels(ColWidth.Full(9));
        // 14 empty names reserve the layout until RepaintKetto fills the cells.
        _ketto.SetNames(new string[14]);
        // Even positions link to SireCodeAt, which yields "" for codes that are blank or only
        // zeros; odd positions link through UmaSearchLink.
        _ketto.IsLink = i => i % 2 == 0 ? SireCodeAt(i) != "" : UmaSearchLink.Ketto(_uma, i) != null;
        _ketto.NameClicked += i =>
        {
            if (i % 2 == 0)
                _main.ShowHanshoku(SireCodeAt(i), _uma!.KettoNames[i]);
            else
                UmaSearchLink.Open(_main, UmaSearchLink.Ketto(_uma, i));
        };

        SetUpHanshokuGrid();

        _labelKyodai = new Label { AutoSize = true, UseMnemonic = false, Font = new Font(Font, FontStyle.Bold), Margin = Padding.Empty };
        _gridKyodai = new OddsGrid { FixedRows = 1, Margin = Padding.Empty };
        GridColumns.Apply(_gridKyodai, KyodaiColumns);
        // One header row and room for six siblings.
        _gridKyodai.RowCount = 7;
        _gridKyodai.DrawCell += GridKyodai_DrawCell;
        _gridKyodai.CellDoubleClicked += (_, row) => OpenSibling(row - 1);
        // Check menus only attach to the name column of rows that hold a sibling.
        Checks.Attach(_gridKyodai, (c, r) => c == 0 && r - 1 is var i && i >= 0 && i < _siblings.Count
            ? (CheckKind.Uma, _siblings[i].UmaCode, _siblings[i].Name) : null);
        _gridKyodai.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            OpenSibling(_gridKyodai.CurrentRow - 1);
            e.Handled = true;
        };
        _gridKyodai.Size = new Size(_gridKyodai.GetGridWidth() + 2, _gridKyodai.RowHeight * 7 + 2);

        var panelKyodai = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty
        };
        panelKyodai.Controls.Add(_labelKyodai);
        panelKyodai.Controls.Add(_gridKyodai);

        flowInfo.Controls.Add(_gridSeiseki);
        flowInfo.Controls.Add(_ketto);
        flowInfo.Controls.Add(_hanshokuPanel);
        // Added in this order, so they flow left to right: records, pedigree, sire tables,
        // siblings.
        flowInfo.Controls.Add(panelKyodai);
    }

    /// <summary>i 番目の直系の血統登録番号（空はリンク不可）。</summary>
    private string SireCodeAt(int i) => _uma is { KettoCodes: var codes } && i < codes.Length
        && codes[i] is { Length: > 0 } code && code.Trim('0') != "" ? code : "";

    private KettoTable? _kettoTable;

    private void RepaintKetto()
    {
        var colors = _main.Services.Ketto.GetKeitoColors();
        // Without a pedigree table, 14 empty cells keep the view the same size.
        _ketto.SetCells(_kettoTable?.Nodes.Select((n, i) => KeitoPaint.Cell(n, colors, i < 6)).ToArray() ?? new KettoCell[14],
            3);
    }

    private void ReloadInfo(Uma? uma)
    {
        _gridSeiseki!.Invalidate();
        // The record grid reads _uma when painting, so invalidating it is enough to show the new
        // horse.
        _kettoTable = uma == null ? null : _main.Services.Ketto.BuildKettoTable(uma.UmaCode, 3, true);
        RepaintKetto();
        _siblings = _main.Services.Uma.GetSiblings(uma);
        // The caption includes the mother's name only when it is known.
        _labelKyodai!.Text = uma != null && uma.MName != "" ? "兄弟馬（母 " + uma.MName + "）" : "兄弟馬";
        _gridKyodai!.Invalidate();
    }

    /// <summary>
    /// Four columns, mapped by index in GridKyodai_DrawCell.
    /// </summary>
    private static readonly GridColumn[] KyodaiColumns =
    [
        new("馬名", ColWidth.Full(9), AlignLeft), new("性齢", ColWidth.Full(2), AlignCenter),
        new("芝", ColWidth.Text("00-00-00-00"), AlignCenter), new("ダート", ColWidth.Text("00-00-00-00"), AlignCenter)
    ];

    private void GridSeiseki_DrawCell(GridCellPaintArgs e)
    {
        // Columns come in label/value pairs, so Col / 2 selects the pair; for Row 2, Col 3 this
        // reads SeisekiCells[2, 1] and paints its value, not in bold.
        var (label, selector) = SeisekiCells[e.Row, e.Col / 2];
        var style = CellStyle.Default;
        string text;
        if (e.Col % 2 == 0)
        {
            style.Bold = true;
            text = label;
        }
        else
        {
            style.Align = HorizontalAlignment.Center;
            // Only the two total rows in the first value column are bold.
            style.Bold = e.Row < 2 && e.Col == 1;
            text = _uma == null || selector == null ? "" : selector(_uma).ToShort();
        }
        _gridSeiseki!.PaintCell(e, text, style);
    }

    /// <summary>
    /// Eight rows by three pairs, matching the 8-row, 6-column grid; the two pairs with a null
    /// selector paint as blank cells.
    /// </summary>
    private static readonly (string Label, Func<Uma, Chakudosu>?)[,] SeisekiCells =
    {
        { ("芝 合計", u => u.ChakuShibaTotal), ("芝 良", u => u.ChakuJoutai[0]), ("ダ 良", u => u.ChakuJoutai[4]) },
        { ("ダ 合計", u => u.ChakuDirtTotal), ("芝 稍重", u => u.ChakuJoutai[1]), ("ダ 稍重", u => u.ChakuJoutai[5]) },
        { ("〜芝1600", u => u.ChakuKyori[0]), ("芝 重", u => u.ChakuJoutai[2]), ("ダ 重", u => u.ChakuJoutai[6]) },
        { ("〜芝2200", u => u.ChakuKyori[1]), ("芝 不良", u => u.ChakuJoutai[3]), ("ダ 不良", u => u.ChakuJoutai[7]) },
        { ("芝2200〜", u => u.ChakuKyori[2]), ("芝 直線", u => u.ChakuBa[0]), ("ダ 直線", u => u.ChakuBa[3]) },
        { ("〜ダ1600", u => u.ChakuKyori[3]), ("芝 左", u => u.ChakuBa[2]), ("ダ 左", u => u.ChakuBa[5]) },
        { ("〜ダ2200", u => u.ChakuKyori[4]), ("芝 右", u => u.ChakuBa[1]), ("ダ 右", u => u.ChakuBa[4]) },
        { ("ダ2200〜", u => u.ChakuKyori[5]), ("", null), ("", null) }
    };

    private void GridKyodai_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_gridKyodai!, e, KyodaiColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(KyodaiColumns, e.Col);
        var i = e.Row - 1;
        var text = "";
        // Without any sibling, the first data row's name cell shows a placeholder text.
        if (i < _siblings.Count)
        {
            var s = _siblings[i];
            text = e.Col switch
            {
                0 => SiblingName(s, ref style),
                1 => s.SexAge,
                2 => s.ChakuShibaTotal.ToShort(),
                _ => s.ChakuDirtTotal.ToShort()
            };
        }
        else if (i == 0 && e.Col == 0)
            text = "データなし";
        _gridKyodai!.PaintCell(e, text, style);
    }

    private static string SiblingName(Uma s, ref CellStyle style)
    {
        CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Uma, s.UmaCode));
        return s.Name;
    }

    /// <summary>
    /// Called with grid row minus one, so the header gives -1 and is ignored.
    /// </summary>
    private void OpenSibling(int i)
    {
        if (i >= 0 && i < _siblings.Count)
            _main.ShowUma(_siblings[i].UmaCode);
    }

    /// <summary>
    /// Read from the config on each call, so OnOptionsSaved sees the saved setting.
    /// </summary>
    private static bool ShowsJogai => AppConfig.Instance.UmaHistoryShowJogai;

    private void LoadJogais(string? beforeDate)
        => _jogais = ShowsJogai ? _main.Services.Uma.BuildJogaiHistory(UmaCode, beforeDate) : [];

    private void RebuildRows()
    {
        _rows = _shown.Select(h => new HistoryRow(h, null)).ToList();
        // Jogai rows are only merged in the default order; with a sort column active they are left
        // out.
        if (_jogais.Count > 0 && _sort.Col == null)
        {
            // 日付の新しい順の戦績の合間に、除外（抹消・登録取消）も新しい順で挿す。
            var rows = new List<HistoryRow>(_rows.Count + _jogais.Count);
            var i = 0;
            foreach (var row in _rows)
            {
                // Both lists are newest first, so each Jogai whose code compares ordinally greater
                // goes before the race; for races C, A and Jogai D, B the result is D, C, B, A,
                // and leftovers are appended after the loop.
                while (i < _jogais.Count && string.CompareOrdinal(_jogais[i].RaceCode.Value, row.RaceUma!.RaceCode.Value) > 0)
                    rows.Add(new HistoryRow(null, _jogais[i++]));
                rows.Add(row);
            }
            while (i < _jogais.Count)
                rows.Add(new HistoryRow(null, _jogais[i++]));
            _rows = rows;
        }
        // One extra grid row for the header.
        grid.RowCount = _rows.Count + 1;
        grid.Invalidate();
    }

    /// <summary>表の行（見出し行を 1 としたインデックス）から _shown の添字（無ければ -1）。</summary>
    private int ShownIndexAt(int gridRow)
    {
        var row = gridRow - 1;
        if (row < 0 || row >= _rows.Count || _rows[row].RaceUma == null)
            return -1;
        // _rows holds the same entries as _shown, so IndexOf finds the race's position in _shown.
        return _shown.IndexOf(_rows[row].RaceUma!);
    }

    private Jogai? JogaiAt(int gridRow)
    {
        var row = gridRow - 1;
        return row < 0 || row >= _rows.Count ? null : _rows[row].Jogai;
    }

    /// <summary>
    /// For a Jogai row, the first Jogai text column spans to the last column and later cells return
    /// 0; with 10 columns and text at 4, column 4 spans 6, columns 5 to 9 return 0 and columns 0 to
    /// 3 return 1.
    /// </summary>
    private int HistoryBodySpan(int row, int col)
    {
        if (JogaiAt(row) == null)
            return 1;
        var text = Array.FindIndex(ColumnLayout, RaceHistoryColumns.IsJogaiTextCol);
        if (text < 0 || col < text)
            return 1;
        return col == text ? ColumnLayout.Length - text : 0;
    }

    private void OpenJogai(Jogai jogai)
    {
        // Jogai entries without a race open nothing.
        if (jogai.Race != null)
            _main.ShowEntries(jogai.RaceCode);
    }

    private void OnOptionsSaved()
    {
        // Uses the same cutoff as Reload, then rebuilds rows without rebuilding history.
        LoadJogais(_current != null ? RaceCode!.Value.RaceDate : null);
        RebuildRows();
    }

    #region Race

    private ToolStrip _nav = default!;
    private ToolStripItem[] _raceNavItems = default!;
    private ToolStripButton _prevUma = default!;
    private ToolStripButton _nextUma = default!;
    private ToolStripComboBox _umaCombo = default!;
    /// <summary>
    /// Set while UpdateRaceNav refills the combo, so programmatic selection does not navigate.
    /// </summary>
    private bool _navUpdating;
    private ComboBox _markCombo = default!;
    /// <summary>
    /// Same guard for ShowMark, so showing a stored mark does not save it again.
    /// </summary>
    private bool _markUpdating;
    private Label _ninkiValue = default!, _oddsValue = default!;
    /// <summary>
    /// Used as a minimum-width sample so the popularity and result labels keep the width of two
    /// digits whatever value they show.
    /// </summary>
    private const string TwoDigits = "88";

    private void SetupNav()
    {
        _nav = UmaToolBar.Create(this, _main, UmaPage.Detail, () => UmaCode, () => _umaName);
        // Icons are created at the toolbar's image height.
        int p = _nav.ImageScalingSize.Height;
        _prevUma = new ToolStripButton("前の馬", ToolIcons.Prev(p)) { ToolTipText = "同じレースの1つ前の馬番の馬" };
        _prevUma.Click += (s, e) => StepUma(-1);
        _umaCombo = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "同じレースの出走馬" };
        _umaCombo.ComboBox!.Width = LogicalToDeviceUnits(180);
        _umaCombo.SelectedIndexChanged += (s, e) =>
        {
            // The combo items follow RaceUmaList's order, so the selected index picks that list
            // entry directly.
            if (!_navUpdating && _denma != null && _umaCombo.SelectedIndex >= 0)
                NavigateTo(_denma.RaceUmaList[_umaCombo.SelectedIndex].UmaCode);
        };
        _nextUma = new ToolStripButton("次の馬", ToolIcons.Next(p)) { TextImageRelation = TextImageRelation.TextBeforeImage, ToolTipText = "同じレースの1つ後の馬番の馬" };
        _nextUma.Click += (s, e) => StepUma(1);
        var toLatest = new ToolStripButton("最新", ToolIcons.Latest(p)) { ToolTipText = "出馬表との結び付きを解除して最新の状態にする" };
        toLatest.Click += (s, e) => ShowLatest();
        var check = new ToolStripButton("チェック") { DisplayStyle = ToolStripItemDisplayStyle.Text, ToolTipText = "この馬をチェック馬にします（色・コメント）" };
        check.Click += (s, e) => Checks.Edit(this, CheckKind.Uma, UmaCode, _umaName ?? UmaCode);
        _nav.Items.Add(check);
        _nav.Items.Add(ToolBars.ColumnsButton(_nav, "選択中のタブの表に表示する列を選択します", ChooseVisibleColumns));
        _raceNavItems =
        [
            new ToolStripSeparator(), _prevUma, _umaCombo, _nextUma, toLatest
        ];
        // The race navigation stays hidden until UpdateRaceNav finds a bound horse.
        foreach (var item in _raceNavItems)
            item.Visible = false;
        _nav.Items.AddRange(_raceNavItems);
        // Added after InitializeComponent, so it docks above flowProfile.
        Controls.Add(_nav);
    }

    private void UpdateRaceNav()
    {
        var visible = _current != null;
        foreach (var item in _raceNavItems)
            item.Visible = visible;
        if (!visible)
            return;
        var list = _denma!.RaceUmaList;
        // The combo mirrors RaceUmaList, so the current index becomes the selected item and sets
        // the previous/next bounds.
        var i = list.IndexOf(_current!);
        _navUpdating = true;
        _umaCombo.Items.Clear();
        _umaCombo.Items.AddRange(list.Select(e => $"{e.Umaban.ToS()}番 {e.UmaName}").ToArray<object>());
        _umaCombo.SelectedIndex = i;
        _navUpdating = false;
        _prevUma.Enabled = i > 0;
        _nextUma.Enabled = i >= 0 && i < list.Count - 1;
    }

    private void StepUma(int step)
    {
        if (_denma == null || _current == null)
            return;
        var list = _denma.RaceUmaList;
        // A step past either end of the list does nothing.
        var i = list.IndexOf(_current) + step;
        if (i >= 0 && i < list.Count)
            NavigateTo(list[i].UmaCode);
    }

    private void ShowOdds(RaceUma h)
    {
        // Rank colours are applied only when the popularity has one.
        InfoLabels.SetValue(_ninkiValue, h.Ninki.ToS(), h.Ninki.HasRankColor ? h.Ninki.BackColor : default, h.Ninki.HasRankColor ? h.Ninki.TextColor : default);
        InfoLabels.SetValue(_oddsValue, h.Odds.ToS(), default, default);
    }

    private void ReloadRace()
    {
        flowRace.SuspendLayout();
        // Old lines are removed, so their wrapped labels are dropped from _wrappedComments too.
        flowRace.Controls.Clear();
        InfoLabels.UseItemFont(flowRace);
        _wrappedComments.Clear();
        flowRace.Visible = _current != null;
        UpdateRaceNav();
        // The unbound view keeps the panel hidden and empty.
        if (_current == null)
        {
            flowRace.ResumeLayout();
            return;
        }
        var h = _current;
        var race = h.Race;
        var records = UmaRaceRecords.Build(h);
        var line = NewLine();
        var raceCode = RaceCode!.Value;
        InfoLabels.AddLinkPair(line, "出走", $"{FormatDate(raceCode.RaceDate)} {raceCode.Place.ToS()}{raceCode.RaceNumber:D2}R",
            () => _main.ShowEntries(raceCode), true);
        if (race != null)
        {
            var joken = race.Joken.ToS();
            InfoLabels.AddText(line, race.RaceName != "" ? race.RaceName + "（" + joken + "）" : joken, default, default, true);
            InfoLabels.AddPair(line, "重量", race.Juryo.ToS(), default, default, false);
            InfoLabels.AddPair(line, "競走記号", race.Kigo.ToS(), default, default, false);
            InfoLabels.AddPair(line, "距離", race.Course, race.Track.BadgeBackColor, race.Track.BadgeTextColor, false);
            InfoLabels.AddPair(line, "向", race.Track.DirectionShort, default, default, false);
        }
        InfoLabels.AddPair(line, "枠番", h.Wakuban.ToS(), default, default, false);
        InfoLabels.AddPair(line, "馬番", h.Umaban.ToS(), default, default, false);
        var minarai = MinaraiKigou.Of(h.MinaraiCode);
        InfoLabels.AddPair(line, "負担重量", h.Kinryo.ToS() + (minarai != "" ? " " + minarai : ""), default, default, false);
        var kishu = h.KishuAnalytics?.All;
        InfoLabels.AddLinkPair(line, "騎手",
            h.Kishu + (kishu is { } k ? $"（{k.Chaku1}-{k.Chaku2}-{k.Chaku3}-{k.Chakugai}）" : ""),
            h.KishuCode != "" ? () => _main.ShowKishu(h.KishuCode) : null, false);
        // Without a jockey code the rank is 0 and its text is blank.
        var rank = h.KishuCode != "" ? Rank.OfLetterRank(h.KishuRank.Value) : 0;
        InfoLabels.AddPair(line, "騎手R", h.KishuCode != "" ? h.KishuRank.ToS() : "", RankBack(rank), RankText(rank), false);

        var line2 = NewLine();
        if (race != null)
        {
            InfoLabels.AddPair(line2, raceCode.Place.ToS() + race.Track.TypeShort, records.SamePlaceTrack.ToShort(), default, default, false);
            if (race.Kyori.HasValue)
                InfoLabels.AddPair(line2, race.Course, records.SameTrackKyori.ToShort(), default, default, false);
            InfoLabels.AddPair(line2, race.Track.DirectionShort, records.SameDirection.ToShort(), default, default, false);
            InfoLabels.AddPair(line2, race.Joken.ToS() + "以上", records.SameJoukenOrAbove.ToShort(), default, default, false);
        }
        InfoLabels.AddPair(line2, "当馬×騎手", records.SameKishu.ToShort(), default, default, false);
        // Shows a placeholder when there is no previous race, and warning colours when the records
        // flag the interval.
        InfoLabels.AddPair(line2, "出走間隔", records.DaysSinceLastRace is { } days ? $"{days}日" : "---",
            records.IsIntervalWarning ? Warning.BackColor : default,
            records.IsIntervalWarning ? Warning.TextColor : default, false);
        // Kept so ShowOdds can update popularity and odds in place when only odds change.
        _ninkiValue = InfoLabels.AddPair(line2, "人気", "", default, default, false);
        ((TightLabel)_ninkiValue).MinWidthSample = TwoDigits;
        _oddsValue = InfoLabels.AddPair(line2, "オッズ", "", default, default, false);
        ShowOdds(h);
        ((TightLabel)InfoLabels.AddPair(line2, "結果", h.Chakujun.ToShort(),
            h.Chakujun.HasRankColor ? h.Chakujun.BackColor : default,
            h.Chakujun.HasRankColor ? h.Chakujun.TextColor : default, false)).MinWidthSample = TwoDigits;
        AddMarkSelect(line2);
        foreach (var label in records.Labels)
            InfoLabels.AddText(line2, label, Warning.TextColor, Warning.BackColor, false);
        // Anchoring to the left keeps mixed-height labels and the mark combo aligned within the
        // wrapped line.
        foreach (Control ctl in line2.Controls)
            ctl.Anchor = AnchorStyles.Left;

        if (h.Comment != null)
        {
            // Each non-blank comment kind gets its own wrapped line, with line breaks flattened to
            // spaces.
            foreach (var kind in CommentKind.All)
            {
                var text = kind.Get(h.Comment);
                if (!string.IsNullOrWhiteSpace(text))
                    _wrappedComments.Add(InfoLabels.AddWrappedPair(NewLine(), kind.Label, text.ReplaceLineEndings(" ")));
            }
        }
        // Applies the current width to every line and wrapped label once the panel is filled.
        FitRaceWidth();
        flowRace.ResumeLayout();
    }

    private static Color RankBack(int rank) => Rank.HasColor(rank) ? Rank.BackColor(rank) : default;

    private static Color RankText(int rank) => Rank.HasColor(rank) ? Rank.TextColor(rank) : default;

    private FlowLayoutPanel NewLine()
    {
        // The MaximumSize width makes each line wrap at the window width instead of growing wider.
        var line = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty,
            MaximumSize = new Size(RaceLineWidth, 0)   // 行の幅を固定するため、列ごとに折り返す
        };
        flowRace.Controls.Add(line);
        return line;
    }

    /// <summary>
    /// Never below 200 pixels: a 1300-pixel client gives 1280, a 150-pixel client gives 200.
    /// </summary>
    private int RaceLineWidth => Math.Max(200, ClientSize.Width - 20); // 列の幅・注記の折り返し幅に使う

    private void FitRaceWidth()
    {
        var width = RaceLineWidth;
        foreach (Control line in flowRace.Controls)
            line.MaximumSize = new Size(width, 0);
        foreach (var label in _wrappedComments)
            InfoLabels.FitWrapped(label, width);
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        // Guards against calls before InitializeComponent has created flowRace, and skips work
        // while the race panel is hidden.
        if (flowRace != null && flowRace.Visible)
            FitRaceWidth();
    }

    /// <summary>他の馬へ移る。開いている馬の詳細はそちらへ出す。</summary>
    private void NavigateTo(string umaCode)
    {
        // Picking the horse already shown does nothing.
        if (umaCode == UmaCode)
            return;
        if (FindOther(umaCode, RaceCode) is { } other)
        {
            // An existing form for that horse and race is brought forward instead of duplicating
            // it.
            BeginInvoke(other.Activate);
            return;
        }
        UmaCode = umaCode;
        // Deferred because this runs inside the combo's or a button's event handler, and Reload
        // rebuilds that same combo through UpdateRaceNav.
        BeginInvoke(ReloadWithCursor);
    }

    /// <summary>同じ馬の詳細が開いていれば前へ、無ければ最新の状況へ引き戻す。</summary>
    private void ShowLatest()
    {
        // Looks for a form showing the same horse without a race.
        if (FindOther(UmaCode, null) is { } other)
            other.Activate();
        else
        {
            // Clearing RaceCode unbinds this form, so the reload drops the race panel and date
            // cutoff.
            RaceCode = null;
            BeginInvoke(ReloadWithCursor);
        }
    }

    /// <summary>
    /// Only MDI children of the main form are searched, excluding this one.
    /// </summary>
    private FormUma? FindOther(string umaCode, RaceCode? raceCode)
        => _main.MdiChildren.OfType<FormUma>().FirstOrDefault(f => f != this && f.Shows(umaCode, raceCode));

    private void ReloadWithCursor()
    {
        UseWaitCursor = true;
        // The finally block restores the cursor even if Reload throws.
        try
        {
            Reload();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    #endregion

    #region Check

    private void AddMarkSelect(FlowLayoutPanel line)
    {
        line.Controls.Add(new TightLabel
        {
            Text = "予想印: ", AutoSize = true, Margin = new Padding(0, 3, 0, 3),
            Font = FontCache.Of(line.Font, FontStyle.Bold)
        });
        _markCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 0, 10, 0) };
        // Index 0 is a placeholder meaning no mark and is saved as an empty string.
        _markCombo.Items.Add("印");
        foreach (string mark in YosouMark.UmaMarks)
            _markCombo.Items.Add(mark);
        // Wide enough for two placeholder-width texts plus the drop-down button area and 12
        // pixels.
        _markCombo.Width = TextRenderer.MeasureText("印", _markCombo.Font).Width * 2 + SystemInformation.VerticalScrollBarWidth + 12;
        // Runs before SelectedIndexChanged is hooked, so the initial selection is not saved.
        ShowMark();
        _markCombo.SelectedIndexChanged += (s, e) =>
        {
            if (_markUpdating || _markCombo.SelectedIndex < 0)
                return;
            _main.SaveUmaMark(RaceCode!.Value, UmaCode, _markCombo.SelectedIndex == 0 ? "" : (string)_markCombo.SelectedItem!);
        };
        line.Controls.Add(_markCombo);
    }

    private void ShowMark()
    {
        var mark = _main.Services.UmaMark.Get(RaceCode!.Value, UmaCode);
        _markUpdating = true;
        // An empty mark selects the placeholder, and a mark not in the list gives IndexOf -1,
        // which Max turns into the placeholder.
        _markCombo.SelectedIndex = Math.Max(0, _markCombo.Items.IndexOf(mark == "" ? "印" : mark));
        _markUpdating = false;
    }

    private void OnUmaMarkChanged(RaceCode raceCode)
    {
        // The pattern also rejects a null combo, which exists only after a bound ReloadRace.
        if (_current != null && _markCombo is { IsDisposed: false } && RaceCode?.Value == raceCode.Value)
            ShowMark();
        // History is re-marked only when the changed race appears in it, then the main grid and
        // tabs repaint.
        if (_history.Any(h => h.RaceCode.Value == raceCode.Value))
        {
            _main.Services.UmaMark.ApplyToHistory(UmaCode, _history);
            grid.Invalidate();
            ReloadTabs();
        }
    }

    #endregion

    #region History tabs

    private void SetUpTabs()
    {
        var seconds = ColWidth.Text("99.99");
        // Lap items 0 to 7 are the eight estimated-lap columns and 8 to 12 the five race columns,
        // matching the item index LapText switches on.
        _historyTabs.Add(new RaceRowsTab(AddPage("ラップ"), [
            ..CommonLeft,
            RaceHistoryCol.Pci, RaceHistoryCol.Pci3, RaceHistoryCol.Rpci, RaceHistoryCol.PciPace
        ], [
            ("推定ラップ（200m補正・区間の末尾）", [
                new GridColumn("1F", seconds, AlignRight), new GridColumn("2F", seconds, AlignRight),
                new GridColumn("3F", seconds, AlignRight), new GridColumn("前3", seconds, AlignRight),
                new GridColumn("後3F", seconds, AlignRight), new GridColumn("後2F", seconds, AlignRight),
                new GridColumn("後1F", seconds, AlignRight), new GridColumn("後3", seconds, AlignRight)
            ]),
            ("レース", [
                new GridColumn("前3F", (ColWidth)4, AlignRight), new GridColumn("前4F", (ColWidth)4, AlignRight),
                new GridColumn("後3F", (ColWidth)4, AlignRight), new GridColumn("後4F", (ColWidth)4, AlignRight),
                new GridColumn("ラップ", ColWidth.Text(string.Concat(Enumerable.Repeat("12.3-", 20))), AlignLeft)
            ])
        ], LapText, null, OpenLeft) { ColumnsKey = "uma_lap" });
        // One comment tab per CommentKind; each reads and edits only that kind, and its right-side
        // tooltip shows the stored text.
        foreach (var kind in CommentKind.All)
            _historyTabs.Add(new RaceRowsTab(AddPage(kind.Tab), CommonLeft,
                [("コメント", [new GridColumn(kind.Label, ColWidth.Full(100), AlignLeft)])],
                (row, item, ref style) => CommentText(kind, row, ref style),
                row => EditComment(kind, row), OpenLeft)
            { ColumnsKey = "uma_comment_" + kind.Key, FixedLeft = true, RightToolTip = row => _comments.TryGetValue(row.RaceCode.Value, out var cm) ? kind.Get(cm) : null });
        // The local grid is captured per tab, so each right-click menu opens over the grid that
        // was clicked.
        foreach (var tab in _historyTabs)
        {
            tab.CurrentRace = () => CurrentRace;
            var grid = tab.Grid;
            tab.LeftRightClicked += (col, i, location) => ShowRaceMenu(col, i, grid, location);
        }
        foreach (var tab in _historyTabs)
        {
            // All tabs share _sort and route header clicks to SortBy, so sorting any grid reorders
            // every grid.
            tab.Sort = _sort;
            tab.HeaderClicked += SortBy;
        }
    }

    private void OpenLeft(RaceHistoryCol? col, int i)
    {
        if (i < 0 || i >= _shown.Count)
            return;
        // A master link for the clicked column wins; otherwise the race entries open.
        if (col is { } c && SeisekiMasterLink.Open(_main, SeisekiMasterLink.Of(c, _shown[i])))
            return;
        OpenRace(i);
    }

    /// <summary>
    /// The left block shared by the lap and comment tabs.
    /// </summary>
    private static readonly RaceHistoryCol[] CommonLeft = new[]
    {
        RaceHistoryCol.Date, RaceHistoryCol.Place, RaceHistoryCol.RaceNumber, RaceHistoryCol.RaceName,
        RaceHistoryCol.Jouken, RaceHistoryCol.Course, RaceHistoryCol.Tousu,
        RaceHistoryCol.Umaban, RaceHistoryCol.Mark, RaceHistoryCol.Odds, RaceHistoryCol.Ninki, RaceHistoryCol.Chakujun,
        RaceHistoryCol.Kinryo, RaceHistoryCol.Minarai, RaceHistoryCol.Kishu, RaceHistoryCol.TimeDiff,
        RaceHistoryCol.Corner1, RaceHistoryCol.Corner2, RaceHistoryCol.Corner3, RaceHistoryCol.Corner4,
        RaceHistoryCol.Agari, RaceHistoryCol.Ri, RaceHistoryCol.Fi, RaceHistoryCol.Li
    };

    /// <summary>
    /// Pages are appended after the history page; tsTabs.Bind is called after SetUpTabs has added
    /// them all.
    /// </summary>
    private OddsGrid AddPage(string title)
    {
        var page = new TabPage(title);
        var grid = new OddsGrid { Dock = DockStyle.Fill };
        page.Controls.Add(grid);
        tabs.TabPages.Add(page);
        return grid;
    }

    private void ReloadTabs()
    {
        // Comments are refreshed before the tabs reload, since CommentText and the tooltips read
        // _comments.
        _comments = _main.Services.RaceUmaComment.GetByUmaCode(UmaCode);
        foreach (var tab in _historyTabs)
            tab.Reload(_shown);
    }

    private static string LapText(RaceUma h, int item, ref CellStyle style)
    {
        var race = h.Race;
        // Items 0 to 7 come from the horse's lap data and are blank without it.
        if (item < 8)
        {
            if (h.Lap is not { } lap)
                return "";
            double? sec = item switch
            {
                0 => lap.HoseiLap01, 1 => lap.HoseiLap02, 2 => lap.HoseiLap03, 3 => lap.HoseiZenhan3f,
                4 => lap.Last3f, 5 => lap.Last2f, 6 => lap.Last1f, _ => lap.Agari3f
            };
            // Items 3 and 7 are never given the fast-lap colour.
            if (item != 3 && item != 7)
                CellColors.PaintFastLap(ref style, sec, race?.Track);
            return PyMath.FormatFloat(sec, 2);
        }
        if (race == null)
            return "";
        // Items 8 to 11 show the race's haron values; any later item joins the lap times with
        // dashes, skipping entries without a value.
        return item switch
        {
            8 => race.HaronS3.ToS(), 9 => race.HaronS4.ToS(), 10 => race.HaronL3.ToS(), 11 => race.HaronL4.ToS(),
            _ => string.Join("-", race.LapTimes.Select(c => new Haron(c)).Where(x => x.HasValue).Select(x => x.ToS()))
        };
    }

    /// <summary>
    /// Keeps the labels whose wrap width FitRaceWidth must reset when the window is resized.
    /// </summary>
    private readonly List<Label> _wrappedComments = [];   // リサイズに合わせて折り返し幅を決め直す

    private string CommentText(CommentKind kind, RaceUma h, ref CellStyle style)
    {
        // Races without a stored comment show an empty string, which PaintComment also receives.
        var text = _comments.TryGetValue(h.RaceCode.Value, out var c)
            ? kind.Get(c).ReplaceLineEndings(" ") : "";
        CellColors.PaintComment(ref style, kind, text);
        return text;
    }

    private void EditComment(CommentKind kind, RaceUma h)
    {
        // GetOrEmpty gives an editable object even when no comment exists yet.
        var comment = _main.Services.RaceUmaComment.GetOrEmpty(h.RaceCode, UmaCode);
        using var form = new FormCommentEdit(kind.Label + "編集",
            $"{FormatDate(h.RaceCode.RaceDate)} {h.RaceCode.ToDisplay()} {h.UmaName}", kind.Get(comment));
        // Cancelling leaves the stored comment unchanged.
        if (form.ShowDialog(this) != DialogResult.OK)
            return;
        // Surrounding whitespace is trimmed before saving, then ReloadTabs reloads _comments so
        // the tabs show the saved text.
        kind.Set(comment, form.CommentText.Trim());
        _main.Services.RaceUmaComment.Save(comment);
        ReloadTabs();
    }

    #endregion
}
