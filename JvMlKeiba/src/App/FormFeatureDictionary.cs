/*
 * Shows the features of one trained model, or of all features, in a grid that can be filtered,
 * sorted by clicking a header, and exported. The model combo box has one entry per model from the
 * feature dictionary service, followed by a final "all features" entry. Changing the selection
 * calls Reload, which swaps the column set if needed, rebuilds the dictionary and then calls
 * ApplyFilter. ApplyFilter filters and sorts the dictionary rows into _rows and sets the grid's
 * row count, and Grid_DrawCell paints each cell from _rows when the grid asks for it. The current
 * Columns array is shared state: header sort keys, header captions and cell text are all looked up
 * by its column indexes.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Dto;
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.App;

/// <summary>学習モデルの特徴量を説明つきで一覧する。</summary>
public sealed class FormFeatureDictionary : Form
{
    /// <summary>
    /// モデル別と全特徴量で共通の列。
    /// 指標の列はこちらに置かない。
    /// </summary>
    private static readonly GridColumn[] BaseColumns =
    [
        new("#", 4, HorizontalAlignment.Right),
        new("グループ", 22, HorizontalAlignment.Left),
        new("特徴量名", 70, HorizontalAlignment.Left),
        new("意味", ColWidth.Full(30), HorizontalAlignment.Left),
    ];

    /// <summary>
    /// The description column is always last in both column sets, so Grid_DrawCell finds it as
    /// Columns.Length - 1.
    /// </summary>
    private static readonly GridColumn DescriptionColumn =
        new("説明", ColWidth.Full(40), HorizontalAlignment.Left);

    /// <summary>
    /// Columns 4 and 5 hold turf and dirt importance, and SortKeyOf and Grid_DrawCell rely on those
    /// fixed indexes.
    /// </summary>
    private static readonly GridColumn[] ModelColumns =
        [.. BaseColumns,
         new("重要度 芝", 10, HorizontalAlignment.Right),
         new("重要度 ダート", 13, HorizontalAlignment.Right),
         DescriptionColumn];

    // 全特徴量通し: 重要度の列をモデル名の列に置き換える。
    private readonly GridColumn[] _allColumns;

    /// <summary>
    /// Starts as ModelColumns so the constructor can lay out the grid before any model is chosen.
    /// Reload compares arrays by reference to detect a switch of column set.
    /// </summary>
    private GridColumn[] Columns = ModelColumns;

    private const string AllItem = "すべての特徴量（未使用を含む）";

    private readonly FormMain _main;
    /// <summary>
    /// A model's position in this list equals its combo box index, which Reload and Export use to
    /// index into it.
    /// </summary>
    private readonly List<(string Name, string Label)> _models;

    private readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly TextBox _filter = new() { Width = 220, PlaceholderText = "特徴量名・意味・説明で絞り込み" };
    private readonly ToolStripLabel _info = ToolBars.Status();
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };

    private FeatureDictionary? _dictionary;
    private List<FeatureDictionaryRow> _rows = [];
    private readonly GridSortState<FeatureDictionaryRow> _sort = new();

    public FormFeatureDictionary(FormMain main)
    {
        _main = main;
        AppIcon.Apply(this);
        Text = "特徴量辞書";
        _models = main.Services.FeatureDictionary.GetModels();
        // Adds one narrow column per model, in _models order. Each caption is the matching model
        // definition's short name, or the model's label when no definition has that name.
        // Grid_DrawCell maps each of these columns back to the row's Used flags by subtracting
        // BaseColumns.Length.
        _allColumns =
            [.. BaseColumns,
             .. _models.Select(m => new GridColumn(
                 ModelDefinition.All.FirstOrDefault(d => d.Name == m.Name)?.ShortName ?? m.Label,
                 ColWidth.Full(3), HorizontalAlignment.Center)),
             DescriptionColumn];

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;
        _grid.HeaderClicked += (col, row) =>
        {
            // Only clicks on the header row of a column with a sort key change the order;
            // ApplyFilter then re-sorts the rows.
            if (row != 0 || SortKeyOf(col) is not { } key)
                return;
            _sort.Click(col, key);
            ApplyFilter();
        };

        foreach (var (name, label) in _models)
            _model.Items.Add(ModelLabels.Of(name, label));
        // Added after the models so its index equals _models.Count, which is what IsAll tests.
        _model.Items.Add(AllItem);
        // The SelectedIndex assignment in OnLoad fires this handler, which performs the first
        // load.
        _model.SelectedIndexChanged += (_, _) => Reload();
        _filter.TextChanged += (_, _) => ApplyFilter();

        var tools = ToolBars.Create(this);
        tools.Items.AddRange(new ToolStripItem[]
        {
            ToolBars.Label("モデル"), ToolBars.Host(_model),
            new ToolStripSeparator(),
            ToolBars.Label("絞り込み"), ToolBars.Host(_filter),
            _info,
        });
        tools.Items.Add(ToolBars.ExportMenu(tools, "表示している特徴量の一覧をファイルに保存します（先頭にモデルと絞り込み）",
            ("Excel", true, () => Export(true)), ("CSV", false, () => Export(false))));

        Controls.Add(_grid);
        Controls.Add(tools);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // 既定モデルを選んで開く。無い環境なら先頭。
        var catalog = _main.Services.Prediction.GetCatalog();
        // FindIndex gives -1 when the catalog marks none of these models as default, and Math.Max
        // then falls back to the first entry.
        var main = _models.FindIndex(m =>
            catalog.Models.Any(c => c.Name == m.Name && c.IsDefault));
        _model.SelectedIndex = Math.Max(0, main);
        // 列の幅ぴったりに開く。グリッド外（縦スクロールバー・枠）の取り分は足しておく。
        _main.FitChild(this,
            _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4,
            LogicalToDeviceUnits(900), true);
        ActiveControl = _grid;
    }

    /// <summary>
    /// 本文の幅がウィンドウに収まり切らないとき、外側を広げる。
    /// 列構成を切り替えた Reload から呼ぶ。
    /// </summary>
    private void WidenToGrid()
    {
        // Resizes only a normal-state MDI child whose handle already exists.
        if (!IsHandleCreated || WindowState != FormWindowState.Normal || MdiParent == null)
            return;
        // Uses the same sum as OnLoad: grid width, a vertical scrollbar, the window frame and 4
        // pixels of slack.
        var need = _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4;
        // Uses the MDI client area when there is one, otherwise the parent's client size.
        var area = MdiParent.Controls.OfType<MdiClient>().FirstOrDefault()?.ClientSize ?? MdiParent.ClientSize;
        if (need <= Width)
            return;
        // Moves the window left to make room. With an area width of 1000, Left at 600 and need of
        // 700, Left becomes 300 and Width becomes 700. If need is wider than the whole area, Left
        // becomes 0 and Width is clamped to the area width.
        if (Left + need > area.Width)
            Left = Math.Max(0, area.Width - need);
        Width = Math.Min(need, area.Width - Left);
    }

    private void Export(bool excel)
    {
        if (_model.SelectedIndex < 0)
            return;
        var all = IsAll;
        var filter = _filter.Text.Trim();
        // The export header lines are the title, the model name or the all-features item, the
        // filter if one is set, and the current count text.
        List<string> source = ["特徴量辞書", all ? AllItem : "モデル: " + _model.Text];
        if (filter != "")
            source.Add("絞り込み: " + filter);
        source.Add(_info.Text);
        GridExport.Save(this, _main, excel, "特徴量辞書", source,
            "特徴量辞書_" + (all ? "すべて" : _models[_model.SelectedIndex].Label),
            ("特徴量辞書", _grid));
    }

    private void Reload()
    {
        if (_model.SelectedIndex < 0)
            return;
        UseWaitCursor = true;
        try
        {
            // 全特徴量のときは重要度の列を出さない。
            var columns = IsAll ? _allColumns : ModelColumns;
            // The sort is reset because column indexes mean different things in the two column
            // sets.
            if (columns != Columns)
            {
                Columns = columns;
                _sort.Reset();
                GridColumns.Apply(_grid, Columns);
                WidenToGrid();
            }
            if (IsAll)
            {
                _dictionary = _main.Services.FeatureDictionary.BuildAll();
                Text = WindowTitle.Of("特徴量辞書", "すべての特徴量");
            }
            else
            {
                var (name, label) = _models[_model.SelectedIndex];
                _dictionary = _main.Services.FeatureDictionary.Build(name);
                Text = WindowTitle.Of("", label);
            }
            ApplyFilter();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>スクリーンショット用にモデルを選ぶ。</summary>
    internal void SelectModelForShot(int index) => _model.SelectedIndex = index;

    /// <summary>
    /// 『すべての特徴量』表示か。
    /// </summary>
    private bool IsAll => _model.SelectedIndex == _models.Count;

    private void ApplyFilter()
    {
        if (_dictionary == null)
            return;
        var q = _filter.Text.Trim();
        // Name and group match case-insensitively, while label and description match ordinally. An
        // empty filter sorts every row.
        _rows = _sort.Apply(q == "" ? _dictionary.Rows
            : [.. _dictionary.Rows.Where(r =>
                r.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.Label.Contains(q, StringComparison.Ordinal) ||
                r.Description.Contains(q, StringComparison.Ordinal) ||
                r.Group.Contains(q, StringComparison.OrdinalIgnoreCase))]);
        // For example, 120 of 300 rows matching shows "120 / 300 項目". The all-features view also
        // appends the number of unused features among the shown rows.
        _info.Text = (_rows.Count == _dictionary.Rows.Count ? $"{_rows.Count:0} 項目" : $"{_rows.Count:0} / {_dictionary.Rows.Count:0} 項目")
            + (IsAll ? $"（未使用 {_rows.Count(r => r.IsUnused):0}）" : "");
        // The extra row is the fixed header row.
        _grid.RowCount = _rows.Count + 1;
        _grid.Invalidate();
    }

    private IGridSortKey<FeatureDictionaryRow>? SortKeyOf(int col)
    {
        // Column 0 sorts ascending by number in both views.
        if (col == 0)
            return GridSortKey<FeatureDictionaryRow>.Asc(r => r.No);
        // In the all-features view, column 0 is the only sortable column.
        if (IsAll)
            return null; // モデル名の列は並べ替えない
        return col switch
        {
            4 => GridSortKey<FeatureDictionaryRow>.Desc(r => r.ShibaImportance),
            5 => GridSortKey<FeatureDictionaryRow>.Desc(r => r.DirtImportance),
            _ => null,
        };
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            var style = CellStyle.Aligned(Columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref style);
            _grid.PaintCell(e, Columns[e.Col].Caption, style);
            return;
        }
        // Grid row 1 maps to _rows[0], and rows past the end of _rows paint blank.
        var index = e.Row - 1;
        var row = index < _rows.Count ? _rows[index] : null;
        string text;
        if (row == null)
        {
            text = "";
        }
        else if (e.Col == 0)
        {
            text = row.No.ToString(CultureInfo.InvariantCulture);
        }
        else if (e.Col == 1)
        {
            text = row.Group;
        }
        else if (e.Col == 2)
        {
            text = row.Name;
        }
        else if (e.Col == 3)
        {
            text = row.Label;
        }
        else if (e.Col == Columns.Length - 1)
        {
            text = row.Description;
        }
        else if (!IsAll)
        {
            // In the model view only columns 4 and 5 reach this branch. A missing importance shows
            // blank; otherwise the value goes through PyMath.Format with 2 and gets a percent
            // sign.
            var imp = e.Col == 4 ? row.ShibaImportance : row.DirtImportance;
            text = imp is { } v ? PyMath.Format(v, 2) + "%" : "";
        }
        else
        {
            // モデル名の列にその特徴量が入っているならマーク
            var mi = e.Col - BaseColumns.Length;
            text = mi < row.Used.Length && row.Used[mi] ? "○" : "";
        }
        _grid.PaintCell(e, text, GridColumns.CellStyleOf(Columns, e.Col));
    }
}
