/*
 * Shows the decision trees inside a prediction model chosen from the service's model list: the
 * left grid lists the trees and the right view draws the selected one. The constructor builds and
 * wires the controls. OnLoad then fetches the feature labels and calls LoadModel, which reads the
 * model for the chosen kind and track, builds every tree, ranks them by total gain and hands off
 * to ApplyRows. ApplyRows turns the order and index filter into _rows, the list that maps grid
 * rows to trees, and shows the first one. Grid selection, painting and PNG export all read the
 * shared _trees, _gainRank and _rows that those two methods keep in step.
 */
using System.Drawing.Imaging;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 決定木を眺める画面。左にモデルの木の一覧（total_gain・木の番号）、右に選んだ木の図を置く。
/// 木の図の読み方を「この画面の見方」に書いて持つ。
/// </summary>
public sealed class FormDecisionTree : Form
{
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>
    /// Grid_DrawCell picks the text for each cell by column position (0 rank, 1 tree, 2 gain, 3
    /// leaves, and everything else depth), so any change to these columns needs a matching change
    /// in that switch.
    /// </summary>
    private static readonly GridColumn[] Columns =
    [
        new GridColumn("順", ColWidth.Num, AlignRight),
        new GridColumn("木", ColWidth.ID, AlignRight),
        new GridColumn("total_gain", ColWidth.Odds, AlignRight),
        new GridColumn("葉", ColWidth.Narrow, AlignRight),
        new GridColumn("深さ", ColWidth.Num, AlignRight),
    ];

    private readonly FormMain _main;
    private readonly DecisionTreeService _service;
    /// <summary>
    /// The _model combo box is filled from this list in the same order, so _model.SelectedIndex
    /// also indexes this list in LoadModel, ApplyRows and SaveImage.
    /// </summary>
    private readonly List<(string Kind, string VenueKind, string Label)> _models;
    /// <summary>
    /// Stays null until OnLoad fetches it; until then FeatureLabel yields null for every feature.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _labels;
    private readonly SplitContainer _split;
    private LightGbmModel? _loaded;
    private DecisionTree[] _trees = [];
    /// <summary>
    /// _gainRank[k] is the 1-based rank by total gain of the tree at position k of _trees, filled
    /// in by LoadModel.
    /// </summary>
    private int[] _gainRank = [];
    /// <summary>
    /// Tree positions in display order; grid row r (r &gt;= 1, since row 0 is the header) shows
    /// _trees[_rows[r - 1]].
    /// </summary>
    private List<int> _rows = [];

    private readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _track = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _order = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _indices = new() { PlaceholderText = "例: 0,1,3-5" };
    private readonly CheckBox _showLabels = new() { Text = "日本語名", AutoSize = true, Checked = true };
    private readonly Label _info = new()
    {
        AutoSize = true,
        UseMnemonic = false,
        Dock = DockStyle.Top,
        Padding = new Padding(8, 2, 8, 4),
    };
    private readonly ToolStripLabel _zoomLabel = new();
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly DecisionTreeView _view = new() { Dock = DockStyle.Fill };

    public FormDecisionTree(FormMain main)
    {
        _main = main;
        _service = main.Services.DecisionTree;
        AppIcon.Apply(this);
        Text = "決定木の可視化";

        _models = _service.GetModels();
        foreach (var (kind, venueKind, _) in _models)
        {
            _model.Items.Add(ModelLabels.Of(kind, venueKind));
        }
        _track.Items.AddRange(["芝", "ダート"]);
        _order.Items.AddRange(["total_gain の大きい順", "木の番号順"]);
        foreach (Control combo in (Control[])[_model, _order])
        {
            combo.Width = LogicalToDeviceUnits(200);
        }
        _track.Width = LogicalToDeviceUnits(80);
        _indices.Width = LogicalToDeviceUnits(140);

        var tool = ToolBars.Create(this);
        var s = ToolBars.IconSize(tool);
        tool.Items.AddRange([
            ToolBars.Label("モデル"), ToolBars.Host(_model),
            ToolBars.Label("トラック"), ToolBars.Host(_track),
            ToolBars.Label("並び"), ToolBars.Host(_order),
            ToolBars.Label("木の番号"), ToolBars.Host(_indices),
            new ToolStripSeparator(),
            ToolBars.Host(_showLabels),
            new ToolStripSeparator(),
            ToolBars.Button("画面の見方", ToolIcons.Help(s), "この画面の見方を表示します", ShowHelp),
        ]);
        tool.Items.Add(ToolBars.ExportMenu(tool, "表示している木をファイルに保存します",
            ("画像（PNG）", ToolIcons.SaveImage, SaveImage)));

        var tool2 = ToolBars.Create(this);
        tool2.Items.AddRange([
            ToolBars.Button("全体を表示", ToolIcons.ZoomFit(s), "木の全体が1画面に収まる大きさにします", () => _view.Fit()),
            ToolBars.Button("100%", ToolIcons.ZoomActual(s), "拡大率を 100% にします", () => _view.Zoom = 1f),
            ToolBars.Button("拡大", ToolIcons.ZoomIn(s), "拡大します（Ctrl＋ホイールでも）", () => _view.Zoom *= 1.25f),
            ToolBars.Button("縮小", ToolIcons.ZoomOut(s), "縮小します（Ctrl＋ホイールでも）", () => _view.Zoom /= 1.25f),
            new ToolStripSeparator(),
            _zoomLabel,
        ]);

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;
        _grid.SelectCell += (_, r) => ShowTree(r);

        _split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        _split.Panel1.Controls.Add(_grid);
        _split.Panel2.Controls.Add(_view);
        _split.Panel2.Controls.Add(tool2);
        Controls.Add(_split);
        Controls.Add(_info);
        Controls.Add(tool);

        // Falls back to "f" plus the index when no model is loaded or the index is past the
        // model's feature names.
        _view.FeatureName = i => _loaded != null && i < _loaded.FeatureNames.Count ? _loaded.FeatureNames[i] : "f" + i;
        // Returns null whenever the checkbox is off, so unchecking it hides the Japanese names;
        // the CheckedChanged handler below calls Relayout so the view redraws with the change.
        _view.FeatureLabel = i =>
            _showLabels.Checked && _loaded != null && i < _loaded.FeatureNames.Count
                ? _labels?.GetValueOrDefault(_loaded.FeatureNames[i])
                : null;
        _view.ZoomChanged += (_, _) => _zoomLabel.Text = $"{_view.Zoom * 100:0}%　Ctrl＋ホイールで拡大・縮小、ドラッグで移動";

        // Preselects the "fukusho" model if one is listed; FindIndex returns -1 when it is absent,
        // and Math.Max turns that into the first model.
        _model.SelectedIndex = Math.Max(0, _models.FindIndex(m => m.Kind == "fukusho"));
        _track.SelectedIndex = 0;
        _order.SelectedIndex = 0;
        // These handlers are attached only after the initial selections above, so setting
        // SelectedIndex here loads nothing; the first load happens in OnLoad.
        _model.SelectedIndexChanged += (_, _) => LoadModel();
        _track.SelectedIndexChanged += (_, _) => LoadModel();
        _order.SelectedIndexChanged += (_, _) => ApplyRows();
        _indices.TextChanged += (_, _) => ApplyRows();
        _showLabels.CheckedChanged += (_, _) => _view.Relayout();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _main.FitChild(this, LogicalToDeviceUnits(1600), LogicalToDeviceUnits(950));
        // Posted with BeginInvoke so that it runs after the current load handling has finished,
        // once FitChild's sizing has taken effect; the grid's width plus a scroll bar and 4 pixels
        // is used only if it leaves both panels above their minimum sizes.
        BeginInvoke(new Action(() =>
        {
            var width = _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + 4;
            if (width > _split.Panel1MinSize && width < _split.Width - _split.Panel2MinSize - _split.SplitterWidth)
            {
                _split.SplitterDistance = width;
            }
        }));
        // Labels are fetched before LoadModel so that the first tree drawn already has its
        // Japanese names.
        _labels = _service.GetFeatureLabels();
        LoadModel();
    }

    private void LoadModel()
    {
        if (_model.SelectedIndex < 0 || _track.SelectedIndex < 0)
        {
            return;
        }
        UseWaitCursor = true;
        try
        {
            var (kind, venueKind, _) = _models[_model.SelectedIndex];
            // The second argument is true when the first track item (芝) is selected and false for
            // ダート.
            _loaded = _service.GetModel(kind, _track.SelectedIndex == 0);
            // Builds a DecisionTree for every index from 0 to NumTrees - 1, so list positions
            // match tree numbers as passed to GetTree.
            _trees = Enumerable.Range(0, _loaded.NumTrees).Select(_loaded.GetTree).ToArray();
            _gainRank = new int[_trees.Length];
            // ByGain gives the tree positions in the order used for the largest-total_gain
            // listing; inverting it gives each tree its rank. For example, if ByGain yields [1, 0,
            // 2], then _gainRank becomes [2, 1, 3].
            var ranked = DecisionTreeSelection.ByGain(_trees.Select(t => t.TotalGain).ToList());
            for (var i = 0; i < ranked.Count; i++)
            {
                _gainRank[ranked[i]] = i + 1;
            }
            Text = WindowTitle.Of("決定木の可視化", $"{venueKind}（{_track.SelectedItem}）");
            ApplyRows();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            _info.Text = "モデルを読み込めませんでした: " + ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>並び順と木の番号の絞り込みに従って、一覧の行（木の番号）を並べ直す。</summary>
    private void ApplyRows()
    {
        if (_loaded == null)
        {
            return;
        }
        // Order item 0 is the total_gain listing and item 1 is tree-number order; any later
        // filtering keeps whichever order was chosen here.
        IEnumerable<int> rows = _order.SelectedIndex == 0
            ? DecisionTreeSelection.ByGain(_trees.Select(t => t.TotalGain).ToList())
            : Enumerable.Range(0, _trees.Length);
        var extra = "";
        if (_indices.Text.Trim() != "")
        {
            try
            {
                // Indices outside 0 to _trees.Length - 1 are dropped and duplicates collapse in
                // the set. With 10 trees, "0,3-5" keeps trees 0, 3, 4 and 5 in the current order.
                var pick = DecisionTreeSelection.ParseIndices(_indices.Text).Where(i => i >= 0 && i < _trees.Length).ToHashSet();
                rows = rows.Where(pick.Contains);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                extra = "（木の番号の指定が読み込めません）";
            }
        }
        _rows = rows.ToList();
        // An empty string means the kind has no positive-class text, and the "正例" part is then
        // left out.
        var positive = DecisionTreeGuide.PositiveOf(_models[_model.SelectedIndex].Kind);
        _info.Text = $"木の総数 {_trees.Length:0} / 一覧 {_rows.Count:0} 本{extra}"
                     + (positive != "" ? "　正例: " + positive : "")
                     + (_loaded.Sigmoid.HasValue ? "　葉の値は log-odds（確率はシグモイドに通した値）" : "");
        // One extra row for the fixed header row.
        _grid.RowCount = 1 + _rows.Count;
        _grid.Invalidate();
        // Selects and draws the first listed tree; an empty list clears the view so it does not
        // keep showing a tree that was filtered out.
        if (_rows.Count > 0)
        {
            _grid.CurrentRow = 1;
            ShowTree(1);
        }
        else
        {
            _view.SetTree(null);
        }
    }

    /// <summary>左の行（1 始まり）の木を右の図に出す。</summary>
    private void ShowTree(int gridRow)
    {
        // Grid rows are 1-based because row 0 is the header; out-of-range rows, including the
        // header, are ignored.
        var i = gridRow - 1;
        if (i < 0 || i >= _rows.Count)
        {
            return;
        }
        _view.SetTree(_trees[_rows[i]]);
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_grid, e, Columns);
            return;
        }
        var i = e.Row - 1;
        var text = "";
        // Rows past the end of _rows still paint, but with empty text.
        if (i < _rows.Count)
        {
            var tree = _trees[_rows[i]];
            text = e.Col switch
            {
                0 => _gainRank[tree.Index].ToString(System.Globalization.CultureInfo.InvariantCulture),
                1 => tree.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                2 => tree.TotalGain.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                3 => tree.NumLeaves.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => tree.Depth.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
        }
        _grid.PaintCell(e, text, GridColumns.CellStyleOf(Columns, e.Col));
    }

    private void SaveImage()
    {
        // Exports the tree on the grid's current row; with no valid current row nothing happens.
        var i = _grid.CurrentRow - 1;
        if (i < 0 || i >= _rows.Count)
        {
            return;
        }
        var (_, venueKind, _) = _models[_model.SelectedIndex];
        var track = _track.SelectedIndex == 0 ? "芝" : "ダート";
        // The suggested file name combines the venue kind, the track and the tree's position in
        // _trees. Only a non-null result is reported on the main window's status line.
        var saved = OutputFileSave.Run(this, "決定木の画像を保存", "PNG 画像 (*.png)|*.png", "画像を開くアプリ",
            $"決定木_{venueKind}_{track}_{_rows[i]}.png",
            file =>
            {
                // The rendered bitmap is disposed once it has been written as PNG.
                using var image = _view.RenderImage();
                image.Save(file, ImageFormat.Png);
            });
        if (saved != null)
        {
            _main.SetStatus(saved + " に保存しました");
        }
    }

    /// <summary>この画面の見方を読み物として出す（文言は <see cref="HelpText"/>）。</summary>
    private void ShowHelp()
    {
        // The dialog is modal and is disposed when ShowDialog returns.
        using var form = new Form
        {
            Text = "画面の見方",
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            Size = new Size(LogicalToDeviceUnits(640), LogicalToDeviceUnits(640)),
            MinimizeBox = false,
            MaximizeBox = false,
        };
        AppIcon.Apply(form);
        form.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = HelpText.Replace("\n", "\r\n"),
            BackColor = SystemColors.Window,
        });
        form.ShowDialog(this);
    }

    /// <summary>
    /// Lines are joined with LF only; ShowHelp converts them for display.
    /// </summary>
    private const string HelpText = "■ この画面でできること"
        + "\n予測のモデル（models.json）を選び、モデルの中の決定木を描きます。左の一覧は total_gain（学習に効いた度合い）の大きい順か、木の番号順。木の番号（例: 0,3-5）で絞り込めます。"
        + "\n"
        + "\n■ 木の読み方"
        + "\n・四角＝分岐: いちばん上の行が分岐の条件「特徴量 <= しきい値」（カテゴリの分岐は「特徴量 = a||b」）。その下に日本語名、split_gain（この分岐の効き具合）、internal_value（ここに入った時点の中間スコア）、internal_count（ここを通った件数）。"
        + "\n・枝: 上の枝「Yes」＝条件が真、下の枝「No」＝偽。欠損値の扱いがある分岐は、欠損が流れる側に「・欠損」と付けています。"
        + "\n・角の丸い四角＝葉: leaf_value（その葉に落ちた馬に対する、この木1本の寄与）と leaf_count（葉に落ちた件数）。確率そのものではありません。この木の平均（根の internal_value）より上は赤、下は青で、差が大きいほど濃く塗ります（最初の木の葉には全体の初期値が入っていて値はすべてマイナスになるので、平均との差で見ます）。"
        + "\n"
        + "\n■ 数の意味"
        + "\n・leaf_value: 1本ぶんの寄与（log-odds）。すべての木の leaf_value の合計が、このモデルの生スコアです。"
        + "\n　プラス: 正例の側へ寄せる（正例である確率が上がる）。+0.5 ならオッズ比が e^0.5 ≈ 1.65 倍、+1.0 なら ≈ 2.7 倍というイメージ。"
        + "\n　マイナス: 負例の側へ寄せる。-0.5 ならオッズ比が 1/1.65 倍。"
        + "\n　ゼロ付近: その葉ではほぼ判断が付かず、最終の確率を動かさない。"
        + "\n・正例はモデルによって違います（上の「正例」を見てください）: 複勝＝3着以内、単勝＝1着、連対＝1-2着、逃げ＝3角・4角ともに1番手、先行＝3角・4角ともに5番手以内。ランキングは確率にせずスコアのまま順位付けに使うので、プラス＝より上位。"
        + "\n・確率への変換: 分類のモデルでは、生スコアを sigmoid(x) = 1 / (1 + exp(-x)) に通したものが正例である確率です。"
        + "\n・split_gain: その分岐で損失がどれだけ減ったか。木全体の合計が一覧の total_gain で、大きいほど学習に効いた木と読めます。"
        + "\n・internal_value: その分岐の時点の中間スコア。分岐を進むにつれて葉の leaf_value に近づいていくのを追えます。"
        + "\n"
        + "\n■ 使い方のコツ"
        + "\n・まず total_gain の大きい順の上のほうを眺め、よく分岐に出てくる特徴量がそのモデルの効き筋です。"
        + "\n・木は学習した順なので、番号の小さい木ほど大まかな分岐、大きい木ほど細かい補正になりがちです。"
        + "\n・Ctrl＋ホイールで拡大・縮小、ドラッグで移動、「全体を表示」で1画面に収めます。「出力」の「画像（PNG）」は拡大率 100% の絵を PNG に書きます。";
}
