/*
 * Runs and displays prediction backtests over past races. The user picks race conditions (dates,
 * tracks, race types, places, distance, field size, exclusions) and a model with pick thresholds.
 * BacktestService predicts the matching races into a BacktestCache that is kept across runs.
 * Changing a race condition re-aggregates only when no matching race is still unpredicted.
 * Changing the model or thresholds only rebuilds. Rebuild turns the shared _races into a report,
 * calibration charts and a cumulative betting timeline. All grids are virtual: each rebuild sets
 * row counts and DrawCell handlers read _report, _metrics or _timelineMetrics, so those fields
 * must be set before Invalidate.
 */
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Backtest;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>「予測の集計」: 条件と予測モデルを選んで指定条件を集計し、回収率・期待値・的中率を一覧する。</summary>
public sealed class FormBacktest : Form
{
    private readonly FormMain _main;
    private readonly BacktestService _service;
    /// <summary>
    /// Model list from the service, kept in the same order as the _model combo items, so a combo
    /// index is also an index into this list.
    /// </summary>
    private readonly List<(string File, string Name, bool Recommended)> _models;
    // 条件を変えても予測はやり直さない。レース（と各モデルの予測）を保持し、派生する集計だけを作り直す。
    private readonly JvMlKeiba.Services.BacktestCache _cache = new();
    /// <summary>
    /// Races returned by the last service Run, with their predictions. It stays empty until the
    /// first run, and the save actions refuse to export while it is empty.
    /// </summary>
    private List<BacktestRace> _races = [];
    private BacktestTimeline? _timeline;
    private BacktestReport? _report;
    private CalibrationResult? _calibration;
    /// <summary>
    /// True from construction until OnLoad finishes. Both change handlers return early while it is
    /// set, so filling controls in SetDefaults does not trigger a re-aggregation.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set for the duration of RunBacktest. Change handlers ignore events while it is set, because
    /// DoEvents inside the progress callback can deliver them mid-run.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Polled by the service through the cancel callback during RunBacktest. The Stop button and
    /// FormClosing set it, and RunBacktest clears it at the start of each run.
    /// </summary>
    private bool _cancel;
    /// <summary>
    /// Assigned in BuildToolbar, which the constructor calls, so these are non-null once
    /// construction completes.
    /// </summary>
    private ToolStripButton _run = null!;
    private ToolStripButton _stop = null!;
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    public FormBacktest(FormMain main)
    {
        _main = main;
        _service = main.Services.Backtest;

        AppIcon.Apply(this);
        Text = "予測の集計";
        _models = _service.GetModels();
        foreach (var model in _models) _model.Items.Add(ModelLabels.Of(model.File, model.Name));
        // FindIndex returns -1 when no model is flagged recommended, and Math.Max turns that into
        // the first model.
        _model.SelectedIndex = Math.Max(0, _models.FindIndex(m => m.Recommended));
        _axis.Items.Add("（なし）");
        foreach (var axis in BacktestAxis.All) _axis.Items.Add(axis.Name);
        // Index 0 is the "none" entry, so axis positions are shifted by one. If no axis is named
        // "RPR", FindIndex gives -1 and the selection falls to 0, meaning no breakdown.
        _axis.SelectedIndex = 1 + BacktestAxis.All.ToList().FindIndex(a => a.Name == "RPR"); // 既定: RPR

        var conditions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(6, 4, 6, 2),
        };
        // Checks fills the _tracks, _shubetsu, _joken and _places dictionaries as the rows are
        // built. This must happen before SetDefaults and RaceControls, which both enumerate those
        // dictionaries.
        conditions.Controls.Add(Row(
            Caption("期間"), _from, Text0("〜"), _to,
            Caption("トラック"), Checks(BacktestRaceFilter.Tracks, _tracks),
            Caption("競走種別"), Checks(BacktestRaceFilter.Shubetsu, _shubetsu)));
        conditions.Controls.Add(Row(
            Caption("条件"), Checks(BacktestRaceFilter.Joken, _joken),
            Caption("距離"), _minKyori, Text0("〜"), _maxKyori, Text0("m"),
            Caption("登録頭数"), _minTosu, Text0("頭以上")));
        conditions.Controls.Add(Row(
            Caption("競馬場"), Checks(BacktestRaceFilter.Places, _places)));
        conditions.Controls.Add(Row(
            Caption("除外"),
            _exHandicap, _exWakate, _exChokusen, _exFewPast));
        conditions.Controls.Add(Row(
            Caption("モデル"), _model,
            Caption("偏差値の上位"), _topN, Text0("頭"),
            Caption("偏差値"), _minHensachi, Text0("以上"),
            Caption("RPR"), _minRpr, Text0("以上"),
            Caption("期待値"), _minEv, Text0("以上"),
            Caption("単勝"), _maxOdds, Text0("倍以下"),
            Caption("内訳"), _axis));

        GridColumns.Apply(_summaryGrid, SummaryColumns);
        _summaryGrid.DrawCell += SummaryGrid_DrawCell;
        GridColumns.Apply(_pickGrid, PickColumns);
        _pickGrid.DrawCell += PickGrid_DrawCell;
        _pickGrid.CellDoubleClicked += (c, r) => OpenRace(r);
        // Column 8 of the pick grid is the horse name. Grid row r maps to pick r-1 because row 0
        // is the header, and any other cell or out-of-range row yields null, so it gets no check
        // entry.
        JvMlKeiba.App.Checks.Attach(_pickGrid, (c, r) => c == 8 && _report != null && r - 1 is var i && i >= 0 && i < _report.Picks.Count
            ? (CheckKind.Uma, _report.Picks[i].Uma.UmaCode, _report.Picks[i].Uma.UmaName) : null);
        // Enter inside the pick grid opens the selected race. ProcessDialogKey passes Enter
        // through when a grid has focus, so this handler sees the key instead of the run action.
        _pickGrid.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            OpenRace(_pickGrid.CurrentRow);
            e.Handled = true;
        };

        // Created here rather than at the field because the split's panels are filled immediately
        // afterwards.
        _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        _split.Panel1.Controls.Add(_summaryGrid);
        _split.Panel2.Controls.Add(_pickGrid);

        var summaryPage = new TabPage("集計") { Controls = { _split } };
        // Tab headers are hidden and the TabButtonStrip bound below switches pages. Page order is
        // summary, calibration, then timeline.
        var tabs = new PageTabControl { Dock = DockStyle.Fill, ShowTabs = false };
        tabs.TabPages.Add(summaryPage);
        tabs.TabPages.Add(BuildCalibrationPage());
        tabs.TabPages.Add(BuildTimelinePage());
        var buttons = new TabButtonStrip { Dock = DockStyle.Top };
        // WinForms docks controls starting from the last one added. The toolbar therefore ends up
        // topmost, followed by the conditions, the summary label and the tab buttons, and the tab
        // control fills what remains.
        Controls.Add(tabs);
        Controls.Add(buttons);
        buttons.Bind(tabs);
        Controls.Add(_summary);
        Controls.Add(conditions);
        Controls.Add(BuildToolbar());

        // Runs before the handlers are hooked, so the default values do not raise change events
        // into RaceConditionChanged.
        SetDefaults();
        // 予測の対象（条件）は変えるたび未予測件数も見直す。モデルと内訳は予測済みのレースを集計し直すだけ
        foreach (Control c in RaceControls()) Hook(c, RaceConditionChanged);
        // _betKind is not in this list. It is hooked separately in BuildTimelinePage and only
        // redraws the timeline.
        foreach (Control c in new Control[] { _model, _topN, _minHensachi, _minRpr, _minEv, _maxOdds, _axis }) Hook(c, SelectionChanged);

        // Converts the widths set at field initialisation from logical to device units for the
        // current DPI. A second call would scale them again.
        FitWidths();
        // Lets a prediction loop still pumping messages through DoEvents stop once the window
        // starts closing.
        FormClosing += (_, _) => _cancel = true;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _main.FitChild(this, LogicalToDeviceUnits(1500), LogicalToDeviceUnits(950));
        // Runs after FitChild because the splitter position is computed from the split's final
        // height.
        PlaceSplitter();
        // Handlers ignore changes until this point.
        _loading = false; // 読み込み中に反映した値で集計し直さない
    }

    /// <summary>固定幅の入力欄を実際の表示サイズに合わせて広げる。</summary>
    private void FitWidths()
    {
        foreach (Control c in new Control[] { _minKyori, _maxKyori, _minTosu, _model, _topN, _minHensachi, _minRpr, _minEv, _maxOdds, _axis })
            c.Width = LogicalToDeviceUnits(c.Width);
    }

    /// <summary>分割線を集計（上側）寄りに置き、抽出馬の行を残す。</summary>
    private void PlaceSplitter()
    {
        // Largest splitter distance that still leaves Panel2 its minimum size. Example: height
        // 800, Panel2MinSize 25, SplitterWidth 4 gives max 771. The target is max(120, 800*2/5) =
        // 320, which lies inside the clamp, so the splitter sits at 320.
        var max = _split.Height - _split.Panel2MinSize - _split.SplitterWidth;
        // When the split is too short for any valid distance, the splitter is left alone rather
        // than assigned an out-of-range value.
        if (max <= _split.Panel1MinSize) return;
        _split.SplitterDistance = Math.Clamp(Math.Max(120, _split.Height * 2 / 5),
            _split.Panel1MinSize, max);
    }

    private void SetDefaults()
    {
        // The end date is the latest date for which results exist. The start is one month earlier
        // plus one day, so the inclusive range covers exactly one month.
        var to = Date8.Parse(_service.GetLatestResultDate());
        _to.Value = to;
        _from.Value = to.AddMonths(-1).AddDays(1); // 直近の1か月
        // Only the default selections, minimum field size and exclusion flags are copied from
        // here. The dates come from the lines above.
        var defaults = BacktestRaceFilter.Default("", "");
        // A box is ticked when its label appears in the default set. Labels missing from the
        // defaults stay unticked.
        foreach (var (label, box) in _tracks) box.Checked = defaults.SelectedTracks.Contains(label);
        foreach (var (label, box) in _shubetsu) box.Checked = defaults.SelectedShubetsu.Contains(label);
        foreach (var (label, box) in _joken) box.Checked = defaults.SelectedJoken.Contains(label);
        foreach (var (label, box) in _places) box.Checked = defaults.SelectedPlaces.Contains(label);
        _minTosu.Value = defaults.MinTorokuTosu;
        _exHandicap.Checked = defaults.ExcludeHandicap;
        _exWakate.Checked = defaults.ExcludeWakate;
        _exChokusen.Checked = defaults.ExcludeChokusen;
        _exFewPast.Checked = defaults.ExcludeFewPastRaces;
    }

    /// <summary>
    /// Controls that decide which races get predicted. They are hooked to RaceConditionChanged and
    /// disabled during a run so the race set cannot change mid-prediction.
    /// </summary>
    private IEnumerable<Control> RaceControls() =>
        new Control[] { _from, _to, _minKyori, _maxKyori, _minTosu, _exHandicap, _exWakate, _exChokusen, _exFewPast }
            .Concat(_tracks.Values).Concat(_shubetsu.Values).Concat(_joken.Values).Concat(_places.Values);

    /// <summary>影響する学習を確認してから予測する（Enter から）。</summary>
    private void RunBacktestAsked()
    {
        // DescribeTrainingOverlap returns a warning text or null for the chosen dates. Only a
        // non-null note leads to a confirmation, whose default button is No, and any answer but
        // Yes aborts the run.
        var filter = RaceFilter();
        var note = _service.DescribeTrainingOverlap(filter.FromDate, filter.ToDate);
        if (note != null &&
            MessageBox.Show(this, note + "。\n\n集計しますか？", "予測の集計",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        RunBacktest();
    }

    /// <summary>
    /// Blank or non-numeric distance text becomes null through ParseInt.
    /// </summary>
    private BacktestRaceFilter RaceFilter() => new()
    {
        FromDate = Date8.ToDate8(_from.Value),
        ToDate = Date8.ToDate8(_to.Value),
        SelectedTracks = Selected(_tracks),
        SelectedShubetsu = Selected(_shubetsu),
        SelectedJoken = Selected(_joken),
        SelectedPlaces = Selected(_places),
        MinKyori = ParseInt(_minKyori.Text),
        MaxKyori = ParseInt(_maxKyori.Text),
        MinTorokuTosu = (int)_minTosu.Value,
        ExcludeHandicap = _exHandicap.Checked,
        ExcludeWakate = _exWakate.Checked,
        ExcludeChokusen = _exChokusen.Checked,
        ExcludeFewPastRaces = _exFewPast.Checked,
    };

    /// <summary>
    /// A selection index of -1 falls back to model 0. Blank or unparseable threshold text becomes
    /// null.
    /// </summary>
    private BacktestSelection Selection() => new()
    {
        Model = _models[Math.Max(0, _model.SelectedIndex)].File,
        TopN = ParseInt(_topN.Text),
        MinHensachi = ParseDouble(_minHensachi.Text),
        MinRpr = ParseDouble(_minRpr.Text),
        MinExpectedReturn = ParseDouble(_minEv.Text),
        MaxOdds = ParseDouble(_maxOdds.Text),
    };

    /// <summary>
    /// Subtracts one to skip the "none" entry. Index 0 yields null, meaning no breakdown rows.
    /// </summary>
    private BacktestAxis? Axis() => _axis.SelectedIndex > 0 ? BacktestAxis.All[_axis.SelectedIndex - 1] : null;

    /// <summary>予測の対象（日付・条件）を変えた: 予測していないレースがあれば知らせ、なければ集計し直す（予測はしない）。</summary>
    private void RaceConditionChanged()
    {
        // CountMissing checks the cache for races matching the new filter that have no prediction
        // yet.
        if (_loading || _running) return;
        var filter = RaceFilter();
        var missing = _service.CountMissing(filter, _cache);
        // With unpredicted races, only the status changes. _races and the displayed report keep
        // the previous results until the user runs again.
        if (missing > 0)
        {
            _status.Text = $"まだ予測していないレースが {missing:0} あります。「集計」で予測します";
            return;
        }
        // Without progress or cancel callbacks, and with no race missing, this Run only gathers
        // races already predicted in the cache.
        _races = _service.Run(filter, _cache).Races; // 今ある予測だけで集計し直す
        _status.Text = "";
        Rebuild();
    }

    /// <summary>見せかたを変えた: 集計し直す（予測は触らない）。</summary>
    private void SelectionChanged()
    {
        if (_loading || _running) return;
        Rebuild();
    }

    /// <summary>
    /// Internal entry point that skips the training-overlap confirmation done by RunBacktestAsked.
    /// </summary>
    internal void RunForShot() => RunBacktest();

    private void RunBacktest()
    {
        _running = true;
        _cancel = false;
        SetRunning(true);
        try
        {
            // The progress callback updates the status and calls Application.DoEvents. That keeps
            // the window responsive, so the Stop button and closing can set _cancel, which the
            // third argument hands back to the service.
            var result = _service.Run(RaceFilter(), _cache,
                (i, n) => { _status.Text = $"予測しています… {i:0} / {n:0} レース"; Application.DoEvents(); },
                () => _cancel);
            // On cancellation the result still carries the races predicted so far, and the report
            // is built from those.
            _races = result.Races;
            _status.Text = result.Cancelled
                ? "中止しました（予測したレースのみで集計しています）"
                : $"{result.PredictedCount:0} レースを予測しました";
        }
        catch (Exception ex) when (ex is IOException or LightningDB.LightningException)
        {
            _status.Text = "予測できませんでした: " + ex.Message;
        }
        finally
        {
            _running = false;
            SetRunning(false);
        }
        // DoEvents during the run can let the form close, so nothing is rebuilt on a disposed
        // form.
        if (!IsDisposed) Rebuild();
    }

    private void SetRunning(bool running)
    {
        // RunBacktest calls this from its finally block, which can run after the form was disposed
        // during DoEvents.
        if (IsDisposed) return;
        UseWaitCursor = running;
        _run.Enabled = !running;
        _stop.Enabled = running;
        // Only race-condition controls are disabled. Selection controls stay enabled, but
        // SelectionChanged ignores them while _running is set.
        foreach (Control c in RaceControls()) c.Enabled = !running;
    }

    private void Rebuild()
    {
        // BuildReport uses the current model, thresholds and breakdown axis. Calibration and
        // timeline are rebuilt after it because the timeline reads _report.Picks.
        _report = _service.BuildReport(_races, Selection(), Axis());
        var total = _report.Total;
        var model = _model.SelectedIndex >= 0 ? _models[_model.SelectedIndex].Name : "";
        _summary.Text = $"{model}: {_report.RaceCount:0} レース・選択した馬 {_report.Picks.Count:0} 頭（集計の対象 {total.Count:0}）" +
                        (total.AverageWinOdds is { } odds ? $"・1着の平均単勝オッズ {PyMath.Format(odds, 1)} 倍" : "") +
                        (_report.DescribeBaselineDiff() is { } d ? $"・{d}" : "");
        // Summary grid layout is header, total, one row per breakdown entry, then one row per
        // baseline. Example: 3 breakdown rows and 2 baselines give 1 + 1 + 3 + 2 = 7 rows.
        _summaryGrid.RowCount = 2 + _report.Baselines.Count + _report.Breakdown.Count;
        _summaryGrid.Invalidate();
        // One header row plus one row per picked horse. DrawCell maps grid row r to pick r-1.
        _pickGrid.RowCount = 1 + _report.Picks.Count;
        _pickGrid.Invalidate();
        RebuildCalibration();
        RebuildTimeline();
    }

    // --- キャリブレーション ------------------------------------------------

    private TabPage BuildCalibrationPage()
    {
        foreach (var plot in new[] { _quantilePlot, _reliabilityPlot, _histPlot })
        {
            ChartStyle.Apply(plot.Plot);
            ChartStyle.LocalizeMenu(plot);
        }
        GridColumns.Apply(_metricGrid, MetricColumns);
        _metricGrid.DrawCell += MetricGrid_DrawCell;
        GridColumns.Apply(_binGrid, BinColumns);
        _binGrid.DrawCell += BinGrid_DrawCell;

        var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        for (var i = 0; i < 3; i++) charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        charts.Controls.Add(_quantilePlot, 0, 0);
        charts.Controls.Add(_reliabilityPlot, 1, 0);
        charts.Controls.Add(_histPlot, 2, 0);

        var tables = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 2, RowCount = 1 };
        // Each table column is the grid's own width plus 8 pixels. The table height fits twelve
        // rows of the bin grid.
        tables.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _metricGrid.GetGridWidth() + 8));
        tables.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _binGrid.GetGridWidth() + 8));
        tables.Controls.Add(_metricGrid, 0, 0);
        tables.Controls.Add(_binGrid, 1, 0);
        tables.Height = _binGrid.RowHeight * 12;
        return new TabPage("キャリブレーション") { Controls = { charts, tables, _calibrationNote } };
    }

    private void RebuildCalibration()
    {
        var model = _models[Math.Max(0, _model.SelectedIndex)].File;
        // Null when the selected model has no calibration. The note and an empty _metrics then
        // leave the grids with only a header row and the charts empty.
        _calibration = _service.BuildCalibration(_races, model);
        _calibrationNote.Text = _calibration == null
            ? "キャリブレーションは確率のモデル（メイン＝複勝・連対・単勝）のみです。上のモデルで選択してください"
            : $"{Calibration.Models[model].Label}: 予測してあるレースの全馬で、予測確率と実際の的中率を比べます（取消・除外は対象外とし、中止は外れ）";
        _metrics = _calibration == null ? [] :
        [
            ("対象レース数", _races.Count.ToString("0", CultureInfo.InvariantCulture)),
            ("サンプル数（頭）", _calibration.SampleCount.ToString("0", CultureInfo.InvariantCulture)),
            ("平均予測確率", PyMath.FormatFloat(_calibration.MeanPred, 4)),
            ("実際の的中率", PyMath.FormatFloat(_calibration.ActualRate, 4)),
            ("Brier スコア（低いほど良い）", PyMath.FormatFloat(_calibration.Brier, 4)),
            ("ECE（低いほど良い）", PyMath.FormatFloat(_calibration.Ece, 4)),
        ];
        _metricGrid.RowCount = 1 + _metrics.Length;
        _metricGrid.Invalidate();
        _binGrid.RowCount = 1 + (_calibration?.Bins.Count ?? 0);
        _binGrid.Invalidate();
        DrawQuantile();
        DrawReliability();
        DrawHistogram();
    }

    /// <summary>分位の区分の的中率（対数: 0 は記録しない）。</summary>
    private void DrawQuantile()
    {
        var plot = _quantilePlot.Plot;
        plot.Clear();
        // Bins with a zero or missing rate or mean are dropped, because the log scale cannot show
        // them.
        var bins = (_calibration?.QuantileBins ?? []).Where(b => b.ActualRate is > 0 && b.PredMean is > 0).ToList();
        if (bins.Count > 0)
        {
            var min = Math.Min(bins.Min(b => b.PredMean!.Value), bins.Min(b => b.ActualRate!.Value));
            // Lower axis bound in powers of ten. Example: smallest value 0.023 gives log10 of
            // about -1.64 and a floor of -2. Both axes then run from -2 to 0, with ticks at -2, -1
            // and 0 labelled 0.01, 0.1 and 1.
            var floor = Math.Floor(Math.Log10(min > 0 ? min : 0.001));
            Series(plot, bins.Select(b => Math.Log10(b.PredMean!.Value)).ToArray(), bins.Select(b => Math.Log10(b.ActualRate!.Value)).ToArray());
            Ideal(plot, floor, 0);
            // Range(floor, 1 - floor) enumerates every integer exponent from floor up to 0. With
            // floor -2 the count is 3, giving -2, -1 and 0.
            var ticks = Enumerable.Range((int)floor, 1 - (int)floor)
                .Select(e => new ScottPlot.Tick(e, Math.Pow(10, e).ToString("0.###", CultureInfo.InvariantCulture))).ToArray();
            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks);
            plot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks);
            plot.Axes.SetLimits(floor, 0, floor, 0);
        }
        Labels(plot, "分位の区分・対数軸", "予測確率（対数）", "実際の的中率（対数）");
        _quantilePlot.Refresh();
    }

    private void DrawReliability()
    {
        var plot = _reliabilityPlot.Plot;
        plot.Clear();
        // Only bins with samples are drawn. The null-forgiving reads of PredMean and ActualRate
        // assume such bins carry both values.
        var bins = (_calibration?.Bins ?? []).Where(b => b.Count > 0).ToList();
        if (bins.Count > 0)
        {
            Series(plot, bins.Select(b => b.PredMean!.Value).ToArray(), bins.Select(b => b.ActualRate!.Value).ToArray());
            Ideal(plot, 0, 1);
        }
        // The tick generators are reset to automatic because a plot may have been given manual
        // ticks earlier. The 0 to 1 limits are applied even when nothing is drawn.
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
        plot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
        plot.Axes.SetLimits(0, 1, 0, 1);
        Labels(plot, "信頼性ダイアグラム", "予測確率", "実際の的中率");
        _reliabilityPlot.Refresh();
    }

    private void DrawHistogram()
    {
        var plot = _histPlot.Plot;
        plot.Clear();
        // Every bin is drawn, empty ones included, so bar index i matches tick i and bin i.
        var bins = _calibration?.Bins ?? [];
        if (bins.Count > 0)
        {
            foreach (var bar in plot.Add.Bars(bins.Select(b => (double)b.Count).ToArray()).Bars)
            {
                bar.FillColor = ChartStyle.Bar;
                bar.LineColor = ScottPlot.Colors.Transparent;
            }
            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(
                bins.Select((b, i) => new ScottPlot.Tick(i, BinLabel(b))).ToArray());
            plot.Axes.Bottom.TickLabelStyle.Rotation = -45;
            plot.Axes.Bottom.TickLabelStyle.Alignment = ScottPlot.Alignment.MiddleRight;
            plot.Axes.Bottom.MinimumSize = 90;
            plot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
            plot.Axes.AutoScale();
            // Y runs from 0 to 5% above the largest count, and Math.Max keeps the range positive
            // when all counts are zero. Example: a largest count of 200 gives a top of 210.
            plot.Axes.SetLimitsY(0, Math.Max(1, bins.Max(b => b.Count)) * 1.05);
        }
        Labels(plot, "予測確率の分布", "予測確率の区分", "件数");
        _histPlot.Refresh();
    }

    private static void Series(ScottPlot.Plot plot, double[] xs, double[] ys)
    {
        var line = plot.Add.Scatter(xs, ys);
        line.Color = ChartStyle.Primary;
        line.MarkerSize = 7;
        line.LineWidth = 2;
        line.LegendText = "実測 vs 予測";
    }

    /// <summary>
    /// Draws the y = x reference from (from, from) to (to, to) and turns the legend on. It is
    /// called after Series, so the legend includes both lines.
    /// </summary>
    private static void Ideal(ScottPlot.Plot plot, double from, double to)
    {
        var ideal = plot.Add.Scatter(new[] { from, to }, new[] { from, to });
        ideal.Color = ChartStyle.Ideal;
        ideal.MarkerSize = 0;
        ideal.LineWidth = 2;
        ideal.LinePattern = ScottPlot.LinePattern.Dashed;
        ideal.LegendText = "理想（対角線）";
        plot.ShowLegend(ScottPlot.Alignment.UpperLeft);
    }

    private static void Labels(ScottPlot.Plot plot, string title, string x, string y)
    {
        plot.Title(title);
        plot.XLabel(x);
        plot.YLabel(y);
    }

    /// <summary>
    /// Bin range with both bounds at one decimal. The bin grid's first column is sized to fit this
    /// label shape.
    /// </summary>
    private static string BinLabel(CalibrationBin b) => $"{PyMath.Format(b.Lo, 1)}-{PyMath.Format(b.Hi, 1)}";

    /// <summary>
    /// Shared by the calibration metric grid and the timeline grid, whose rows are both label/value
    /// pairs.
    /// </summary>
    private static readonly GridColumn[] MetricColumns =
    [
        new("項目", ColWidth.Full(14), HorizontalAlignment.Left),
        new("値", 10, HorizontalAlignment.Right),
    ];

    private static readonly GridColumn[] BinColumns =
    [
        new("予測確率", ColWidth.Text("0.0-0.1"), HorizontalAlignment.Center),
        new("件数", 8, HorizontalAlignment.Right),
        new("平均予測", 8, HorizontalAlignment.Right),
        new("的中率", 8, HorizontalAlignment.Right),
    ];

    private void MetricGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_metricGrid, e, MetricColumns); return; }
        var i = e.Row - 1;
        // Rows beyond the pair list paint blank. Column 0 shows the label and any other column
        // shows the value.
        var text = i < _metrics.Length ? (e.Col == 0 ? _metrics[i].Item1 : _metrics[i].Item2) : "";
        _metricGrid.PaintCell(e, text, GridColumns.CellStyleOf(MetricColumns, e.Col));
    }

    private void BinGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_binGrid, e, BinColumns); return; }
        var i = e.Row - 1;
        // Rows beyond the bin list, or any row when there is no calibration, paint blank.
        var bin = _calibration != null && i < _calibration.Bins.Count ? _calibration.Bins[i] : null;
        var text = bin == null ? "" : e.Col switch
        {
            0 => BinLabel(bin),
            1 => bin.Count.ToString("0", CultureInfo.InvariantCulture),
            2 => PyMath.FormatFloat(bin.PredMean, 4),
            _ => PyMath.FormatFloat(bin.ActualRate, 4),
        };
        _binGrid.PaintCell(e, text, GridColumns.CellStyleOf(BinColumns, e.Col));
    }

    // --- 集計（条件を選んで指定条件を集計する） ---------------------------

    private void OpenRace(int gridRow)
    {
        // Grid row 0 is the header, so pick index is row - 1. The header and out-of-range rows are
        // ignored.
        var i = gridRow - 1;
        if (_report != null && i >= 0 && i < _report.Picks.Count)
            _main.ShowEntries(_report.Picks[i].Uma.Race.RaceCode);
    }

    private void SummaryGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_summaryGrid, e, SummaryColumns); return; }
        var style = GridColumns.CellStyleOf(SummaryColumns, e.Col);
        if (_report == null) { _summaryGrid.PaintCell(e, "", style); return; }
        var isTotal = e.Row == 1;
        // Position among the baselines, negative for the total and breakdown rows. Example: with 3
        // breakdown rows, row 5 gives 0, so it is the first baseline, and row 4 gives -1.
        var baseline = e.Row - 2 - _report.Breakdown.Count;
        var isBaseline = !isTotal && baseline >= 0;
        var (label, s) = isTotal
            ? ("合計", _report.Total)
            : !isBaseline
                ? (_report.Breakdown[e.Row - 2].Label, _report.Breakdown[e.Row - 2].Stats)
                : baseline < _report.Baselines.Count
                    ? (_report.Baselines[baseline].Label, _report.Baselines[baseline].Stats)
                    : ("", null);
        if (isTotal) style.Bold = true;
        if (isBaseline) CellColors.PaintDiffRow(ref style);
        // Baseline -1 is the row directly above the first baseline. That is the last breakdown
        // row, or the total when there is no breakdown, and it gets a group line only when
        // baselines follow.
        if (baseline == -1 && _report.Baselines.Count > 0) style.BottomLine = Theme.GroupLine;
        // Case numbers must match the order of SummaryColumns. For expected-value stats, columns 2
        // to 4, the finish counts, stay blank.
        var text = s == null ? "" : e.Col switch
        {
            0 => label,
            1 => $"{s.Count:0}",
            2 => s.IsExpected ? "" : $"{s.Chaku1:0}",
            3 => s.IsExpected ? "" : $"{s.Chaku2:0}",
            4 => s.IsExpected ? "" : $"{s.Chaku3:0}",
            5 => Percent(s.WinRatio),
            6 => Return(s.TanshoReturn, ref style),
            7 => RentaiPercent(s.RentaiRatio, ref style),
            8 => Percent(s.FukushoRatio),
            _ => Return(s.FukushoReturn, ref style),
        };
        _summaryGrid.PaintCell(e, text, style);
    }

    private static string Percent(double? v) => RateText.OfPercent(v, "");

    private static string Return(double? v, ref CellStyle style)
    {
        CellColors.PaintReturn(ref style, v);
        return Percent(v);
    }

    private static string RentaiPercent(double? v, ref CellStyle style)
    {
        // The ratio arrives as a percentage and is divided by 100 before ranking. Example: 25.0 is
        // ranked as 0.25.
        if (v is { } x) CellColors.PaintRank(ref style, Rank.OfRentaiRatio(x / 100));
        return Percent(v);
    }

    private void PickGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_pickGrid, e, PickColumns); return; }
        var style = GridColumns.CellStyleOf(PickColumns, e.Col);
        var i = e.Row - 1;
        var p = _report != null && i < _report.Picks.Count ? _report.Picks[i] : null;
        _pickGrid.PaintCell(e, p == null ? "" : PickText(p, e.Col, ref style), style);
    }

    private static string PickText(BacktestPick p, int col, ref CellStyle style)
    {
        var u = p.Uma;
        var r = u.Race;
        // Refunded horses are dimmed in every column. Each case may add further colouring to the
        // same style.
        CellColors.PaintDim(ref style, u.IsRefunded);
        switch (col)
        {
            case 0: return RaceHistoryColumns.FormatDate(r.RaceDate);
            case 1: return r.PlaceName;
            case 2: return r.RaceNumber.ToString(CultureInfo.InvariantCulture);
            case 3:
                CellColors.PaintTrack(ref style, r.Track);
                return r.Course;
            case 4: return r.JokenName;
            case 5: return r.Umas.Count.ToString(CultureInfo.InvariantCulture);
            case 6: return p.Rank.ToString(CultureInfo.InvariantCulture);
            // A horse number of 0 or less shows as blank.
            case 7: return u.Umaban > 0 ? u.Umaban.ToString(CultureInfo.InvariantCulture) : "";
            case 8:
                CellColors.PaintCheck(ref style, JvMlKeiba.App.Checks.Find(CheckKind.Uma, u.UmaCode));
                return u.UmaName;
            case 9: return PyMath.Format(p.Prediction.Hensachi, 2);
            case 10: return PyMath.Format(p.Prediction.Raw, 3);
            case 11: return PyMath.FormatFloat(p.Prediction.ExpectedReturn, 2);
            case 12: return u.Odds.ToCappedS();
            case 13:
                CellColors.PaintNinki(ref style, u.Ninki);
                return u.Ninki.ToS();
            case 14:
                CellColors.PaintChakujun(ref style, u.Chakujun);
                return u.Chakujun.ToShort();
            // Column 15 is the place payout, shown with thousands separators and blank when there
            // was none.
            default: return u.FukushoPay > 0 ? $"{u.FukushoPay:#,0}" : "";
        }
    }

    /// <summary>
    /// The order here is the column index used by the switch in SummaryGrid_DrawCell. Reordering
    /// one requires reordering the other.
    /// </summary>
    private static readonly GridColumn[] SummaryColumns =
    [
        new("区分", ColWidth.Full(10), HorizontalAlignment.Left),
        new("出走", 6, HorizontalAlignment.Right) { Grow = true },
        new("1着", 4, HorizontalAlignment.Right) { Grow = true },
        new("2着", 4, HorizontalAlignment.Right) { Grow = true },
        new("3着", 4, HorizontalAlignment.Right) { Grow = true },
        new("勝率", 6, HorizontalAlignment.Right),
        new("単回収", 6, HorizontalAlignment.Right),
        new("連対率", 6, HorizontalAlignment.Right),
        new("複勝率", 6, HorizontalAlignment.Right),
        new("複回収", 6, HorizontalAlignment.Right),
    ];

    /// <summary>
    /// Sixteen columns, indexed 0 to 15 by PickText. Index 8 is also the check column given to
    /// Checks.Attach in the constructor.
    /// </summary>
    private static readonly GridColumn[] PickColumns =
    [
        new("日付", 10, HorizontalAlignment.Center),
        new("場", ColWidth.Full(2), HorizontalAlignment.Center),
        new("R", 2, HorizontalAlignment.Center),
        new("距離", ColWidth.Text("芝0000"), HorizontalAlignment.Center),
        new("条件", ColWidth.Full(5), HorizontalAlignment.Left),
        new("頭", 2, HorizontalAlignment.Center),
        new("順", 2, HorizontalAlignment.Center),
        new("番", 2, HorizontalAlignment.Center),
        new("馬名", ColWidth.Full(9), HorizontalAlignment.Left),
        new("偏差値", 6, HorizontalAlignment.Right),
        new("RPR", 5, HorizontalAlignment.Right),
        new("期待値", 6, HorizontalAlignment.Right),
        new("単", 5, HorizontalAlignment.Right),
        new("人", 2, HorizontalAlignment.Center),
        new("着", 2, HorizontalAlignment.Center),
        new("複勝", 6, HorizontalAlignment.Right),
    ];

    // --- 条件の入力部品 ---------------------------------------------------

    private static CheckBox Check(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 4, 6, 0),
    };

    /// <summary>
    /// Bold label in the message-box system font, placed in front of each group of inputs.
    /// </summary>
    private static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(10, 7, 4, 0),
        Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold),
    };

    private static Label Text0(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(2, 7, 2, 0),
    };

    /// <summary>
    /// One horizontal line of the condition area that does not wrap.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// Creates one checkbox per option and records it under its label. The dictionary is what
    /// RaceFilter, SetDefaults and RaceControls read.
    /// </summary>
    private static FlowLayoutPanel Checks(IEnumerable<BacktestOption> options, Dictionary<string, CheckBox> into)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        foreach (var option in options)
        {
            var box = Check(option.Label);
            into[option.Label] = box;
            panel.Controls.Add(box);
        }
        return panel;
    }

    /// <summary>
    /// Subscribes to the change event of each supported control type. Controls of any other type
    /// are left unhooked.
    /// </summary>
    private static void Hook(Control c, Action changed)
    {
        switch (c)
        {
            case CheckBox box: box.CheckedChanged += (_, _) => changed(); break;
            case DateTimePicker picker: picker.ValueChanged += (_, _) => changed(); break;
            case NumericUpDown number: number.ValueChanged += (_, _) => changed(); break;
            case ComboBox combo: combo.SelectedIndexChanged += (_, _) => changed(); break;
            case TextBox text: text.TextChanged += (_, _) => changed(); break;
        }
    }

    /// <summary>
    /// Labels of the ticked boxes. An empty set results when none are ticked.
    /// </summary>
    private static HashSet<string> Selected(Dictionary<string, CheckBox> boxes) =>
        boxes.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToHashSet();

    /// <summary>
    /// Trims the text and parses with invariant culture. Example: " 1600 " gives 1600, while "",
    /// "abc" or "1,600" give null because Integer style allows no group separators.
    /// </summary>
    private static int? ParseInt(string s) =>
        int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Float style allows a decimal point and exponent but no group separators. Example: "1.5"
    /// gives 1.5, and text that does not parse gives null.
    /// </summary>
    private static double? ParseDouble(string s) =>
        double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    // --- ツールバーと保存 -------------------------------------------------

    private ToolStrip BuildToolbar()
    {
        var bar = ToolBars.Create(this);
        var size = ToolBars.IconSize(bar);
        // The run button goes through the overlap confirmation. The stop button only raises the
        // cancel flag polled by the running service call.
        _run = ToolBars.Button("集計", ToolIcons.Run(size), "この条件で予測して集計します（Enter）", RunBacktestAsked);
        _stop = ToolBars.Button("中止", ToolIcons.Stop(size), "予測を中止します", () => _cancel = true);
        // Disabled until a run starts. SetRunning toggles both buttons afterwards.
        _stop.Enabled = false;
        bar.Items.AddRange(new ToolStripItem[] { _run, _stop, _status });
        bar.Items.Add(ToolBars.ExportMenu(bar, "集計結果と抽出馬をファイルに保存します（Excel はシート2枚）", new (string, bool, Action)[]
        {
            ("Excel", true, SaveExcel),
            ("CSV（集計結果）", false, () => SaveCsv("集計結果", _summaryGrid)),
            ("CSV（抽出馬）", false, () => SaveCsv("抽出馬", _pickGrid)),
            ("CSV（キャリブレーションの指標）", false, () => SaveCsv("キャリブレーションの指標", _metricGrid)),
            ("CSV（キャリブレーションの区分）", false, () => SaveCsv("キャリブレーションの区分", _binGrid)),
        }));
        return bar;
    }

    private void SaveCsv(string name, OddsGrid grid)
    {
        // Nothing is exported before the first run, or after a refresh that produced no races.
        if (_races.Count == 0)
        {
            _status.Text = "保存するものがありません（「集計」をクリックしてください）";
            return;
        }
        var filter = RaceFilter();
        var model = _model.SelectedItem?.ToString() ?? "";
        // Header lines are the window title, the sheet name, the model label and the date range.
        // The file name combines the raw filter dates, the model name and the sheet name.
        GridExport.Save(this, _main, false, name,
            [Text, name, model, RaceHistoryColumns.FormatDate(filter.FromDate) + "〜" + RaceHistoryColumns.FormatDate(filter.ToDate)],
            $"予測の集計_{filter.FromDate}-{filter.ToDate}_{_models[Math.Max(0, _model.SelectedIndex)].Name}_{name}",
            [(name, grid)]);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Enter inside either grid is left to the grids. Any other key goes through normal
        // dialog-key handling.
        if (keyData != Keys.Enter || _summaryGrid.ContainsFocus || _pickGrid.ContainsFocus)
            return base.ProcessDialogKey(keyData);
        // Enter elsewhere starts a run only when the run button is enabled. It is reported as
        // handled either way, so it does nothing while a run is in progress.
        if (_run.Enabled) RunBacktestAsked();
        return true;
    }

    private void SaveExcel()
    {
        if (_races.Count == 0)
        {
            _status.Text = "保存するものがありません（「集計」をクリックしてください）";
            return;
        }
        var filter = RaceFilter();
        var model = _models[Math.Max(0, _model.SelectedIndex)].Name;
        // ExcelSave.Run returns null when no file is saved, so the status message is set only on
        // success. The sheet label falls back to the model name when the combo has no selected
        // item.
        var path = ExcelSave.Run(this, "集計結果と抽出馬を保存", $"予測の集計_{filter.FromDate}-{filter.ToDate}_{model}.xlsx",
            file => _service.SaveExcel(file, _races, filter, Selection(), _model.SelectedItem?.ToString() ?? model));
        if (path != null) _main.SetStatus(path + " に保存しました");
    }

    // --- 集計（推移: 継続して買い続けたときの回収の流れ） ---------------

    private TabPage BuildTimelinePage()
    {
        foreach (var plot in new[] { _returnPlot, _balancePlot })
        {
            ChartStyle.Apply(plot.Plot);
            ChartStyle.LocalizeMenu(plot);
            // 2段のグラフの Y 軸の幅をそろえる
            plot.Plot.Axes.Left.MinimumSize = LeftAxisWidth;
            plot.Plot.Axes.Right.MinimumSize = RightAxisWidth;
        }
        GridColumns.Apply(_timelineGrid, MetricColumns);
        _timelineGrid.DrawCell += TimelineGrid_DrawCell;
        _betKind.Items.AddRange(["単勝", "複勝"]);
        _betKind.SelectedIndex = 0;
        _betKind.Width = LogicalToDeviceUnits(_betKind.Width);
        // The bet type only affects the timeline, so it rebuilds that tab alone without
        // recomputing the report.
        _betKind.SelectedIndexChanged += (_, _) => RebuildTimeline();

        var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        charts.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        charts.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        charts.Controls.Add(_returnPlot, 0, 0);
        charts.Controls.Add(_balancePlot, 0, 1);
        var metrics = new Panel { Dock = DockStyle.Left, Width = _timelineGrid.GetGridWidth() + 8 };
        metrics.Controls.Add(_timelineGrid);
        var kindRow = Row(
            Caption("券種"), _betKind,
            Text0("1頭 100 円。選択した馬を開催日の順に継続して購入したときの累計（取消・除外は対象外）"));
        kindRow.Dock = DockStyle.Top;
        var page = new TabPage("推移") { Controls = { charts, metrics, kindRow } };
        return page;
    }

    private void RebuildTimeline()
    {
        // Nothing is drawn before the first report exists, because the timeline is built from the
        // report's picks.
        if (_report == null) return;
        // Index 1 means place bets, and anything else means win bets.
        var kind = _betKind.SelectedIndex == 1 ? BacktestBetKind.Fukusho : BacktestBetKind.Tansho;
        _timeline = _service.BuildTimeline(_races, _report.Picks, kind);
        var total = _timeline.Total;
        _timelineMetrics =
        [
            ("購入レース", _timeline.RaceCount.ToString("0", CultureInfo.InvariantCulture)),
            ("購入（頭）", _timeline.UmaCount.ToString("0", CultureInfo.InvariantCulture)),
            ("投資", Yen(total.Invest)),
            ("払戻", Yen(total.Haraimodoshi)),
            ("回収率", total.ReturnRate is { } rr ? $"{PyMath.Format(rr, 1)}%" : ""),
            ("収支", SignedYen(total.Balance)),
            ("最大ドローダウン", _timeline.MaxDrawdown > 0 ? SignedYen(-_timeline.MaxDrawdown) : ""),
            ("ドローダウンの期間", _timeline.MaxDrawdown > 0 ? $"{ShortDate(_timeline.DrawdownFrom!)}〜{ShortDate(_timeline.DrawdownTo!)}" : ""),
            ("最長の連敗（レース）", _timeline.LongestLosingStreak.ToString("0", CultureInfo.InvariantCulture)),
        ];
        _timelineGrid.RowCount = 1 + _timelineMetrics.Length;
        _timelineGrid.Invalidate();
        DrawReturn();
        DrawBalance();
    }

    /// <summary>回収率の推移（選択した馬 / 1番人気 / オッズ比例 のベースライン）。100% が損益分岐。</summary>
    private void DrawReturn()
    {
        var plot = _returnPlot.Plot;
        plot.Clear();
        // The chart is drawn only when the selected horses produced at least one point. Otherwise
        // it keeps only its labels.
        var points = _timeline?.Picks ?? [];
        if (points.Count > 0)
        {
            // Each line's x values are positions in its own list, while the date ticks come from
            // the selected horses' points.
            ReturnLine(plot, _timeline!.Picks, "選択した馬", ChartStyle.Primary, ScottPlot.LinePattern.Solid, 2);
            ReturnLine(plot, _timeline.Ninki1, BacktestReport.BaselineDefinitions[0].Name, ChartStyle.Ability, ScottPlot.LinePattern.Dashed, 1.5f);
            ReturnLine(plot, _timeline.OddsProportional, "参考: オッズ比例", ChartStyle.Ideal, ScottPlot.LinePattern.Dotted, 1.5f);
            var zero = plot.Add.HorizontalLine(100); // 損益分岐（0% ではなく 100% と比べる）
            zero.Color = ChartStyle.Zero;
            zero.LinePattern = ScottPlot.LinePattern.Dotted;
            zero.LineWidth = 1;
            DateTicks(plot, points);
            plot.Axes.AutoScale();
            plot.ShowLegend(ScottPlot.Alignment.UpperRight);
        }
        Labels(plot, "回収率の推移", "開催日", "回収率（%。累計）");
        _returnPlot.Refresh();
    }

    /// <summary>開催日ごとの累計回収率を線にする（その日まで 1 頭も買えていない日は描かない = 欠測）。</summary>
    private static void ReturnLine(ScottPlot.Plot plot, List<BacktestTimelinePoint> points, string label,
        ScottPlot.Color color, ScottPlot.LinePattern pattern, float width)
    {
        // Points without a return rate are skipped, but x is taken from the point's position in
        // the full list. Example: if the first two days have no rate, the first plotted point sits
        // at x = 2, so gaps never shift later days.
        var getable = points.Where(p => p.ReturnRate is not null).ToList();
        if (getable.Count == 0) return;
        var line = plot.Add.Scatter(getable.Select(p => (double)points.IndexOf(p)).ToArray(),
            getable.Select(p => p.ReturnRate!.Value).ToArray());
        line.Color = color;
        line.LinePattern = pattern;
        line.LineWidth = width;
        line.MarkerSize = 0;
        line.LegendText = label;
    }

    /// <summary>収支の推移（円。累計。ドローダウンの期間を色でたどる）。</summary>
    private void DrawBalance()
    {
        var plot = _balancePlot.Plot;
        plot.Clear();
        var points = _timeline?.Picks ?? [];
        if (points.Count > 0)
        {
            if (_timeline!.MaxDrawdown > 0) // ドローダウンがなければ印は要らない
            {
                // Shades the x range between the positions of the drawdown's first and last dates
                // in the selected horses' points.
                var days = plot.Add.HorizontalSpan(
                    points.FindIndex(p => p.RaceDate == _timeline.DrawdownFrom!),
                    points.FindIndex(p => p.RaceDate == _timeline.DrawdownTo!));
                days.FillStyle.Color = ChartStyle.Drawdown;
                days.LineStyle.Width = 0;
                days.LegendText = "最大ドローダウン";
            }
            var zero = plot.Add.HorizontalLine(0);
            zero.Color = ChartStyle.Zero;
            zero.LineWidth = 1;
            // One x step per point, so the balance line shares its x positions and tick labels
            // with the return chart.
            var line = plot.Add.Scatter(points.Select((p, i) => (double)i).ToArray(), points.Select(p => p.Balance).ToArray());
            line.Color = ChartStyle.Primary;
            line.LineWidth = 2;
            line.MarkerSize = 0;
            line.LegendText = "選択した馬";
            DateTicks(plot, points);
            plot.Axes.AutoScale();
            plot.ShowLegend(ScottPlot.Alignment.LowerLeft);
        }
        Labels(plot, "収支の推移", "開催日", "収支（円。累計）");
        _balancePlot.Refresh();
    }

    private static void DateTicks(ScottPlot.Plot plot, List<BacktestTimelinePoint> points)
    {
        // Keeps the tick count near ten. Example: 45 points give a step of ceil(4.5) = 5 and ticks
        // at 0, 5, … 40. Callers only pass a non-empty list, because the first and last points are
        // read.
        var step = Math.Max(1, (int)Math.Ceiling(points.Count / 10.0));
        // If the first four characters of the first and last dates differ, the labels include the
        // year. Otherwise the shorter month/day form is used.
        var years = points[0].RaceDate[..4] != points[^1].RaceDate[..4];
        var ticks = Enumerable.Range(0, points.Count).Where(i => i % step == 0)
            .Select(i => new ScottPlot.Tick(i, years ? DateOf(points[i].RaceDate).ToString("yy/M/d", CultureInfo.InvariantCulture) : ShortDate(points[i].RaceDate))).ToArray();
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks);
    }

    private static DateTime DateOf(string date)
    {
        return Date8.Parse(date);
    }

    private static string ShortDate(string date) => DateOf(date).ToString("M/d", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both helpers append the yen unit to the NumberText formatting. The signed form is used for
    /// balance and drawdown.
    /// </summary>
    private static string Yen(double v) => NumberText.Yen(v) + "円";
    private static string SignedYen(double v) => NumberText.SignedYen(v) + "円";

    private void TimelineGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_timelineGrid, e, MetricColumns); return; }
        var i = e.Row - 1;
        // Same label/value layout as the metric grid, read from _timelineMetrics, with rows beyond
        // the array left blank.
        var text = i < _timelineMetrics.Length ? (e.Col == 0 ? _timelineMetrics[i].Item1 : _timelineMetrics[i].Item2) : "";
        _timelineGrid.PaintCell(e, text, GridColumns.CellStyleOf(MetricColumns, e.Col));
    }

    private readonly ScottPlot.WinForms.FormsPlot _quantilePlot = new() { Dock = DockStyle.Fill };
    private readonly ScottPlot.WinForms.FormsPlot _reliabilityPlot = new() { Dock = DockStyle.Fill };
    private readonly ScottPlot.WinForms.FormsPlot _histPlot = new() { Dock = DockStyle.Fill };
    private readonly OddsGrid _metricGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, BlankColor = SystemColors.Control };
    private readonly OddsGrid _binGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, BlankColor = SystemColors.Control };
    private readonly Label _calibrationNote = new()
    {
        AutoSize = true, UseMnemonic = false, Dock = DockStyle.Top,
        Padding = new Padding(8, 4, 8, 4),
    };
    /// <summary>
    /// Label/value pairs for the metric grid. It is empty when no calibration applies.
    /// </summary>
    private (string, string)[] _metrics = [];

    private readonly DateTimePicker _from = DatePickers.Create(dropDown: false);
    private readonly DateTimePicker _to = DatePickers.Create(dropDown: false);
    private readonly Dictionary<string, CheckBox> _tracks = [];
    private readonly Dictionary<string, CheckBox> _shubetsu = [];
    private readonly Dictionary<string, CheckBox> _joken = [];
    private readonly Dictionary<string, CheckBox> _places = [];
    private readonly TextBox _minKyori = new() { Width = 50 };
    private readonly TextBox _maxKyori = new() { Width = 50 };
    /// <summary>
    /// Minimum registered field size, limited to 0 through 18.
    /// </summary>
    private readonly NumericUpDown _minTosu = new() { Minimum = 0, Maximum = 18, Width = 45 };
    private readonly CheckBox _exHandicap = Check("ハンデ戦");
    private readonly CheckBox _exWakate = Check("若手騎手競走");
    private readonly CheckBox _exChokusen = Check("直線");
    private readonly CheckBox _exFewPast = Check("過去走の少ないレース");
    private readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    /// <summary>
    /// Defaults to keeping the top one horse per race. Blank text gives a null TopN in Selection.
    /// </summary>
    private readonly TextBox _topN = new() { Width = 35, Text = "1" };
    private readonly TextBox _minHensachi = new() { Width = 45 };
    private readonly TextBox _minRpr = new() { Width = 45 };
    private readonly TextBox _minEv = new() { Width = 45 };
    private readonly TextBox _maxOdds = new() { Width = 45 };
    private readonly ComboBox _axis = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly ToolStripLabel _status = ToolBars.Status();
    private readonly Label _summary = new()
    {
        AutoSize = true, UseMnemonic = false, Dock = DockStyle.Top,
        Padding = new Padding(8, 4, 8, 4),
    };
    private readonly OddsGrid _summaryGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _pickGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly SplitContainer _split;

    private readonly ScottPlot.WinForms.FormsPlot _returnPlot = new() { Dock = DockStyle.Fill };
    private readonly ScottPlot.WinForms.FormsPlot _balancePlot = new() { Dock = DockStyle.Fill };
    private readonly OddsGrid _timelineGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, BlankColor = SystemColors.Control };
    private readonly ComboBox _betKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private (string, string)[] _timelineMetrics = [];
    /// <summary>
    /// Device-independent minimum widths applied to the left and right axes of both timeline
    /// charts.
    /// </summary>
    private const float LeftAxisWidth = 110, RightAxisWidth = 20;
}
