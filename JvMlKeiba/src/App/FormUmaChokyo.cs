/*
 * Lists one horse's training sessions and its race rows in a grid with a two-row header, filtered
 * on the spot by course and by an oikiri-only toggle. Reload reads the full list into _all on load
 * and on each data change. ApplyFilter then derives _rows and the row count from _all. The draw,
 * span, click and key handlers all map a screen row to _rows through RowAt, which subtracts the
 * two header rows. Race rows pass every filter and draw one text spanning from Time to Lap1.
 * ApplyColumns rebuilds _columns from ColumnVisibility under ColumnsKey, and AlwaysShown columns
 * are never hidden.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 馬の画面から出す「調教」のウィンドウ。コース（すべて・坂路・ウッド）と「追い切りのみ」で、
/// 読み込んだ一覧をその場で絞り込む。
/// </summary>
public sealed class FormUmaChokyo : Form
{
    /// <summary>列を表示するかどうかを残すときの名前（<see cref="JvMlKeiba.App.ColumnVisibility"/>）。</summary>
    private const string ColumnsKey = "uma_chokyo";

    private readonly FormMain _main;
    private readonly ToolStrip _nav;

    /// <summary>見出し1段目のまとまり（名前と列の数）。</summary>
    private readonly (string, int)[] _groups;

    /// <summary>出走の行で文を描く列の位置。</summary>
    private readonly int _raceTextCol;

    /// <summary>出走の行の文が渡る列の数。</summary>
    private readonly int _raceTextSpan;

    /// <summary>見出しに載せるもの。 <see cref="ApplyColumns"/> を呼んだとき、どの列を表示するかを
    /// <see cref="ColumnVisibility"/> に合わせて差し替える。</summary>
    private GridColumn[] _columns = [];

    /// <summary>馬の名前が引けたとき（Excel に出す名前とウィンドウの題名に使う）。</summary>
    private string? _umaName;

    public string UmaCode { get; }

    private readonly FlowLayoutPanel _profile = UmaProfileLine.CreatePanel();

    private readonly OddsGrid _grid = new()
    {
        Dock = DockStyle.Fill,
        FixedRows = 2,
    };

    /// <summary>表示する調教のコース（すべて・坂路・ウッド）。<see cref="ChokyoListItem.Course"/> で絞る。</summary>
    private readonly ToolStripComboBox _course = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    /// <summary>調教を4Fが60秒未満のものだけに絞る。出走の行は常に残す。</summary>
    private readonly ToolStripButton _oikiriOnly = new("追い切りのみ")
    {
        CheckOnClick = true,
        DisplayStyle = ToolStripItemDisplayStyle.Text,
        ToolTipText = $"4F が {60d:0} 秒未満の調教のみ表示します（出走の行は常に表示します）",
    };

    private readonly ToolStripLabel _count = ToolBars.Status();
    private readonly ChokyoListCol[] _layout = ChokyoListColumns.Uma;

    /// <summary>この馬の調教と出走の行すべて。</summary>
    private List<ChokyoListItem> _all = [];

    /// <summary>絞り込んだあとの行。</summary>
    private List<ChokyoListItem> _rows = [];

    public FormUmaChokyo(FormMain main, string umaCode)
    {
        _main = main;
        UmaCode = umaCode;
        AppIcon.Apply(this);

        Text = "調教";

        // GroupBy orders groups by first appearance and counts every column with that key. Each
        // (name, count) pair therefore lines up with the header only while a group's columns sit
        // side by side in _layout.
        _groups = _layout
            .GroupBy(ChokyoListColumns.GroupOf)
            .Select(g => (g.Key, g.Count()))
            .ToArray();
        _raceTextCol = Array.IndexOf(_layout, ChokyoListCol.Time);
        // For example, with Time at index 1 and Lap1 at index 6, the span is 6 - 1 + 1 = 6,
        // covering columns 1 through 6.
        _raceTextSpan = Array.IndexOf(_layout, ChokyoListCol.Lap1) - _raceTextCol + 1;

        ApplyColumns();
        GridColumns.ApplyGroups(_grid, _groups);

        // 行の数は絞り込んでから決める（<see cref="ApplyFilter"/>）。見出しは二段のまま上の2行に出す。
        _grid.RowCount = _grid.FixedRows;
        _grid.BodySpan = BodySpan;
        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += (_, r) => OpenRace(r);
        _grid.CellRightClicked += (_, r, location) =>
        {
            // Only race rows get the menu; header rows and training rows get nothing.
            if (RowAt(r) is { IsRace: true } race)
                RaceMenu.ShowRace(_main, _grid, location, race.Race.RaceCode, race.Race.Race);
        };
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Return) return;

            OpenRace(_grid.CurrentRow);
            // Handled is set even when the current row is not a race, so Enter is never passed on.
            e.Handled = true;
        };

        _course.Items.AddRange(["すべて", "坂路", "ウッド"]);
        // Set before the handler is attached, so no filter runs before _all has been loaded.
        _course.SelectedIndex = 0;
        _course.SelectedIndexChanged += (_, _) => ApplyFilter();
        _oikiriOnly.CheckedChanged += (_, _) => ApplyFilter();

        _nav = UmaToolBar.Create(this, main, UmaPage.Chokyo, () => UmaCode, () => _umaName);

        _nav.Items.AddRange(
        [
            new ToolStripSeparator(),
            ToolBars.Button("グラフ", ToolIcons.ChokyoGraph(ToolBars.IconSize(_nav)), "この馬の追い切りのラップを重ねたグラフを開きます", () => _main.ShowChokyoGraph(UmaCode)),
            new ToolStripSeparator(),
            ToolBars.Label("コース"),
            _course,
            _oikiriOnly,
            _count,
        ]);
        _nav.Items.Add(ToolBars.ColumnsButton(_nav, "表に表示する列を選択します", ChooseVisibleColumns));
        _nav.Items.Add(ToolBars.ExportMenu(_nav, "表示している一覧をファイルに保存します", [("Excel", true, () => Export(true)), ("CSV", false, () => Export(false))]));

        Controls.Add(_grid);
        Controls.Add(_profile);
        Controls.Add(_nav);

        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Loads and filters before sizing, so RowCount already reflects the filtered rows.
        Reload();

        // 表の幅と行数（30 行まで）に合わせて開く。
        var frame = Width - ClientSize.Width;
        var overhead = Height - ClientSize.Height;
        var width = Math.Max(_grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth, _profile.PreferredSize.Width);
        // RowCount includes the two header rows, and one spare row is added. With 10 rows, that is
        // 12 + 1 = 13 row heights; with 50 rows, it is capped at 30 + 1 = 31.
        var height = _nav.Height + _profile.Height + _grid.RowHeight * (Math.Min(_grid.RowCount, 30) + 1);
        _main.FitChild(this, width + frame + 4, height + overhead);

        ActiveControl = _grid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    /// <summary>調教にかかわるデータが変わったとき、読み直す。</summary>
    private void OnDataChanged()
    {
        if (_main.Services.DataStore.LastChange.OtherChanged)
            Reload();
    }

    private void Reload()
    {
        UseWaitCursor = true;
        try
        {
            var uma = _main.Services.Uma.GetByUmaCode(UmaCode);
            var name = UmaProfileLine.Fill(_profile, _main, uma, UmaCode);
            _umaName = name == UmaCode ? null : name;
            // _all is replaced wholesale, and ApplyFilter below keeps _rows and the row count in
            // step with it.
            _all = _main.Services.ChokyoList.BuildByUmaCode(UmaCode);
            Text = WindowTitle.Of("", name);

            ApplyFilter();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>選んだコースと「追い切りのみ」で絞る。出走の行は残す（<see cref="ChokyoListItem.IsRace"/>）。</summary>
    private void ApplyFilter()
    {
        // Index 1 means Hanro and index 2 means Wood. Anything else, including 0 ("すべて"), gives
        // null, meaning no course condition.
        var course = _course.SelectedIndex switch
        {
            1 => (ChokyoCourse?)ChokyoCourse.Hanro,
            2 => ChokyoCourse.Wood,

            _ => null,
        };

        // Race rows always stay. A training row stays when no course is chosen or its Course
        // matches, and, if the toggle is on, when IsOikiri is true.
        _rows = _all
            .Where(i => i.IsRace || (
                   (course is not { } c || i.Course == c)
                   && (!_oikiriOnly.Checked || i.IsOikiri)))
            .ToList();

        _grid.RowCount = _rows.Count + _grid.FixedRows;
        _grid.Invalidate();

        // Counted over the filtered rows, so the label follows the current filter rather than the
        // full list.
        var hanro = _rows.Count(i => i.Hanro != null);
        var wood = _rows.Count(i => i.Wood != null);
        _count.Text = $"坂路 {hanro:0} 本・ウッド {wood:0} 本";
    }

    /// <summary>表示している一覧を Excel か CSV に保存する。</summary>
    private void Export(bool excel)
    {
        var name = _umaName ?? UmaCode;
        List<string> conditions = ["馬の調教", name, "コース: " + _course.Text];
        // The toggle's label is recorded only when it is on, so the export header shows the filter
        // that was in effect.
        if (_oikiriOnly.Checked) conditions.Add(_oikiriOnly.Text);
        GridExport.Save(this, _main, excel, "馬の調教", conditions, "馬の調教_" + name, ("馬の調教", _grid));
    }

    /// <summary>画面の行から一覧の行を出す。あたまの2行は見出し。</summary>
    private ChokyoListItem? RowAt(int row)
    {
        var r = row - _grid.FixedRows;
        // Returns null for the two header rows and for any row past the end of _rows.
        return r >= 0 && r < _rows.Count ? _rows[r] : null;
    }

    /// <summary>出走の行では、時刻の列からラップの列までを一つにまとめた幅を返す。</summary>
    private int BodySpan(int row, int col)
    {
        // In the example above, column 1 returns 6, columns 2 to 6 return 0 because they are
        // covered, and column 7 returns 1. Training rows always return 1.
        if (RowAt(row) is not { IsRace: true }) return 1;
        if (col == _raceTextCol) return _raceTextSpan;
        return col > _raceTextCol && col < _raceTextCol + _raceTextSpan ? 0 : 1;
    }

    /// <summary>出走の行ならそのレースを開く。</summary>
    private void OpenRace(int row)
    {
        if (RowAt(row) is { IsRace: true } r) _main.ShowEntries(r.Race.RaceCode);
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // 見出しの1段目はまとまり、2段目は列名。
        if (e.Row == 0)
        {
            GridColumns.PaintGroupHeader(_grid, e, _groups);
            return;
        }

        if (e.Row == 1)
        {
            GridColumns.PaintHeader(_grid, e, _columns);
            return;
        }

        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var item = RowAt(e.Row);

        // An empty string is drawn when there is no item. The style is passed by ref, so Text can
        // change it for this cell only.
        _grid.PaintCell(e, item is null ? "" : ChokyoListColumns.Text(_layout[e.Col], item, ref style), style);
    }

    /// <summary>見出しに載せるものを、列を表示するかどうかを残す場所と見比べて作る。</summary>
    private void ApplyColumns()
    {
        var hidden = new HashSet<string>(
            ColumnVisibility.Hidden(ColumnsKey, ChokyoListColumns.DefaultHiddenNames),
            StringComparer.Ordinal);

        _columns = _layout.Select(c =>
        {
            var column = ChokyoListColumns.Of(c);
            // A hidden column keeps its place with a Hidden width rather than being removed. That
            // keeps _columns index-aligned with _layout, which Grid_DrawCell indexes by e.Col.
            if (!AlwaysShown.Contains(c) && hidden.Contains(ChokyoListColumns.NameOf(c)))
                column.Width = ColWidth.Hidden;

            return column;
        }).ToArray();

        GridColumns.Apply(_grid, _columns);
    }

    private void OnColumnVisibilityChanged(string key)
    {
        // Visibility changes made under other keys belong to other windows and are ignored here.
        if (key != ColumnsKey) return;

        ApplyColumns();
        // The column widths may have changed, so the grid is repainted.
        _grid.Invalidate();
    }

    /// <summary>列を選ぶ画面を開く。調教日・時刻と偏差値は選べない（常に表示する）。</summary>
    private void ChooseVisibleColumns()
    {
        // Each choice uses the column name as both its key and its label. AlwaysShown columns are
        // left out, so they cannot be unchecked.
        var choices = _layout
            .Where(c => !AlwaysShown.Contains(c))
            .Select(c => (ChokyoListColumns.NameOf(c), ChokyoListColumns.NameOf(c)))
            .ToList();

        ColumnVisibility.Choose(this, ColumnsKey, choices, "調教日・時刻・偏差値は常に表示します。", "調教", ChokyoListColumns.DefaultHiddenNames);
    }

    /// <summary>常に表示する列。</summary>
    private static readonly ChokyoListCol[] AlwaysShown =
    [
        ChokyoListCol.Date, ChokyoListCol.Time,
        ChokyoListCol.Hensachi4, ChokyoListCol.Hensachi1,
    ];
}
