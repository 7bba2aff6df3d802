/*
 * Shows a read-only grid with one row for each combination of track, condition and age. Each row
 * shows its race count and base values. OnLoad fetches the rows from the RaceLevel service and
 * sizes the grid to one header row plus one row per entry. It then fits the window to the grid's
 * width. The grid stores no cell text. Grid_DrawCell paints each cell on request from _rows, using
 * the Columns table. The export menu saves the same grid.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.App;

// レースレベル指標の計算に使う馬場・条件・年齢ごとの基準値を表に並べる。
// 表は Excel か CSV に保存できる。
public sealed class FormRaceLevelKijun : Form
{
    private readonly FormMain _main;
    /// <summary>
    /// The single fixed row is the header, so grid row n shows _rows[n - 1].
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private List<RaceLevelTable.Row> _rows = [];

    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    public FormRaceLevelKijun(FormMain main)
    {
        _main = main;
        AppIcon.Apply(this);
        Text = "レースレベルの基準";

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;

        var tool = ToolBars.Create(this);
        tool.Items.Add(ToolBars.ExportMenu(tool, "レースレベルの基準をファイルに保存します",
            ("Excel", true, () => Export(true)),
            ("CSV", false, () => Export(false))));

        Controls.Add(_grid);
        Controls.Add(tool);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // A null table gives an empty list, so the grid shows only its header.
        _rows = _main.Services.RaceLevel.GetTable()?.Rows() ?? [];
        _grid.RowCount = _rows.Count + 1;
        // The width is the grid's width plus a vertical scrollbar, the window border (Width minus
        // ClientSize.Width) and 4 extra pixels.
        _main.FitChild(this, _grid.GetGridWidth()
            + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4,
            LogicalToDeviceUnits(900));
    }

    private void Export(bool excel) =>
        GridExport.Save(this, _main, excel, Text,
            [Text], $"{Text}_{DateTime.Today:yyyyMMdd}", (Text, _grid));

    /// <summary>
    /// A missing value leaves the cell blank.
    /// </summary>
    private static string Value(double? v) => v is { } x ? PyMath.Format(x, 1) : "";

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_grid, e, Columns); return; }
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        var i = e.Row - 1;
        // Guards against rows the grid asks for beyond the list, which are painted blank.
        var r = i < _rows.Count ? _rows[i] : null;
        // Rows with no races behind them are drawn dimmed.
        CellColors.PaintDim(ref style, r != null && r.Kijun.RaceCount == 0);
        // Any track other than "芝" is shown as ダート, and column 7 falls to the default arm.
        var v = r == null ? "" : e.Col switch
        {
            0 => r.Track == "芝" ? "芝" : "ダート",
            1 => r.Jouken,
            2 => r.Age,
            3 => r.Kijun.RaceCount.ToString("0", CultureInfo.InvariantCulture),
            4 => Value(r.Kijun.WinnerRi),
            5 => Value(r.Kijun.Top3Ri),
            6 => Value(r.Kijun.ResultRi),
            _ => Value(r.Kijun.MemberAbility),
        };
        _grid.PaintCell(e, v, style);
    }

    /// <summary>
    /// The order must match the column indexes in Grid_DrawCell's switch.
    /// </summary>
    private static readonly GridColumn[] Columns =
    [
        new("トラック", ColWidth.Full(3), AlignCenter),
        new("条件", ColWidth.Full(5), AlignLeft),
        new("年齢", ColWidth.Full(3), AlignCenter),
        new("レース数", 6, AlignRight),
        new("1着", 6, AlignRight),
        new("1〜3着", 6, AlignRight),
        new("結果", 6, AlignRight),
        new("出走馬", 6, AlignRight),
    ];
}
