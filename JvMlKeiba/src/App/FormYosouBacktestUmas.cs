/*
 * Shows backtest entries, one row per horse per race, in a virtual grid ordered newest race date
 * first, then by place code, race number and horse number. _all keeps that fixed order, and _rows
 * is the list the grid draws. A header click swaps _rows for a sorted copy of _all. Drawing,
 * double-click, Enter and right-click all turn a grid row into an entry through RowAt, which skips
 * the fixed header row. The Col enum drives the column order, the cell text and the sort keys
 * together through _layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Yosou;

namespace JvMlKeiba.App;

/// <summary>
/// 予想ロジックの成績の馬（延べ）の一覧。開催について全馬を並べたCSVの行を、
/// 判定・得点といっしょに見られるようにします。列は開催の結果と同じです。
/// </summary>
public sealed class FormYosouBacktestUmas : Form
{
    /// <summary>
    /// Member order is the grid column order. ColumnOf and CellText send their default arm to
    /// FukushoPay, so any member added after it would render as FukushoPay.
    /// </summary>
    private enum Col
    { Date, Place, RaceNumber, Umaban, UmaName, Mark, State, Score, Odds, Ninki, Chakujun, TanshoPay, FukushoPay }

    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left, AlignCenter = HorizontalAlignment.Center, AlignRight = HorizontalAlignment.Right;

    private readonly FormMain _main;
    private readonly string _logicName, _period;
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly GridColumn[] _columns;
    /// <summary>
    /// A position in this array equals a grid column index, and DrawCell and the header click index
    /// it directly.
    /// </summary>
    private readonly Col[] _layout = Enum.GetValues<Col>();
    private readonly List<YosouBacktestEntry> _all;
    /// <summary>
    /// Starts as the same instance as _all. Sorting replaces it with a new list, so _all keeps the
    /// default order.
    /// </summary>
    private List<YosouBacktestEntry> _rows;
    private readonly GridSortState<YosouBacktestEntry> _sort = new();

    public FormYosouBacktestUmas(FormMain main, string logicName, string period, string what, IReadOnlyList<YosouBacktestEntry> entries)
    {
        _main = main;
        _logicName = logicName;
        _period = period;
        Text = "予想ロジックの成績の馬: " + logicName + " " + what;
        AppIcon.Apply(this);
        // A null entries argument gives an empty list. Dates compare as ordinal strings in
        // descending order, and the other keys sort ascending.
        _all = (entries ?? System.Array.Empty<YosouBacktestEntry>())
            .OrderByDescending(x => x.RaceCode.RaceDate, StringComparer.Ordinal).ThenBy(x => x.RaceCode.Place.Code, StringComparer.Ordinal)
            .ThenBy(x => x.RaceCode.RaceNumber).ThenBy(x => x.Uma.Umaban).ToList();
        _rows = _all;
        _columns = _layout.Select(ColumnOf).ToArray();
        GridColumns.Apply(_grid, _columns);
        // Adds the one fixed header row to the data rows. Cells are painted on demand through
        // DrawCell.
        _grid.RowCount = _rows.Count + _grid.FixedRows;
        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += (c, r) => Open(r);
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Open(_grid.CurrentRow); e.Handled = true; } };
        _grid.HeaderClicked += (c, r) =>
        {
            // Ignores clicks below the header row or outside the column range.
            if (r != 0 || c < 0 || c >= _layout.Length) return;
            _sort.Click(c, SortKeyOf(_layout[c]));
            // Every sort starts from a fresh copy of _all. The row count stays the same, so a
            // repaint is enough.
            _rows = _sort.Apply(_all.ToList());
            _grid.Invalidate();
        };
        // A click on the header or past the last row yields null, and then no menu appears.
        _grid.CellRightClicked += (c, r, location) => { var x = RowAt(r); if (x is not null) RaceMenu.Show(_main, _grid, location, x.RaceCode, null, "結果"); };
        var bar = ToolBars.Create(this);
        // Counts every entry, whatever the current sort.
        var status = ToolBars.Status(); status.Text = $"{_all.Count:0} 頭"; bar.Items.Add(status);
        bar.Items.Add(ToolBars.ExportMenu(bar, "一覧をファイルに保存します（先頭にロジックと期間）", ("Excel", true, new Action(() => Export(true))), ("CSV", false, new Action(() => Export(false)))));
        Controls.Add(_grid);
        Controls.Add(bar);
    }

    /// <summary>
    /// The export puts the window title and period first and builds the file name from the logic
    /// name and today's date.
    /// </summary>
    private void Export(bool excel) => GridExport.Save(this, _main, excel, "予想ロジックの成績の馬", new[] { Text, _period }, $"予想ロジックの成績の馬_{_logicName}_{DateTime.Today:yyyyMMdd}",
        ("馬", _grid));

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The width is the grid width plus a vertical scrollbar, the window border (Width minus
        // ClientSize.Width) and 4 pixels. The height is left unbounded.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4, int.MaxValue, true);
    }

    private YosouBacktestEntry? RowAt(int row)
    {
        // With FixedRows 1, grid row 1 maps to index 0, and row 0 maps to -1, which returns null.
        var index = row - _grid.FixedRows;
        return index < 0 || index >= _rows.Count ? null : _rows[index];
    }

    private void Open(int row) { var x = RowAt(row); if (x is not null) _main.ShowEntries(x.RaceCode, "結果"); }

    private static GridColumn ColumnOf(Col c) => c switch
    {
        Col.Date => new("日付", 10, AlignCenter),
        Col.Place => RaceHistoryColumns.Of(RaceHistoryCol.Place),
        Col.RaceNumber => RaceHistoryColumns.Of(RaceHistoryCol.RaceNumber),
        Col.Umaban => new("番", 2, AlignCenter),
        Col.UmaName => new("馬名", ColWidth.Full(9), AlignLeft),
        Col.Mark => new("印", ColWidth.Full(1), AlignCenter),
        Col.State => new("判定", ColWidth.Full(2), AlignCenter),
        Col.Score => new("点", 6, AlignRight),
        Col.Odds => new("単", 5, AlignRight),
        Col.Ninki => new("人", 2, AlignCenter),
        Col.Chakujun => new("着", 2, AlignCenter),
        Col.TanshoPay => new("単勝", 6, AlignRight),
        _ => new("複勝", 6, AlignRight),
    };

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // Row 0 is the header, and the sort state paints it.
        if (e.Row == 0) { _sort.PaintHeaderCell(_grid, e, _columns); return; }
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var x = RowAt(e.Row);
        // The style goes by ref so CellText can make a name bold or colour popularity and
        // finishing position.
        _grid.PaintCell(e, x is null ? "" : CellText(x, _layout[e.Col], ref style), style);
    }

    /// <summary>
    /// A zero or negative payout shows blank, so a horse that paid nothing leaves the cell empty.
    /// </summary>
    private static string Yen(long yen) => yen <= 0 ? "" : NumberText.Yen(yen);

    private static string CellText(YosouBacktestEntry x, Col col, ref CellStyle style)
    {
        var uma = x.Uma;
        switch (col)
        {
            case Col.Date: return RaceHistoryColumns.FormatDate(x.RaceCode.RaceDate);
            case Col.Place: return x.RaceCode.Place.ToS();
            case Col.RaceNumber: return x.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture);
            case Col.Umaban: return uma.Umaban.ToString(CultureInfo.InvariantCulture);
            case Col.UmaName: style.Bold = true; return uma.UmaName;
            case Col.Mark: return x.Mark;
            // Only cut horses get text, and the rest stay blank.
            case Col.State: return x.IsKiri ? "切り" : "";
            case Col.Score: return PyMath.Format(x.Score, 1);
            case Col.Odds: return uma.Odds.ToCappedS();
            case Col.Ninki: CellColors.PaintNinki(ref style, uma.Ninki); return uma.Ninki.ToS();
            case Col.Chakujun: CellColors.PaintChakujun(ref style, uma.Chakujun); return uma.Chakujun.ToShort();
            case Col.TanshoPay: return Yen(uma.TanshoPay);
            default: return Yen(uma.FukushoPay);
        }
    }

    /// <summary>
    /// Place, name, mark and state fall through to text sorting. Missing odds or popularity, and a
    /// finishing position of zero or below, become null keys.
    /// </summary>
    private IGridSortKey<YosouBacktestEntry> SortKeyOf(Col col) => col switch
    {
        Col.Date => GridSortKey<YosouBacktestEntry>.Desc(x => ddv(x.RaceCode.RaceDate)),
        Col.RaceNumber => GridSortKey<YosouBacktestEntry>.Asc(x => (double)x.RaceCode.RaceNumber),
        Col.Umaban => GridSortKey<YosouBacktestEntry>.Asc(x => (double)x.Uma.Umaban),
        Col.Score => GridSortKey<YosouBacktestEntry>.Desc(x => x.Score),
        Col.Odds => GridSortKey<YosouBacktestEntry>.Asc(x => x.Uma.Odds.HasValue ? x.Uma.Odds.ToF : null),
        Col.Ninki => GridSortKey<YosouBacktestEntry>.Asc(x => x.Uma.Ninki.HasValue ? (double)x.Uma.Ninki.ToI : null),
        Col.Chakujun => GridSortKey<YosouBacktestEntry>.Asc(x => x.Uma.Chakujun.ToI is > 0 and var c ? (double)c : null),
        Col.TanshoPay => GridSortKey<YosouBacktestEntry>.Desc(x => (double)x.Uma.TanshoPay),
        Col.FukushoPay => GridSortKey<YosouBacktestEntry>.Desc(x => (double)x.Uma.FukushoPay),
        _ => TextKey(col),
    };

    /// <summary>
    /// Sorts by the same text the grid shows, built over _all. The style written by CellText is
    /// thrown away.
    /// </summary>
    private IGridSortKey<YosouBacktestEntry> TextKey(Col col) => GridSortKey<YosouBacktestEntry>.ByText(_all, x => { CellStyle s = default; return CellText(x, col, ref s); });

    /// <summary>
    /// NumberStyles.None accepts only plain digits, so "123" gives 123 while "1-2" or " 12" gives
    /// null.
    /// </summary>
    internal static double? ddv(string s) => double.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;
}
