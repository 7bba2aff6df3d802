/*
 * Builds a window listing Kishu or Chokyoshi masters as a grid with two header rows, filtered from
 * a tool strip; the CheckKind given to the constructor decides which. The constructor wires every
 * filter control to ApplyFilter, the service change events to OnCheckChanged and Reload, and
 * column visibility changes to OnColumnVisibilityChanged, and those handlers rebuild or repaint
 * the grid. Double-clicks, right-clicks, tool tips and Enter go through RowAt and CheckTargetOf to
 * open a person or reach a check mark. Export saves the grid as shown, together with the filter
 * settings in use.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 騎手・調教師の一覧。
/// </summary>
public sealed partial class FormSeisekiMasterList : Form
{
    /// <summary>
    /// Row 0 holds the group captions and row 1 the column captions, so data rows start at index 2.
    /// </summary>
    private const int FIXED_ROWS = 2;
    /// <summary>
    /// Extra pixels added to the window width in OnLoad when the form is fitted to the grid.
    /// </summary>
    private const int BORDER_WIDTH = 4;

    private readonly FormMain _main;
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = FIXED_ROWS };
    /// <summary>
    /// Index 0 means no filter; index i selects KanaRow.Names[i - 1], which Hit compares with
    /// KanaRow.Of of the person's kana.
    /// </summary>
    private readonly ToolBarChoice _kanaRow = new(0,
    [
        ("すべて", "カナの頭で絞り込みません"),
        .. KanaRow.Names.Select(n => (n, "カナの頭文字が「" + n + "」の行の人のみ表示します")),
    ]);
    /// <summary>
    /// Hit reads only the index: 1 hides masters with IsDeleted set, 2 shows only those, and 0
    /// shows both.
    /// </summary>
    private readonly ToolBarChoice _status = new(1,
    [
        ("すべて", "現役・引退のどちらも表示します"),
        ("現役", null),
        ("引退", null),
    ]);
    /// <summary>
    /// Items after the first follow TouzaiCodes in order, so Hit maps index i back to TouzaiCodes[i
    /// - 1].
    /// </summary>
    private readonly ToolBarChoice _touzai = new(0,
    [
        ("すべて", "所属で絞り込みません"),
        .. TouzaiCodes.Select(c => (new Touzai(c).ToLong(), (string?)null)),
    ]);
    private readonly ToolStripTextBox _name = new() { ToolTipText = "名前・カナ・略称のどれかに含む人のみ表示します" };
    private readonly ToolStripButton _checkedOnly = new("チェックのみ") { CheckOnClick = true, DisplayStyle = ToolStripItemDisplayStyle.Text };
    private readonly ToolStripLabel _count = ToolBars.Status();
    /// <summary>
    /// Holds the clicked sort column and direction; ApplyColumns resets it because column indices
    /// change with the layout.
    /// </summary>
    private readonly GridSortState<SeisekiProfile<SeisekiMaster>> _sort = new();

    public FormSeisekiMasterList(FormMain main, CheckKind kind)
    {
        _main = main;
        // _kind must be set before ApplyColumns and Text, since the column list, the settings key
        // and the caption all depend on it.
        _kind = kind;
        Text = KindName + "一覧";
        AppIcon.Apply(this);
        ApplyColumns();
        _grid.FixedColsAsHeader = false;
        _grid.RowCount = FIXED_ROWS;
        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += (c, r) => Open(c, r);
        _grid.HeaderClicked += (c, r) =>
        {
            // Only the caption row sorts; clicks on the group row or outside the layout are
            // ignored.
            if (r != FIXED_ROWS - 1 || c < 0 || c >= _layout.Length) return;
            _sort.Click(c, SortKeyOf(_layout[c]));
            ApplyFilter();
        };
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Open(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };
        _grid.CellRightClicked += (c, r, location) =>
        {
            if (CheckTargetOf(c, r) is var target && target.HasValue)
                Checks.ShowMenu(_grid, location, target.Value.Kind, target.Value.Code, target.Value.Name);
        };
        // Tool tips use the same target as the right-click menu, so only Name and Shozoku cells
        // can show one.
        _grid.CellNoteToolTip = (c, r) => CheckTargetOf(c, r) is var target && target.HasValue
            ? Checks.ToolTipOf(target.Value.Kind, target.Value.Code) : null;

        _kanaRow.Changed += ApplyFilter;
        _status.Changed += ApplyFilter;
        _touzai.Changed += ApplyFilter;
        _name.TextChanged += (_, _) => ApplyFilter();
        _checkedOnly.CheckedChanged += (_, _) => ApplyFilter();

        var strip = ToolBars.Create(this);
        strip.Items.AddRange(_kanaRow.Items);
        strip.Items.Add(new ToolStripSeparator());
        strip.Items.AddRange(_status.Items);
        strip.Items.Add(new ToolStripSeparator());
        strip.Items.AddRange(_touzai.Items);
        strip.Items.AddRange(
        [
            new ToolStripSeparator(),
            ToolBars.Label("名前"),
            _name,
            new ToolStripSeparator(),
            _checkedOnly,
            new ToolStripSeparator(),
            ToolBars.ColumnsButton(strip, "表に表示する列を選択します", ChooseVisibleColumns),
            _count,
        ]);
        strip.Items.Add(ToolBars.ExportMenu(strip, "表示している一覧をファイルに保存します",
            ("Excel", true, () => Export(excel: true)),
            ("CSV", false, () => Export(excel: false))));

        Controls.Add(_grid);
        Controls.Add(strip);
        // These handlers are held by objects outside this form and are removed again in
        // OnFormClosed.
        _main.Services.Check.Changed += OnCheckChanged;
        _main.Services.DataStore.Changed += Reload;
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
    }

    // ---- 保存 ---------------------------------------------------------

    private void Export(bool excel)
    {
        var conditions = new List<string>
        {
            Text,
            "カナ: " + _kanaRow.SelectedText,
            "状態: " + _status.SelectedText,
            "所属: " + _touzai.SelectedText,
        };
        // The name condition is listed only when it is not blank after trimming.
        if (_name.Text.Trim() != "") conditions.Add("名前: " + _name.Text.Trim());
        if (_checkedOnly.Checked) conditions.Add(_checkedOnly.Text);
        // The file name is the window caption followed by today's date in yyyyMMdd form.
        GridExport.Save(this, _main, excel, Text, conditions, $"{Text}_{DateTime.Today:yyyyMMdd}",
        [
            (Text, _grid),
        ]);
    }
}
