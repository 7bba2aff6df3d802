/*
 * Shows the head-to-head history of a race's entries in two tabs. The first tab lists past races
 * in which at least a chosen number of the current entries ran together, with one block of columns
 * per entry. The second tab is a matrix of win-loss records between every pair of entries. The
 * constructor builds the data through the main form's services, defines the columns and group
 * headers for both grids, and fills the minimum-count combo. ShowRows applies that minimum, then
 * rebuilds both the race row list and the pair records. The two DrawCell handlers paint every cell
 * on demand from those two structures.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

public sealed class FormTaisen : Form
{
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center, AlignLeft = HorizontalAlignment.Left, AlignRight = HorizontalAlignment.Right;

    public RaceCode RaceCode { get; }
    private readonly FormMain _main;
    private readonly Taisen _taisen;

    private readonly ToolStrip _tool;
    private readonly ToolStripLabel _title = new() { Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
    private readonly ToolStripComboBox _min = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        ToolTipText = "一緒に走った今回の出走馬がこの数より少ないレースは表示しない"
    };
    private readonly ToolStripLabel _status = ToolBars.Status();
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 2 };
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly OddsGrid _matrix = new() { Dock = DockStyle.Fill, FixedRows = 2 };
    /// <summary>
    /// Matrix columns: the fixed left columns followed by one column per entry.
    /// </summary>
    private GridColumn[] _matrixColumns;
    private (string Caption, int SpanCols)[] _matrixGroups;

    /// <summary>出走馬 1 頭あたりの列数（人気・着順・タイム差）。</summary>
    private const int EntryCols = 3;
    /// <summary>
    /// Horse names are cut to this many characters in group captions and matrix headers to keep
    /// columns narrow.
    /// </summary>
    private const int ShortNameLength = 3;
    private readonly GridColumn[] _columns;
    private readonly (string Caption, int SpanCols)[] _groups;

    /// <summary>
    /// Record of entry i against entry j, rebuilt by ShowRows from the filtered races. Diagonal
    /// cells are never assigned.
    /// </summary>
    private TaisenRecord[,] _records = new TaisenRecord[0, 0];
    /// <summary>
    /// Races that pass the minimum-count filter; a grid row maps to index row minus FixedRows.
    /// </summary>
    private List<TaisenRace> _rows = new();

    private static string ShortName(string name)
    {
        // A five-character name becomes its first three characters; shorter names are kept as they
        // are.
        return name.Length <= ShortNameLength ? name : name[..ShortNameLength];
    }

    public FormTaisen(FormMain main, Denma denma)
    {
        _tool = ToolBars.Create(this);
        _main = main;
        RaceCode = denma.RaceCode;
        _taisen = main.Services.Taisen.Build(denma);

        AppIcon.Apply(this);
        var name = denma.Race != null
            ? $"{denma.RaceCode.ToDisplay()} {denma.Race.RaceName}"
            : denma.RaceCode.ToDisplay();
        Text = WindowTitle.Race("対戦成績", denma.RaceCode, denma.Race);
        _title.Text = name;
        var entries = _taisen.Entries;

        // Nine race columns, then three columns per entry; ten entries give 39 columns.
        _columns = RaceColumns
            .Concat(entries.SelectMany(_ => EntryColumns))
            .ToArray();
        // One group spans the race columns, then each entry gets a three-column group captioned
        // with its horse number (empty if missing) and short name.
        _groups = new[] { ("レース", RaceColumns.Length) }
            .Concat(entries.Select(h => ((h.Umaban.HasValue ? h.Umaban.ToS() : "") + ShortName(h.UmaName), EntryCols)))
            .ToArray();
        _grid.FixedCols = RaceColumns.Length;
        _grid.FixedColsAsHeader = false;
        GridColumns.Apply(_grid, _columns);
        GridColumns.ApplyGroups(_grid, _groups);
        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += (_, row) => Open(row);
        _grid.CellRightClicked += (_, row, location) =>
        {
            // The bounds check rejects header rows and the placeholder row shown when no races
            // match.
            var item = row - _grid.FixedRows;
            if (item >= 0 && item < _rows.Count)
            {
                RaceMenu.Show(_main, _grid, location, _rows[item].RaceCode, _rows[item].Race, "結果");
            }
        };
        // Check marks apply only to the horse-name column (index 2) of matrix data rows that map
        // to an entry; other cells return null.
        Checks.Attach(_matrix, (c, r) => c == 2 && _taisen != null && r - _matrix.FixedRows is >= 0 and var i && i < _taisen.Entries.Count
            ? Checks.UmaOf(_taisen.Entries[i]) : null);
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) { return; }
            Open(_grid.CurrentRow);
            e.Handled = true;
        };

        _matrixColumns = MatrixLeft
            .Concat(entries.Select(h => new GridColumn(ShortName(h.UmaName), ColWidth.Full(ShortNameLength), AlignCenter)))
            .ToArray();
        // Each entry column of the matrix is grouped under that entry's horse number.
        _matrixGroups = new[] { ("出走馬", MatrixLeft.Length) }
            .Concat(entries.Select(h => (h.Umaban.HasValue ? h.Umaban.ToS() : "", 1)))
            .ToArray();
        _matrix.FixedCols = MatrixLeft.Length;
        _matrix.FixedColsAsHeader = false;
        GridColumns.Apply(_matrix, _matrixColumns);
        GridColumns.ApplyGroups(_matrix, _matrixGroups);
        _matrix.DrawCell += Matrix_DrawCell;

        var races = new TabPage("レース");
        races.Controls.Add(_grid);
        var matrix = new TabPage("勝敗");
        matrix.Controls.Add(_matrix);
        _tabs.TabPages.AddRange(new[] { races, matrix });

        // Choices run from 2 up to the entry count, capped at 6, and always include 2; four
        // entries give 2, 3 and 4. ShowRows turns index i back into i + 2.
        for (var i = 2; i <= Math.Max(2, Math.Min(entries.Count, 6)); i++)
        {
            _min.Items.Add(i + "頭以上");
        }
        _min.SelectedIndex = 0;          // 既定 2 頭以上
        _min.ComboBox.Width = LogicalToDeviceUnits(90);
        _min.SelectedIndexChanged += (_, _) => ShowRows();

        _tool.Items.AddRange(new ToolStripItem[] { _title, new ToolStripSeparator(), new ToolStripLabel("対戦"), _min, new ToolStripSeparator(), _status });
        Controls.Add(_tabs);
        Controls.Add(_tool);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        ShowRows();
        var frame = Width - ClientSize.Width;
        var height = Height - ClientSize.Height;
        // Height allows up to 25 race rows plus 3 rows for the headers and spare space; forty
        // races still size for 28 rows.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + frame + 4,
            _tool.Height + _tabs.ItemSize.Height + _grid.RowHeight * (Math.Min(_rows.Count, 25) + 3) + SystemInformation.HorizontalScrollBarHeight + height, true);
        ActiveControl = _grid;
    }

    private void ShowRows()
    {
        var min = _min.SelectedIndex + 2;
        _rows = _taisen.Races.Where(r => r.Runs.Count >= min).ToList();
        // Keeps at least one body row when no race matches; Grid_DrawCell paints it blank.
        _grid.RowCount = Math.Max(_rows.Count, 1) + _grid.FixedRows;
        _grid.Invalidate();

        var n = _taisen.Entries.Count;
        // Recomputed on every filter change so the matrix counts only the same races as the list.
        // This runs n × (n − 1) RecordOf calls.
        _records = new TaisenRecord[n, n];
        for (var i = 0; i < n; i++)
        {
            for (var j = 0; j < n; j++)
            {
                if (i != j) { _records[i, j] = Dto.Taisen.RecordOf(i, j, _rows); }
            }
        }
        _matrix.RowCount = n + _matrix.FixedRows;
        _matrix.Invalidate();
        _status.Text = _rows.Count > 0 ? _rows.Count.ToString("0", CultureInfo.InvariantCulture) + " レース" : "一緒に走ったレースはありません";
    }

    private void Open(int row)
    {
        var item = row - _grid.FixedRows;
        if (item >= 0 && item < _rows.Count) { _main.ShowEntries(_rows[item].RaceCode, "結果"); }
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // True for the last race column and for the third column of each entry block, where a
        // group divider line is drawn; with nine race columns these are columns 8, 11, 14 and so
        // on.
        var inGroup = e.Col == RaceColumns.Length - 1 || (e.Col >= RaceColumns.Length && (e.Col - RaceColumns.Length) % EntryCols == EntryCols - 1);
        if (e.Row == 0)
        {
            // Entry group index is 1 + (col − 9) / 3; column 13 maps to group 2, the second entry.
            var caption = e.Col < RaceColumns.Length ? _groups[0].Caption : _groups[1 + (e.Col - RaceColumns.Length) / EntryCols].Caption;
            var style = CellStyle.Aligned(AlignCenter);
            style.RightLine = Theme.GroupLineOnHeader;
            _grid.PaintCell(e, caption, style);
            return;
        }
        if (e.Row == 1)
        {
            var style = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            if (inGroup) { style.RightLine = Theme.GroupLineOnHeader; }
            _grid.PaintCell(e, _columns[e.Col].Caption, style);
            return;
        }

        var style2 = GridColumns.CellStyleOf(_columns, e.Col);
        if (inGroup) { style2.RightLine = Theme.GroupLine; }
        var item = e.Row - _grid.FixedRows;
        var text = "";
        if (item < _rows.Count)
        {
            var race = _rows[item];
            // col2 / 3 selects the entry, and an entry that did not run in this race leaves the
            // cell blank. col2 % 3 selects popularity (0), finish (1) or time difference (2).
            var col2 = e.Col - RaceColumns.Length;
            if (col2 < 0)
            {
                text = RaceText(race, e.Col, ref style2);
            }
            else if (race.Runs.TryGetValue(col2 / EntryCols, out var h))
            {
                if (col2 % EntryCols == 1)
                {
                    text = RaceHistoryColumns.Text(RaceHistoryCol.Chakujun, h, ref style2);
                    // Bold marks the entry whose positive finish equals the race's BestChakujun.
                    style2.Bold = h.Chakujun.ToI > 0 && h.Chakujun.ToI == race.BestChakujun;
                }
                else
                {
                    text = RaceHistoryColumns.Text(col2 % EntryCols == 0 ? RaceHistoryCol.Ninki : RaceHistoryCol.TimeDiff, h, ref style2);
                }
            }
        }
        _grid.PaintCell(e, text, style2);
    }

    private void Matrix_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintGroupHeader(_matrix, e, _matrixGroups);
            return;
        }
        if (e.Row == 1)
        {
            GridColumns.PaintHeader(_matrix, e, _matrixColumns);
            return;
        }

        var style = GridColumns.CellStyleOf(_matrixColumns, e.Col);
        var item = e.Row - _matrix.FixedRows;
        var n = _taisen.Entries.Count;
        var text = "";
        // Rows past the entry count are painted empty.
        if (item < n)
        {
            var noEntry = _taisen.Entries[item];
            // Index of the opponent entry for the columns after the left block.
            var target = e.Col - MatrixLeft.Length;
            switch (e.Col)
            {
                case 0:
                    CellColors.PaintWakuban(ref style, noEntry.Wakuban);
                    text = noEntry.Wakuban.ToS();
                    break;
                case 1:
                    text = noEntry.Umaban.ToS();
                    break;
                case 2:
                    text = CellColors.PaintUmaName(ref style, noEntry);
                    break;
                case 3:
                    text = CellColors.PaintOdds(ref style, noEntry);
                    break;
                case 4:
                    text = CellColors.PaintNinki(ref style, noEntry);
                    break;
                case 5:
                    text = RaceHistoryColumns.Text(RaceHistoryCol.Chakujun, noEntry, ref style);
                    break;
                case 6:
                    TaisenRecord all = default;
                    // The total adds this row's records against every entry, including the
                    // unassigned diagonal cell left at its default value.
                    for (var j = 0; j < n; j++) { all += _records[item, j]; }
                    CellColors.PaintTaisenRecord(ref style, all);
                    text = all.ToS();
                    break;
                default:
                    if (target == item)
                    {
                        text = "-";
                    }
                    else
                    {
                        CellColors.PaintTaisenRecord(ref style, _records[item, target]);
                        text = _records[item, target].ToS();
                    }
                    break;
            }
        }
        _matrix.PaintCell(e, text, style);
    }

    /// <summary>
    /// Column indices here follow the order of RaceColumns; the last column shows how many current
    /// entries ran in that race.
    /// </summary>
    private static string RaceText(TaisenRace race, int col, ref CellStyle style)
    {
        var info = race.Race;
        switch (col)
        {
            case 0:
                return RaceHistoryColumns.FormatDate(race.RaceCode.RaceDate);
            case 1:
                return race.RaceCode.Place.ToS();
            case 2:
                return race.RaceCode.RaceNumber > 0
                    ? race.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture) : "";
            case 3:
                return info?.RaceName ?? "";
            case 4:
                return info?.Joken.ToS() ?? "";
            case 5:
                if (info == null) { return ""; }
                CellColors.PaintTrack(ref style, info.Track);
                return info.Course;
            case 6:
                // The dirt or turf going is chosen from the race's track.
                return info != null
                    ? (info.Track.IsDirt ? info.DirtBaba : info.ShibaBaba).ToS()
                    : "";
            case 7:
                // Uses ShussoOrTorokuTosu and leaves the cell blank when it is zero or the race
                // info is missing.
                var toroku = info?.ShussoOrTorokuTosu ?? 0;
                return toroku > 0 ? toroku.ToString(CultureInfo.InvariantCulture) : "";
            default:
                return race.Runs.Count.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Order must match RaceText's switch, and RaceColumns.Length is the offset of the entry
    /// columns in every index calculation.
    /// </summary>
    private static readonly GridColumn[] RaceColumns =
    {
        new("日付", (ColWidth)10, AlignCenter),
        new("場", ColWidth.Full(2), AlignCenter),
        new("R", (ColWidth)2, AlignCenter),
        new("レース名", ColWidth.Full(10), AlignLeft),
        new("条件", ColWidth.Full(5), AlignLeft),
        new("距離", ColWidth.Text("芝0000"), AlignCenter),
        new("馬場", ColWidth.Full(2), AlignCenter),
        new("頭", (ColWidth)2, AlignCenter),
        new("対戦", (ColWidth)2, AlignCenter),
    };

    /// <summary>
    /// Order matches the col2 % 3 mapping in Grid_DrawCell and EntryCols.
    /// </summary>
    private static readonly GridColumn[] EntryColumns = RaceHistoryColumns.Of(
        new[] { RaceHistoryCol.Ninki, RaceHistoryCol.Chakujun, RaceHistoryCol.TimeDiff });

    /// <summary>
    /// Seven columns whose order matches cases 0 to 6 of Matrix_DrawCell; MatrixLeft.Length is
    /// where the opponent columns start.
    /// </summary>
    private static readonly GridColumn[] MatrixLeft =
    {
        new("枠", (ColWidth)2, AlignCenter),
        new("番", (ColWidth)2, AlignCenter),
        new("馬名", ColWidth.Full(9), AlignLeft),
        RaceHistoryColumns.Of(RaceHistoryCol.Odds),
        RaceHistoryColumns.Of(RaceHistoryCol.Ninki),
        RaceHistoryColumns.Of(RaceHistoryCol.Chakujun),
        new("計", ColWidth.Text("99-99-9"), AlignCenter),
    };
}
