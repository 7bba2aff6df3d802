/*
 * Shows, for one race date, each trainer in a grid: three basic columns, twelve race columns per
 * venue, then the stats columns. `Reload` fetches the trainer list from the race-day service and
 * rebuilds the columns and header spans. It clears the sort when the venue set changes, then
 * `ApplySort` fills `_rows`, the sorted rows the grid shows. Drawing, clicks, menus and tooltips
 * map a grid column back to a venue and race number through `RaceOf`, and a grid row to a sorted
 * row through `RowAt`. `_list`, `_rows` and `_columns` must stay in step, so `BuildColumns` runs
 * before `ApplySort` and before any painting relies on the new layout.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>本日の調教師の一覧。開催場ごとの 12R 列と成績を並べる。</summary>
public sealed class FormChokyoshiList : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left, AlignCenter = HorizontalAlignment.Center;

    /// <summary>基本列数（調教師/R/頭）。レース列は開催場 × 12R。</summary>
    private const int BasicCols = 3, RaceNumbers = 12;

    private readonly FormMain _main;
    private readonly RaceDateBar _dateBar;
    /// <summary>
    /// Row 0 holds the group titles and row 1 the column captions, so data rows start at grid row
    /// 2; `RowAt` and `ApplySort` both depend on `FixedRows` being 2.
    /// </summary>
    private readonly OddsGrid _grid = new()
    {
        Dock = DockStyle.Fill,
        FixedRows = 2,
        FixedCols = 1,
        FixedColsAsHeader = false,
    };
    private readonly GridSortState<ChokyoshiListRow> _sort = new();

    /// <summary>
    /// Null until the first `Reload`; members that use `_list!` assume `OnLoad` has already run
    /// `Reload`.
    /// </summary>
    private ChokyoshiList? _list;
    /// <summary>
    /// The sorted copy of `_list.Rows` that `RowAt`, painting and the Excel export read.
    /// </summary>
    private List<ChokyoshiListRow> _rows = [];

    /// <summary>現在の列組の開催場キー。変わったら並び替えを解除する。</summary>
    private string _columnPlaces = "";

    /// <summary>いま列見出しに積んでいる列の並び（基本3列＋場数×12R＋成績）。<see cref="BuildColumns"/> が作る。</summary>
    private GridColumn[] _columns = BasicColumns;

    public FormChokyoshiList(FormMain main, string raceDate)
    {
        _main = main;
        AppIcon.Apply(this);

        _dateBar = new RaceDateBar(main, raceDate, null, "開催日");
        _dateBar.DateChanged += Reload;
        _dateBar.AddExport("表示している一覧をファイルに保存します",
        [
            ("Excel", true, SaveExcel),
            ("CSV", false, () => GridExport.Save(this, _main, false, "本日の調教師", ExportCondition(),
                "本日の調教師_" + RaceDate, [("本日の調教師", _grid)])),
        ]);

        _grid.DrawCell += Grid_DrawCell;
        _grid.HeaderClicked += (col, row) =>
        {
            // Only clicks on the caption row sort; the trainer-name column and columns past the
            // end have no key and are ignored.
            if (row != 1 || SortKeyOf(col) is not { } key)
                return;
            _sort.Click(col, key);
            ApplySort();
        };
        _grid.CellDoubleClicked += OpenCell;
        _grid.CellRightClicked += (col, r, location) =>
        {
            // The trainer-name column gets the check menu; a race cell gets the race menu only
            // when that trainer has an entry in that race.
            if (col == 0 && RowAt(r) is { } manager)
            {
                Checks.ShowMenu(_grid, location, CheckKind.Chokyoshi, manager.ChokyoshiCode, manager.ChokyoshiName);
                return;
            }

            if (IsRaceCol(col) && RowAt(r) is { } row && RaceOf(col) is (var place, var raceNumber)
                && row.FindEntry(place, raceNumber) is { } entry)
                RaceMenu.ShowRace(_main, _grid, location, entry.RaceCode, null);
        };
        _grid.CellNoteToolTip = (col, r) => col == 0 && RowAt(r) is { } manager
            ? Checks.ToolTipOf(CheckKind.Chokyoshi, manager.ChokyoshiCode)
            : null;
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            OpenCell(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };

        Controls.Add(_grid);
        Controls.Add(_dateBar);
    }

    public string RaceDate => _dateBar.RaceDate;

    /// <summary>レース列の総数（開催場数 × 12R）。開催場が無いあいだは 0。</summary>
    private int RaceCols => RaceNumbers * (_list?.Places.Count ?? 0);

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();
        // Width adds the vertical scrollbar, the window frame (Width minus ClientSize.Width) and 4
        // pixels to the grid width; height allows one row beyond RowCount plus 100 pixels.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4,
            _grid.RowHeight * (_grid.RowCount + 1) + 100, true);
    }

    public void Reload()
    {
        UseWaitCursor = true;
        try
        {
            var model = _main.Services.RaceDayList;
            var rows = model.BuildChokyoshiList(RaceDate);
            _list = rows;
            Text = WindowTitle.Of("本日の調教師", RaceHistoryColumns.FormatDate(RaceDate));

            // The entry-list-only message wins over the no-races message, so a date with only the
            // entry list never shows the no-races text.
            var empty = rows.IsEntryListOnly ? "枠順がまだ確定していません（出走馬名表）。出馬表を取得すると表示します"
                : rows.Rows.Count == 0 ? EmptyTexts.NoRaces(_main) : "この競馬場で管理馬が出走する調教師はいません";
            _grid.EmptyText = empty;
            // The status line shows the trainer count only when there are rows and the list is not
            // entry-list-only.
            _dateBar.SetStatus(rows.IsEntryListOnly || rows.Rows.Count == 0 ? empty : $"{rows.Rows.Count:0} 人");

            BuildColumns();
            // 開催場の組が変わると列の意味も変わるので、並び替えを解除する。
            var placeKey = string.Join(",", rows.Places);
            if (placeKey != _columnPlaces) _sort.Reset();
            _columnPlaces = placeKey;
            ApplySort();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>列は 調教師/R/頭 → 開催場ごとの 12R → 成績。開催場ごとの列は上段の見出しで括る。</summary>
    private void BuildColumns()
    {
        // Copies the shared static `BasicColumns` into a new list, so adding race and stats
        // columns never changes that array.
        List<GridColumn> columns = [.. BasicColumns];
        foreach (var place in _list!.Places)
            for (var r = 1; r <= RaceNumbers; r++)
                columns.Add(new GridColumn(r.ToString(System.Globalization.CultureInfo.InvariantCulture), 2, AlignCenter));
        columns.AddRange(AnalyticsStatsColumns.All);
        _columns = [.. columns];

        GridColumns.Apply(_grid, _columns);
        int[] spans = new int[_columns.Length];
        // Spans for two venues: index 0 spans 3, index 3 spans 12, index 15 spans 12, and the
        // stats groups begin at 27.
        spans[0] = BasicCols;
        for (var p = 0; p < _list.Places.Count; p++)
            spans[BasicCols + p * RaceNumbers] = RaceNumbers;
        AnalyticsStatsColumns.SetSpans(spans, BasicCols + RaceCols);
        _grid.SetHeaderSpans(spans, 0);
    }

    /// <summary>保存するファイルに書く条件（一覧名と開催日）。</summary>
    private string[] ExportCondition() =>
    [
        "本日の調教師",
        RaceHistoryColumns.FormatDate(RaceDate),
    ];

    private void SaveExcel()
    {
        if (_rows.Count == 0)
        {
            _dateBar.SetStatus("保存する行がありません");
            return;
        }
        // The status line reports a saved path only when `ExcelSave.Run` returns one.
        if (ExcelSave.Run(this, "本日の調教師を保存", "本日の調教師_" + RaceDate + ".xlsx", @file =>
                _main.Services.RaceDayList.SaveChokyoshiExcel(@file, _rows, _list!.Places, ExportCondition())) is { } saved)
            _main.SetStatus(saved + " に保存しました");
    }

    private void ApplySort()
    {
        // `_rows` is rebuilt from `_list.Rows` on every call, and RowCount adds the two fixed
        // header rows.
        _rows = _sort.Apply(_list!.Rows);
        _grid.RowCount = _rows.Count + 2;
        _grid.Invalidate();
    }

    /// <summary>
    /// 並び替えのキー。調教師名の列は並び替えない。ランク・R数・レース列（頭数）・成績を降順基準で並べる。
    /// </summary>
    private IGridSortKey<ChokyoshiListRow>? SortKeyOf(int col) => col switch
    {
        0 => null,
        1 => GridSortKey<ChokyoshiListRow>.Desc(r => -r.ChokyoshiRank!.Value),
        2 => GridSortKey<ChokyoshiListRow>.Desc(r => r.RaceCount),
        _ when IsRaceCol(col) && RaceOf(col) is (var place, var raceNumber)
            => GridSortKey<ChokyoshiListRow>.Desc(r => r.FindEntry(place, raceNumber)?.UmaCount),
        _ when col - BasicCols - RaceCols is var i and >= 0 && i < AnalyticsStatsColumns.Count
            => GridSortKey<ChokyoshiListRow>.Desc(r => AnalyticsStatsColumns.SortValue(r.Stats, i)),
        _ => null,
    };

    private ChokyoshiListRow? RowAt(int gridRow)
    {
        // Grid row 2 maps to index 0; header rows and rows past the data give null.
        var index = gridRow - _grid.FixedRows;
        return index < 0 || index >= _rows.Count ? null : _rows[index];
    }

    /// <summary>
    /// With no venues `RaceCols` is 0, so no column counts as a race column.
    /// </summary>
    private bool IsRaceCol(int col) => col >= BasicCols && col < BasicCols + RaceCols;

    /// <summary>レース列の列番号から （開催場, レース番 1〜12）。</summary>
    private (string place, int raceNumber) RaceOf(int col) => (_list!.Places[(col - BasicCols) / RaceNumbers],
        (col - BasicCols) % RaceNumbers + 1);

    /// <summary>調教師の列は調教師画面を、レース列は出馬表を開く。</summary>
    private void OpenCell(int col, int gridRow)
    {
        if (RowAt(gridRow) is not { } pair)
            return;

        if (col == 0)
        {
            _main.ShowChokyoshi(pair.ChokyoshiCode);
            return;
        }
        // With `BasicCols` 3, column 17 gives (17-3)/12 = 1, the second venue, and (17-3)%12+1 =
        // 3, race 3; nothing opens if the trainer has no entry there.
        if (IsRaceCol(col) && RaceOf(col) is (var place, var raceNumber) && pair.FindEntry(place, raceNumber) is { } entry)
            _main.ShowEntries(entry.RaceCode);
    }

    /// <summary>上段の見出し（基本・開催場・成績の組）→ 列見出し → 各行の順で描く。</summary>
    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // Skips cells beyond the current column layout, which the grid may still ask for before
        // `BuildColumns` has caught up.
        if (e.Col >= _columns.Length)
            return;
        if (e.Row == 0)
        {
            // Basic columns share one title, race columns take their venue's display name, and the
            // rest take the stats group title by offset.
            var group = e.Col < BasicCols ? "基本"
                : IsRaceCol(e.Col) ? new Place(RaceOf(e.Col).place).ToS()
                : AnalyticsStatsColumns.GroupTitle(e.Col - BasicCols - RaceCols);
            _grid.PaintCell(e, group, CellStyle.Aligned(AlignCenter));
            return;
        }
        if (e.Row == 1)
        {
            var headerStyle = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            // The sort state marks the sorted column in the header style before it is painted.
            _sort.PaintHeader(e.Col, ref headerStyle);
            _grid.PaintCell(e, _columns[e.Col].Caption, headerStyle);
            return;
        }

        var style = GridColumns.CellStyleOf(_columns, e.Col);
        // Grid rows past `_rows` are painted blank with the column's style.
        _grid.PaintCell(e, RowAt(e.Row) is { } pair ? CellText(pair, e.Col, ref style) : "", style);
    }

    private string CellText(ChokyoshiListRow row, int col, ref CellStyle style)
    {
        switch (col)
        {
            case 0:
                // The cell colour reflects the user's check on this trainer, if any.
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Chokyoshi, row.ChokyoshiCode));
                return row.ChokyoshiName;
            case 1:
                style.Bold = true;
                // The rank value is used with `!`, so every row shown is assumed to have a rank.
                CellColors.PaintRank(ref style, Rank.OfLetterRank(row.ChokyoshiRank!.Value));
                return row.ChokyoshiRank.ToS();
            case 2:
                style.Bold = true;
                return row.RaceCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Race cells show the entry's `Mark`, or nothing when the trainer has no entry in that
            // race; other columns fall through to the stats text, offset past the race columns.
            default:
                // 出走しないレースは空欄。
                if (IsRaceCol(col) && RaceOf(col) is (var place, var raceNumber))
                    return row.FindEntry(place, raceNumber)?.Mark ?? "";
                // 成績
                return AnalyticsStatsColumns.Text(row.Stats, col - BasicCols - RaceCols, ref style);
        }
    }

    /// <summary>
    /// Static so the instance field `_columns` can start from it before `Reload` runs.
    /// </summary>
    private static readonly GridColumn[] BasicColumns =
    [
        new GridColumn("調教師", ColWidth.Full(4), AlignLeft),
        new GridColumn("R", 1, AlignCenter),
        new GridColumn("頭", 2, AlignCenter),
    ];
}
