/*
 * Shows the course characteristics list from the service in an owner-drawn grid and lets the user
 * filter, export and edit it. Reload fetches the full list into _all. ApplyFilter narrows that
 * list into _rows, which DrawCell and OpenEdit read with a one-row offset for the header. The
 * place and the turf, dirt and empty-only boxes only refilter, while the latest-only box reloads
 * from the service. After a dialog reports a change, the list is reloaded and the edited course is
 * selected again.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>中央コースの特徴テーブルの一覧（研究用・手入力）</summary>
public sealed class FormCourseCharacteristics : Form
{
    const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>
    /// The column order must match the indices in DrawCell's switch and its track coloring of
    /// columns 1 and 2. If columns are reordered here, those indices must change too.
    /// </summary>
    private static readonly GridColumn[] Columns =
    [
        new("場", ColWidth.Full(2), AlignCenter),
        new("ト", ColWidth.Full(1), AlignCenter),
        new("距離", (ColWidth)4, AlignRight),
        new("回", ColWidth.Full(1), AlignCenter),
        new("外", ColWidth.Full(1), AlignCenter),
        new("基準日", ColWidth.Text("0000/00/00"), AlignCenter),
        new("直線", (ColWidth)6, AlignRight),
        new("全体高低差", ColWidth.Text("全体高低差"), AlignRight),
        new("直線高低差", ColWidth.Text("直線高低差"), AlignRight),
        new("1角まで", (ColWidth)6, AlignRight),
        new("芝スタート", ColWidth.Text("芝スタート"), AlignRight),
        new("コース説明", ColWidth.Full(40), AlignLeft),
    ];

    private readonly FormMain _main;
    /// <summary>
    /// Guards Reload against re-entry, which can happen because the progress callback calls
    /// Application.DoEvents and lets the latest-only box fire Reload again.
    /// </summary>
    private bool _loading;

    readonly OddsGrid _grid = new() { Dock = DockStyle.Fill };
    readonly ComboBox _place = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    readonly CheckBox _shiba = new() { Text = "芝", Checked = true, AutoSize = true };
    readonly CheckBox _dirt = new() { Text = "ダート", Checked = true, AutoSize = true };
    readonly CheckBox _emptyOnly = new() { Text = "未入力のみ", AutoSize = true };
    readonly CheckBox _latestOnly = new() { Text = "最新のみ表示", Checked = true, AutoSize = true };
    readonly ToolStripLabel _info = ToolBars.Status();

    /// <summary>
    /// _all holds everything from the last load, and _rows is the filtered subset drawn in grid
    /// rows 1 to _rows.Count.
    /// </summary>
    private List<CourseCharacteristicsRow> _all = [];
    private List<CourseCharacteristicsRow> _rows = [];
    private readonly Dictionary<CourseKey, string> _descriptions = [];

    public FormCourseCharacteristics(FormMain main)
    {
        _main = main;
        Text = "コースの特徴";
        AppIcon.Apply(this);

        _place.Items.Add("すべて");
        // Adds place codes "01" to "10" in order, so combo index i stands for code i and index 0
        // means all places. ApplyFilter relies on this mapping.
        foreach (var cd in Enumerable.Range(1, 10).Select(i => i.ToString("00", CultureInfo.InvariantCulture)))
        {
            _place.Items.Add(new JvMlKeiba.Domain.Place(cd).ToS());
        }
        _place.SelectedIndex = 0;

        var tool = ToolBars.Create(this);
        tool.Items.AddRange(
        [
            ToolBars.Label("競馬場"), ToolBars.Host(_place),
            new ToolStripSeparator(),
            ToolBars.Host(_shiba), ToolBars.Host(_dirt), ToolBars.Host(_emptyOnly), ToolBars.Host(_latestOnly),
            new ToolStripSeparator(),
            ToolBars.Button("追加...", ToolIcons.Add(ToolBars.IconSize(tool)), "一覧に無いコース（競馬場・トラック・距離）の値を入力します", AddCourse),
            _info,
        ]);
        tool.Items.Add(ToolBars.ExportMenu(tool, "表示している一覧をファイルに保存します（先頭に絞り込みの条件）",
        [
            ("Excel", true, () => Export(true)),
            ("CSV", false, () => Export(false)),
        ]));
        Controls.Add(_grid);
        Controls.Add(tool);

        // Row 0 is the fixed header, so data rows start at grid row 1.
        _grid.FixedRows = 1;
        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += DrawCell;
        _grid.CellDoubleClicked += (_, row) => OpenEdit(row);
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { OpenEdit(_grid.CurrentRow); e.Handled = true; }
        };
        _place.SelectedIndexChanged += (_, _) => ApplyFilter();
        _shiba.CheckedChanged += (_, _) => ApplyFilter();
        _dirt.CheckedChanged += (_, _) => ApplyFilter();
        _emptyOnly.CheckedChanged += (_, _) => ApplyFilter();
        // Latest-only changes what the service returns, so it reloads instead of refiltering.
        _latestOnly.CheckedChanged += (_, _) => Reload();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();
        // The fitted width is the grid width plus a vertical scrollbar, the window frame (Width
        // minus ClientSize.Width) and a 4-pixel margin.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4);
        ActiveControl = _grid;
    }

    private void Reload()
    {
        if (_loading) return;
        _loading = true;
        UseWaitCursor = true;
        try
        {
            // The callback pumps messages so the status text updates while the list is built.
            _all = _main.Services.CourseCharacteristics.BuildCourseList(
                msg => { _main.SetStatus(msg); Application.DoEvents(); },
                _latestOnly.Checked);
        }
        finally
        {
            _loading = false;
            // The form can be closed while DoEvents runs, so a disposed form is neither updated
            // nor refiltered.
            if (!IsDisposed) UseWaitCursor = false;
        }
        if (IsDisposed) return;
        _main.SetStatus("コースの特徴: " + _main.Services.CourseCharacteristics.FilePath);
        ApplyFilter();
    }

    private void Export(bool excel)
    {
        // The saved file starts with these conditions: the form title, the place, then the text of
        // each checked box.
        List<string> conditions = [Text, "競馬場: " + _place.Text];
        foreach (var cb in new[] { _shiba, _dirt, _emptyOnly, _latestOnly })
        {
            if (cb.Checked) conditions.Add(cb.Text);
        }
        GridExport.Save(this, _main, excel, Text, conditions, $"{Text}_{DateTime.Today:yyyyMMdd}", (Text, _grid));
    }

    private void ApplyFilter()
    {
        // For example, selecting index 5 gives "05", which is compared with each row's JyoCD.
        string? place = _place.SelectedIndex > 0 ? _place.SelectedIndex.ToString("00", CultureInfo.InvariantCulture) : null;
        _rows = _all
            .Where(r => place == null || r.Course.JyoCD == place)
            .Where(r => r.Course.Track.IsShiba ? _shiba.Checked : (!r.Course.Track.IsDirt || _dirt.Checked))
            .Where(r => !_emptyOnly.Checked || r.Latest == null)
            .ToList();
        // The extra row is the header.
        _grid.RowCount = _rows.Count + 1;
        _grid.Invalidate();
        // Counts distinct courses, which can be fewer than rows when a course appears on more than
        // one row.
        int courses = _rows.Select(r => r.Course).Distinct().Count();
        _info.Text = $"{courses} コース・{_rows.Count} 行（未入力 {_rows.Count(r => r.Latest == null)}）";
    }

    private void DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_grid, e, Columns); return; }
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        int index = e.Row - 1;
        // A row index past the list is painted blank instead of indexing _rows.
        if (index >= _rows.Count) { _grid.PaintCell(e, "", style); return; }
        var r = _rows[index];
        var c = r.Latest;
        if (e.Col is 1 or 2) CellColors.PaintTrack(ref style, r.Course.Track);
        // When there is no entry (c is null), the value columns stay empty. Columns 9 and 10 are
        // also empty when their nullable distances are unset.
        string text = e.Col switch
        {
            0 => r.Course.Place.ToS(),
            1 => r.Course.Track.TypeShort,
            2 => r.Course.KyoriValue.ToI.ToString(CultureInfo.InvariantCulture),
            3 => r.Course.Track.DirectionShort,
            4 => r.Course.Track.IsOuter ? "外" : "",
            5 => c?.BaseDateS ?? "",
            6 => c == null ? "" : PyMath.Str(c.Homestretch),
            7 => c == null ? "" : PyMath.Str(c.Slope),
            8 => c == null ? "" : PyMath.Str(c.HomestretchSlope),
            9 => c?.FirstCornerKyori is { } d1 ? PyMath.Str(d1) : "",
            10 => c?.ShibaStartKyori is { } d2 ? PyMath.Str(d2) : "",
            11 => DescriptionOf(r.Course),
            _ => "",
        };
        _grid.PaintCell(e, text, style);
    }

    private void OpenEdit(int row)
    {
        // Converts the grid row to a list index. The header row gives -1 and is ignored, like any
        // row past the list.
        int index = row - 1;
        if (index < 0 || index >= _rows.Count) return;
        OpenEdit(_rows[index].Course);
    }

    private void AddCourse()
    {
        using var dlg = new FormCourseAdd();
        if (dlg.ShowDialog(this) == DialogResult.OK) OpenEdit(dlg.Course);
    }

    private void OpenEdit(CourseKey course)
    {
        using var dlg = new FormCourseCharacteristicsEdit(_main.Services.CourseCharacteristics, course);
        dlg.ShowDialog(this);
        // A closed dialog with no change skips the reload.
        if (!dlg.Changed) return;
        Reload();
        // The course is found again by key because reloading and filtering can move the row. If
        // the filter now hides it, nothing is selected.
        int row = _rows.FindIndex(r => r.Course == dlg.Course);
        if (row >= 0) _grid.SelectAt(0, row + 1);
    }

    private string DescriptionOf(CourseKey course)
    {
        // Each course's description is fetched once and kept in the dictionary. A null result is
        // stored as "", and line breaks become spaces so the text fits one cell.
        if (!_descriptions.TryGetValue(course, out var text))
        {
            _descriptions[course] = text = _main.Services.CourseCharacteristics.GetDescription(course, null)?.ReplaceLineEndings(" ") ?? "";
        }
        return text;
    }
}
