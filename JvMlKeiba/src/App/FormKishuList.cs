/*
 * Shows the jockeys riding on one race day, with each jockey's rank, race count, main racecourse,
 * a mark and result per race number, and analytics stats. Reload fetches a KishuList for the date
 * bar's date, rebuilds the racecourse filter and then calls ApplySort. ApplySort filters the
 * list's rows by the selected course, sorts them with the clicked header's key into _rows, and
 * resizes the grid. The grid paints from _rows through RowAt, offset by the two header rows.
 * Double-click, Enter and right-click read the same offset to open the jockey, a race's entries,
 * or a menu.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>本日の騎手。騎手ごとのランクと、その日の各レースでの成績・印を並べる。</summary>
public sealed class FormKishuList : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    /// <summary>基本（騎手・R・頭・場）の列数。</summary>
    private const int BasicCols = 4;

    /// <summary>レース列の数（1R〜12R）。</summary>
    private const int RaceCols = 12;

    /// <summary>
    /// Column layout: 0–3 are the basic columns, 4–15 are races 1–12, and the stats columns start
    /// at 16. A race column maps to race number col - BasicCols + 1, so column 7 is race 4.
    /// </summary>
    private static readonly GridColumn[] Columns =
        new[] { new GridColumn("騎手", ColWidth.Full(4), AlignLeft), new GridColumn("R", 1, AlignCenter), new GridColumn("頭", 2, AlignCenter),
            new GridColumn("場", ColWidth.Full(2), AlignCenter)
        }
            .Concat(Enumerable.Range(1, RaceCols).Select(n => new GridColumn(n.ToString(CultureInfo.InvariantCulture), ColWidth.Full(1), AlignCenter)))
            .Concat(AnalyticsStatsColumns.All)
            .ToArray();

    private readonly FormMain _main;
    private readonly RaceDateBar _dateBar;
    /// <summary>
    /// Row 0 holds the group titles and row 1 the captions. The one fixed column keeps the jockey
    /// name in view while scrolling.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 2, FixedCols = 1, FixedColsAsHeader = false };
    private readonly GridSortState<KishuListRow> _sort = new();
    private readonly ComboBox _placeFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Set while FillPlaces rebuilds the combo, so that clearing it and restoring the selection do
    /// not run ApplySort on a half-built list. Reload calls ApplySort itself afterwards.
    /// </summary>
    private bool _fillingPlaces;
    /// <summary>
    /// Combo index i + 1 maps to _placeCodes[i], because index 0 is "すべて".
    /// </summary>
    private List<string> _placeCodes = [];

    private KishuList? _list;
    /// <summary>
    /// The filtered, sorted rows now on screen. RowAt, OpenCell and SaveExcel all read this list,
    /// not _list.
    /// </summary>
    private List<KishuListRow> _rows = [];

    public FormKishuList(FormMain main, string raceDate)
    {
        _main = main;
        AppIcon.Apply(this);
        _dateBar = new RaceDateBar(main, raceDate, null, "開催日");
        _dateBar.DateChanged += Reload;
        // Wide enough for the longest fixed item plus the drop-down button and some padding.
        _placeFilter.Width = TextRenderer.MeasureText("すべて", _placeFilter.Font).Width + SystemInformation.VerticalScrollBarWidth + 16;
        _placeFilter.SelectedIndexChanged += (_, _) => { if (!_fillingPlaces) ApplySort(); };
        _dateBar.AddItems(new ToolStripLabel("競馬場"),
            new ToolStripControlHost(_placeFilter) { Margin = new Padding(2, 1, 2, 1) });
        // The CSV file name is the date plus the course name when a course is selected, and it
        // saves the grid as drawn.
        _dateBar.AddExport("表示している一覧をファイルに保存します",
            ("Excel", true, SaveExcel),
            ("CSV", false, () => GridExport.Save(this, _main, false, "本日の騎手", ExportCondition(), "本日の騎手_" + RaceDate + (SelectedPlace is { } c ? "_" + new Place(c).ToS() : ""), ("本日の騎手", _grid))));

        GridColumns.Apply(_grid, Columns);
        // Group header spans for row 0: four columns from 0, twelve from BasicCols, and the stats
        // groups from column 16. All other entries stay 0.
        var spans = new int[Columns.Length]; spans[0] = BasicCols; spans[BasicCols] = RaceCols; AnalyticsStatsColumns.SetSpans(spans, BasicCols + RaceCols);
        _grid.SetHeaderSpans(spans, 0);
        _grid.DrawCell += Grid_DrawCell;
        // Only the caption row sorts. Clicks on the group row, and on columns whose key is null
        // (the jockey name), do nothing.
        _grid.HeaderClicked += (col, row) => { if (row != 1) return; if (SortKeyOf(col) is { } key) { _sort.Click(col, key); ApplySort(); } };
        _grid.CellDoubleClicked += OpenCell;
        _grid.CellRightClicked += (col, r, location) =>
        {
            if (col == 0 && RowAt(r) is { } row) { Checks.ShowMenu(_grid, location, CheckKind.Kishu, row.KishuCode, row.KishuName); return; }
            // The race menu appears only if this jockey rides in that race number.
            if (IsRaceCol(col) && RowAt(r)?.FindEntry(col - BasicCols + 1) is { } entry) RaceMenu.ShowRace(_main, _grid, location, entry.RaceCode, null);
        };
        _grid.CellNoteToolTip = (col, r) => col == 0 && RowAt(r) is { } row ? Checks.ToolTipOf(CheckKind.Kishu, row.KishuCode) : null;
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { OpenCell(_grid.CurrentCol, _grid.CurrentRow); e.Handled = true; } };
        Controls.Add(_grid);
        Controls.Add(_dateBar);
    }

    public string RaceDate => _dateBar.RaceDate;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();

        // Sized after Reload so that the grid's width and RowCount reflect the loaded rows.
        _main.FitChild(this,
            _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4,
            _grid.RowHeight * (_grid.RowCount + 1) + 100);
    }

    public void Reload()
    {
        UseWaitCursor = true;
        try
        {
            _list = _main.Services.RaceDayList.BuildKishuList(RaceDate);
            Text = WindowTitle.Of("本日の騎手", RaceHistoryColumns.FormatDate(RaceDate));
            FillPlaces();
            ApplySort();
        }
        finally { UseWaitCursor = false; }
    }

    private List<string> ExportCondition()
    {
        var c = new List<string> { "本日の騎手", RaceHistoryColumns.FormatDate(RaceDate) };
        if (SelectedPlace is { } p) c.Add("競馬場＝" + new Place(p).ToS());
        return c;
    }

    private void SaveExcel()
    {
        // With nothing to save, only the status bar reports it and no dialog opens.
        if (_rows.Count == 0) { _dateBar.SetStatus("保存する行がありません"); return; }
        var placeTail = SelectedPlace is { } c ? "_" + new Place(c).ToS() : "";
        if (ExcelSave.Run(this, "本日の騎手を保存", "本日の騎手_" + RaceDate + placeTail + ".xlsx",
                f => _main.Services.RaceDayList.SaveKishuExcel(f, _rows, ExportCondition())) is { } saved)
            _main.SetStatus(saved + " に保存しました");
    }

    /// <summary>いま乗る騎手がいる競馬場の絞り込みを組み直す（先頭は「すべて」）。選択は、消えた場を外して引き継ぐ。</summary>
    private void FillPlaces()
    {
        var current = SelectedPlace;
        // Distinct non-null main courses, sorted ordinally. The ! is sound because nulls are
        // filtered out.
        _placeCodes = _list!.Rows.Select(r => r.MainPlace).Where(p => p is not null).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList()!;

        _fillingPlaces = true;
        try
        {
            _placeFilter.Items.Clear();
            _placeFilter.Items.Add("すべて");
            foreach (var code in _placeCodes) _placeFilter.Items.Add(new Place(code).ToS());
            // IndexOf gives -1 when the previous selection is null or no longer present, so + 1
            // falls back to 0 ("すべて"). A kept course at index 2 becomes SelectedIndex 3.
            _placeFilter.SelectedIndex = _placeCodes.IndexOf(current!) + 1;
        }
        finally { _fillingPlaces = false; }
    }

    /// <summary>絞り込みで選んでいる競馬場（未選択は null）。コンボの先頭（すべて）は 0 なのでずらす。</summary>
    private string? SelectedPlace => _placeFilter.SelectedIndex is >= 1 and var i && i <= _placeCodes.Count ? _placeCodes[i - 1] : null;

    private void ApplySort()
    {
        var place = SelectedPlace;
        // Without a filter the list's own rows are passed to the sort unfiltered.
        var source = place is null ? _list!.Rows : _list!.Rows.Where(r => r.MainPlace == place).ToList();
        _rows = _sort.Apply(source);

        // Empty-grid message, checked in order: entries not yet fixed, then no rows for the day at
        // all, and otherwise the course filter removed every row.
        var treater = _list!.IsEntryListOnly ? "枠順がまだ確定していません（出走馬名表）。出馬表を取得すると表示します"
            : _list.Rows.Count == 0 ? EmptyTexts.NoRaces(_main)
            : "この競馬場で乗る騎手はいません";
        _grid.EmptyText = treater;
        // Plus two for the header rows.
        _grid.RowCount = _rows.Count + 2;
        _grid.Invalidate();
        // With a filter the status shows shown over total, for example 8 / 40 人.
        _dateBar.SetStatus(_list.IsEntryListOnly || _list.Rows.Count == 0 ? treater
            : place is null ? $"{_list.Rows.Count:0} 人"
            : $"{_rows.Count:0} / {_list.Rows.Count:0} 人");
    }

    /// <summary>列の見出しクリックで並び替えるキー。騎手名の列は並び替えを持たない（null）。</summary>
    internal static IGridSortKey<KishuListRow>? SortKeyOf(int col) => col switch
    {
        0 => null,                                                               // 騎手名
        1 => GridSortKey<KishuListRow>.Desc(r => -(double)r.KishuRank.Value),    // R
        2 => GridSortKey<KishuListRow>.Desc(r => r.RaceCount),                   // 頭
        3 => GridSortKey<KishuListRow>.Asc(r => r.MainPlace is { } p && int.TryParse(p, CultureInfo.InvariantCulture, out var n) ? n : null),
        _ when IsRaceCol(col) => GridSortKey<KishuListRow>.Asc(r =>              // R列のレース
        {
            var e = r.FindEntry(col - BasicCols + 1);
            // The finish position is the sort value. A non-positive value becomes 99, so it
            // follows every real finish, and no entry gives null: 1st → 1, 3rd → 3, 0 → 99.
            return e is null ? null : e.ChakujunValue > 0 ? (double)e.ChakujunValue : 99;
        }),
        _ when col - BasicCols - RaceCols is var i && i < AnalyticsStatsColumns.Count =>    // 成績
            GridSortKey<KishuListRow>.Desc(r => AnalyticsStatsColumns.SortValue(r.Stats, i)),
        _ => null
    };

    /// <summary>表示行（見出しの先頭 2 行を除いた分）の該当行。</summary>
    private KishuListRow? RowAt(int gridRow) => gridRow - 2 is var i && i >= 0 && i < _rows.Count ? _rows[i] : null;

    /// <summary>レース列か（R列 1〜12 レース）。</summary>
    private static bool IsRaceCol(int col) => col >= BasicCols && col < BasicCols + RaceCols;

    /// <summary>ダブルクリックで開く先。騎手名は騎手の成績を開き、レース列はそのレースの出馬表を開く。</summary>
    private void OpenCell(int col, int gridRow)
    {
        // Header rows and empty grid area return with no action.
        if (RowAt(gridRow) is not { } row) return;
        if (col == 0) { _main.ShowKishu(row.KishuCode); return; }
        if (IsRaceCol(col) && row.FindEntry(col - BasicCols + 1) is { } entry) _main.ShowEntries(entry.RaceCode);
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            // Row 0 gives each column its group title, and the header spans merge runs of equal
            // groups.
            var group = e.Col < BasicCols ? "基本" : IsRaceCol(e.Col) ? "レース" : AnalyticsStatsColumns.GroupTitle(e.Col - BasicCols - RaceCols);
            _grid.PaintCell(e, group, CellStyle.Aligned(AlignCenter));
        }
        else if (e.Row == 1)
        {
            var hs = CellStyle.Aligned(Columns[e.Col].HeaderAlign);
            // Lets the sort state mark the current sort column on its caption.
            _sort.PaintHeader(e.Col, ref hs);
            _grid.PaintCell(e, Columns[e.Col].Caption, hs);
        }
        else
        {
            var style = GridColumns.CellStyleOf(Columns, e.Col);
            // Rows past _rows are painted empty with the column's default style.
            _grid.PaintCell(e, RowAt(e.Row) is { } row ? CellText(row, e.Col, ref style) : "", style);
        }
    }

    private static string CellText(KishuListRow row, int col, ref CellStyle style)
    {
        switch (col)
        {
            case 0:
                // The jockey name cell is colored by the user's check on that jockey code, if any.
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Kishu, row.KishuCode));
                return row.KishuName;
            case 1:
                style.Bold = true;
                // The rank value converts to a letter rank, which picks the rank color.
                CellColors.PaintRank(ref style, Rank.OfLetterRank(row.KishuRank.Value));
                return row.KishuRank.ToS();
            case 2:
                style.Bold = true;
                return row.RaceCount.ToString(CultureInfo.InvariantCulture);
            case 3:
                return row.MainPlace is { } p ? new Place(p).ToS() : "";
            default:
                if (IsRaceCol(col))
                {
                    if (row.FindEntry(col - BasicCols + 1) is not { } entry) return "";
                    // The race cell's color follows the finish position, and its text is the mark.
                    CellColors.PaintRank(ref style, entry.ChakujunValue);
                    return entry.Mark;
                }
                // Remaining columns are stats, indexed from the first stats column.
                return AnalyticsStatsColumns.Text(row.Stats, col - BasicCols - RaceCols, ref style);
        }
    }
}
