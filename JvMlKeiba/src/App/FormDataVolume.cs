/*
 * Shows how many records each data kind holds, as a table the user can export to Excel or CSV. The
 * constructor builds the grid and toolbar and subscribes Reload to the data store's Changed event,
 * so the table refreshes whenever stored data changes. OnLoad loads the rows first and then sizes
 * the window to them, and OnFormClosed removes the subscription. The grid keeps no cell data:
 * Grid_DrawCell paints each cell on request from the cached _rows list, with row 0 as the header.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

public sealed class FormDataVolume : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    private readonly FormMain _main;
    private readonly ToolStrip _bar;

    /// <summary>
    /// One fixed row, matching the header that Grid_DrawCell paints at row 0.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    /// <summary>
    /// The last result of GetRecordCounts; painting reads only from this list, so Reload replaces
    /// it before changing RowCount.
    /// </summary>
    private List<RecordCount> _rows = [];

    private static readonly GridColumn[] Columns =
    [
        new GridColumn("種別", 4, AlignCenter),
        new GridColumn("名前", ColWidth.Full(14), AlignLeft),
        new GridColumn("データ種別", 8, AlignCenter),
        new GridColumn("件数", 12, AlignRight),
    ];

    public FormDataVolume(FormMain main)
    {
        _main = main;

        AppIcon.Apply(this);
        Text = "データ量";

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;

        _bar = ToolBars.Create(this);
        var size = ToolBars.IconSize(_bar);
        _bar.Items.AddRange([_main.UpdateButton(size), _main.SetupButton(size)]);
        _bar.Items.Add(ToolBars.ExportMenu(_bar, "データ量をファイルに保存します",
            ("Excel", true, () => Export(true)),
            ("CSV", false, () => Export(false))));

        Controls.Add(_grid);
        Controls.Add(_bar);

        // Removed again in OnFormClosed; otherwise the store would keep calling Reload on a closed
        // form.
        _main.Services.DataStore.Changed += Reload;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Must run before measuring, because the height below depends on _rows.Count.
        Reload();

        // 表の中身だけぴったりに合わせる
        var width = _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4;
        // Data rows plus the header plus one spare row, plus the window frame; for example, 10
        // rows at 20 px give 240 px of grid.
        var height = _bar.Height + _grid.RowHeight * (_rows.Count + 2) + (Height - ClientSize.Height);
        _main.FitChild(this, width, height);
        ActiveControl = _grid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= Reload;
        base.OnFormClosed(e);
    }

    private void Reload()
    {
        _rows = _main.Services.DataVolume.GetRecordCounts();
        _grid.RowCount = _rows.Count + 1;         // +1 = 見出し行
        _grid.Invalidate();
    }

    private void Export(bool excel)
    {
        // The file name is the title followed by today's date, for example the title plus
        // _20240105.
        GridExport.Save(this, _main, excel, Text, [Text], $"{Text}_{DateTime.Today:yyyyMMdd}", (Text, _grid));
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_grid, e, Columns);
            return;
        }

        var style = GridColumns.CellStyleOf(Columns, e.Col);
        // A row past the end of _rows is painted blank instead of throwing.
        var rec = e.Row - 1 < _rows.Count ? _rows[e.Row - 1] : null;

        // The count uses "0" with the invariant culture, so 12345 prints as 12345 with no group
        // separators.
        string text = rec == null ? "" : e.Col switch
        {
            0 => rec.Id,
            1 => rec.Name,
            2 => rec.DataSpec,
            _ => rec.Count.ToString("0", CultureInfo.InvariantCulture),
        };

        _grid.PaintCell(e, text, style);
    }
}
