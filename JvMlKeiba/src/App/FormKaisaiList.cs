/*
 * Shows one year's race days in a grid, one row per day and course, with that day's main race and
 * its winner, and lets the user narrow the rows to one course. OnLoad and data-change
 * notifications run FillYears and then Reload. Reload fetches the year's days into _all, and
 * ApplyFilter derives _rows from it before the grid repaints. Grid_DrawCell and Open map a grid
 * row to _rows by subtracting one, because row 0 is the header. A double-click or Enter opens the
 * main race's entries, the winning horse, or that day's result list, depending on the column.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>成績開催日選択画面</summary>
public sealed class FormKaisaiList : Form
{
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;

    /// <summary>
    /// The order must match Columns, because grid column indexes are cast to Col in Grid_DrawCell
    /// and compared with Col values in Open and Checks.
    /// </summary>
    private enum Col
    {
        Date, Youbi, Kaisai, RaceName, Jouken, Course, Winner,
    }

    private static readonly GridColumn[] Columns =
    [
        new("日付", ColWidth.Date, AlignCenter),
        new("曜", ColWidth.Full(1), AlignCenter),
        new("開催", ColWidth.Full(8), AlignLeft),
        new("メインレース", ColWidth.Full(20), AlignLeft),
        new("条件", ColWidth.Full(5), AlignLeft),
        new("距離", ColWidth.Text("芝0000"), AlignCenter),
        new("勝ち馬", ColWidth.Full(9), AlignLeft),
    ];

    private readonly FormMain _main;
    private readonly ToolStrip _tool;
    private readonly ToolStripComboBox _place = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "競馬場で絞る" };
    private readonly ToolStripComboBox _year = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "年" };
    private readonly ToolStripButton _prevYear;
    private readonly ToolStripButton _nextYear;
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };

    /// <summary>
    /// When no course is chosen, _rows is the same list instance as _all rather than a copy.
    /// </summary>
    private List<KaisaiDay> _all = [];
    private List<KaisaiDay> _rows = [];
    /// <summary>
    /// Set while FillYears rebuilds the year combo, so the SelectedIndexChanged events it raises do
    /// not start a Reload partway through.
    /// </summary>
    private bool _updating;

    public FormKaisaiList(FormMain main)
    {
        _tool = ToolBars.Create(this);
        _main = main;
        AppIcon.Apply(this);
        Text = "成績開催日選択";
        var toolSize = ToolBars.IconSize(_tool);

        // Index 0 means every course, and index n maps to Place.JraCodes[n-1], which ApplyFilter
        // relies on.
        _place.Items.Add("すべて");
        foreach (var code in Place.JraCodes) _place.Items.Add(new Place(code).ToS());
        _place.SelectedIndex = 0;
        _place.ComboBox.Width = LogicalToDeviceUnits(70);
        _year.ComboBox.Width = LogicalToDeviceUnits(70);
        _prevYear = new ToolStripButton("前の年", ToolIcons.Prev(toolSize)) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = "前の年" };
        _nextYear = new ToolStripButton("次の年", ToolIcons.Next(toolSize)) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = "次の年" };
        // Years are listed newest first, so the previous year sits one index higher and the next
        // year one index lower.
        _prevYear.Click += (_, _) => StepYear(1);
        _nextYear.Click += (_, _) => StepYear(-1);
        // A course change only re-filters the cached _all, while a year change fetches again
        // through Reload.
        _place.SelectedIndexChanged += (_, _) => { if (!_updating) ApplyFilter(); };
        _year.SelectedIndexChanged += (_, _) => { if (!_updating) Reload(); };
        _tool.Items.AddRange(
        [
            new ToolStripLabel("競馬場"), _place,
            new ToolStripSeparator(), _prevYear, _year, new ToolStripLabel("年"), _nextYear,
        ]);

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += Open;
        // The first callback marks only a non-empty winner cell as a horse check target; the
        // second shows the race menu for the main-race column.
        Checks.Attach(_grid,
            (c, r) =>
            {
                var i = r - 1;
                return c == (int)Col.Winner && i >= 0 && i < _rows.Count && _rows[i].WinnerCode != ""
                    ? (CheckKind.Uma, _rows[i].WinnerCode, _rows[i].WinnerName)
                    : null;
            },
            (c, r, location) =>
            {
                if (c != (int)Col.RaceName) return;
                var i = r - 1;
                if (i < 0 || i >= _rows.Count) return;
                if (_rows[i].MainRace is { } race) RaceMenu.ShowRace(_main, _grid, location, race.RaceCode, race);
            });
        // Enter on the current cell acts like a double-click on it.
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Open(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };
        Controls.Add(_grid);
        Controls.Add(_tool);

        // Removed again in OnFormClosed, so a closed form stops reloading.
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // FillYears must run first, since Reload reads the selected year from the combo.
        FillYears();
        Reload();

        var frameWidth = Width - ClientSize.Width;
        var frameHeight = Height - ClientSize.Height;
        // The height leaves room for the toolbar plus 31 grid rows, and the width adds the
        // vertical scrollbar and the window frame to the grid's width.
        _main.FitChild(this,
            _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + frameWidth + 4,
            _tool.Height + _grid.RowHeight * 31 + frameHeight, true);
        ActiveControl = _grid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        if (!_main.Services.DataStore.LastChange.OtherChanged) return;
        FillYears();
        Reload();
    }

    private void FillYears()
    {
        var (minYear, maxYear) = _main.Services.KaisaiList.GetYearRange();
        // The earlier year stays selected if it is still in range, otherwise the newest year is
        // selected; for example, a 2023 selection survives a new range of 2019 to 2024.
        var keep = _year.SelectedItem;
        _updating = true;
        _year.Items.Clear();
        for (var y = maxYear; y >= minYear; y--) _year.Items.Add(y);
        _year.SelectedItem = keep is not null && _year.Items.Contains(keep) ? keep : _year.Items[0];
        _updating = false;
    }

    private void StepYear(int step)
    {
        // With items [2024, 2023, 2022] and 2023 at index 1, StepYear(1) selects index 2 (2022);
        // steps past either end are ignored.
        var next = _year.SelectedIndex + step;
        if (next >= 0 && next < _year.Items.Count) _year.SelectedIndex = next;
    }

    private void Reload()
    {
        // The finally block restores the cursor even if BuildByYear throws.
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            _all = _year.SelectedItem is int y ? _main.Services.KaisaiList.BuildByYear(y) : [];
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }

        // "Previous" is disabled on the oldest (last) year and "next" on the newest (first).
        _prevYear.Enabled = _year.SelectedIndex < _year.Items.Count - 1;
        _nextYear.Enabled = _year.SelectedIndex > 0;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // For example, combo index 3 selects Place.JraCodes[2].
        string? placeCode = _place.SelectedIndex > 0 ? Place.JraCodes[_place.SelectedIndex - 1] : null;
        _rows = placeCode is null ? _all : _all.Where(d => d.Place.Code == placeCode).ToList();
        // One extra row for the header, and at least one body row so an empty year still has a row
        // for the "no meetings" message.
        _grid.RowCount = Math.Max(_rows.Count, 1) + 1;
        _grid.Invalidate();
        Text = WindowTitle.Of("成績開催日選択", $"{_year.SelectedItem}年"
            + (placeCode is null ? "" : " " + new Place(placeCode).ToS()));
    }

    private void Open(int col, int row)
    {
        var i = row - 1;
        if (i < 0 || i >= _rows.Count) return;
        var day = _rows[i];
        // Any column other than the race name and a non-empty winner opens the result list for
        // that day and course, including a winner cell whose code is empty.
        if (col == (int)Col.RaceName)
        {
            _main.ShowEntries(day.MainRace.RaceCode, "結果");
            return;
        }
        if (col == (int)Col.Winner && day.WinnerCode != "")
        {
            _main.ShowUma(day.WinnerCode, day.MainRace.RaceCode);
            return;
        }
        _main.ShowRaceResultList(day.RaceDate, day.Place.Code);
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_grid, e, Columns);
            return;
        }
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        var index = e.Row - 1;
        var text = "";
        // The only body row beyond _rows is the single placeholder row shown when _rows is empty.
        if (index < _rows.Count)
        {
            var day = _rows[index];
            var race = day.MainRace;
            switch ((Col)e.Col)
            {
                case Col.Date:
                    CellColors.PaintYoubi(ref style, day.RaceDate);
                    text = RaceHistoryColumns.FormatDate(day.RaceDate);
                    break;
                case Col.Youbi:
                    CellColors.PaintYoubi(ref style, day.RaceDate);
                    text = Youbi.Of(day.RaceDate);
                    break;
                case Col.Kaisai:
                    text = day.KaisaiName;
                    break;
                case Col.RaceName:
                    text = race.RaceNameFull != "" ? race.RaceNameFull : race.RaceName;
                    style.Bold = race.Joken.IsG1;
                    break;
                case Col.Jouken:
                    text = race.Joken.ToS();
                    CellColors.PaintG1Jouken(ref style, race.Joken);
                    break;
                case Col.Course:
                    CellColors.PaintTrack(ref style, race.Track);
                    text = race.Course;
                    break;
                // Reached for the Winner column, which is coloured by whether the winner is in the
                // check list.
                default:
                    CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Uma, day.WinnerCode));
                    text = day.WinnerName;
                    break;
            }
        }
        else if (index == 0 && e.Col == (int)Col.Kaisai)
        {
            text = "開催がありません";
            CellColors.PaintDim(ref style, true);
        }
        _grid.PaintCell(e, text, style);
    }
}
