/*
 * Runs a SHAP dependence computation for the chosen model, track surface, date range, sample size
 * and feature count. It then draws one scatter chart per returned feature in a two-column grid,
 * and can export those charts to one PDF. The run happens on the UI thread: RunShap disables the
 * inputs and calls the service with a progress callback that pumps messages, and the service polls
 * the _cancel flag that the stop button and window closing set. When the run ends, the status and
 * summary labels get the result text, ShowPlots rebuilds the grid through Draw, and _shown records
 * the title, note and file name that SavePdf needs. SetRunning ties the export button to _shown,
 * so export is only possible after a run that drew at least one chart.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;
using LightningDB;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WinForms;
using Label = System.Windows.Forms.Label;

namespace JvMlKeiba.App;

// SHAP の依存プロット。計算は窓のスレッドで走らせ、進捗は DoEvents で _status に出し、中止は _cancel で受ける
public sealed class FormShapDependence : Form
{
    /// <summary>
    /// ShowPlots scales this height to device pixels for every grid row.
    /// </summary>
    private const int PlotHeight = 430;                           // 1 枚のプロットの高さ（論理 px）
    private readonly FormMain _main;
    private readonly ShapDependenceService _service;
    /// <summary>
    /// Kind and label pairs in the same order as the _model combo items, so the selected index
    /// picks the matching pair.
    /// </summary>
    private readonly List<(string Kind, string Label)> _models;
    private readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _track = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker _from = DatePickers.Create();
    private readonly DateTimePicker _to = DatePickers.Create();
    private readonly NumericUpDown _sampleSize = new() { Minimum = 100, Maximum = 5000, Increment = 100, Value = 1000 };
    private readonly NumericUpDown _topN = new() { Minimum = 1, Maximum = 50, Value = 20 };
    private readonly ToolStripButton _run;
    private readonly ToolStripButton _stop;
    private readonly ToolStripLabel _status = ToolBars.Status();
    private readonly Label _summary = new() { AutoSize = true, UseMnemonic = false, Dock = DockStyle.Top, Padding = new Padding(8, 2, 8, 4) };
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly TableLayoutPanel _plots = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
    private readonly ToolStripDropDownButton _export;
    /// <summary>
    /// Null until a run draws at least one chart, and set back to null when a later run draws none;
    /// SetRunning and SavePdf read it.
    /// </summary>
    private (string Title, string Subtitle, string FileName)? _shown;   // 表示している計算結果のタイトル・注記・初期ファイル名
    /// <summary>
    /// It is seen mid-run only because the progress callback calls DoEvents; it is reset at the
    /// start of every run.
    /// </summary>
    private bool _cancel;

    public FormShapDependence(FormMain main)
    {
        _main = main;
        _service = main.Services.ShapDependence;
        AppIcon.Apply(this);
        Text = "SHAP の依存プロット";
        _models = _service.GetModels();
        foreach ((string Kind, string Label) m in _models)
        {
            _model.Items.Add(ModelLabels.Of(m.Kind, m.Label));
        }
        // FindIndex returns -1 when no model has kind "fukusho", and Math.Max turns that into the
        // first entry.
        _model.SelectedIndex = Math.Max(0, _models.FindIndex(m => m.Kind == "fukusho"));
        _track.Items.AddRange(["芝", "ダート"]);
        // RunShap treats index 0 as turf, so the item order must stay as added.
        _track.SelectedIndex = 0;
        ToolStrip tools = ToolBars.Create(this);
        int s = ToolBars.IconSize(tools);
        _run = ToolBars.Button("計算", ToolIcons.Run(s), "この条件で SHAP を計算します（Enter）", RunShap);
        // Stopping only sets the flag; the run ends when the service next calls the cancel
        // callback.
        _stop = ToolBars.Button("中止", ToolIcons.Stop(s), "計算を中止します", () => _cancel = true);
        _stop.Enabled = false;
        tools.Items.AddRange([
            ToolBars.Label("モデル"), ToolBars.Host(_model),
            ToolBars.Label("トラック"), ToolBars.Host(_track),
            ToolBars.Label("期間"), ToolBars.Host(_from), ToolBars.Label("〜"), ToolBars.Host(_to),
            ToolBars.Label("標本"), ToolBars.Host(_sampleSize), ToolBars.Label("頭"),
            ToolBars.Label("上位"), ToolBars.Host(_topN), ToolBars.Label("個"),
            new ToolStripSeparator(), _run, _stop, _status]);
        _export = ToolBars.ExportMenu(tools, "表示しているグラフをファイルに保存します", ("PDF", ToolIcons.Pdf, SavePdf));
        _export.Enabled = false;
        tools.Items.Add(_export);

        // Two equal percent columns give each chart half the width; ShowPlots places chart i at
        // column i % 2, which relies on this column count.
        _plots.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _plots.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _scroll.Controls.Add(_plots);
        // The fill panel is added before the top-docked controls because WinForms docks the
        // last-added control first. The toolbar takes the top edge, the summary sits below it, and
        // the scrolling panel gets the rest.
        Controls.Add(_scroll);
        Controls.Add(_summary);
        Controls.Add(tools);
        // Closing during a run stops the computation at its next cancel check; RunShap then sees
        // IsDisposed and returns.
        FormClosing += (_, _) => _cancel = true;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _model.Width = LogicalToDeviceUnits(200);
        _track.Width = LogicalToDeviceUnits(80);
        _sampleSize.Width = LogicalToDeviceUnits(70);
        _topN.Width = LogicalToDeviceUnits(50);
        // The range ends on the latest result date and starts one day after that date a year
        // earlier, so it covers one year counting both ends.
        DateTime latest = Date8.Parse(_main.Services.Backtest.GetLatestResultDate());   // 既定は直近 1 年
        _to.Value = latest;
        _from.Value = latest.AddYears(-1).AddDays(1);
        _main.FitChild(this, LogicalToDeviceUnits(1600), LogicalToDeviceUnits(950), true);
    }

    // Enter で計算する。計算中は計算ボタンが無効になるので押せない
    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Enter is swallowed even while running, so it neither starts a second run nor reaches the
        // base dialog handling.
        if (keyData == Keys.Enter)
        {
            if (_run.Enabled)
            {
                RunShap();
            }
            return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    // 計算中は UI を固め、計算ボタンの代わりに中止を有効にする
    private void RunShap()
    {
        // Cleared first so a stop pressed during an earlier run does not end this one at once.
        _cancel = false;
        SetRunning(true);
        try
        {
            (string kind, string label) = _models[_model.SelectedIndex];
            bool turf = _track.SelectedIndex == 0;
            string from = Date8.ToDate8(_from.Value);
            string to = Date8.ToDate8(_to.Value);
            // The progress callback writes the race and row counts and calls DoEvents. This lets
            // the label repaint and handles clicks on the stop button or the close box during the
            // computation. The last argument lets the service poll _cancel.
            var result = _service.Build(kind, turf, from, to, (int)_sampleSize.Value, (int)_topN.Value,
                (races, rows) =>
                {
                    _status.Text = $"標本を作成しています… {races:0} レース・{rows:0} 頭";
                    Application.DoEvents();
                },
                () => _cancel);
            // DoEvents may have let the user close the window, so nothing is written to disposed
            // controls; SetRunning in finally checks IsDisposed too.
            if (IsDisposed)   // 計算中に窓を閉じた
            {
                return;
            }
            // Three outcomes: no sample, stopped early with a partial sample, or a full run, which
            // clears the progress text.
            _status.Text = result.SampleCount == 0 ? "期間に対象のレースがありません"
                : result.Cancelled ? "中止しました（そこまでの標本で計算しました）" : "";
            string expectedText = PyMath.Format(result.ExpectedValue, 3);
            // The track text is read after the run, but the inputs were disabled during it, so it
            // matches what was computed.
            _summary.Text = result.SampleCount == 0 ? ""
                : $"{label}（{_track.SelectedItem}）: 標本 {result.SampleCount:0} 頭（{result.RaceCount:0} レース）・特徴量 {result.FeatureCount:0}・"
                  + $"SHAP の基準（期待値）{expectedText}　SHAP 値は生スコア（分類なら log-odds）への寄与。正例: {DecisionTreeGuide.PositiveOf(kind)}";
            ShowPlots(result);
            string periodText = _from.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
                + "〜" + _to.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            // No charts gives null here, which keeps the export button disabled when SetRunning
            // runs in finally.
            _shown = result.Plots.Count == 0 ? null
                : ($"SHAP の依存プロット　{label}（{_track.SelectedItem}）　{periodText}",
                   $"標本 {result.SampleCount:0} 頭（{result.RaceCount:0} レース）・特徴量 {result.FeatureCount:0}・SHAP の基準（期待値）{expectedText}・"
                   + $"SHAP 値は生スコア（分類なら log-odds）への寄与。正例: {DecisionTreeGuide.PositiveOf(kind)}",
                   $"SHAP_{label}_{(turf ? "芝" : "ダート")}_{_from.Value:yyyyMMdd}-{_to.Value:yyyyMMdd}.pdf");
        }
        catch (Exception ex) when (ex is IOException or LightningException or InvalidOperationException)
        {
            // Only these three exception types become a status message; any other exception
            // propagates. The earlier charts and _shown are left as they were.
            _status.Text = "計算できませんでした: " + ex.Message;
        }
        finally
        {
            // Runs on success, failure and early return, so the inputs are re-enabled unless the
            // window is already disposed.
            SetRunning(false);
        }
    }

    private void SetRunning(bool running)
    {
        if (IsDisposed)
        {
            return;
        }
        UseWaitCursor = running;
        _run.Enabled = !running;
        _stop.Enabled = running;
        foreach (Control c in new Control[] { _model, _track, _from, _to, _sampleSize, _topN })
        {
            c.Enabled = !running;
        }
        // Export is enabled only when idle and a result with charts is shown.
        _export.Enabled = !running && _shown.HasValue;
    }

    private void SavePdf()
    {
        // Returns when nothing is shown; otherwise the pattern binds the three tuple parts.
        if (_shown is not ({ } title, { } subtitle, { } fileName))
        {
            return;
        }
        // The charts are collected in grid order before the dialog opens; the save callback passes
        // their Plot objects in that order to PlotPdf.Save.
        List<FormsPlot> charts = _plots.Controls.OfType<FormsPlot>().ToList();
        string? file = OutputFileSave.Run(this, "SHAP の依存プロットを保存", "PDF (*.pdf)|*.pdf", "PDF閲覧ソフト",
            fileName, file => PlotPdf.Save(file, title, subtitle, charts.Select(c => c.Plot).ToList()));
        // Each chart is redrawn on screen after the save call, whether or not a file was written.
        foreach (FormsPlot chart in charts)
        {
            chart.Refresh();
        }
        // The main status is set only when OutputFileSave.Run returns a path.
        if (file != null)
        {
            _main.SetStatus(file + " に保存しました");
        }
    }

    private void ShowPlots(ShapDependenceResult result)
    {
        // Layout is suspended so removing and adding many charts triggers a single layout pass at
        // ResumeLayout.
        _plots.SuspendLayout();
        // The controls are copied to an array first, because disposing a child control removes it
        // from the collection being enumerated.
        foreach (Control c in _plots.Controls.Cast<Control>().ToArray())
        {
            c.Dispose();
        }
        _plots.Controls.Clear();
        _plots.RowStyles.Clear();
        // Rows are the chart count halved and rounded up: 5 charts give (5 + 1) / 2 = 3 rows, and
        // the last row holds one chart.
        _plots.RowCount = (result.Plots.Count + 1) / 2;
        for (int r = 0; r < _plots.RowCount; r++)
        {
            _plots.RowStyles.Add(new RowStyle(SizeType.Absolute, LogicalToDeviceUnits(PlotHeight)));
        }
        for (int i = 0; i < result.Plots.Count; i++)
        {
            FormsPlot plot = new() { Dock = DockStyle.Fill };
            ChartStyle.Apply(plot.Plot);
            ChartStyle.LocalizeMenu(plot);   // 右クリックのメニューを日本語にする
            Draw(plot.Plot, result.Plots[i]);
            // Chart i goes to column i % 2, row i / 2; for example, i = 3 lands in column 1, row
            // 1.
            _plots.Controls.Add(plot, i % 2, i / 2);
            plot.Refresh();
        }
        _plots.ResumeLayout();
    }

    // 1 枚を描く。横軸 = 値・縦軸 = SHAP 値、色 = もう一つの特徴量
    // （青は低い・赤は高い。灰は欠損）、▼ = 欠損。特徴量名には和名を添える
    private static void Draw(Plot plot, ShapDependencePlot p)
    {
        static string Named(string name, string label) => label == "" ? name : $"{name}（{label}）";
        // NaN marks a missing value; the x range uses only finite values and falls back to 0 to 1
        // when every value is missing.
        double[] finite = p.Values.Where(v => !double.IsNaN(v)).ToArray();
        double low = finite.Length == 0 ? 0 : finite.Min();
        double high = finite.Length == 0 ? 1 : finite.Max();
        // Values from 10 to 50 give nanX = 2, so missing points sit at x = 8 and the axis runs
        // from 6 to 52. When every finite value is the same, nanX is 0.5.
        double nanX = high > low ? (high - low) / 20 : 0.5;   // 欠損は ▼ を値の左端に寄せて置く
        // 色の刻みの数。離散の列は上限−下限、連続の列は 31 段
        int denominator = p.ColorDiscrete ? Math.Max(1, (int)(p.ColorHigh - p.ColorLow)) : 31;
        // 色が欠損の点は -1 の組にまとめる
        var buckets = new Dictionary<int, (List<double> X, List<double> Y, List<double> NanY)>();
        for (int i = 0; i < p.Values.Length; i++)
        {
            double pos = ShapDependence.ColorPosition(p.ColorValues[i], p.ColorLow, p.ColorHigh);
            int key = double.IsNaN(pos) ? -1 : (int)Math.Round(pos * denominator);
            if (!buckets.TryGetValue(key, out var bucket))
            {
                buckets[key] = bucket = ([], [], []);
            }
            // A point missing its feature value keeps its SHAP value on the y axis but is drawn as
            // a ▼ at the left edge.
            if (double.IsNaN(p.Values[i]))
            {
                bucket.NanY.Add(p.Shap[i]);
            }
            else
            {
                bucket.X.Add(p.Values[i]);
                bucket.Y.Add(p.Shap[i]);
            }
        }
        // The dotted zero line is added before the markers, so the points are drawn over it.
        var zero = plot.Add.HorizontalLine(0);
        zero.Color = new ScottPlot.Color(136, 136, 136);
        zero.LineWidth = 1;
        zero.LinePattern = LinePattern.Dotted;
        // Buckets are drawn in key order, so the missing-color group (-1) goes first and higher
        // color steps are drawn over lower ones.
        foreach ((int key, var bucket) in buckets.OrderBy(kv => kv.Key))
        {
            // The step is divided back by the denominator, so every point in a bucket gets exactly
            // one color; key -1 passes NaN for a missing color.
            ScottPlot.Color color = ChartStyle.ToPlot(ShapDependence.PointColor(key < 0 ? double.NaN : (double)key / denominator));
            if (bucket.X.Count > 0)
            {
                var markers = plot.Add.Markers(bucket.X.ToArray(), bucket.Y.ToArray());
                markers.Color = color;
                markers.MarkerSize = 5;
                markers.MarkerShape = MarkerShape.FilledCircle;
            }
            if (bucket.NanY.Count > 0)
            {
                // Every missing-value point in the bucket shares x = low - nanX and gets a larger
                // marker than the circles.
                var markers = plot.Add.Markers(Enumerable.Repeat(low - nanX, bucket.NanY.Count).ToArray(), bucket.NanY.ToArray());
                markers.Color = color;
                markers.MarkerSize = 9;
                markers.MarkerShape = MarkerShape.TriDown;
            }
        }
        plot.Title($"#{p.Rank} {Named(p.FeatureName, p.FeatureLabel)}  gain: {p.Gain:0}");
        plot.XLabel(p.FeatureName);
        plot.YLabel("SHAP 値");
        // The scale bounds use the invariant culture and at most three decimals, so 0.5 prints as
        // "0.5".
        string scaleText = p.ColorLow.ToString("0.###", CultureInfo.InvariantCulture) + "〜" + p.ColorHigh.ToString("0.###", CultureInfo.InvariantCulture);
        Annotation legend = plot.Add.Annotation($"色: {Named(p.ColorFeatureName, p.ColorFeatureLabel)}　青 低 〜 " + $"赤 高（{scaleText}）・灰 欠損", Alignment.UpperLeft);
        legend.LabelFontSize = 11;
        legend.LabelBackgroundColor = ChartStyle.ToPlot(SystemColors.Window).WithAlpha(220);
        legend.LabelBorderColor = new ScottPlot.Color(173, 181, 189);
        legend.LabelFontColor = ChartStyle.ToPlot(SystemColors.WindowText);
        legend.LabelShadowColor = ScottPlot.Colors.Transparent;   // 既定の影を消す
        // AutoScale fits both axes to the drawn points; the next line overrides only x and keeps
        // the automatic y range.
        plot.Axes.AutoScale();                                 // 描いた後に範囲を決める
        // The left limit is low - 2 * nanX, which is one nanX beyond the ▼ markers.
        plot.Axes.SetLimitsX(low - nanX * 2, high + nanX);     // 欠損の ▼ が入るよう左に余白を取る
    }
}
