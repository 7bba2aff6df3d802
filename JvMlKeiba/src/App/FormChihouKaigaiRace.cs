/*
 * Shows one race's per-horse results in a single grid whose visible columns and sort order the
 * user can change. The constructor builds a Denma from the race code through the main form's
 * services, wires grid events and calls ApplyColumns. ApplyColumns rebuilds the parallel arrays
 * _layout and _columns and recomputes _rows. Every cell is then drawn on demand from those three
 * fields. Double-click, Enter, right-click, tooltips and export all read the same fields, so they
 * always match what the grid currently shows.
 */
using WinForms = System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 地方・海外競馬レース結果画面。1 レースの全馬の成績を 1 つの表に並べて表示する。
/// </summary>
public sealed class FormChihouKaigaiRace : WinForms.Form
{
    private readonly FormMain _main;
    private readonly Denma _denma;
    /// <summary>
    /// Row 0 is the header row; RowAt subtracts FixedRows to turn a grid row into an index into
    /// _rows.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = WinForms.DockStyle.Fill, FixedRows = 1 };
    private readonly WinForms.ToolStrip _tool;
    private readonly RaceHeader _header = new() { Dock = WinForms.DockStyle.Top };
    private readonly RaceTimeBar _times = new() { Dock = WinForms.DockStyle.Top };
    private readonly GridSortState<RaceUma> _sort = new();

    /// <summary>
    /// Identifies this form's hidden-column set in ColumnVisibility; change notifications for any
    /// other key are ignored.
    /// </summary>
    private const string ColumnsKey = "chihou_kaigai_race";

    /// <summary>表示できる列。</summary>
    private static readonly EntriesTab.ResultCol[] AllColumns =
    [
        EntriesTab.ResultCol.Chakujun, EntriesTab.ResultCol.Waku, EntriesTab.ResultCol.Umaban,
        EntriesTab.ResultCol.UmaKigou, EntriesTab.ResultCol.UmaName, EntriesTab.ResultCol.Blinker,
        EntriesTab.ResultCol.SexAge, EntriesTab.ResultCol.Kinryo, EntriesTab.ResultCol.Minarai,
        EntriesTab.ResultCol.Kishu, EntriesTab.ResultCol.Chokyoshi, EntriesTab.ResultCol.Time,
        EntriesTab.ResultCol.TimeDiff, EntriesTab.ResultCol.Chakusa, EntriesTab.ResultCol.Odds,
        EntriesTab.ResultCol.Ninki, EntriesTab.ResultCol.Bataiju, EntriesTab.ResultCol.Zougen,
        EntriesTab.ResultCol.Honshoukin, EntriesTab.ResultCol.C1, EntriesTab.ResultCol.C2,
        EntriesTab.ResultCol.C3, EntriesTab.ResultCol.C4, EntriesTab.ResultCol.Agari,
    ];

    /// <summary>
    /// These columns stay in the layout whatever the hidden list says, and they are left out of the
    /// column chooser.
    /// </summary>
    private static readonly EntriesTab.ResultCol[] AlwaysShown = [EntriesTab.ResultCol.Umaban, EntriesTab.ResultCol.UmaName];

    /// <summary>表示中の列。</summary>
    private EntriesTab.ResultCol[] _layout;
    /// <summary>
    /// Parallel to _layout: _columns[i] describes the column that shows _layout[i].
    /// </summary>
    private GridColumn[] _columns;

    /// <summary>表示順に並べた行。</summary>
    private List<RaceUma> _rows;

    public FormChihouKaigaiRace(FormMain main, RaceCode raceCode)
    {
        _main = main;
        _tool = ToolBars.Create(this);
        AppIcon.Apply(this);
        // Built once per form; every row shown or exported comes from its RaceUmaList.
        _denma = _main.Services.Denma.BuildChihouKaigaiRace(raceCode);

        // The default order uses the Chakujun sort key, registered with column index -1 rather
        // than a header position.
        _sort.SetDefault(-1, EntriesTab.ResultSortKeyOf(EntriesTab.ResultCol.Chakujun));

        _tool.Items.Add(ToolBars.ColumnsButton(_tool, "表に表示する列を選択します", ChooseVisibleColumns));
        _tool.Items.Add(ToolBars.ExportMenu(_tool, "レースの結果をファイルに保存します", ("Excel", true, () => Export(true)), ("CSV", false, () => Export(false))));

        _grid.FixedColsAsHeader = false;
        _grid.DrawCell += Grid_DrawCell;
        // 見出し行クリックで、その列で並べ替える。
        _grid.HeaderClicked += (c, r) =>
        {
            // Ignores clicks outside the header row and clicks past the last laid-out column.
            if (r != 0 || c < 0 || c >= _layout.Length)
                return;
            var key = EntriesTab.ResultSortKeyOf(_layout[c]);
            // A column with no sort key can't be sorted, so clicking its header does nothing.
            if (key == null)
                return;
            _sort.Click(c, key);
            // The rows are re-derived from the Denma's list on every click, not from the previous
            // _rows.
            _rows = _sort.Apply(_denma.RaceUmaList);
            _grid.Invalidate();
        };
        // 行ダブルクリックで、騎手・調教師列なら成績一覧、それ以外は馬詳細を開く。
        _grid.CellDoubleClicked += Open;
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != WinForms.Keys.Enter)
                return;
            // Enter reuses the double-click path on the current cell; Handled stops any further
            // Enter processing.
            Open(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };
        _grid.CellRightClicked += (c, r, location) =>
        {
            if (CheckTargetAt(c, r) is { } target)
                Checks.ShowMenu(_grid, location, target.Kind, target.Code, target.Name);
        };
        _grid.CellNoteToolTip = (c, r) =>
            CheckTargetAt(c, r) is { } target ? Checks.ToolTipOf(target.Kind, target.Code) : null;
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        // ColumnVisibility.Changed is reached through the type, so the handler is removed on
        // close; otherwise the event would keep calling into the closed form.
        FormClosed += (_, _) => ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        // With Controls.Add, a docked control added later is docked first. So the toolbar ends up
        // topmost, then the header and the time bar, and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(_times);
        Controls.Add(_header);
        Controls.Add(_tool);
        _header.SetRace(_denma.Race, raceCode, false);
        _times.SetRace(_denma.Race);
        Text = WindowTitle.Race("レース結果", raceCode, _denma.Race);

        // Runs last so that _layout, _columns and _rows are set before the first paint and before
        // OnLoad reads _rows.
        ApplyColumns();
    }

    public RaceCode RaceCode => _denma.RaceCode;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Forces layout so that control heights and ClientSize are settled before they are
        // measured.
        PerformLayout();
        // The chrome size is the border and title bar, i.e. the outer size minus the client size.
        int chromeW = Width - ClientSize.Width;
        int chromeH = Height - ClientSize.Height;
        // The height allows for the header row plus two spare rows. For example, 12 horses with
        // RowHeight 20 adds 20 × (12 + 3) = 300, and an empty list counts as one row.
        _main.FitChild(this,
            _grid.GetGridWidth() + WinForms.SystemInformation.VerticalScrollBarWidth + chromeW + 4,
            _tool.Height + _header.Height + _times.NeededHeight(ClientSize.Width)
                + _grid.RowHeight * (Math.Max(_rows.Count, 1) + 3)
                + WinForms.SystemInformation.HorizontalScrollBarHeight + chromeH);
        ActiveControl = _grid;
    }

    private void OnColumnVisibilityChanged(string key)
    {
        if (key == ColumnsKey)
            ApplyColumns();
    }

    private void ApplyColumns()
    {
        // Hidden entries are enum names compared ordinally, matching the keys ChooseVisibleColumns
        // offers.
        var hidden = new HashSet<string>(ColumnVisibility.Hidden(ColumnsKey), StringComparer.Ordinal);
        _layout = AllColumns.Where(c => AlwaysShown.Contains(c) || !hidden.Contains(c.ToString())).ToArray();
        _columns = _layout.Select(EntriesTab.ResultColumnOf).ToArray();
        // Freezes every column up to and including UmaName. With the full layout UmaName is at
        // index 4, giving 5; with Chakujun and Waku hidden it gives 3. UmaName is always present
        // because it is in AlwaysShown.
        _grid.FixedCols = Array.IndexOf(_layout, EntriesTab.ResultCol.UmaName) + 1;
        GridColumns.Apply(_grid, _columns);
        // Column indices change with the layout, so any sort tied to an old index is dropped.
        _sort.Reset();
        _rows = _sort.Apply(_denma.RaceUmaList);
        // Keeps at least one data row, so an empty race still shows a blank row; RowAt returns
        // null there and the cells draw as empty text.
        _grid.RowCount = Math.Max(_rows.Count, 1) + _grid.FixedRows;
        _grid.Invalidate();
    }

    private void ChooseVisibleColumns()
    {
        var items = AllColumns.Where(c => !AlwaysShown.Contains(c))
            .Select(c => (c.ToString(), EntriesTab.ResultColumnLabel(c))).ToList();
        ColumnVisibility.Choose(this, ColumnsKey, items, "馬番・馬名は常に表示します。");
    }

    private RaceUma? RowAt(int row)
    {
        int i = row - _grid.FixedRows;
        // Returns null for the header row and for the blank placeholder row.
        return i >= 0 && i < _rows.Count ? _rows[i] : null;
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // Columns past the layout are left unpainted.
        if (e.Col >= _layout.Length) return;
        if (e.Row == 0)
        {
            var headerStyle = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref headerStyle);
            _grid.PaintCell(e, _columns[e.Col].Caption, headerStyle);
            return;
        }
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var h = RowAt(e.Row);
        // ResultCellText may adjust the style through ref, as well as returning the text.
        var text = h is null ? "" : EntriesTab.ResultCellText(h, _layout[e.Col], ref style);
        _grid.PaintCell(e, text, style);
    }

    private static SeisekiMasterTarget? MasterTargetOf(EntriesTab.ResultCol col, RaceUma h) => col switch
    {
        EntriesTab.ResultCol.Kishu => SeisekiMasterLink.Kishu(h),
        EntriesTab.ResultCol.Chokyoshi => SeisekiMasterLink.Chokyoshi(h),
        _ => null,
    };

    private void Open(int col, int row)
    {
        var r = RowAt(row);
        if (r is null) return;
        // A column outside the layout counts as no column, so the click falls through to the horse
        // detail.
        var c = col >= 0 && col < _layout.Length ? (EntriesTab.ResultCol?)_layout[col] : null;
        if (c is EntriesTab.ResultCol.Kishu or EntriesTab.ResultCol.Chokyoshi)
            SeisekiMasterLink.Open(_main, MasterTargetOf(c!.Value, r));
        else
            _main.ShowUma(r.UmaCode, RaceCode);
    }

    private (CheckKind Kind, string Code, string Name)? CheckTargetAt(int col, int row)
    {
        if (col < 0 || col >= _layout.Length || RowAt(row) is not { } h)
            return null;
        // A jockey or trainer counts as a check target only when MasterTargetOf finds a link for
        // it, the same condition Open relies on.
        return _layout[col] switch
        {
            EntriesTab.ResultCol.UmaName => Checks.UmaOf(h),
            EntriesTab.ResultCol.Kishu when MasterTargetOf(EntriesTab.ResultCol.Kishu, h).HasValue
                => (CheckKind.Kishu, h.KishuCode, h.Kishu),
            EntriesTab.ResultCol.Chokyoshi when MasterTargetOf(EntriesTab.ResultCol.Chokyoshi, h).HasValue
                => (CheckKind.Chokyoshi, h.ChokyoshiCode, h.Chokyoshi),
            _ => null,
        };
    }

    private string ExportFileName => FileNames.Safe($"レース結果_{RaceCode.RaceDate}_{RaceCode.ToDisplay()}");

    // ------------------------------------------------------------- エクスポート

    private void Export(bool excel)
    {
        // The condition line is the window title minus its first "レース結果 ".Length (6) characters.
        var condition = new List<string> { "レース結果", Text["レース結果 ".Length..] };
        var grid = new List<IReadOnlyList<string>> { _columns.Select(c => c.Caption).ToList() };
        // Exports the visible columns in the current sort order; a throwaway style is passed
        // because only the text is needed.
        grid.AddRange(_rows.Select(h => _layout.Select(c => { CellStyle s = default; return EntriesTab.ResultCellText(h, c, ref s); }).ToList()));
        var tables = new[] { new TableExport.Table("レース結果", grid, HeaderRows: 1) };
        // Excel saves every table, while CSV saves only the first one; a null result means nothing
        // was saved.
        string? saved = excel
            ? ExcelSave.Run(this, "レース結果を保存", ExportFileName + ".xlsx", file =>
                TableExport.SaveExcel(file, condition, tables))
            : OutputFileSave.Run(this, "レース結果を保存", "CSV (*.csv)|*.csv", "Excel", ExportFileName + ".csv", file =>
                TableExport.SaveCsv(file, condition, tables[0]));
        if (saved != null)
            _main.SetStatus(saved + " に保存しました");
    }

}
