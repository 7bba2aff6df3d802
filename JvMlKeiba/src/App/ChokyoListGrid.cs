/*
 * Shows a list of items in an OddsGrid with two header rows: row 0 holds the group names and row 1
 * holds the column captions, with data rows below them. SetItems and SetFilter both end in
 * Refresh. Refresh filters _all, sorts the result through _sort and resizes the grid. Hidden
 * columns come from ColumnVisibility under _columnsKey and are applied again whenever that key
 * changes. The event subscriptions are removed when the owner form closes. Double-click, Enter and
 * right-click each act on the column kind: a next-race column opens the race, Chokyoshi opens that
 * view, and anything else opens the horse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>調教一覧の OddsGrid。列をグループに分け、一段目にグループ名を表示する。</summary>
internal sealed class ChokyoListGrid
{
    private readonly FormMain _main;
    private readonly Form _owner;

    private readonly ChokyoListCol[] _layout;
    private readonly ChokyoListCol[] _alwaysShown;
    private readonly string _columnsKey;

    /// <summary>列グループ（名前と列数）。順序は layout の順。</summary>
    private readonly (string Name, int Cols)[] _groups;

    /// <summary>表示中の列（_layout の非表示化を適用したもの）。</summary>
    private GridColumn[] _columns;

    public IReadOnlyList<ChokyoListItem> All => _all;

    private List<ChokyoListItem> _all = [];
    private readonly GridSortState<ChokyoListItem> _sort = new();
    private Func<ChokyoListItem, bool> _filter = _ => true;

    public OddsGrid Grid { get; } = new() { Dock = DockStyle.Fill, FixedRows = 2 };

    /// <summary>一覧に出している行（フィルタと並べ替えを適用したもの）。</summary>
    public List<ChokyoListItem> Rows { get; private set; } = [];

    /// <summary>次走グループの直前の表示列。この列の右に区切り線を引く。</summary>
    private int _nextBoundaryCol = -1;

    private const string NextGroup = "次走";

    private static readonly ChokyoListCol[] NextCols =
    [
        ChokyoListCol.NextDate, ChokyoListCol.NextPlace, ChokyoListCol.NextRaceNumber,
        ChokyoListCol.NextRaceName, ChokyoListCol.NextNinki, ChokyoListCol.NextChakujun,
    ];

    public ChokyoListGrid(FormMain main, Form owner, ChokyoListCol[] layout, string columnsKey,
        ChokyoListCol[] alwaysShown, ChokyoListCol defaultSort)
    {
        _main = main;
        _owner = owner;
        _layout = layout;
        _columnsKey = columnsKey;
        _alwaysShown = alwaysShown;

        // GroupBy orders groups by first appearance and counts every column with that key, so the
        // spans match the layout only while each group's columns sit next to each other.
        _groups = _layout.GroupBy(ChokyoListColumns.GroupOf).Select(g => (g.Key, g.Count())).ToArray();

        ApplyColumns();
        GridColumns.ApplyGroups(Grid, _groups);

        // 馬名のグループまでを固定する
        Grid.FixedCols = Array.FindLastIndex(_layout, c => ChokyoListColumns.GroupOf(c) == ChokyoListColumns.GroupOf(ChokyoListCol.UmaName)) + 1;
        Grid.FixedColsAsHeader = false;
        Grid.RowCount = Grid.FixedRows;

        Grid.DrawCell += DrawCell;
        Grid.CellDoubleClicked += (c, r) => Open(c, r);
        Grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;

            Open(Grid.CurrentCol, Grid.CurrentRow);
            e.Handled = true;
        };
        Grid.HeaderClicked += (c, r) =>
        {
            // Only the caption row (row 1) sorts. Clicks on the group-name row are ignored.
            if (r != 1 || c < 0 || c >= _layout.Length)
                return;

            // The sort key is built from the current _all, which is why SetItems rebuilds it
            // whenever the data changes.
            _sort.Click(c, ChokyoListColumns.SortKeyOf(_layout[c], _all));
            Refresh();
        };
        Grid.CellRightClicked += (c, r, location) =>
        {
            var item = RowAt(r);
            if (item is null || c < 0 || c >= _layout.Length)
                return;

            if (_layout[c] == ChokyoListCol.UmaName)
                Checks.ShowMenu(Grid, location, CheckKind.Uma, item.UmaCode, ChokyoListColumns.UmaNameOf(item));
            else if (_layout[c] == ChokyoListCol.Chokyoshi && item.Uma is { ChokyoshiCode: not "" } uma)
                Checks.ShowMenu(Grid, location, CheckKind.Chokyoshi, uma.ChokyoshiCode, uma.ChokyoshiName);
            else if (Array.IndexOf(NextCols, _layout[c]) >= 0 && item.NextRace is { } race)
                RaceMenu.ShowRace(_main, Grid, location, race.RaceCode, race.Race);
        };
        Grid.CellNoteToolTip = (c, r) =>
        {
            if (c < 0 || c >= _layout.Length || RowAt(r) is not { } item)
                return null;

            return _layout[c] switch
            {
                ChokyoListCol.UmaName => Checks.ToolTipOf(CheckKind.Uma, item.UmaCode),
                ChokyoListCol.Chokyoshi => item.Uma is { } uma ? Checks.ToolTipOf(CheckKind.Chokyoshi, uma.ChokyoshiCode) : null,
                _ => null,
            };
        };
        // If defaultSort is not in the layout, IndexOf gives -1 as the default column.
        _sort.SetDefault(Array.IndexOf(_layout, defaultSort), ChokyoListColumns.SortKeyOf(defaultSort, _all));

        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        _main.Services.Check.Changed += Grid.Invalidate;
        // ColumnVisibility.Changed and the check service outlive this form, so without this step
        // they would keep calling into a closed grid.
        owner.FormClosed += (_, _) =>
        {
            ColumnVisibility.Changed -= OnColumnVisibilityChanged;
            _main.Services.Check.Changed -= Grid.Invalidate;
        };
    }

    public void SetItems(List<ChokyoListItem> all)
    {
        _all = all;
        // Rebuilds the key for the new data while keeping the same column and direction.
        if (_sort.Col >= 0)
            _sort.Set(_sort.Col, ChokyoListColumns.SortKeyOf(_layout[_sort.Col], _all), _sort.Reversed);

        Refresh();
    }

    public void SetFilter(Func<ChokyoListItem, bool> filter)
    {
        _filter = filter;
        Refresh();
    }

    public void Refresh()
    {
        // Filters first, then sorts, giving a fresh Rows list on every call.
        Rows = _sort.Apply(_all.Where(_filter).ToList());

        Grid.RowCount = Rows.Count + Grid.FixedRows;
        // Moves the selection back to column 0 of the first data row after each refresh.
        Grid.SelectAt(0, Grid.FixedRows);
        Grid.Invalidate();
    }

    /// <summary>列の表示・非表示を適用し、次走グループの直前の列を出し直す。</summary>
    private void ApplyColumns()
    {
        var hidden = new HashSet<string>(
            ColumnVisibility.Hidden(_columnsKey, ChokyoListColumns.DefaultHiddenNames), StringComparer.Ordinal);

        _columns = _layout.Select(c =>
        {
            var column = ChokyoListColumns.Of(c);
            // Columns in _alwaysShown ignore the hidden set, even if their names are listed in it.
            if (Array.IndexOf(_alwaysShown, c) < 0 && hidden.Contains(ChokyoListColumns.NameOf(c)))
                column.Width = ColWidth.Hidden;

            return column;
        }).ToArray();

        GridColumns.Apply(Grid, _columns);

        var boundary = Array.FindIndex(_layout, c => ChokyoListColumns.GroupOf(c) == NextGroup);
        // Searches backward from the column just before the first next-race column for the last
        // visible column. For example, if that group starts at 5 and columns 3 and 4 are hidden,
        // the result is 2. The result is -1 when the group is missing, starts at 0, or every
        // earlier column is hidden.
        _nextBoundaryCol = boundary <= 0 ? -1 : Array.FindLastIndex(_columns, boundary - 1, boundary, c => !c.Width.IsHidden);
    }

    private void OnColumnVisibilityChanged(string key)
    {
        // Changes saved under other keys belong to other grids and are ignored.
        if (key != _columnsKey)
            return;

        ApplyColumns();
        Grid.Invalidate();
    }

    public void ChooseVisibleColumns(string note, string title)
        => ColumnVisibility.Choose(_owner, _columnsKey, _layout.Where(c => Array.IndexOf(_alwaysShown, c) < 0).Select(c => (ChokyoListColumns.NameOf(c), ChokyoListColumns.NameOf(c))).ToList(), note, title, ChokyoListColumns.DefaultHiddenNames);

    private ChokyoListItem RowAt(int row)
    {
        // Turns a grid row into an index in Rows. Header rows and rows past the end give null.
        var index = row - Grid.FixedRows;
        return index < 0 || index >= Rows.Count ? null : Rows[index];
    }

    private void DrawCell(GridCellPaintArgs e)
    {
        var edge = e.Col == _nextBoundaryCol;

        if (e.Row == 0)
        {
            var l0 = CellStyle.Aligned(HorizontalAlignment.Center);
            // In row 0, every cell of the group that holds the boundary column gets the line, so
            // it shows along the whole group-name span.
            if (_nextBoundaryCol >= 0 && ChokyoListColumns.GroupOf(_layout[e.Col]) == ChokyoListColumns.GroupOf(_layout[_nextBoundaryCol]))
                l0.RightLine = Theme.GroupLineOnHeader;

            Grid.PaintCell(e, ChokyoListColumns.GroupOf(_layout[e.Col]), l0);
            return;
        }

        if (e.Row == 1)
        {
            var l1 = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            if (edge)
                l1.RightLine = Theme.GroupLineOnHeader;

            // Lets the sort state add its indicator to the caption of the sorted column.
            _sort.PaintHeader(e.Col, ref l1);
            Grid.PaintCell(e, _columns[e.Col].Caption, l1);
            return;
        }

        var style = GridColumns.CellStyleOf(_columns, e.Col);
        if (edge)
            style.RightLine = Theme.GroupLine;

        var item = RowAt(e.Row);
        // Rows outside Rows are painted with empty text but keep the column style.
        Grid.PaintCell(e, item is null ? "" : ChokyoListColumns.Text(_layout[e.Col], item, ref style), style);
    }

    private void Open(int col, int row)
    {
        var item = RowAt(row);
        if (item is null)
            return;

        // An out-of-range column falls back to UmaName, which opens the horse view.
        var c = col >= 0 && col < _layout.Length ? _layout[col] : ChokyoListCol.UmaName;
        if (Array.IndexOf(NextCols, c) >= 0 && item.NextRace is not null)
            _main.ShowEntries(item.NextRace.RaceCode, null);
        else if (c == ChokyoListCol.Chokyoshi && item.Uma is { ChokyoshiCode: not "" } uma)
            _main.ShowChokyoshi(uma.ChokyoshiCode);
        else
            _main.ShowUmaChokyo(item.UmaCode);
    }
}
