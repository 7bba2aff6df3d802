/*
 * Shows how one prediction model builds one runner's raw score, broken down by group, factor,
 * feature and tree, and compares it with the other runners in the same race. The constructor fills
 * the runner and model pickers and restores the last-used choices from static fields. A change to
 * the runner, model or either top count calls Reload. Reload computes a per-model RaceShap once
 * and caches it, rebuilds the race table when that RaceShap changes, then fetches this runner's
 * breakdown, sets row counts and invalidates the grids. The grids hold no data: each DrawCell
 * handler reads the fields Reload filled at paint time. Export reads rows back out of the painted
 * grids.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;
using static JvMlKeiba.Services.TableExport;

namespace JvMlKeiba.App;

/// <summary>
/// 各予測モデルの raw score の内訳（グループ・材料・特徴量・木ごとの寄与）を示す。
/// </summary>
public sealed class FormPredictionBreakdown : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private readonly FormMain _main;
    private readonly Denma _denma;
    /// <summary>
    /// Only entries with a feature vector are kept. An index into this list is the runner index
    /// given to RaceShap, the position in _uma, and race-grid column minus one.
    /// </summary>
    private readonly List<RaceUma> _entries;
    private readonly List<(string File, string Label, bool IsClassifier)> _models;
    private readonly IReadOnlyDictionary<string, string> _labels;
    /// <summary>
    /// Cache keyed by model file, so switching back to a model already shown in this window skips
    /// BuildRace.
    /// </summary>
    private readonly Dictionary<string, RaceShap> _raceShap = [];

    private readonly ToolStrip _tool;
    private readonly ComboBox _uma = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _topFeatures = new() { Minimum = 1, Maximum = 2000, Value = 20 };
    private readonly NumericUpDown _topTrees = new() { Minimum = 0, Maximum = 2000, Value = 20 };
    private readonly ToolStripButton _prev;
    private readonly ToolStripButton _next;
    private readonly Label _info = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        UseMnemonic = false,
        Padding = new Padding(8, 4, 8, 4)
    };
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly OddsGrid _groupGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _factorGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _raceGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, FixedCols = 1 };
    private readonly OddsGrid _featureGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _treeGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };

    /// <summary>
    /// Set by Reload and left null until the first Reload. Export and the feature and tree draw
    /// handlers test _result for null before using it.
    /// </summary>
    private RaceShap _race = null!;
    private PredictionBreakdown _result = null!;
    /// <summary>
    /// The RaceShap that _raceGroups, _raceDiff, _raceColumns and _featureIndex were built from,
    /// compared by reference to detect a model switch.
    /// </summary>
    private RaceShap? _raceTableFor;
    /// <summary>
    /// Maps a feature name to its position in the model's FeatureNames, so the feature grid can
    /// find that feature's race mean in MeanShap.
    /// </summary>
    private Dictionary<string, int> _featureIndex = [];
    private List<FactorRow> _groups = [];
    private List<FactorRow> _factors = [];
    private List<(string File, string Label)> _raceGroups = [];
    /// <summary>
    /// Indexed as [group row][runner index], parallel to _raceGroups.
    /// </summary>
    private double[][] _raceDiff = [];
    private GridColumn[] _raceColumns = [];
    /// <summary>
    /// Reload returns at once while this is true.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Column order here must match the switch cases in DrawGroupCell, where the last column falls
    /// to the default branch. The same holds for the other column arrays and their draw handlers.
    /// </summary>
    private static readonly GridColumn[] GroupColumns =
    [
        new("区分", ColWidth.Full(10), AlignLeft),
        new("レースの中での差", 12, AlignRight),
        new("平均的な馬との差", 12, AlignRight),
        new("特徴量の数", 6, AlignRight),
        new("主な材料（レースの中での差）", ColWidth.Full(48), AlignLeft)
    ];

    private static readonly GridColumn[] FactorColumns =
    [
        new("#", 4, AlignRight),
        new("区分", ColWidth.Full(10), AlignLeft),
        new("項目", ColWidth.Full(26), AlignLeft),
        new("レースの中での差", 12, AlignRight),
        new("平均的な馬との差", 12, AlignRight),
        new("特徴量の数", 6, AlignRight)
    ];

    private static readonly GridColumn[] FeatureColumns =
    [
        new("#", 4, AlignRight),
        new("特徴量名", 70, AlignLeft),
        new("意味", ColWidth.Full(24), AlignLeft),
        new("値", 10, AlignRight),
        new("寄与", 10, AlignRight),
        new("レースの中での差", 12, AlignRight)
    ];

    private static readonly GridColumn[] TreeColumns =
    [
        new("#", 4, AlignRight),
        new("木", 6, AlignRight),
        new("寄与", 10, AlignRight),
        new("葉", 5, AlignRight),
        new("根の分岐", ColWidth.Half(60), AlignLeft)
    ];

    public RaceCode RaceCode => _denma.RaceCode;

    /// <summary>
    /// Clamps "no selection" (-1) to the first runner so indexing stays in range.
    /// </summary>
    private int UmaIndex => Math.Max(_uma.SelectedIndex, 0);

    // 前回選んだモデル・上位数・タブを次に開いたときに戻す。
    private static string? _lastModel;
    private static int _lastTopFeatures = 20;
    private static int _lastTopTrees = 20;
    private static int _lastTab;

    public FormPredictionBreakdown(FormMain main, Denma denma, RaceUma uma)
    {
        _main = main;
        _denma = denma;
        _entries = [.. denma.RaceUmaList.Where(e => e.Features != null)];
        _models = main.Services.PredictionBreakdown.GetModels();
        _labels = main.Services.PredictionBreakdown.GetFeatureLabels();
        AppIcon.Apply(this);

        Text = "予測の内訳";

        _updating = true;
        foreach (var e in _entries) _uma.Items.Add(UmaText(e));
        // IndexOf gives -1 when the requested runner has no features and was filtered out; Max
        // then falls back to the first runner.
        _uma.SelectedIndex = Math.Max(0, _entries.IndexOf(uma));

        foreach (var m in _models) _model.Items.Add(ModelLabels.Of(m.File, m.Label));
        // Preference order: the model file used last, then the first classifier, then the first
        // model.
        var want = _models.FindIndex(m => m.File == _lastModel);
        if (want < 0) want = _models.FindIndex(m => m.IsClassifier);
        _model.SelectedIndex = Math.Max(0, want);

        _topFeatures.Value = _lastTopFeatures;
        _topTrees.Value = _lastTopTrees;
        // Widths are given in logical pixels and scaled for the current DPI.
        _uma.Width = LogicalToDeviceUnits(190);
        _model.Width = LogicalToDeviceUnits(170);
        _topFeatures.Width = _topTrees.Width = LogicalToDeviceUnits(60);
        _updating = false;

        _tool = ToolBars.Create(this);
        var iconSize = ToolBars.IconSize(_tool);
        _prev = new("前の馬", ToolIcons.Prev(iconSize), (_, _) => MoveUma(-1)) { DisplayStyle = ToolStripItemDisplayStyle.Image };
        _next = new("次の馬", ToolIcons.Next(iconSize), (_, _) => MoveUma(1)) { DisplayStyle = ToolStripItemDisplayStyle.Image };
        _tool.Items.AddRange(
        [
            _prev,
            ToolBars.Host(_uma),
            _next,
            new ToolStripSeparator(),
            ToolBars.Label("モデル"),
            ToolBars.Host(_model),
            new ToolStripSeparator(),
            ToolBars.Label("特徴量の上位"),
            ToolBars.Host(_topFeatures),
            ToolBars.Label("木の上位"),
            ToolBars.Host(_topTrees)
        ]);
        _tool.Items.Add(ToolBars.ExportMenu(_tool, "予測の内訳をファイルに保存します（先頭にレース・馬・モデル）",
        [
            ("Excel（全タブ）", true, () => Export(true, true)),
            ("Excel（このタブ）", true, () => Export(true, false)),
            ("CSV（このタブ）", false, () => Export(false, false))
        ]));

        // Each of these changes runs a full Reload, which recomputes the breakdown for the new
        // runner, model or counts.
        _uma.SelectedIndexChanged += (_, _) => Reload();
        _model.SelectedIndexChanged += (_, _) => Reload();
        _topFeatures.ValueChanged += (_, _) => Reload();
        _topTrees.ValueChanged += (_, _) => Reload();

        GridColumns.Apply(_groupGrid, GroupColumns);
        GridColumns.Apply(_factorGrid, FactorColumns);
        GridColumns.Apply(_featureGrid, FeatureColumns);
        GridColumns.Apply(_treeGrid, TreeColumns);
        _raceGrid.FixedColsAsHeader = false;

        _groupGrid.DrawCell += DrawGroupCell;
        _factorGrid.DrawCell += DrawFactorCell;
        _raceGrid.DrawCell += DrawRaceCell;
        _featureGrid.DrawCell += DrawFeatureCell;
        _treeGrid.DrawCell += DrawTreeCell;
        // 馬の見出しや列から、その馬へ切り替える。
        _raceGrid.HeaderClicked += (col, _) => SelectUmaColumn(col);
        _raceGrid.CellDoubleClicked += (col, _) => SelectUmaColumn(col);
        // Tab order matters: ExportTables reads one table per page in this order, and single-tab
        // export picks its table by _tabs.SelectedIndex.
        foreach (var (title, grid) in new (string, OddsGrid)[]
        {
            ("グループ", _groupGrid), ("材料", _factorGrid), ("レース全体", _raceGrid),
            ("特徴量の寄与", _featureGrid), ("木の寄与", _treeGrid)
        })
        {
            var page = new TabPage(title);
            page.Controls.Add(grid);
            _tabs.TabPages.Add(page);
        }
        // The saved tab is restored only if it exists, which guards against an index from a
        // differently built window.
        if (_lastTab < _tabs.TabCount) _tabs.SelectedIndex = _lastTab;
        _tabs.SelectedIndexChanged += (_, _) => _lastTab = _tabs.SelectedIndex;

        // WinForms docks later-added controls first, so the toolbar and info label take their
        // edges before _tabs fills the space that remains.
        Controls.Add(_tabs);
        Controls.Add(_info);
        Controls.Add(_tool);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reload must run first so the grids have columns and rows before their widths are
        // measured.
        Reload();

        var chrome = Width - ClientSize.Width;
        // Width is the widest of the four fixed-column grids plus a scroll bar and a margin, or
        // the info text if that is wider. The race grid is left out because its width grows with
        // the number of runners.
        var width = Math.Max(
            new[] { _groupGrid, _factorGrid, _featureGrid, _treeGrid }.Max(g => g.GetGridWidth())
            + SystemInformation.VerticalScrollBarWidth + 12,
            _info.PreferredSize.Width + 8);
        // Height leaves room for about 26 grid rows plus the toolbar, info label, tab headers and
        // window frame.
        var height = _tool.Height + _info.Height + _tabs.ItemSize.Height + _groupGrid.RowHeight * 26 + (Height - ClientSize.Height) + 12;
        _main.FitChild(this, width + chrome, height, true);
    }

    /// <summary>
    /// For example, horse number 5 gives "5番 " followed by the name; a runner without a number
    /// shows the name only.
    /// </summary>
    private static string UmaText(RaceUma e) =>
        (e.Umaban.HasValue ? $"{e.Umaban.ToI}番 " : "") + e.UmaName;

    private void MoveUma(int step)
    {
        // A step past either end is ignored. Setting SelectedIndex raises SelectedIndexChanged,
        // which runs Reload.
        var next = _uma.SelectedIndex + step;
        if (next >= 0 && next < _entries.Count) _uma.SelectedIndex = next;
    }

    /// <summary>レース全体の表で馬の列を選んだら、その馬へ移る。</summary>
    private void SelectUmaColumn(int col)
    {
        if (col >= 1 && col - 1 < _entries.Count) _uma.SelectedIndex = col - 1;
    }

    private void Reload()
    {
        // Skips the work during construction or when there is nothing to show.
        if (_updating || _uma.SelectedIndex < 0 || _model.SelectedIndex < 0 || _entries.Count == 0) return;
        var sel = _entries[UmaIndex];
        var (file, label, _) = _models[_model.SelectedIndex];
        // Stores the current choices in the statics so the next window opens with them.
        _lastModel = file;
        _lastTopFeatures = (int)_topFeatures.Value;
        _lastTopTrees = (int)_topTrees.Value;

        _prev.Enabled = _uma.SelectedIndex > 0;
        _next.Enabled = _uma.SelectedIndex < _entries.Count - 1;

        Cursor.Current = Cursors.WaitCursor;
        try
        {
            var service = _main.Services.PredictionBreakdown;
            // On a cache miss the whole race is computed for this model file and kept for later
            // switches.
            if (!_raceShap.TryGetValue(file, out _race!))
            {
                _race = service.BuildRace(_denma, _entries, file);
                _raceShap[file] = _race;
            }
            // レース全体の表と特徴量の索引は、モデルが変わったときだけ組み直す。
            if (!ReferenceEquals(_raceTableFor, _race))
            {
                BuildRaceTable();
                // ToDictionary requires the model's feature names to be distinct.
                _featureIndex = _race.Model.FeatureNames.Select((name, i) => (name, i)).ToDictionary(p => p.name, p => p.i);
                _raceTableFor = _race;
            }
            // The top counts limit how many feature and tree rows the result holds.
            _result = service.Build(_race, UmaIndex, _lastTopFeatures, _lastTopTrees);
            _groups = _race.Groups(UmaIndex);
            _factors = _race.FactorRows(UmaIndex);
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }

        Text = WindowTitle.Of("予測の内訳", UmaText(sel) + " " + label);
        _info.Text = InfoText(_result, _race, UmaIndex, _denma.Race);
        foreach (var (grid, rows) in new (OddsGrid, int)[]
        {
            (_groupGrid, _groups.Count), (_factorGrid, _factors.Count),
            (_featureGrid, _result.Features.Count), (_treeGrid, _result.Trees.Count)
        })
        {
            // Each grid keeps a header row and at least one body row, so an empty table shows a
            // blank row; the draw handlers paint "" past the data.
            grid.RowCount = Math.Max(rows, 1) + 1;
            grid.Invalidate();
        }
        // One header row, one total row, then one row per group.
        _raceGrid.RowCount = _raceGroups.Count + 2;
        _raceGrid.Invalidate();
    }

    /// <summary>馬の列と比較指標の行を組み直す。</summary>
    private void BuildRaceTable()
    {
        (_raceGroups, _raceDiff) = _race.GroupsBySpread();
        // Column c (c ≥ 1) shows entry c − 1, in the same order as _entries and the runner picker.
        var cols = new List<GridColumn> { new("区分", ColWidth.Full(10), AlignLeft) };
        cols.AddRange(_entries.Select(e => new GridColumn(RaceUmaHeader(e), 8, AlignRight)));
        _raceColumns = [.. cols];
        GridColumns.Apply(_raceGrid, _raceColumns);
    }

    /// <summary>
    /// Joins the horse number and the first three characters of the name; for example, 12 and a
    /// five-character name give "12" plus its first three characters.
    /// </summary>
    private static string RaceUmaHeader(RaceUma e) =>
        (e.Umaban.HasValue ? e.Umaban.ToI.ToString(CultureInfo.InvariantCulture) : "")
        + (e.UmaName.Length > 3 ? e.UmaName[..3] : e.UmaName);

    private static string Signed(double v) => PyMath.FormatSigned(v, 5);
    private static string Signed3(double v) => PyMath.FormatSigned(v, 3);

    private static string InfoText(PredictionBreakdown r, RaceShap race, int uma, Race raceEntity)
    {
        static string F(double v, int digits) => PyMath.Format(v, digits);
        // A null ratio prints empty. Otherwise the value is scaled by 100 and shown with one
        // decimal and a "%" sign.
        static string Ratio(double? v) => v is { } p ? PyMath.Format(p * 100, 1) + "%" : "";

        var s = r.Summary;
        // A track type code of 0 is shown as turf; any other code is shown as dirt.
        var track = raceEntity.Track.TypeCode == 0 ? "芝" : "ダート";
        var score = r.IsClassifier ? "確率 " + F(r.Prediction, 4) : "スコア " + F(r.Prediction, 5);

        // 今の馬が出走馬の中で何位か
        var rank = race.Raw.Where((v, i) => v > race.Raw[uma] || (v == race.Raw[uma] && i < uma)).Count() + 1;

        return $"{track}のモデル\u3000raw score {Signed(r.RawScore)}（{race.Raw.Length} 頭中 {rank} 位）\u3000{score}\u3000" +
               $"期待値（base value） {Signed(r.BaseValue)}\u3000特徴量 {r.FeatureCount:0}\u3000木 {r.TreeCount:0} 本\n" +
               $"平均的な馬との差（raw score − 期待値）: {Signed(r.RawScore - r.BaseValue)}\u3000" +
               $"レースの中での差（raw score − 出走馬の平均 {Signed(race.MeanRaw)}）: {Signed(r.RawScore - race.MeanRaw)}\n" +
               $"特徴量ごとの寄与の合計\u3000上位 {s.TopK} 件: {Signed(s.TopSigned)}（絶対値 {F(s.TopAbs, 5)}）\u3000" +
               $"残り {s.FeatureCount - s.TopK:0} 件: {Signed(s.RestSigned)}（絶対値 {F(s.RestAbs, 5)}）\u3000" +
               $"上位 {s.TopK} 件の割合: 符号つき {Ratio(s.TopSignedRatio)}・絶対値 {Ratio(s.TopAbsRatio)}\n" +
               $"検証: 寄与の合計＋期待値 {Signed(r.ContributionSumCheck)}\u3000すべての木の合計 {Signed(r.TreeSumCheck)}（どちらも raw score と同じになる）";
    }

    /// <summary>
    /// Built from the runner shown now, so the file name follows the current selection.
    /// </summary>
    private string ExportFileName => FileNames.Safe(
        $"予測の内訳_{RaceCode.RaceDate}_{RaceCode.ToDisplay()}_{UmaText(_entries[UmaIndex])}");

    /// <summary>
    /// 全タブ、または選択中のタブを保存する。
    /// </summary>
    private void Export(bool excel, bool all)
    {
        // Nothing is exported before the first Reload has filled the grids.
        if (_result == null) return;
        var condition = ExportCondition();
        var tables = ExportTables();
        // Relies on ExportTables returning tables in tab order.
        if (!all) tables = [tables[_tabs.SelectedIndex]];
        // A single-tab export adds the tab title to the name and passes the result through
        // FileNames.Safe again.
        var name = all ? ExportFileName : FileNames.Safe(ExportFileName + "_" + tables[0].Name);
        var path = excel
            ? ExcelSave.Run(this, "予測の内訳を保存", name + ".xlsx", file => TableExport.SaveExcel(file, condition, tables))
            : OutputFileSave.Run(this, "予測の内訳を保存", "CSV (*.csv)|*.csv", "Excel",
                name + ".csv", file => TableExport.SaveCsv(file, condition, tables[0]));
        // The status line is updated only when a save path comes back.
        if (path != null) _main.SetStatus(path + " に保存しました");
    }

    private List<string> ExportCondition() =>
    [
        "予測の内訳", RaceCode.ToDisplayWithDate(), UmaText(_entries[UmaIndex]),
        "モデル " + _models[_model.SelectedIndex].Label,
        $"特徴量の上位 {_lastTopFeatures}", $"木の上位 {_lastTopTrees}"
    ];

    /// <summary>
    /// Each page's first control is assumed to be its grid. The trailing 1 marks one header row.
    /// </summary>
    private List<Table> ExportTables() => _tabs.TabPages.Cast<TabPage>().Select(page =>
        new Table(page.Text, ((OddsGrid)page.Controls[0]).ToRows(true), 1)).ToList();

    /// <summary>
    /// Excel の全タブと、選択中のタブの CSV を同じ名前で指定フォルダへ保存する。
    /// </summary>
    internal void ExportForShot(string dir)
    {
        // Writes both files straight to dir under the same base name, with no dialog.
        if (_result == null) return;
        var tables = ExportTables();
        var path = Path.Combine(dir, ExportFileName);
        TableExport.SaveExcel(path + ".xlsx", ExportCondition(), tables);
        TableExport.SaveCsv(path + ".csv", ExportCondition(), tables[_tabs.SelectedIndex]);
    }

    private void DrawGroupCell(GridCellPaintArgs e)
    {
        // Row 0 is the header; data row i is grid row i + 1.
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_groupGrid, e, GroupColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(GroupColumns, e.Col);
        var i = e.Row - 1;
        var text = "";
        if (i < _groups.Count)
        {
            var g = _groups[i];
            switch (e.Col)
            {
                case 0: text = g.Label; break;
                case 1:
                    text = Signed3(g.RaceDiff);
                    CellColors.PaintContribution(ref style, g.RaceDiff);
                    break;
                case 2:
                    text = Signed3(g.Contribution);
                    CellColors.PaintContribution(ref style, g.Contribution);
                    // Bold is cleared after PaintContribution, so this average-horse column never
                    // shows bold. The race-difference column keeps whatever PaintContribution
                    // sets.
                    style.Bold = false;
                    break;
                case 3: text = g.FeatureCount.ToString(CultureInfo.InvariantCulture); break;
                default:
                    // Lists at most the first three factors of this group in _factors order, each
                    // with its race difference, joined by "・".
                    text = string.Join("・", _factors.Where(f => f.GroupLabel == g.Label).Take(3).Select(f => f.Label + " " + Signed3(f.RaceDiff)));
                    break;
            }
        }
        _groupGrid.PaintCell(e, text, style);
    }

    private void DrawFactorCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_factorGrid, e, FactorColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(FactorColumns, e.Col);
        var i = e.Row - 1;
        var text = "";
        if (i < _factors.Count)
        {
            var f = _factors[i];
            switch (e.Col)
            {
                case 0: text = (i + 1).ToString(CultureInfo.InvariantCulture); break;
                case 1: text = f.GroupLabel; break;
                case 2: text = f.Label; break;
                case 3:
                    text = Signed3(f.RaceDiff);
                    CellColors.PaintContribution(ref style, f.RaceDiff);
                    break;
                case 4:
                    text = Signed3(f.Contribution);
                    CellColors.PaintContribution(ref style, f.Contribution);
                    style.Bold = false;
                    break;
                default: text = f.FeatureCount.ToString(CultureInfo.InvariantCulture); break;
            }
        }
        _factorGrid.PaintCell(e, text, style);
    }

    /// <summary>左に区分、右に各馬のレースの中での差を並べた表。</summary>
    private void DrawRaceCell(GridCellPaintArgs e)
    {
        // Columns beyond the current race columns are skipped, which covers paints that arrive
        // while the column set is out of date.
        if (e.Col >= _raceColumns.Length) return;
        if (e.Row == 0)
        {
            // 選択中の馬の見出しは太字にする。
            var header = CellStyle.Aligned(_raceColumns[e.Col].HeaderAlign);
            // Column c's header is bold when runner c − 1 is the selected one.
            header.Bold = e.Col - 1 == UmaIndex;
            _raceGrid.PaintCell(e, _raceColumns[e.Col].Caption, header);
            return;
        }
        var style = GridColumns.CellStyleOf(_raceColumns, e.Col);
        var text = "";
        var uma = e.Col - 1;
        if (e.Row == 1)
        {
            // 合計は生のスコア（0 中心ではない）なので寄与ではなく「レースの中での差」だけにする。
            if (e.Col == 0) text = "合計";
            else if (_race != null && uma < _race.Raw.Length)
            {
                // The total row shows each runner's raw score minus the race mean raw score.
                var diff = _race.Raw[uma] - _race.MeanRaw;
                text = Signed3(diff);
                CellColors.PaintContribution(ref style, diff);
            }
            style.Bold = true;
        }
        else if (e.Row - 2 < _raceGroups.Count)
        {
            var g = e.Row - 2;
            if (e.Col == 0) text = _raceGroups[g].Label;
            else if (uma < _raceDiff[g].Length)
            {
                var diff = _raceDiff[g][uma];
                text = Signed3(diff);
                CellColors.PaintContribution(ref style, diff);
                style.Bold = false;
            }
        }
        // 選択中の馬の列は太字にする。
        if (uma == UmaIndex && e.Col > 0) style.Bold = true;
        _raceGrid.PaintCell(e, text, style);
    }

    private void DrawFeatureCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_featureGrid, e, FeatureColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(FeatureColumns, e.Col);
        var i = e.Row - 1;
        var text = "";
        if (_result != null && i < _result.Features.Count)
        {
            var f = _result.Features[i];
            switch (e.Col)
            {
                case 0: text = f.Rank.ToString(CultureInfo.InvariantCulture); break;
                case 1: text = f.Name; break;
                case 2: text = _labels.GetValueOrDefault(f.Name, ""); break;
                // A NaN feature value is shown as an empty cell.
                case 3: text = double.IsNaN(f.Value) ? "" : PyMath.Format(f.Value, 4); break;
                case 4:
                    text = Signed(f.Contribution);
                    CellColors.PaintContribution(ref style, f.Contribution);
                    break;
                default:
                    // This feature's contribution minus its race-average contribution, looked up
                    // through _featureIndex. _race and _featureIndex here are the ones Reload
                    // built together with _result.
                    var diff = f.Contribution - _race.MeanShap[_featureIndex[f.Name]];
                    text = Signed(diff);
                    CellColors.PaintContribution(ref style, diff);
                    style.Bold = false;
                    break;
            }
        }
        _featureGrid.PaintCell(e, text, style);
    }

    private void DrawTreeCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_treeGrid, e, TreeColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(TreeColumns, e.Col);
        var i = e.Row - 1;
        var text = "";
        if (_result != null && i < _result.Trees.Count)
        {
            var t = _result.Trees[i];
            switch (e.Col)
            {
                // Rank is the row's place in the list; the next column shows the tree's own index
                // within the model.
                case 0: text = t.Rank.ToString(CultureInfo.InvariantCulture); break;
                case 1: text = t.TreeIndex.ToString(CultureInfo.InvariantCulture); break;
                case 2:
                    text = Signed(t.Contribution);
                    CellColors.PaintContribution(ref style, t.Contribution);
                    break;
                case 3: text = t.LeafIndex.ToString(CultureInfo.InvariantCulture); break;
                default: text = t.RootSplit; break;
            }
        }
        _treeGrid.PaintCell(e, text, style);
    }
}
