/*
 * Shows race runners in an OddsGrid with two header rows: visible race-history columns on the
 * left, and on the right the visible columns of each named group. ApplyColumns works out which
 * columns are hidden for ColumnsKey, then rebuilds the column arrays, group titles and header
 * spans that DrawCell and the event handlers read, so it must run before the first paint. Grid row
 * r shows data row r − HeaderRows from the list last passed to Reload. Left cells get their text
 * from RaceHistoryColumns.Text; right cells get it from the RightText delegate, which is given the
 * column's item number.
 */
using System.Drawing;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>出走行を並べるタブの表示。左に過去走の列、右に郡ごとの列を置き、列見出しを2段にする</summary>
internal sealed class RaceRowsTab
{
    /// <summary>見出しの行数。下段が列の名前、上段は左側に「出走」・右側に郡の名前</summary>
    const int HeaderRows = 2;

    const HorizontalAlignment Center = HorizontalAlignment.Center;

    readonly RaceHistoryCol[] _allLeft;
    readonly (string Name, GridColumn[] Columns)[] _groups;
    readonly RightText _text;
    bool _fixedLeft;
    string? _columnsKey;
    RaceHistoryCol[] _left;
    GridColumn[] _columns;
    string[] _titles;
    /// <summary>
    /// For each visible right column, the position of its group in _titles, so the top header can
    /// find the group's name.
    /// </summary>
    int[] _groupOf;
    /// <summary>
    /// For each visible right column, its running index across all groups, hidden columns included;
    /// this is the item number passed to RightText. Example: if group A has 2 columns and group B
    /// has 1, and A's second column is hidden, this is [0, 2] and _groupOf is [0, 1].
    /// </summary>
    int[] _rightItems;
    IReadOnlyList<RaceUma> _rows = Array.Empty<RaceUma>();

    /// <summary>最初のデータ行</summary>
    public const int FirstDataRow = HeaderRows;

    /// <summary>右の列のセルの文字。項目の番号を受け、見た目は style で変える</summary>
    public delegate string RightText(RaceUma h, int item, ref CellStyle style);

    public RaceRowsTab(OddsGrid grid, RaceHistoryCol[] left, (string Name, GridColumn[] Columns)[] groups,
        RightText text, Action<RaceUma>? activateRight, Action<RaceHistoryCol?, int> openLeft)
    {
        Grid = grid;
        _allLeft = left;
        _groups = groups;
        _text = text;
        grid.FixedRows = HeaderRows;
        // ApplyColumns fills _left, _columns and the lookup arrays before the handlers below can
        // read them.
        ApplyColumns();
        grid.DrawCell += DrawCell;
        grid.CellDoubleClicked += Activate;
        // A note tooltip is shown only over left columns on data rows.
        grid.CellNoteToolTip = (col, row) => col >= 0 && col < _left.Length
            && row - HeaderRows >= 0 && row - HeaderRows < _rows.Count
            ? Checks.ToolTipOf(_left[col], _rows[row - HeaderRows]) : null;
        grid.CellRightClicked += (col, row, location) =>
        {
            int i = row - HeaderRows;
            // If activateRight is given, right clicks on right columns are ignored. Otherwise they
            // raise LeftRightClicked with a null column.
            if (i < 0 || i >= _rows.Count || col < 0 || activateRight != null && col >= _left.Length) return;
            LeftRightClicked?.Invoke(col >= _left.Length ? null : _left[col], i, location);
        };
        grid.HeaderClicked += (col, row) =>
        {
            // Only the lower header row over a left column raises HeaderClicked; the upper row is
            // a spanned title.
            if (row == 1 && col >= 0 && col < _left.Length) HeaderClicked?.Invoke(_left[col]);
        };
        grid.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Enter on the current cell acts like a double-click. Marking it handled stops the
            // grid from also handling the key.
            Activate(grid.CurrentCol, grid.CurrentRow);
            e.Handled = true;
        };

        void Activate(int col, int row)
        {
            int i = row - HeaderRows;
            if (i < 0 || i >= _rows.Count) return;
            // Right columns go to activateRight when it is set. Otherwise openLeft is called, with
            // a null column for any column that is not a left column.
            if (activateRight != null && col >= _left.Length) { activateRight(_rows[i]); return; }
            openLeft(col >= 0 && col < _left.Length ? _left[col] : null, i);
        }
    }

    public OddsGrid Grid { get; }

    public int GridWidth => Grid.GetGridWidth();

    /// <summary>先頭を左の見出しの列の数にして固定するか</summary>
    public bool FixedLeft
    {
        set
        {
            _fixedLeft = value;
            // The frozen columns are exactly the left columns still visible.
            Grid.FixedCols = value ? _left.Length : 0;
            Grid.FixedColsAsHeader = false;
        }
    }

    /// <summary>表示する列を決めるキー</summary>
    public string? ColumnsKey
    {
        get => _columnsKey;
        set
        {
            _columnsKey = value;
            ApplyColumns();
        }
    }

    /// <summary>隠す列を省いて列と見出しの結合を決め直す</summary>
    public void ApplyColumns()
    {
        // A null ColumnsKey hides nothing.
        var hidden = new HashSet<string>(
            _columnsKey == null ? Array.Empty<string>() : ColumnVisibility.Hidden(_columnsKey),
            StringComparer.Ordinal);
        _left = RaceHistoryColumns.Visible(_allLeft, hidden);
        var cells = new List<(int, int, GridColumn)>();
        int left = 0;
        for (int g = 0; g < _groups.Length; g++)
            foreach (var c in _groups[g].Columns)
            {
                // The counter advances even for hidden columns, so each column keeps the same item
                // number whether or not others are hidden.
                if (!hidden.Contains(RightName(g, c))) cells.Add((left, g, c));
                left++;
            }

        // Distinct keeps first-seen order, so a group whose columns are all hidden gets no title.
        int[] groups = cells.Select(r => r.Item2).Distinct().ToArray();
        _titles = groups.Select(g => _groups[g].Name).ToArray();
        _groupOf = cells.Select(r => Array.IndexOf(groups, r.Item2)).ToArray();
        _rightItems = cells.Select(r => r.Item1).ToArray();
        _columns = _left.Select(RaceHistoryColumns.Of).Concat(cells.Select(r => r.Item3)).ToArray();
        GridColumns.Apply(Grid, _columns);
        var spans = new int[_columns.Length];
        // The first left column spans all left columns under the "出走" title.
        if (_left.Length > 0) spans[0] = _left.Length;
        for (int i = 0; i < cells.Count; i++)
            if (i == 0 || _groupOf[i] != _groupOf[i - 1])
                spans[_left.Length + i] = _groupOf.Count(x => x == _groupOf[i]);
        Grid.SetHeaderSpans(spans, 0);
        // The number of left columns may have changed, so the frozen count is applied again.
        if (_fixedLeft) FixedLeft = true;
        Grid.Invalidate();
    }

    /// <summary>
    /// ApplyColumns and ChooseVisible both build the hidden-column key this way, so the two must
    /// stay the same.
    /// </summary>
    string RightName(int group, GridColumn column) => _groups[group].Name + "/" + column.Caption;

    /// <summary>この表に出す列を選び直す</summary>
    public bool ChooseVisible(IWin32Window owner, string tabTitle)
    {
        var all = RaceHistoryColumns.Choices(_allLeft).ToList();
        // With only one right column in total, its caption is shown without the group name.
        bool single = _groups.Sum(g => g.Columns.Length) == 1;
        for (int g = 0; g < _groups.Length; g++)
            foreach (var c in _groups[g].Columns)
                all.Add((RightName(g, c),
                    single ? c.Caption : $"{c.Caption}（{_groups[g].Name}）"));
        return ColumnVisibility.Choose(owner, _columnsKey!, all,
            RaceHistoryColumns.AlwaysShownNote(_allLeft), tabTitle);
    }

    /// <summary>右の列に出すツールチップ。行の馬から文字を返す関数を受ける</summary>
    public Func<RaceUma, string?>? RightToolTip
    {
        set => Grid.CellToolTip = value == null ? null : (col, row) =>
        {
            int i = row - HeaderRows;
            // Returns null for left columns and header rows.
            return col < _left.Length || i < 0 || i >= _rows.Count ? null : value(_rows[i]);
        };
    }

    public void Reload(IReadOnlyList<RaceUma> rows)
    {
        _rows = rows;
        // The header rows are counted in the grid's row total.
        Grid.RowCount = rows.Count + HeaderRows;
        Grid.Invalidate();
    }

    /// <summary>行は変えずに描き直す</summary>
    public void Repaint() => Grid.Invalidate();

    void DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            // Only column 0 carries the left title; the other left cells sit under its span.
            string top = e.Col == 0 ? "出走"
                : e.Col >= _left.Length ? _titles[_groupOf[e.Col - _left.Length]] : "";
            Grid.PaintCell(e, top, CellStyle.Aligned(Center));
            return;
        }
        if (e.Row == 1)
        {
            var style = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            // Sort may change the header style, for example to mark the sorted column.
            if (e.Col < _left.Length) Sort?.PaintHeader(_left[e.Col], ref style);
            Grid.PaintCell(e, _columns[e.Col].Caption, style);
            return;
        }
        var cellStyle = GridColumns.CellStyleOf(_columns, e.Col);
        int row = e.Row - HeaderRows;
        string text = "";
        // Rows past the end of the data list are painted with empty text.
        if (row < _rows.Count)
            text = e.Col < _left.Length
                ? RaceHistoryColumns.Text(_left[e.Col], _rows[row], ref cellStyle, CurrentRace?.Invoke())
                : _text(_rows[row], _rightItems[e.Col - _left.Length], ref cellStyle);
        Grid.PaintCell(e, text, cellStyle);
    }

    /// <summary>
    /// This must be assigned before the header row is painted, because DrawCell calls it without a
    /// null check.
    /// </summary>
    public RaceHistorySort Sort { get; set; } = null!;
    public Func<Race>? CurrentRace { get; set; }

    public event Action<RaceHistoryCol>? HeaderClicked;
    public event Action<RaceHistoryCol?, int, Point>? LeftRightClicked;
}
