/*
 * Builds a four-page window for creating per-year training data, choosing the features each model
 * uses, running training and managing saved model generations. The constructor adds the pages in
 * the order data, features, run, generations, and page indexes used elsewhere (1, 2 and
 * GenerationsPageIndex) depend on that order. OnLoad reads the data years, then the generations,
 * then the feature-set draft, then the last job's settings; the draft fallback picks from the
 * generation list, so that order matters. Every feature edit lands in _featureSet and is saved at
 * once as a draft. Background export work reports back only through OnUi, which posts to the UI
 * thread.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Dto;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Services;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Store;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;

namespace JvMlKeiba.App;

/// <summary>モデルの学習。「学習データ」「特徴量」「学習」「世代」のタブ。</summary>
public sealed partial class FormModelTraining : Form
{
    /// <summary>
    /// Parent form. It supplies the services, the shared toolbar buttons, the status line, child
    /// sizing and the feature-selection window.
    /// </summary>
    private readonly FormMain _main;
    private readonly ModelTrainingService _service;
    /// <summary>
    /// ShowTabs is false, so the control draws no headers of its own. The TabButtonStrip bound in
    /// the constructor switches pages instead.
    /// </summary>
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill, ShowTabs = false };
    /// <summary>
    /// Equals the position of BuildGenerationsPage in the constructor's Add sequence (data 0,
    /// features 1, run 2, generations 3). It must change if the pages are reordered.
    /// </summary>
    private const int GenerationsPageIndex = 3;

    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    // ===== 学習データ =====

    private readonly OddsGrid _yearGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, RowSelect = true };
    /// <summary>
    /// Assigned in the constructor through Year(), which gives every year box the same 1986–2100
    /// range and layout.
    /// </summary>
    private readonly NumericUpDown _exportFrom;
    private readonly NumericUpDown _exportTo;
    /// <summary>
    /// Limited to 1–16 parallel processes. BuildDataPage restores the last saved value, and
    /// StartExport writes the chosen value back to AppConfig.
    /// </summary>
    private readonly NumericUpDown _exportProcesses;
    private readonly Button _export = new() { Text = "作成", AutoSize = true };
    private readonly Button _exportStop = new() { Text = "中止", AutoSize = true, Enabled = false };
    private readonly Label _exportStatus = new() { AutoSize = true, UseMnemonic = false, Margin = new Padding(12, 7, 0, 0) };

    /// <summary>
    /// Row r of _yearGrid shows _years[r - 1]. The status text treats the first and last entries as
    /// the ends of the stored range.
    /// </summary>
    private List<TrainingDataYear> _years = [];
    /// <summary>
    /// Set only on the UI thread while an export runs. OnFormClosing reads it to decide whether to
    /// ask, and ReloadDataYears reads it to avoid overwriting progress text.
    /// </summary>
    private bool _exporting;
    /// <summary>
    /// Written on the UI thread by the stop button and by closing, and polled from the worker
    /// through the callback passed to ExportYears. volatile makes the worker see the new value
    /// without locking.
    /// </summary>
    private volatile bool _exportCancel;

    // ===== 特徴量 =====

    private const string Stage1GroupName = "stage1";
    /// <summary>
    /// A pseudo group built by TreeGroups and never stored in the feature set. MoveFeatures turns
    /// it into a null target, meaning "no group".
    /// </summary>
    private const string OtherGroupName = "（グループ外）";           // どのグループにも属さない特徴量
    /// <summary>
    /// When a draft exists, this is entry 0 of _featureSource, which shifts every generation's
    /// combo index up by one.
    /// </summary>
    private const string DraftLabel = "（編集中の特徴量セット）";

    /// <summary>
    /// Entries come from FillFeatureSources: the optional draft entry, then one entry per
    /// generation in _generations order.
    /// </summary>
    private readonly ComboBox _featureSource = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    private readonly Button _featureLoad = new() { Text = "読み込む", AutoSize = true };
    private readonly TextBox _featureSetName = new() { Width = 220 };
    private readonly Button _featureFileLoad = new() { Text = "ファイルから読み込む...", AutoSize = true };
    private readonly Button _featureFileSave = new() { Text = "ファイルに出力する...", AutoSize = true };
    private readonly TextBox _featureSearch = new() { Width = 260, PlaceholderText = "列名・日本語名で検索" };
    private readonly Button _newGroup = new() { Text = "新しいグループ...", AutoSize = true };
    private readonly Button _autoSelect = new() { Text = "特徴量の自動選択", AutoSize = true };
    /// <summary>
    /// Set when a set is loaded from a generation and cleared when one is loaded from a file.
    /// OpenFeatureSelection falls back to the current generation when it is null.
    /// </summary>
    private ModelGeneration? _featureSourceGeneration;          // 最後に読み込んだ世代
    /// <summary>
    /// Its items follow ModelDefinition.All exactly, so list indexes double as model indexes. The
    /// checks mark the models to train (CheckedModels), and the selection picks the model whose
    /// features the tree shows.
    /// </summary>
    private readonly CheckedListBox _modelList = new() { Dock = DockStyle.Fill, CheckOnClick = false, IntegralHeight = false };
    private readonly Button _copyFeatures = new() { Text = "ほかのモデルにコピー...", AutoSize = true };
    /// <summary>
    /// True only inside ToggleModelCheck. The ItemCheck handler reverts every other check change.
    /// </summary>
    private bool _allowModelCheck;
    /// <summary>
    /// Group nodes carry a GroupTag and feature nodes carry the column name as a string tag. Every
    /// handler tells the two kinds apart by tag type.
    /// </summary>
    private readonly TreeView _featureTree = new() { Dock = DockStyle.Fill, CheckBoxes = true, HideSelection = false, AllowDrop = true };
    private readonly Label _featureInfo = new() { AutoSize = true, UseMnemonic = false, Margin = new Padding(12, 7, 0, 0) };
    /// <summary>
    /// Debounces the search box. Each keystroke restarts the timer, so the tree is rebuilt once,
    /// 300 ms after typing stops.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchTimer = new() { Interval = 300 };
    /// <summary>
    /// The working feature set shown in the tree: groups, per-model selections and categorical
    /// columns. Edits write into it and then call SaveDraft.
    /// </summary>
    private FeatureSet _featureSet = new();
    /// <summary>
    /// Tracks whether a draft file exists. It controls the extra first entry in _featureSource and
    /// the confirmation before a draft is replaced.
    /// </summary>
    private bool _hasDraft;
    /// <summary>
    /// When empty, no training data could be read, and IsAvailable falls back to
    /// FeatureCalculator's own candidate test.
    /// </summary>
    private HashSet<string> _availableColumns = [];   // 学習データにある列
    /// <summary>
    /// Feeds the "other" pseudo group. Any candidate column that no stored group contains appears
    /// there.
    /// </summary>
    private List<string> _candidateColumns = [];      // 学習に使う列のうち、特徴量として選べる列
    private HashSet<string> _candidateSet = [];
    /// <summary>
    /// Column name to display label, built from the stage-1 models. It supplies the second part of
    /// each node's text and is searched together with the column name.
    /// </summary>
    private IReadOnlyDictionary<string, string> _featureLabels = new Dictionary<string, string>();
    /// <summary>
    /// Set while the form changes the tree or the name box in code, so the check and text handlers
    /// ignore changes they did not come from the user.
    /// </summary>
    private bool _updatingTree;
    private const string FeatureSetFileFilter = "特徴量セット (*.json)|*.json";
    /// <summary>
    /// The check state last written to each group node. RefreshGroupNodes writes Checked only when
    /// the computed state differs. It is cleared on each rebuild because the nodes are recreated.
    /// </summary>
    private readonly Dictionary<TreeNode, bool> _groupChecked = [];
    /// <summary>グループのタグ。Name はフォルダーのパス（階層は "/" でつなぐ）。</summary>
    private sealed record GroupTag(string Name)
    {
        /// <summary>
        /// The stage1 and other groups are synthesized for display, so they cannot be renamed,
        /// deleted, moved or used as drag sources. Only a top-level path equal to either name
        /// matches; a nested path such as "a/stage1" stays editable.
        /// </summary>
        public bool IsEditable => Name != Stage1GroupName && Name != OtherGroupName;
    }

    // ===== 世代 =====

    private readonly OddsGrid _generationGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, RowSelect = true };
    /// <summary>
    /// Rows come from _metricRows: one row per model and track of the selected generation.
    /// </summary>
    private readonly OddsGrid _metricGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, RowSelect = true };
    private readonly Button _use = new() { Text = "この世代を使用", AutoSize = true };
    private readonly Button _toFeatures = new() { Text = "特徴量セットに読み込む", AutoSize = true };
    private readonly Button _editNote = new() { Text = "メモの編集", AutoSize = true };
    private readonly Button _openFolder = new() { Text = "フォルダを開く", AutoSize = true };
    private readonly Button _delete = new() { Text = "削除", AutoSize = true };
    private readonly Label _generationStatus = new() { AutoSize = true, UseMnemonic = false, Margin = new Padding(12, 7, 0, 0) };
    private List<ModelGeneration> _generations = [];
    /// <summary>
    /// Rebuilt by ShowMetrics on every selection change. Each entry keeps its model and track so
    /// MetricText can draw any column from it.
    /// </summary>
    private List<(ModelDefinition Model, string Track, Dictionary<string, double> M)> _metricRows = [];
    private const string ExportTitle = "モデルの世代";

    // ===== 実行 =====

    private readonly NumericUpDown _trainFrom;
    private readonly NumericUpDown _trainTo;
    private readonly NumericUpDown _validYear;
    private readonly NumericUpDown _testYear;
    /// <summary>
    /// Checked by default. LoadRunDefaults replaces it with the last job's choice.
    /// </summary>
    private readonly CheckBox _pythonRounding = new() { Text = "Python と同じ丸め（float32）", AutoSize = true, Checked = true, Margin = new Padding(12, 5, 0, 0) };
    /// <summary>
    /// The range matches the clamp in LoadRunDefaults, so restored values never fall outside it.
    /// Setting a NumericUpDown outside its range would throw.
    /// </summary>
    private readonly NumericUpDown _classifierIterations = new() { Minimum = 1, Maximum = 100000, Width = 70, Margin = new Padding(0, 3, 0, 0) };
    private readonly NumericUpDown _rankerIterations = new() { Minimum = 1, Maximum = 100000, Width = 70, Margin = new Padding(0, 3, 0, 0) };
    /// <summary>
    /// Zero is a valid value here; the page label says 0 means no early stopping.
    /// </summary>
    private readonly NumericUpDown _rankerEarlyStopping = new() { Minimum = 0, Maximum = 10000, Width = 60, Margin = new Padding(0, 3, 0, 0) };
    private readonly NumericUpDown _classifierEarlyStopping = new() { Minimum = 0, Maximum = 10000, Width = 60, Margin = new Padding(0, 3, 0, 0) };
    /// <summary>
    /// Free text with one key=value per line, read by ParseParameters.
    /// </summary>
    private readonly TextBox _classifierParameters = ParameterBox();
    private readonly TextBox _rankerParameters = ParameterBox();
    private readonly TextBox _note = new() { Width = 420, PlaceholderText = "この世代のメモ（何を変更したか）" };
    private readonly Button _start = new() { Text = "学習", AutoSize = true };
    private readonly Button _stop = new() { Text = "中止", AutoSize = true, Enabled = false };
    private readonly Button _defaults = new() { Text = "デフォルトに戻す", AutoSize = true };
    private readonly ProgressBar _stepBar = new() { Dock = DockStyle.Top, Height = 14 };
    private readonly ProgressBar _iterBar = new() { Dock = DockStyle.Top, Height = 8 };
    private readonly Label _runStatus = new() { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(4) };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9f) };
    /// <summary>
    /// Non-null while a training run is active. OnFormClosing and the stop button cancel through
    /// it, and TrainingFinished disposes it and sets it back to null.
    /// </summary>
    private TrainingRun? _run;
    private readonly OddsGrid _stepGrid = new() { Dock = DockStyle.Fill, FixedRows = 1, RowSelect = true };
    private readonly Label _stepCaption = new() { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(4, 2, 4, 2) };
    /// <summary>
    /// Refreshes the elapsed time once a second during training. It is disposed with the form
    /// through the Disposed handler added in BuildRunPage.
    /// </summary>
    private readonly System.Windows.Forms.Timer _elapsedTimer = new() { Interval = 1000 };
    /// <summary>
    /// Per-step plan and results that the step grid draws from. ShowProgress and
    /// ShowTrainingProgressForShot fill it.
    /// </summary>
    private TrainingStepTable? _steps;

    /// <summary>
    /// Builds every control but reads no data. Loading waits for OnLoad, when the form has its
    /// final DPI and size.
    /// </summary>
    public FormModelTraining(FormMain main)
    {
        _main = main;
        _service = main.Services.ModelTraining;
        AppIcon.Apply(this);
        Text = "モデルの学習";

        // The end year of the export range starts at the current year, so a fresh window offers
        // data up to today.
        _exportFrom = Year(2011);
        _exportTo = Year(DateTime.Today.Year);
        _exportProcesses = new NumericUpDown { Minimum = 1, Maximum = 16, Width = 48, Margin = new Padding(0, 3, 0, 0) };
        _trainFrom = Year(2011);
        _trainTo = Year(2021);
        _validYear = Year(2022);
        _testYear = Year(2023);

        // The Add order fixes the page indexes that GenerationsPageIndex, the "load into features"
        // button (1) and the screenshot helper (2) depend on.
        _tabs.TabPages.Add(BuildDataPage());
        _tabs.TabPages.Add(BuildFeaturesPage());
        _tabs.TabPages.Add(BuildRunPage());
        _tabs.TabPages.Add(BuildGenerationsPage());
        var tabButtons = new TabButtonStrip { Dock = DockStyle.Top };
        // WinForms docks controls in reverse order of addition. The toolbar, added last, takes the
        // top edge, the tab strip goes under it, and the Fill tab control, added first, gets
        // whatever space is left.
        Controls.Add(_tabs);
        Controls.Add(tabButtons);
        tabButtons.Bind(_tabs, null);
        Controls.Add(BuildToolbar());
        // Closing must be able to cancel, or stop running work, before the form goes away.
        FormClosing += OnFormClosing;
        // Called after every control exists, because it resizes controls created both in field
        // initializers and in the constructor.
        FitWidths();
    }

    /// <summary>ツールバー（バックテスト・特徴量辞書・書き出し）。</summary>
    private ToolStrip BuildToolbar()
    {
        // The icon size taken from the strip is passed to the borrowed main-form buttons so they
        // match this toolbar.
        var strip = ToolBars.Create(this);
        int icon = ToolBars.IconSize(strip);
        strip.Items.Add(_main.BacktestButton(icon));
        strip.Items.Add(_main.FeatureDictionaryButton(icon));

        // One menu with three formats. The Excel export covers every generation's metrics, while
        // the metrics CSV covers only the selected generation.
        var export = ToolBars.ExportMenu(strip, "世代の一覧と成績をファイルに保存します（Excel はシート2枚。成績はすべての世代）",
            ("Excel", true, ExportGenerationsExcel),
            ("CSV（世代の一覧）", false, ExportGenerationsCsv),
            ("CSV（選択した世代の成績）", false, ExportMetricsCsv));
        strip.Items.Add(export);

        // 書き出しは、世代の一覧が出ている「世代」タブのときだけ使える
        _tabs.SelectedIndexChanged += (_, _) =>
            export.Enabled = _tabs.SelectedIndex == GenerationsPageIndex;
        // The handler above fires only on later changes, so the initial state is set here. Page 0
        // is showing, so export starts disabled.
        export.Enabled = _tabs.SelectedIndex == GenerationsPageIndex;
        return strip;
    }

    /// <summary>数値入力と数表の幅（半角 6 文字を基準）。</summary>
    private void FitWidths()
    {
        // Width fits six digits plus room for the spin buttons. For example, if "000000" measures
        // 42 px and the scroll bar width is 17 px, the box is 42 + 34 = 76 px wide. Boxes not in
        // this list keep the widths set when they were created.
        foreach (var box in new[] { _exportFrom, _exportTo, _trainFrom, _trainTo, _validYear, _testYear,
            _classifierIterations, _rankerIterations, _rankerEarlyStopping })
            box.Width = TextRenderer.MeasureText("000000", box.Font).Width + SystemInformation.VerticalScrollBarWidth * 2;
        // Converts the design widths to device pixels for the current DPI. This runs once; running
        // it again would scale the widths twice.
        foreach (var width in new Control[] { _featureSource, _featureSetName, _note })
            width.Width = LogicalToDeviceUnits(width.Width);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Sizes the window to 1400×900 logical pixels, converted to device pixels, through the
        // main form.
        _main.FitChild(this, LogicalToDeviceUnits(1400), LogicalToDeviceUnits(900), true);
        // ReloadDataYears also fills the available-column sets, so the first tree display can
        // already mark unusable columns.
        ReloadDataYears();
        ReloadGenerations();
        // Runs after ReloadGenerations because, when there is no draft, it picks the current or
        // first generation from _generations.
        LoadInitialFeatureSet();
        // Last, so the run page shows the last job's settings on top of the defaults.
        LoadRunDefaults();
    }

    /// <summary>学習・学習データの作成の途中で閉じようとしたときは確認する。</summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Nothing is running, so the window closes without asking.
        if (_run == null && !_exporting)
            return;
        if (MessageBox.Show(this, "学習データの作成か学習が動いています。中止して閉じますか？", Text,
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            e.Cancel = true;
            return;
        }
        // These lines only request cancellation. The export worker and the run stop on their own,
        // and their later UI callbacks go through OnUi, which drops them once the form is
        // disposed.
        _exportCancel = true;
        _run?.Cancel();
    }

    /// <summary>画像書き出し用: ページを切り替える。</summary>
    internal void SelectPageForShot(int index)
    {
        _tabs.SelectedIndex = index;
    }

    /// <summary>作業スレッドから呼ぶ: 画面側のスレッドへ回す（作業中に閉じられていたら捨てる）。</summary>
    private void OnUi(Action action)
    {
        // Work may finish after the form closed. Without a live handle there is nowhere to post,
        // so the action is dropped.
        if (IsDisposed || !IsHandleCreated)
            return;
        // The handle can be destroyed between the check and the call, which makes BeginInvoke
        // throw InvalidOperationException. That race is swallowed so the late update simply
        // vanishes.
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private static Label Caption(string text) =>
        new() { Text = text, AutoSize = true, Margin = new Padding(8, 7, 4, 0) };

    /// <summary>
    /// All year boxes share the 1986–2100 range, so SetYear silently ignores a saved year outside
    /// it.
    /// </summary>
    private static NumericUpDown Year(int value) =>
        new() { Minimum = 1986, Maximum = 2100, Value = value, Width = 64, Margin = new Padding(0, 3, 0, 0) };

    // ===== 学習データ =====

    private static readonly GridColumn[] YearColumns =
    [
        new("年", new ColWidth(6), AlignCenter),
        new("行", new ColWidth(10), AlignRight),
        new("大きさ", new ColWidth(10), AlignRight),
        new("作成日時", new ColWidth(18), AlignCenter),
    ];

    private TabPage BuildDataPage()
    {
        // Column widths and alignment come from YearColumns, and the same array draws the header
        // row.
        GridColumns.Apply(_yearGrid, YearColumns);
        _yearGrid.DrawCell += YearGrid_DrawCell;
        _export.Click += (_, _) => StartExport();
        _exportStop.Click += (_, _) => _exportCancel = true;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        toolbar.Controls.Add(Caption("作成する年"));
        toolbar.Controls.Add(_exportFrom);
        toolbar.Controls.Add(new Label { Text = "〜", AutoSize = true, Margin = new Padding(4, 7, 4, 0) });
        toolbar.Controls.Add(_exportTo);
        toolbar.Controls.Add(Caption("同時に"));
        toolbar.Controls.Add(_exportProcesses);
        // A stored value of zero or less means "not chosen yet" and gives the runner's default.
        // The clamp keeps the value inside the box's 1–16 range, because a value outside it would
        // throw.
        int stored = AppConfig.Instance.TrainingDataExportProcesses;
        _exportProcesses.Value = Math.Clamp(stored > 0 ? stored : TrainingDataExportRunner.DefaultParallelism, 1, 16);
        toolbar.Controls.Add(_export);
        toolbar.Controls.Add(_exportStop);
        toolbar.Controls.Add(_exportStatus);
        // The label includes the data folder path so the user can see where each year's file goes.
        var caption = new Label
        {
            Text = "年ごとの学習データ（" + _service.DataFolder.Path + "）。" +
                "年ごとに別のプロセスで同時に作成します（1つで 1年 5分ほど）。特徴量の計算を変更したら再作成してください。",
            Dock = DockStyle.Top,
            AutoSize = true,
            UseMnemonic = false,
            Padding = new Padding(8, 2, 8, 6),
        };
        // Docking runs in reverse order of addition, so the toolbar sits at the top, the caption
        // under it, and the grid fills the rest.
        return new TabPage("学習データ") { Controls = { _yearGrid, caption, toolbar } };
    }

    private void ReloadDataYears()
    {
        // Reloaded after each export so that new years and changed sizes or times appear.
        _years = _service.GetDataYears();
        // One extra row for the header at row 0. With 3 years the grid has 4 rows.
        _yearGrid.RowCount = _years.Count + 1;
        _yearGrid.Invalidate();
        // While exporting, the status label shows progress messages, so a reload must not replace
        // them with the summary.
        if (!_exporting)
            _exportStatus.Text = _years.Count == 0
                ? "まだありません"
                : $"{_years[0].Year}〜{_years[^1].Year}年（{_years.Count}年）";
        // New or rebuilt data can add or drop columns, which changes what the feature tree marks
        // as available.
        ReloadAvailableColumns();
    }

    /// <summary>
    /// Checks the year range, saves the process count, switches the buttons to running state, then
    /// calls ExportYears on a pool thread and reports the outcome on the UI thread.
    /// </summary>
    private void StartExport()
    {
        int from = (int)_exportFrom.Value;
        int to = (int)_exportTo.Value;
        // Only a reversed range is rejected. Equal years export a single year.
        if (from > to)
        {
            _exportStatus.Text = "開始の年が終わりの年より後です";
            return;
        }
        int processes = (int)_exportProcesses.Value;
        // The chosen parallelism is saved before the work starts, so it is kept even if the export
        // later fails.
        AppConfig.Instance.TrainingDataExportProcesses = processes;
        AppConfig.Instance.Save();
        _exporting = true;
        // Reset so a stop request left over from an earlier export cannot cancel this one at once.
        _exportCancel = false;
        _export.Enabled = false;
        _exportStop.Enabled = true;
        // The task is discarded, but every exception is caught inside it, so nothing escapes
        // unobserved. Only strings and the two captured ints cross threads.
        _ = Task.Run(() =>
        {
            string message;
            try
            {
                // Both callbacks run on the worker. Progress text is posted through OnUi, and the
                // cancel check simply reads the volatile flag.
                var result = _service.ExportYears(from, to, processes,
                    m => OnUi(() => _exportStatus.Text = m), () => _exportCancel);
                // On cancel, years finished before the stop stay on disk and the year in progress
                // is not saved, which is what the message tells the user.
                message = result.Cancelled
                    ? "中止しました（作成途中の年は保存していません。できあがった年はそのまま）"
                    : $"{from}〜{to}年: {result.RaceCount:0} レース・{result.RowCount:0} 行";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                message = "作成できませんでした: " + ex.Message;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("学習データの作成", ex);
                message = "作成できませんでした（想定していないエラー。ログに記録しました）: " + ex.Message;
            }
            // The final UI reset is also posted through OnUi, so it is skipped if the window
            // closed during the export.
            OnUi(() =>
            {
                _exporting = false;
                _export.Enabled = true;
                _exportStop.Enabled = false;
                // _exporting is already false here, so ReloadDataYears writes its summary. The
                // next line then replaces that summary with the outcome message.
                ReloadDataYears();
                _exportStatus.Text = message;
            });
        });
    }

    /// <summary>
    /// Row 0 draws the header. Rows past the end of _years are painted blank instead of throwing.
    /// </summary>
    private void YearGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_yearGrid, e, YearColumns);
            return;
        }
        int index = e.Row - 1;
        var year = index < _years.Count ? _years[index] : null;
        string value;
        if (year == null)
            value = "";
        else switch (e.Col)
        {
            case 0: value = year.Year.ToString(CultureInfo.InvariantCulture); break;
            // A negative row count marks a year file that could not be read, and it is shown as
            // broken instead of a number.
            case 1: value = year.RowCount < 0 ? "壊れています" : year.RowCount.ToString("0", CultureInfo.InvariantCulture); break;
            // Size in MB with no decimals, as formatted by NumberText.Mb.
            case 2: value = NumberText.Mb(year.Bytes, 0) + " MB"; break;
            default: value = year.Written.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture); break;
        }
        _yearGrid.PaintCell(e, value, GridColumns.CellStyleOf(YearColumns, e.Col));
    }

    // ===== 特徴量 =====

    private TabPage BuildFeaturesPage()
    {
        // Items are added in ModelDefinition.All order and all start checked, so by default every
        // model is trained.
        foreach (var model in ModelDefinition.All)
            _modelList.Items.Add(model.DisplayName + "（" + model.Name + "）", true);
        // クリックしても選択が動くだけにする（チェックはチェックボックスで操作する）。
        _modelList.SelectedIndexChanged += (_, _) => ShowFeatureTree();
        // Any check change that does not come from ToggleModelCheck is reverted, so clicking an
        // item's text only selects it.
        _modelList.ItemCheck += (_, e) => { if (!_allowModelCheck) e.NewValue = e.CurrentValue; };
        _modelList.MouseDown += (_, e) =>
        {
            // A click counts as a click on the check box only when it is a left click and X lies
            // within one item height plus 2 px of the left edge. With 16 px items, clicks at X ≤
            // 18 toggle and clicks further right only select.
            int index = _modelList.IndexFromPoint(e.Location);
            if (index < 0 || e.Button != MouseButtons.Left || e.X > _modelList.GetItemHeight(index) + 2)
                return;
            ToggleModelCheck(index);
        };
        _modelList.KeyDown += (_, e) =>
        {
            // Space toggles the selected item. Marking the key handled and suppressing the key
            // press stops the list's own space handling from acting on it as well.
            if (e.KeyCode != Keys.Space || _modelList.SelectedIndex < 0)
                return;
            ToggleModelCheck(_modelList.SelectedIndex);
            e.Handled = e.SuppressKeyPress = true;
        };
        // Copies the selected model's features to the other models the user ticks in a dialog.
        _copyFeatures.Click += (_, _) => CopyFeaturesToOtherModels();

        _featureTree.BeforeCheck += FeatureTree_BeforeCheck;
        _featureTree.AfterCheck += FeatureTree_AfterCheck;
        _featureTree.NodeMouseClick += FeatureTree_NodeMouseClick;
        _featureTree.ItemDrag += FeatureTree_ItemDrag;
        _featureTree.DragOver += FeatureTree_DragOver;
        _featureTree.DragDrop += FeatureTree_DragDrop;
        _featureLoad.Click += (_, _) => LoadSelectedFeatureSource();
        // Name edits go into the feature set and are saved at once. The guard skips the
        // TextChanged that SetFeatureSet causes when it fills the box.
        _featureSetName.TextChanged += (_, _) =>
        {
            if (_updatingTree)
                return;
            _featureSet.Name = _featureSetName.Text.Trim();
            SaveDraft();
        };
        // The timer stops itself first, so each pause in typing rebuilds the tree exactly once.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); ShowFeatureTree(); };
        _featureSearch.TextChanged += (_, _) => { _searchTimer.Stop(); _searchTimer.Start(); };
        _newGroup.Click += (_, _) => AddGroup();
        _autoSelect.Click += (_, _) => OpenFeatureSelection();
        // Labels are built from the name and display name of the stage-1 models only, and are used
        // for node text and for search.
        _featureLabels = FeatureNameMap.Build(ModelDefinition.All
            .Where(m => m.Stage == 1)
            .Select(m => (m.Name, m.DisplayName)));

        var sources = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        sources.Controls.Add(Caption("元にする世代"));
        sources.Controls.Add(_featureSource);
        sources.Controls.Add(_featureLoad);
        sources.Controls.Add(Caption("特徴量セットの名前"));
        sources.Controls.Add(_featureSetName);
        sources.Controls.Add(_featureFileLoad);
        sources.Controls.Add(_featureFileSave);
        _featureFileLoad.Click += (_, _) => LoadFeatureSetFile();
        _featureFileSave.Click += (_, _) => SaveFeatureSetFile();

        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(0, 0, 0, 4) };
        tools.Controls.Add(_featureSearch);
        tools.Controls.Add(_newGroup);
        tools.Controls.Add(_autoSelect);
        tools.Controls.Add(_copyFeatures);
        tools.Controls.Add(_featureInfo);

        var leftPanel = new Panel { Dock = DockStyle.Left, Width = LogicalToDeviceUnits(220), Padding = new Padding(4) };
        leftPanel.Controls.Add(_modelList);
        leftPanel.Controls.Add(new Label
        {
            Text = "学習するモデル（選択して右で特徴量）", Dock = DockStyle.Top, AutoSize = true,
            Padding = new Padding(0, 0, 0, 4),
        });

        var treePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
        treePanel.Controls.Add(_featureTree);
        treePanel.Controls.Add(tools);

        // The top source bar is added last, so it spans the full width. The model list docks on
        // the left and the tree fills the rest.
        var page = new TabPage("特徴量") { Controls = { treePanel, leftPanel, sources } };
        return page;
    }

    /// <summary>学習データにある列と、特徴量として選べる列を読み直す。</summary>
    private void ReloadAvailableColumns()
    {
        // Reads all data columns, then the candidate list. The list is kept for ordering the
        // "other" group and the set for fast lookups.
        _availableColumns = _service.GetDataColumns().ToHashSet();
        _candidateColumns = _service.GetCandidateColumns();
        _candidateSet = _candidateColumns.ToHashSet();
        // Redraws only when a model is selected. Before the first selection there is no tree to
        // update.
        if (_modelList.SelectedIndex >= 0)
            ShowFeatureTree();
    }

    /// <summary>1段目の出力は常に使える。学習データが読めないときは目録のとおりに判断する。</summary>
    private bool IsAvailable(string feature) =>
        ModelDefinition.Stage1Columns.Contains(feature) ||
        (_availableColumns.Count == 0 ? FeatureCalculator.IsFeatureCandidate(feature) : _candidateSet.Contains(feature));

    /// <summary>
    /// A saved draft wins over everything. Without one, the current generation is used, or the
    /// first if none is current. With no generations at all, nothing is loaded and no draft is
    /// created.
    /// </summary>
    private void LoadInitialFeatureSet()
    {
        var draft = _service.LoadDraftFeatureSet();
        if (draft != null)
        {
            _hasDraft = true;
            // _hasDraft is set first so the rebuilt combo includes the draft entry at index 0.
            FillFeatureSources();
            SetFeatureSet(draft);
            return;
        }
        // confirm is false because there is no draft to overwrite. LoadFeatureSetFrom saves the
        // result, so a draft exists from then on.
        LoadFeatureSetFrom(_generations.FirstOrDefault(g => g.IsCurrent) ?? _generations.FirstOrDefault(), confirm: false);
    }

    /// <summary>選択した「元にする世代」から読み込む（編集中の特徴量セットを選んだときは下書きを読み直す）。</summary>
    private void LoadSelectedFeatureSource()
    {
        // Converts the combo index to a _generations index. With a draft present, combo 0 gives -1
        // (the draft) and combo 2 gives _generations[1]; without one the indexes match.
        int index = _featureSource.SelectedIndex - (_hasDraft ? 1 : 0);
        if (index < 0)
        {
            // Rereads the draft file. If no draft was saved, the displayed set is left as it is.
            var draft = _service.LoadDraftFeatureSet();
            if (draft != null)
                SetFeatureSet(draft);
            return;
        }
        LoadFeatureSetFrom(_generations[index], confirm: true);
    }

    private void LoadFeatureSetFrom(ModelGeneration? generation, bool confirm)
    {
        if (generation == null)
            return;
        // Asks only when a draft exists that would be lost. Declining leaves both the set and the
        // source generation unchanged.
        if (confirm && _hasDraft &&
            MessageBox.Show(this, "編集中の特徴量セット（グループの変更も）を " + generation.Label + " の特徴量セットで置き換えますか？",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        FeatureSet set;
        // Only the listed read and parse errors are reported. Other exception types propagate to
        // the caller.
        try { set = _service.BuildFeatureSet(generation); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            MessageBox.Show(this, "特徴量セットを読み込めませんでした。\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Remembered as the base for automatic feature selection, then shown and saved as the new
        // draft.
        _featureSourceGeneration = generation;
        SetFeatureSet(set);
        SaveDraft();
    }

    /// <summary>ファイルから特徴量セットを読み込む（グループとモデルごとの特徴量。下書きへ上書きする）。</summary>
    private void LoadFeatureSetFile()
    {
        // Opens in the service's feature-set folder, the same place SaveFeatureSetFile offers.
        using var dialog = new OpenFileDialog
        {
            Title = "特徴量セットを読み込む",
            Filter = FeatureSetFileFilter,
            InitialDirectory = _service.FeatureSetFolder,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        FeatureSet set;
        // Only I/O and permission errors are caught here.
        try { set = _service.LoadFeatureSetFile(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "特徴量セットを読み込めませんでした。\n" + dialog.FileName + "\n\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Summarizes per-model feature counts, in ModelDefinition order, for the models the file
        // covers, so the user can check the file before replacing the draft.
        string models = string.Join("、", ModelDefinition.All
            .Where(m => set.Features.ContainsKey(m.Name))
            .Select(m => $"{m.DisplayName} {set.Features[m.Name].Count}"));
        if (MessageBox.Show(this,
            "編集中の特徴量セット（グループの変更も）を、このファイルの特徴量セットで置き換えますか？\n\n" +
            $"名前: {set.Name}\nグループ: {set.Groups.Count}（特徴量 {set.Groups.Sum(g => g.Features.Count):0}）\nモデルの特徴量: {models}",
            Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // A file set has no source generation, so automatic selection will fall back to the
        // current generation.
        _featureSourceGeneration = null;
        SetFeatureSet(set);
        SaveDraft();
    }

    /// <summary>編集中の特徴量セットをファイルに出力する。</summary>
    private void SaveFeatureSetFile()
    {
        // A blank name gives a default file name; otherwise the name is passed through
        // FileNames.Safe before use as a file name.
        string name = _featureSet.Name.Trim() == "" ? "特徴量セット" : FileNames.Safe(_featureSet.Name.Trim());
        // Returns the saved path, or null when the user cancels; the status line changes only on
        // success.
        string? path = OutputFileSave.Run(this, "特徴量セットを出力する", FeatureSetFileFilter,
            "エディター", name + ".json", file => _service.SaveFeatureSetFile(file, _featureSet), _service.FeatureSetFolder);
        if (path != null)
            _main.SetStatus(path + " に出力しました");
    }

    /// <summary>選択したモデルの特徴量を自動で選ぶ画面を開く。</summary>
    private void OpenFeatureSelection()
    {
        // Only the classifier parameters are parsed and passed on. Any format error stops here,
        // before the selection window opens.
        var errors = new List<string>();
        var parameters = ParseParameters(_classifierParameters.Text, "分類", errors);
        if (errors.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", errors), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Uses the generation the set was loaded from, or the current generation when the set came
        // from a file or nothing was loaded.
        var source = _featureSourceGeneration ?? _generations.FirstOrDefault(g => g.IsCurrent);
        _main.ShowFeatureSelection(() => new FormFeatureSelection(_main, _featureSet, source,
            (int)_trainFrom.Value, (int)_trainTo.Value, (int)_validYear.Value, (int)_testYear.Value,
            parameters, (int)_classifierIterations.Value,
            (model, features) =>
            {
                // The selection window hands back one model's features. They replace that model's
                // list, and the draft and tree are updated at once.
                _featureSet.Features[model] = features;
                SaveDraft();
                ShowFeatureTree();
            }));
    }

    /// <summary>
    /// Replaces the working set and redraws. It does not save; callers that need persistence call
    /// SaveDraft afterwards.
    /// </summary>
    private void SetFeatureSet(FeatureSet set)
    {
        _featureSet = set;
        // Guarded so filling the name box does not write back into the set or save a draft.
        _updatingTree = true;
        _featureSetName.Text = set.Name;
        _updatingTree = false;
        // With no model selected, selecting the default model raises SelectedIndexChanged, which
        // draws the tree. If no model is marked default, FindIndex gives -1 and the selection
        // stays empty.
        if (_modelList.SelectedIndex < 0)
            _modelList.SelectedIndex = ModelDefinition.All.ToList().FindIndex(m => m.IsDefault);
        else
            ShowFeatureTree();
    }

    /// <summary>編集中の特徴量セットを下書きとして保存する（学習はこれを使う）。</summary>
    private void SaveDraft()
    {
        // Called after every edit, so the draft on disk always matches the working set. The first
        // save also adds the draft entry to the combo.
        _service.SaveDraftFeatureSet(_featureSet);
        if (!_hasDraft)
        {
            _hasDraft = true;
            FillFeatureSources();
        }
    }

    /// <summary>「元にする世代」の選択肢を作る（編集中の下書きと世代）。</summary>
    private void FillFeatureSources()
    {
        // Rebuilding resets the selection to the first entry, which is the draft whenever one
        // exists.
        _featureSource.Items.Clear();
        if (_hasDraft)
            _featureSource.Items.Add(DraftLabel);
        foreach (var generation in _generations)
            _featureSource.Items.Add(generation.Label + (generation.Note != "" ? "　" + generation.Note : "") +
                (generation.IsCurrent ? "（使用中）" : ""));
        if (_featureSource.Items.Count > 0)
            _featureSource.SelectedIndex = 0;
    }

    /// <summary>
    /// Relies on the list items matching ModelDefinition.All one to one.
    /// </summary>
    private ModelDefinition? SelectedModel => _modelList.SelectedIndex >= 0
        ? ModelDefinition.All[_modelList.SelectedIndex] : null;

    /// <summary>
    /// The selected feature names for one model, as returned by the feature set.
    /// </summary>
    private List<string> SelectedFeatures(ModelDefinition model) => _featureSet.FeaturesOf(model.Name);

    /// <summary>特徴量ツリーのグループ（2段目のモデルには 1段目の出力のグループを足す）。
    /// <para>どのグループにも属さない特徴量は最後にまとめる。</para></summary>
    private List<(string Name, List<string> Features)> TreeGroups(ModelDefinition model)
    {
        // Stored groups come first, in their saved order. grouped collects every feature that
        // belongs to any of them.
        var groups = _featureSet.Groups.Select(g => (g.Name, g.Features)).ToList();
        var grouped = groups.SelectMany(g => g.Features).ToHashSet();
        // Stage-2 models also get the stage-1 output columns as a synthetic group, which is never
        // saved.
        if (model.Stage == 2)
            groups.Add((Stage1GroupName, [.. ModelDefinition.Stage1Columns]));

        var selected = SelectedFeatures(model);
        // The "other" group holds ungrouped candidate columns plus ungrouped selected features
        // that are not stage-1 columns. A selected column missing from the data still shows, so it
        // can be unchecked. For example, with candidates {a, b, c}, a in a group and selected {b,
        // x}, the group is b, c, x.
        var other = _candidateColumns.Where(f => !grouped.Contains(f))
            .Concat(selected.Where(f => !grouped.Contains(f) && !ModelDefinition.Stage1Columns.Contains(f)))
            .Distinct().ToList();
        groups.Add((OtherGroupName, other));
        return groups;
    }

    /// <summary>
    /// An empty query matches everything. Otherwise a case-insensitive match on either the column
    /// name or its label is enough.
    /// </summary>
    private bool MatchesSearch(string feature, string query)
    {
        if (query == "")
            return true;
        return feature.Contains(query, StringComparison.OrdinalIgnoreCase) ||
               _featureLabels.TryGetValue(feature, out string? label) && label.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the whole tree for the selected model, keeping which groups were open and which
    /// group sat at the top.
    /// </summary>
    private void ShowFeatureTree()
    {
        var model = SelectedModel;
        if (model == null)
            return;
        string query = _featureSearch.Text.Trim();
        var selected = SelectedFeatures(model).ToHashSet();
        // Expansion and scroll position are saved by group path, because every node object is
        // replaced below.
        var expanded = GroupNodes(_featureTree.Nodes)
            .Where(n => n.IsExpanded).Select(n => ((GroupTag)n.Tag!).Name).ToHashSet();
        string? top = (_featureTree.TopNode?.Tag as GroupTag)?.Name;
        _updatingTree = true;
        // 再構築の間は再描画を止めて一括で描く
        _featureTree.BeginUpdate();
        try
        {
            _featureTree.Nodes.Clear();
            _groupChecked.Clear();

            // パスどおりのフォルダーの階層を作る（中間のフォルダーも作る）
            var nodes = new Dictionary<string, TreeNode>();
            // Creates a group's node on demand, creating its parents first and reusing nodes
            // already made. Path "a/b/c" creates a, a/b and a/b/c, even when only "a/b/c" holds
            // features.
            TreeNode groupNode(string path)
            {
                if (nodes.TryGetValue(path, out var found))
                    return found;
                var node = new TreeNode { Tag = new GroupTag(path) };
                string? parent = GroupPath.Parent(path);
                (parent == null ? _featureTree.Nodes : groupNode(parent).Nodes).Add(node);
                nodes[path] = node;
                return node;
            }
            foreach (var (name, features) in TreeGroups(model))
            {
                var group = groupNode(name);
                // The search filters feature nodes only. Empty groups are pruned later.
                foreach (string feature in features.Where(f => MatchesSearch(f, query)))
                {
                    bool available = IsAvailable(feature);
                    var node = new TreeNode(FeatureText(feature, available))
                    {
                        Tag = feature,
                        Checked = selected.Contains(feature),
                    };
                    // Unavailable and deprecated columns stay listed, so they can still be
                    // unchecked.
                    if (!available || FeatureDeprecation.IsDeprecated(feature))
                        node.ForeColor = SystemColors.GrayText;      // 学習データにない列・廃止予定は表示だけ暗くする
                    group.Nodes.Add(node);
                }
            }
            // When searching, a group with no matching feature anywhere beneath it is removed. A
            // group whose match lies only in a subgroup stays.
            if (query != "")
            {
                // 合致する項目がひとつもないグループ（下位の階層も含めて）は出さない
                foreach (var node in GroupNodes(_featureTree.Nodes).Reverse()
                             .Where(n => !FeatureNodesUnder(n).Any()).ToList())
                    node.Remove();
            }
            // Fills in each group's counts and check state from the current selection.
            RefreshGroupNodes();
            // 検索中はすべてのグループを開く。ふだんは開いていたグループだけを開き直す
            foreach (var node in GroupNodes(_featureTree.Nodes))
                if (query != "" || expanded.Contains(((GroupTag)node.Tag!).Name))
                    node.Expand();
            // Scrolls back to the group that was at the top before the rebuild, if it still
            // exists.
            var topNode = GroupNodes(_featureTree.Nodes).FirstOrDefault(n => ((GroupTag)n.Tag!).Name == top);
            if (topNode != null)
                _featureTree.TopNode = topNode;     // 再構築しても表示の位置を戻す
        }
        finally
        {
            _featureTree.EndUpdate();
            // Reset in finally so the tree's check handlers are never left disabled.
            _updatingTree = false;
        }
        // The summary counts cover all of the model's selected features, not only the ones shown.
        UpdateFeatureInfo();
    }

    /// <summary>グループの項目（入れ子のグループも含め、上から順に）。</summary>
    private static IEnumerable<TreeNode> GroupNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            if (node.Tag is not GroupTag)
                continue;
            yield return node;
            foreach (var child in GroupNodes(node.Nodes))
                yield return child;
        }
    }

    /// <summary>グループの下にある特徴量の項目（入れ子のグループの中も含める）。</summary>
    private static IEnumerable<TreeNode> FeatureNodesUnder(TreeNode group)
    {
        // Depth-first walk that yields only feature nodes and looks inside nested groups.
        foreach (TreeNode node in group.Nodes)
        {
            if (node.Tag is string)
                yield return node;
            else
                foreach (var child in FeatureNodesUnder(node))
                    yield return child;
        }
    }

    /// <summary>
    /// Builds node text from the name, the label, a categorical marker, any deprecation note, and
    /// why the column cannot be used, separated by ideographic spaces.
    /// </summary>
    private string FeatureText(string feature, bool available)
    {
        string text = feature;
        if (_featureLabels.TryGetValue(feature, out string? label) && label != "")
            text += "\u3000" + label;
        if (_featureSet.Categorical.Contains(feature))
            text += "\u3000［カテゴリ］";
        string? note = FeatureDeprecation.Note(feature);
        if (note != null && note.Length > 0)
            text += "\u3000" + note;
        // A column that is in the data, or that is not a feature candidate, is a result or
        // identifier column. A candidate absent from the data is reported as missing from the
        // training data.
        if (!available)
            text += _availableColumns.Contains(feature) || !FeatureCalculator.IsFeatureCandidate(feature)
                ? "\u3000（結果・識別子の列。使用できない）"
                : "\u3000（学習データに無い）";
        return text;
    }

    /// <summary>
    /// Only the last path segment is shown, because the tree itself shows the nesting.
    /// </summary>
    private static string GroupLabel(string name) =>
        name == Stage1GroupName ? "stage1（1段目の出力）" : GroupPath.Leaf(name);

    /// <summary>グループの表示（選択数 / 数）とチェック状態を、選択中の特徴量に合わせて更新する。</summary>
    private void RefreshGroupNodes()
    {
        var model = SelectedModel;
        if (model == null)
            return;
        var groups = TreeGroups(model);
        var selected = SelectedFeatures(model).ToHashSet();
        // Keeps the caller's flag and restores it afterwards, because this runs both during
        // rebuilds, when the flag is already set, and after user checks.
        bool updating = _updatingTree;
        _updatingTree = true;
        try
        {
            foreach (var node in GroupNodes(_featureTree.Nodes))
            {
                string name = ((GroupTag)node.Tag!).Name;
                var features = groups.Where(g => GroupPath.IsSelfOrUnder(g.Name, name)).SelectMany(g => g.Features).ToList();
                string text = $"{GroupLabel(name)}（{features.Count(selected.Contains)} / {features.Count}）";
                if (node.Text != text)
                    node.Text = text;
                // A group is checked only when it has at least one visible, usable feature and
                // every such feature is selected. Unusable features do not hold the check back.
                var availableFeatures = FeatureNodesUnder(node).Select(n => (string)n.Tag!).Where(IsAvailable).ToList();
                bool chk = availableFeatures.Count > 0 && availableFeatures.All(selected.Contains);
                // Writes Checked only when it changed since the last write, which avoids redundant
                // check events on the node.
                if (!_groupChecked.TryGetValue(node, out bool was) || was != chk)
                {
                    node.Checked = chk;      // 使用できない項目しかないグループはチェックを入れない
                    _groupChecked[node] = chk;
                }
            }
        }
        finally
        {
            _updatingTree = updating;
        }
    }

    /// <summary>
    /// Blocks only the check of an unusable column. Unchecking stays allowed so such columns can be
    /// removed.
    /// </summary>
    private void FeatureTree_BeforeCheck(object? sender, TreeViewCancelEventArgs e)
    {
        if (_updatingTree)
            return;
        if (e.Node!.Tag is string feature && !e.Node.Checked && !IsAvailable(feature))
            e.Cancel = true;        // 学習データにはない列は入れられない（外すことはできる）
    }

    /// <summary>
    /// Applies one user check to the feature set, then updates the counts, the summary and the
    /// draft.
    /// </summary>
    private void FeatureTree_AfterCheck(object? sender, TreeViewEventArgs e)
    {
        if (_updatingTree || SelectedModel == null)
            return;
        // Checking child nodes in code raises AfterCheck again. The flag makes those nested calls
        // return at once.
        _updatingTree = true;     // 子の項目を変えたときの AfterCheck を止める
        try
        {
            if (e.Node!.Tag is GroupTag)
            {
                bool chk = e.Node.Checked;
                var selected = SelectedFeatures(SelectedModel).ToHashSet();
                // A group check applies only to the feature nodes visible under it, so during a
                // search it affects only the matches.
                foreach (var node in FeatureNodesUnder(e.Node))
                {
                    string feature = (string)node.Tag!;
                    // Checking a group skips unusable columns, but unchecking it removes them as
                    // well.
                    if (chk && !IsAvailable(feature))
                        continue;       // 学習データにはない列は含めない
                    // Only features whose state actually changes are touched, which keeps the
                    // set's order for the others.
                    if (selected.Contains(feature) != chk)
                    {
                        node.Checked = chk;
                        SetSelected(feature, chk);
                    }
                }
            }
            else
            {
                SetSelected((string)e.Node!.Tag!, e.Node.Checked);
            }
            // Group checks and counts can change after any single-feature toggle, including for
            // parent groups.
            RefreshGroupNodes();
        }
        finally
        {
            _updatingTree = false;
        }
        UpdateFeatureInfo();
        SaveDraft();
    }

    /// <summary>
    /// SelectedModel is non-null here because AfterCheck, the only caller, returns early when no
    /// model is selected.
    /// </summary>
    private void SetSelected(string feature, bool on) => _featureSet.Select(SelectedModel!.Name, feature, on);

    /// <summary>
    /// Shows the selected model's feature and categorical counts, how many chosen features cannot
    /// be used, and a note when there is no training data to check against.
    /// </summary>
    private void UpdateFeatureInfo()
    {
        var model = SelectedModel;
        if (model == null)
            return;
        var selected = SelectedFeatures(model);
        int unusable = selected.Count(f => !IsAvailable(f));
        _featureInfo.Text = $"{model.DisplayName}（{model.TargetDescription}）: 特徴量 {selected.Count:0}" +
            $"・カテゴリ {selected.Count(_featureSet.Categorical.Contains)}" +
            (unusable > 0 ? $"・使用できない特徴量 {unusable}（学習データに無いか結果の列。除外してください）" : "") +
            (_availableColumns.Count == 0 ? "　※学習データがまだ無いので、あるかどうか確かめていません" : "");
    }

    /// <summary>指定した行のチェックを切り替える（チェック欄のクリックとスペースキーから呼ぶ）。</summary>
    private void ToggleModelCheck(int index)
    {
        // Opens the guard just long enough for this one change to pass the ItemCheck handler.
        // finally closes it even if setting the check throws.
        _allowModelCheck = true;
        try { _modelList.SetItemChecked(index, !_modelList.GetItemChecked(index)); }
        finally { _allowModelCheck = false; }
    }

    /// <summary>選択中のモデルの特徴量を、チェックしたほかのモデルへコピーする（[ほかのモデルにコピー]）。</summary>
    private void CopyFeaturesToOtherModels()
    {
        // Copies from the selected model only; nothing happens when no model is selected.
        var from = SelectedModel;
        if (from == null)
            return;
        // Dialog row i refers to others[i], so the checked indexes map straight back to models.
        var others = ModelDefinition.All.Where(m => m != from).ToList();
        using var dialog = new Form
        {
            Text = "ほかのモデルにコピー",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10),
        };
        AppIcon.Apply(dialog);
        var list = new CheckedListBox
        {
            CheckOnClick = true,
            IntegralHeight = false,
            Width = LogicalToDeviceUnits(320),
            Height = LogicalToDeviceUnits(150),
        };
        foreach (var model in others)
            list.Items.Add($"{model.DisplayName}（{model.Name}）: いま {SelectedFeatures(model).Count} 項目");
        var copy = new Button { Text = "コピー", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(copy);
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            UseMnemonic = false,
            MaximumSize = new Size(LogicalToDeviceUnits(320), 0),
            Text = $"{from.DisplayName}の特徴量（{SelectedFeatures(from).Count} 項目）を、チェックしたモデルの特徴量に置き換えます。" +
                "1段目のモデル（逃げ・先行）へは、1段目の出力を除外してコピーします。",
        });
        layout.Controls.Add(list);
        layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = copy;
        dialog.CancelButton = cancel;
        // Cancelling or ticking nothing leaves the set unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK || list.CheckedIndices.Count == 0)
            return;
        var targets = list.CheckedIndices.Cast<int>().Select(i => others[i]).ToList();
        // The tree is not redrawn, because it shows the source model, whose features do not
        // change.
        foreach (var model in targets)
            _featureSet.CopyFeatures(from.Name, model.Name);
        SaveDraft();
        _main.SetStatus(from.DisplayName + "の特徴量を " + string.Join("・", targets.Select(t => t.DisplayName)) + " にコピーしました");
    }

    /// <summary>
    /// Names of the models ticked for training, in ModelDefinition order.
    /// </summary>
    private List<string> CheckedModels() =>
        _modelList.CheckedIndices.Cast<int>().Select(i => ModelDefinition.All[i].Name).ToList();

    /// <summary>列をカテゴリ変数にする/しないを、すべてのモデルで切り替える。</summary>
    private void SetCategorical(IReadOnlyList<string> features, bool on)
    {
        // The categorical flag is per column for the whole set, so it changes every model. Zero
        // changes means nothing is saved or redrawn.
        int changed = _featureSet.SetCategorical(features, on);
        if (changed == 0)
            return;
        SaveDraft();
        ShowFeatureTree();
        _main.SetStatus($"{changed} 個の特徴量を" + (on ? "カテゴリ変数にしました" : "カテゴリ変数から除外しました") +
            "（すべてのモデルで有効です）");
    }

    /// <summary>カテゴリ変数の項目をメニューに足す（1段目の出力は除く）。</summary>
    private void AddCategoricalItems(ContextMenuStrip menu, IReadOnlyList<string> features, string prefix)
    {
        // Stage-1 outputs never get categorical items. "Make categorical" appears when any
        // candidate is unmarked and "remove" when any is marked. With 5 candidates and 2 marked,
        // both items appear.
        var candidates = features.Where(f => !ModelDefinition.Stage1Columns.Contains(f)).ToList();
        int marked = candidates.Count(_featureSet.Categorical.Contains);
        if (marked < candidates.Count)
            menu.Items.Add(prefix + "カテゴリ変数にする", null, (_, _) => SetCategorical(candidates, true));
        if (marked > 0)
            menu.Items.Add(prefix + "カテゴリ変数から除外", null, (_, _) => SetCategorical(candidates, false));
    }

    /// <summary>
    /// Includes the ancestors of every stored group, even ancestors that are not stored themselves.
    /// A lone group "a/b" yields "a/b" and "a".
    /// </summary>
    private List<string> AllGroupPaths() => _featureSet.Groups
        .SelectMany(g => GroupPath.SelfAndAncestors(g.Name)).Distinct().ToList();

    /// <summary>
    /// Returns an error message, or null when the name is acceptable. TextPrompt shows the message
    /// while the user types.
    /// </summary>
    private string? ValidateGroupName(string leaf, string? parent, string? current = null)
    {
        if (leaf.Trim() == "")
            return "名前を入力してください";
        // "/" separates path levels, so allowing it in a leaf would silently create nesting.
        if (leaf.Contains('/'))
            return "「/」は使用できません（入れ子は、グループの右クリックで作成・移動する）";
        // The reserved names clash only at the top level, where the synthetic groups live.
        if (parent == null && (leaf == Stage1GroupName || leaf == OtherGroupName))
            return "その名前は使用できません";
        string path = GroupPath.Combine(parent, leaf);
        // current lets a rename keep its own path without reporting a duplicate of itself.
        return path != current && AllGroupPaths().Contains(path) ? "同じ名前のグループがあります" : null;
    }

    /// <summary>新しいグループを作る（パスを返す。中止は null）。</summary>
    private string? AddGroup(string? parent = null)
    {
        string title = parent == null ? "新しいグループ" : "「" + parent + "」の中に新しいグループ";
        // Returns the leaf name, or null when the user cancels.
        string? leaf = TextPrompt.Show(this, title, "グループの名前", "",
            n => ValidateGroupName(n, parent));
        if (leaf == null)
            return null;
        string path = GroupPath.Combine(parent, leaf);
        _featureSet.AddGroup(path);
        SaveDraft();
        ShowFeatureTree();
        return path;
    }

    /// <summary>
    /// Renaming changes only the last path segment. The parent stays the same, and moving is a
    /// separate action.
    /// </summary>
    private void RenameGroup(string path)
    {
        string? parent = GroupPath.Parent(path);
        string? leaf = TextPrompt.Show(this, "グループの名前を変更", "グループの名前", GroupPath.Leaf(path),
            n => ValidateGroupName(n, parent, path));
        if (leaf == null)
            return;
        string renamed = GroupPath.Combine(parent, leaf);
        // Confirming the same name changes nothing.
        if (renamed == path)
            return;
        _featureSet.RenameGroup(path, renamed);
        SaveDraft();
        ShowFeatureTree();
    }

    /// <summary>ほかのグループの中へ移動する（parent は移動先のパス。null はいちばん上）。</summary>
    private void MoveGroup(string path, string? parent)
    {
        string renamed = GroupPath.Combine(parent, GroupPath.Leaf(path));
        if (renamed == path)
            return;
        // Refuses when the target path already exists, including paths that exist only as
        // ancestors.
        if (AllGroupPaths().Contains(renamed))
        {
            MessageBox.Show(this, "移動先に同じ名前のグループがあります: " + renamed, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _featureSet.MoveGroup(path, parent);
        SaveDraft();
        ShowFeatureTree();
    }

    /// <summary>
    /// Asks only when the group holds features or subgroups. An empty group is deleted at once.
    /// </summary>
    private void DeleteGroup(string path)
    {
        int count = _featureSet.FeaturesUnder(path).Count;
        // Counts strict descendants, which are deleted along with the group.
        int children = AllGroupPaths().Count(p => GroupPath.IsUnder(p, path));
        if (count > 0 || children > 0)
        {
            if (MessageBox.Show(this,
                    $"グループ「{path}」を削除しますか？" +
                    (children > 0 ? $"\n中の {children} 個のグループも削除します。" : "") +
                    $"\n中の {count} 個の特徴量は「{OtherGroupName}」になります（モデルの特徴量からは除外しません）。",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
        }
        _featureSet.DeleteGroup(path);
        SaveDraft();
        ShowFeatureTree();
    }

    /// <summary>選択項目を移す。target がグループのパス（なければ作る）、OtherGroupName = どのグループにも属さない。</summary>
    private void MoveFeatures(IReadOnlyList<string> features, string target)
    {
        if (features.Count == 0)
            return;
        if (target != OtherGroupName && _featureSet.Groups.All(g => g.Name != target))
            _featureSet.AddGroup(target);
        _featureSet.MoveToGroup(features, target == OtherGroupName ? null : target);
        SaveDraft();
        ShowFeatureTree();
    }

    /// <summary>項目をグループへ移すメニュー。within を指定すると、その階層の中だけに絞る。</summary>
    private ToolStripMenuItem MoveMenu(string text, Func<IReadOnlyList<string>> features, string exclude, string? within = null)
    {
        var menu = new ToolStripMenuItem(text);
        foreach (string path in AllGroupPaths().Where(p => p != exclude && (within == null || GroupPath.IsUnder(p, within))))
            menu.DropDownItems.Add(within == null ? path : path[(within.Length + 1)..],
                null, (_, _) => MoveFeatures(features(), path));
        if (menu.DropDownItems.Count > 0)
            menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(within == null ? "新しいグループ..." : "「" + within + "」の中に新しいグループ...",
            null, (_, _) =>
            {
                // The features are read before the name prompt opens, so the list moved is the one
                // that was current when the item was clicked.
                var current = features();
                string? path = AddGroup(within);
                if (path != null)
                    MoveFeatures(current, path);
            });
        // The "no group" target is offered only at the top level and never to features already
        // there.
        if (within == null && exclude != OtherGroupName)
            menu.DropDownItems.Add(OtherGroupName, null, (_, _) => MoveFeatures(features(), OtherGroupName));
        return menu;
    }

    /// <summary>グループを別のグループの中へ移すメニュー（自分自身とその下、もとの親への移動はしない）。</summary>
    private ToolStripMenuItem MoveGroupMenu(string path)
    {
        var menu = new ToolStripMenuItem("ほかのグループの中へ移動");
        string? parent = GroupPath.Parent(path);
        foreach (string p in AllGroupPaths().Where(p => !GroupPath.IsSelfOrUnder(p, path) && p != parent))
            menu.DropDownItems.Add(p, null, (_, _) => MoveGroup(path, p));
        if (parent != null)
        {
            if (menu.DropDownItems.Count > 0)
                menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("いちばん上へ", null, (_, _) => MoveGroup(path, null));
        }
        // Disabled when no move is possible, for example for a lone top-level group.
        menu.Enabled = menu.DropDownItems.Count > 0;
        return menu;
    }

    /// <summary>
    /// Builds a context menu for the right-clicked node. Editable groups get rename, delete, move
    /// and create items; feature nodes get move and categorical items.
    /// </summary>
    private void FeatureTree_NodeMouseClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
            return;
        _featureTree.SelectedNode = e.Node;     // 右クリックした項目を選択する（チェックは変えない）

        var menu = new ContextMenuStrip();
        if (e.Node!.Tag is GroupTag group)
        {
            // Visible features only, so during a search the menu acts on the matches alone.
            var features = FeatureNodesUnder(e.Node).Select(n => (string)n.Tag!).ToList();     // 見えている項目（検索中は一致したもの）
            if (group.IsEditable)
            {
                menu.Items.Add("名前を変更...", null, (_, _) => RenameGroup(group.Name));
                menu.Items.Add("グループを削除", null, (_, _) => DeleteGroup(group.Name));
                menu.Items.Add(MoveGroupMenu(group.Name));
                menu.Items.Add("この中に新しいグループ...", null, (_, _) => AddGroup(group.Name));
                menu.Items.Add(new ToolStripSeparator());
            }
            // The stage1 group gets no move or categorical items, since its contents are fixed
            // outputs.
            if (group.Name != Stage1GroupName && features.Count > 0)
            {
                menu.Items.Add(MoveMenu($"見えている {features.Count} 個を移動", () => features, group.Name));
                if (group.IsEditable)
                    menu.Items.Add(MoveMenu($"見えている {features.Count} 個を同じ階層以下のグループに移動",
                        () => features, group.Name, group.Name));
            }
            if (group.Name != Stage1GroupName && features.Count > 0)
            {
                menu.Items.Add(new ToolStripSeparator());
                AddCategoricalItems(menu, features, $"見えている {features.Count} 個を");
            }
            menu.Items.Add("新しいグループ...", null, (_, _) => AddGroup());
        }
        else if (e.Node.Tag is string feature && !ModelDefinition.Stage1Columns.Contains(feature))
        {
            // A feature node's parent is always a group node, because features are only added
            // under groups.
            string from = ((GroupTag)e.Node.Parent!.Tag!).Name;
            menu.Items.Add(MoveMenu("グループへ移動", () => [feature], from));
            // Builds a GroupTag just to reuse the IsEditable rule on the parent group's path.
            if (new GroupTag(from).IsEditable)
                menu.Items.Add(MoveMenu("同じ階層以下のグループへ移動", () => [feature], from, from));
            menu.Items.Add(new ToolStripSeparator());
            AddCategoricalItems(menu, [feature], "");
        }
        if (menu.Items.Count == 0)
        {
            menu.Dispose();
            return;
        }
        // Disposal is posted to run after the close completes, so the menu is not destroyed while
        // it is still closing or dispatching a click.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);     // 閉じたあとで破棄する
        menu.Show(_featureTree, e.Location);
    }

    // ===== 特徴量の入れ替え（ドラッグで動かす）=====

    private void FeatureTree_ItemDrag(object? sender, ItemDragEventArgs e)
    {
        // 1段目の出力以外の項目と、編集できるグループだけを動かす
        if ((e.Item as TreeNode)?.Tag is string feature && !ModelDefinition.Stage1Columns.Contains(feature)
            || (e.Item as TreeNode)?.Tag is GroupTag { IsEditable: true })
            DoDragDrop(e.Item!, DragDropEffects.Move);
    }

    /// <summary>ドロップ先のグループ（移せないときは null）。</summary>
    private string? DropTarget(DragEventArgs e)
    {
        // Works out where a drop would land, or returns null when the drop is not allowed.
        if (e.Data?.GetData(typeof(TreeNode)) is not TreeNode dragged)
            return null;
        var node = _featureTree.GetNodeAt(_featureTree.PointToClient(new Point(e.X, e.Y)));
        // Dropping onto a feature node counts as dropping onto that feature's group.
        var target = (node?.Tag as GroupTag) ?? (node?.Parent?.Tag as GroupTag);    // 項目の上に当たったときは、その項目の属するグループ
        // The stage1 group never accepts drops.
        if (target == null || target.Name == Stage1GroupName)
            return null;
        // A group may drop only onto an editable group that is neither itself, a descendant, nor
        // its current parent. A feature may drop onto any other group, including "other". For
        // example, "a" onto "a/b" is refused, "a/b" onto "a" is refused, and "a/b" onto "c" is
        // accepted.
        return dragged.Tag switch
        {
            GroupTag g => target.IsEditable && !GroupPath.IsSelfOrUnder(target.Name, g.Name) &&
                GroupPath.Parent(g.Name) != target.Name ? target.Name : null,   // 自分の中へ入れない・もとの親へは戻さない
            string => target.Name,
            _ => null,
        };
    }

    /// <summary>
    /// Uses the same rule as the drop, so the cursor shows "move" exactly where a drop would take
    /// effect.
    /// </summary>
    private void FeatureTree_DragOver(object? sender, DragEventArgs e) =>
        e.Effect = DropTarget(e) != null ? DragDropEffects.Move : DragDropEffects.None;

    private void FeatureTree_DragDrop(object? sender, DragEventArgs e)
    {
        string? target = DropTarget(e);
        if (target == null)
            return;
        var dragged = (TreeNode)e.Data!.GetData(typeof(TreeNode))!;
        if (dragged.Tag is GroupTag group)
        {
            MoveGroup(group.Name, target);
            return;
        }
        // A feature dropped back onto its own group is a no-op.
        if (((GroupTag)dragged.Parent!.Tag!).Name == target)
            return;
        MoveFeatures([(string)dragged.Tag!], target);
    }

    // ===== 世代 =====

    private static readonly GridColumn[] GenerationColumns =
    [
        new("使用", new ColWidth(4), AlignCenter),
        new("世代", new ColWidth(16), AlignCenter),
        new("作成日時", new ColWidth(18), AlignCenter),
        new("特徴量セット", new ColWidth(18), AlignLeft),
        new("メイン AUC 芝", new ColWidth(12), AlignRight),
        new("メイン AUC ダ", new ColWidth(12), AlignRight),
        new("ランキング NDCG@3 芝", new ColWidth(18), AlignRight),
        new("ランキング NDCG@3 ダ", new ColWidth(18), AlignRight),
        new("廃止予定", new ColWidth(8), AlignRight),
        new("メモ", ColWidth.Full(30), AlignLeft),
    ];

    /// <summary>
    /// Column order must match the col switch in MetricText.
    /// </summary>
    private static readonly GridColumn[] MetricColumns =
    [
        new("モデル", new ColWidth(16), AlignLeft),
        new("トラック", ColWidth.Full(3), AlignCenter),
        new("AUC", new ColWidth(8), AlignRight),
        new("logloss", new ColWidth(8), AlignRight),
        new("Brier", new ColWidth(8), AlignRight),
        new("NDCG@1", new ColWidth(8), AlignRight),
        new("NDCG@3", new ColWidth(8), AlignRight),
        new("NDCG@5", new ColWidth(8), AlignRight),
        new("1位が1着", new ColWidth(9), AlignRight),
        new("3位までに1着", new ColWidth(12), AlignRight),
    ];

    /// <summary>
    /// Builds the generations page: a toolbar, the generation grid on top and the selected
    /// generation's metrics underneath.
    /// </summary>
    private TabPage BuildGenerationsPage()
    {
        GridColumns.Apply(_generationGrid, GenerationColumns);
        GridColumns.Apply(_metricGrid, MetricColumns);
        _generationGrid.DrawCell += GenerationGrid_DrawCell;
        _metricGrid.DrawCell += MetricGrid_DrawCell;
        // Every change of selection refreshes the metrics and the button states.
        _generationGrid.SelectCell += (_, _) => ShowMetrics();
        _generationGrid.CellDoubleClicked += (col, _) =>
        {
            // Double-clicking the memo column (the last one) edits the memo; any other column
            // makes that generation the one in use.
            if (col == GenerationColumns.Length - 1)
                EditSelectedNote();
            else
                UseSelectedGeneration();
        };
        _editNote.Click += (_, _) => EditSelectedNote();
        _use.Click += (_, _) => UseSelectedGeneration();
        _toFeatures.Click += (_, _) =>
        {
            var generation = SelectedGeneration;
            if (generation == null)
                return;
            LoadFeatureSetFrom(generation, confirm: true);
            // Puts the combo on the same generation, adding 1 for the draft entry at index 0, then
            // switches to the features page.
            _featureSource.SelectedIndex = _generations.IndexOf(generation) + (_hasDraft ? 1 : 0);
            _tabs.SelectedIndex = 1;
        };
        _openFolder.Click += (_, _) =>
        {
            var generation = SelectedGeneration;
            if (generation != null)
                Process.Start(new ProcessStartInfo(generation.Dir) { UseShellExecute = true });
        };
        _delete.Click += (_, _) => DeleteSelectedGeneration();
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        toolbar.Controls.Add(_use);
        toolbar.Controls.Add(_toFeatures);
        toolbar.Controls.Add(_editNote);
        toolbar.Controls.Add(_openFolder);
        toolbar.Controls.Add(_delete);
        toolbar.Controls.Add(_generationStatus);
        // 上は世代・下は選んだ世代の成績（トラックごとに 1 行）
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(_generationGrid);
        split.Panel2.Controls.Add(_metricGrid);
        var page = new TabPage("世代") { Controls = { split, toolbar } };
        // 上は既定の高さにして残りを成績に渡す
        page.Layout += (_, _) =>
        {
            int desired = LogicalToDeviceUnits(300);
            if (split.Height > desired + split.Panel2MinSize && split.SplitterDistance != desired)
                split.SplitterDistance = desired;
        };
        return page;
    }

    /// <summary>
    /// Grid row r refers to _generations[r - 1]. The header row, or a row past the end, gives null.
    /// </summary>
    private ModelGeneration? SelectedGeneration =>
        _generationGrid.CurrentRow >= 1 && _generationGrid.CurrentRow - 1 < _generations.Count
            ? _generations[_generationGrid.CurrentRow - 1] : null;

    private void ReloadGenerations()
    {
        // Remembers the selected generation by folder, so the same generation stays selected after
        // reloading.
        string? selected = SelectedGeneration?.Dir;
        _generations = _service.GetGenerations();
        _generationGrid.RowCount = _generations.Count + 1;
        int at = _generations.FindIndex(g => g.Dir == selected);
        // If the previous selection is gone, the generation in use is selected instead. If there
        // is none, no row is selected.
        if (at < 0)
            at = _generations.FindIndex(g => g.IsCurrent);
        if (at >= 0)
            _generationGrid.SelectAt(0, at + 1);
        _generationGrid.Invalidate();
        // The combo is rebuilt because its entries mirror _generations; this also resets it to its
        // first entry.
        FillFeatureSources();
        var current = _generations.FirstOrDefault(g => g.IsCurrent);
        _generationStatus.Text = current == null ? "予測に使用するモデルがありません" : "予測に使用中の世代: " + current.Label;
        ShowMetrics();
    }

    /// <summary>選んだ世代の成績を表示し、ボタンの有効・無効を切り替える。</summary>
    private void ShowMetrics()
    {
        // Buttons follow the selection. "Use" needs a generation not already in use. Delete also
        // excludes bundled generations. Memo editing needs a non-bundled generation with a job
        // record.
        var generation = SelectedGeneration;
        _metricRows = generation != null ? MetricRowsOf(generation) : [];
        _metricGrid.RowCount = _metricRows.Count + 1;
        _metricGrid.Invalidate();
        _use.Enabled = generation != null && !generation.IsCurrent;
        _delete.Enabled = generation != null && !generation.IsCurrent && !generation.IsBundled;
        _editNote.Enabled = generation is { IsBundled: false, Job: not null };
    }

    /// <summary>
    /// Switches prediction to the selected generation, then reloads so the "in use" markers and
    /// buttons update.
    /// </summary>
    private void UseSelectedGeneration()
    {
        var generation = SelectedGeneration;
        if (generation == null || generation.IsCurrent)
            return;
        _service.UseGeneration(generation.Name);
        ReloadGenerations();
        _main.SetStatus("予測に使用する世代を " + generation.Label +
            " にしました（表示中の出馬表は、もう一度開くと新しい世代で予測します）");
    }

    /// <summary>メモの編集（同梱の世代と、学習の記録がない世代は編集できない）。</summary>
    private void EditSelectedNote()
    {
        // Bundled generations, and those without a job record, have nowhere to keep a memo, so
        // editing them is skipped.
        var generation = SelectedGeneration;
        if (generation == null || generation.IsBundled || generation.Job == null)
            return;
        string? note = TextPrompt.Show(this, "メモの編集", "世代 " + generation.Label + " のメモ",
            generation.Note, null, width: 640);
        // A cancelled prompt or unchanged text saves nothing.
        if (note == null || note == generation.Note)
            return;
        try
        {
            _service.UpdateGenerationNote(generation, note);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Text.Json.JsonException)
        {
            MessageBox.Show(this, "メモを保存できませんでした。\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ReloadGenerations();
    }

    /// <summary>
    /// The generation in use and bundled generations cannot be deleted. Everything else asks first,
    /// because deletion cannot be undone.
    /// </summary>
    private void DeleteSelectedGeneration()
    {
        var generation = SelectedGeneration;
        if (generation == null || generation.IsCurrent || generation.IsBundled)
            return;
        if (MessageBox.Show(this,
            $"世代 {generation.Name} を削除しますか？\n{generation.Dir}\n（復元できません）",
            Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        try
        {
            _service.DeleteGeneration(generation.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(this, "削除できませんでした。\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Reloads even after a failure, so the list matches what is on disk.
        ReloadGenerations();
    }

    /// <summary>
    /// Null, NaN and infinite values give an empty cell instead of text such as "NaN".
    /// </summary>
    private static string Metric(double? v, int digits) =>
        v is { } d && double.IsFinite(d) ? PyMath.Format(d, digits) : "";

    /// <summary>
    /// Column numbers follow GenerationColumns. The Excel export calls this too, so screen and file
    /// always agree.
    /// </summary>
    private static string GenerationText(ModelGeneration g, int col) => col switch
    {
        0 => g.IsCurrent ? "●" : "",
        1 => g.Label,
        2 => g.Created?.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture) ?? "",
        3 => g.FeatureSetName,
        4 => Metric(g.Metric("fukusho", "shiba", "auc"), 4),
        5 => Metric(g.Metric("fukusho", "dirt", "auc"), 4),
        6 => Metric(g.Metric("fukusho_ranking", "shiba", "ndcg@3"), 4),
        7 => Metric(g.Metric("fukusho_ranking", "dirt", "ndcg@3"), 4),
        8 => g.DeprecatedFeatures.Count > 0 ? g.DeprecatedFeatures.Count.ToString(CultureInfo.InvariantCulture) : "",
        _ => g.Note,
    };

    /// <summary>
    /// Draws the generation grid. Row 0 is the header, and rows past the end are blank.
    /// </summary>
    private void GenerationGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_generationGrid, e, GenerationColumns);
            return;
        }
        int index = e.Row - 1;
        var generation = index < _generations.Count ? _generations[index] : null;
        string value = generation == null ? "" : GenerationText(generation, e.Col);
        var style = GridColumns.CellStyleOf(GenerationColumns, e.Col);
        // The deprecated-feature count column gets a warning colour whenever the count is above
        // zero.
        if (e.Col == 8 && generation is { DeprecatedFeatures.Count: > 0 })
            CellColors.PaintWarning(ref style);
        _generationGrid.PaintCell(e, value, style);
    }

    private void MetricGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_metricGrid, e, MetricColumns);
            return;
        }
        int index = e.Row - 1;
        string value = index < _metricRows.Count ? MetricText(_metricRows[index], e.Col) : "";
        _metricGrid.PaintCell(e, value, GridColumns.CellStyleOf(MetricColumns, e.Col));
    }

    /// <summary>
    /// Keys missing from the metric dictionary give empty cells. The two accuracy ratios are shown
    /// as percentages with one decimal, so 0.2849 becomes 28.5%.
    /// </summary>
    private static string MetricText((ModelDefinition Model, string Track, Dictionary<string, double> M) row, int col)
    {
        var (model, track, metrics) = row;
        double? V(string key) => metrics.TryGetValue(key, out double value) ? value : null;
        return col switch
        {
            0 => model.DisplayName,
            1 => track == "shiba" ? "芝" : "ダート",
            2 => Metric(V("auc"), 4),
            3 => Metric(V("logloss"), 4),
            4 => Metric(V("brier"), 4),
            5 => Metric(V("ndcg@1"), 4),
            6 => Metric(V("ndcg@3"), 4),
            7 => Metric(V("ndcg@5"), 4),
            8 => V("top1_accuracy") is { } a ? PyMath.Format(a * 100, 1) + "%" : "",
            _ => V("top3_accuracy") is { } b ? PyMath.Format(b * 100, 1) + "%" : "",
        };
    }

    /// <summary>選んだ世代の成績（モデル・トラックの順）。</summary>
    private static List<(ModelDefinition Model, string Track, Dictionary<string, double> M)> MetricRowsOf(ModelGeneration g)
    {
        var rows = new List<(ModelDefinition, string, Dictionary<string, double>)>();
        foreach (var model in ModelDefinition.All)
            foreach (string track in new[] { "shiba", "dirt" })
                if (g.TestMetrics.TryGetValue(model.Name, out var bytrack) && bytrack.TryGetValue(track, out var m))
                    rows.Add((model, track, m));
        return rows;
    }

    /// <summary>
    /// Writes two sheets: every generation as the grid shows it, and the metrics of every
    /// generation with the generation label put in front of each row, since a metric row does not
    /// carry its generation.
    /// </summary>
    private void ExportGenerationsExcel()
    {
        var generations = new List<IReadOnlyList<string>?>
        {
            GenerationColumns.Select(c => c.Caption).ToArray(),
        };
        generations.AddRange(_generations.Select(g => (IReadOnlyList<string>?)(
            GenerationColumns.Select((_, c) => GenerationText(g, c)).ToArray())));
        var metrics = new List<IReadOnlyList<string>?>
        {
            new[] { "世代" }.Concat(MetricColumns.Select(c => c.Caption)).ToArray(),
        };
        foreach (var g in _generations)
            foreach (var row in MetricRowsOf(g))
                metrics.Add(new[] { g.Label }.Concat(
                    Enumerable.Range(0, MetricColumns.Length).Select(c => MetricText(row, c))).ToArray());
        GridExport.Save(this, _main, excel: true, ExportTitle,
            [Text, ExportTitle], $"{ExportTitle}_{DateTime.Today:yyyyMMdd}",
            new TableExport.Table("世代の一覧", generations, 1),
            new TableExport.Table("世代の成績", metrics, 1));
    }

    /// <summary>
    /// The CSV takes the generation grid exactly as it is drawn.
    /// </summary>
    private void ExportGenerationsCsv() =>
        GridExport.Save(this, _main, excel: false, "世代の一覧",
            [Text, "世代の一覧"], $"{ExportTitle}_一覧_{DateTime.Today:yyyyMMdd}",
            ("世代の一覧", _generationGrid));

    /// <summary>
    /// Exports only the selected generation's metrics, so it needs a selection first.
    /// </summary>
    private void ExportMetricsCsv()
    {
        var generation = SelectedGeneration;
        if (generation == null)
        {
            _main.SetStatus("世代を選択してください");
            return;
        }
        GridExport.Save(this, _main, excel: false, "世代の成績",
            [Text, "世代の成績", generation.Label],
            "モデルの世代_成績_" + generation.Name,
            ("世代の成績", _metricGrid));
    }

    // ===== 学習のタブ =====

    private static TextBox ParameterBox() => new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = true,
        Font = new Font("Consolas", 9f),
    };

    /// <summary>
    /// Builds the run page: year ranges, memo and buttons, classifier and ranker settings side by
    /// side, then progress bars, the step grid and the log.
    /// </summary>
    private TabPage BuildRunPage()
    {
        _start.Click += (_, _) => StartTraining();
        // Stopping only asks the run to cancel. TrainingFinished restores the buttons when the run
        // ends.
        _stop.Click += (_, _) => _run?.Cancel();
        _defaults.Click += (_, _) => SetParameterDefaults();
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        toolbar.Controls.Add(Caption("学習の年"));
        toolbar.Controls.Add(_trainFrom);
        toolbar.Controls.Add(new Label { Text = "〜", AutoSize = true, Margin = new Padding(4, 7, 4, 0) });
        toolbar.Controls.Add(_trainTo);
        toolbar.Controls.Add(Caption("検証の年"));
        toolbar.Controls.Add(_validYear);
        toolbar.Controls.Add(Caption("テストの年"));
        toolbar.Controls.Add(_testYear);
        toolbar.Controls.Add(_pythonRounding);
        var memoBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        memoBar.Controls.Add(Caption("メモ"));
        memoBar.Controls.Add(_note);
        memoBar.Controls.Add(_start);
        memoBar.Controls.Add(_stop);
        memoBar.Controls.Add(_defaults);

        var classifierOptions = new GroupBox { Text = "分類（メイン・単勝・連対・逃げ・先行）", Dock = DockStyle.Fill, Padding = new Padding(6) };
        var classifierLine = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        classifierLine.Controls.Add(Caption("木の本数（上限）"));
        classifierLine.Controls.Add(_classifierIterations);
        classifierLine.Controls.Add(Caption("早期打ち切り"));
        classifierLine.Controls.Add(_classifierEarlyStopping);
        classifierLine.Controls.Add(new Label { Text = "回（0 で打ち切らない）", AutoSize = true, Margin = new Padding(4, 7, 0, 0) });
        classifierOptions.Controls.Add(_classifierParameters);
        classifierOptions.Controls.Add(classifierLine);

        var rankerOptions = new GroupBox { Text = "ランキング", Dock = DockStyle.Fill, Padding = new Padding(6) };
        var rankerLine = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        rankerLine.Controls.Add(Caption("木の本数（上限）"));
        rankerLine.Controls.Add(_rankerIterations);
        rankerLine.Controls.Add(Caption("早期打ち切り"));
        rankerLine.Controls.Add(_rankerEarlyStopping);
        rankerLine.Controls.Add(new Label { Text = "回（0 で打ち切らない）", AutoSize = true, Margin = new Padding(4, 7, 0, 0) });
        rankerOptions.Controls.Add(_rankerParameters);
        rankerOptions.Controls.Add(rankerLine);

        // Two equal columns, with the classifier settings on the left and the ranker settings on
        // the right.
        var options = new TableLayoutPanel { Dock = DockStyle.Top, Height = LogicalToDeviceUnits(260), ColumnCount = 2 };
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        options.Controls.Add(classifierOptions, 0, 0);
        options.Controls.Add(rankerOptions, 1, 0);

        GridColumns.Apply(_stepGrid, StepColumns);
        _stepGrid.DrawCell += StepGrid_DrawCell;
        _elapsedTimer.Tick += (_, _) => ShowElapsed();
        Disposed += (_, _) => _elapsedTimer.Dispose();

        // FixedPanel.Panel2 keeps the log's height when the window resizes, so the step grid gets
        // the extra space.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel2 };
        split.Panel1.Controls.Add(_stepGrid);
        split.Panel1.Controls.Add(_stepCaption);
        split.Panel2.Controls.Add(_log);
        bool splitPlaced = false;
        // Places the splitter once, when the split is first tall enough, leaving 90 logical pixels
        // for the log. At 100% scale, a 600 px split gets SplitterDistance 510.
        split.Layout += (_, _) =>
        {
            if (splitPlaced || split.Height <= LogicalToDeviceUnits(120))
                return;
            splitPlaced = true;
            split.SplitterDistance = Math.Max(split.Panel1MinSize, split.Height - LogicalToDeviceUnits(90));
        };
        var runArea = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
        runArea.Controls.Add(split);
        runArea.Controls.Add(_iterBar);
        runArea.Controls.Add(_stepBar);
        runArea.Controls.Add(_runStatus);

        return new TabPage("学習") { Controls = { runArea, options, memoBar, toolbar } };
    }

    /// <summary>既定の設定を入れてから、直近の学習があればその設定を入れる。</summary>
    private void LoadRunDefaults()
    {
        SetParameterDefaults();
        // Warns when neither the training program nor a training add-on package can be found.
        _runStatus.Text = _service.IsTrainingProgramAvailable || AddonPackages.Find("training", null) != null
            ? "学習するモデル・特徴量は「特徴量」で選択します"
            : "学習のプログラムがありません（" + ModelTrainingService.TrainingProgramPath + "）";
        var last = _service.LoadLastJob();
        if (last == null)
            return;
        SetYear(_trainFrom, last.TrainFromYear);
        SetYear(_trainTo, last.TrainToYear);
        SetYear(_validYear, last.ValidYear);
        SetYear(_testYear, last.TestYear);
        _pythonRounding.Checked = last.PythonRounding;
        // The first classifier in the last job fills the classifier settings and the first ranker
        // fills the ranker settings. A job with only one kind leaves the other side at its
        // defaults.
        var classifier = last.Models.FirstOrDefault(m => !ModelDefinition.Of(m.Name).IsRanker);
        var ranker = last.Models.FirstOrDefault(m => ModelDefinition.Of(m.Name).IsRanker);
        if (classifier != null)
        {
            _classifierParameters.Text = FormatParameters(classifier.Parameters);
            // Clamped to each box's range, because setting a NumericUpDown outside it would throw.
            _classifierIterations.Value = Math.Clamp(classifier.Iterations, 1, 100000);
            _classifierEarlyStopping.Value = Math.Clamp(classifier.EarlyStoppingRounds, 0, 10000);
        }
        if (ranker != null)
        {
            _rankerParameters.Text = FormatParameters(ranker.Parameters);
            _rankerIterations.Value = Math.Clamp(ranker.Iterations, 1, 100000);
            _rankerEarlyStopping.Value = Math.Clamp(ranker.EarlyStoppingRounds, 0, 10000);
        }
    }

    /// <summary>
    /// Years outside the box's range are ignored and the current value stays.
    /// </summary>
    private static void SetYear(NumericUpDown box, int year)
    {
        if (year >= box.Minimum && year <= box.Maximum)
            box.Value = year;
    }

    private void SetParameterDefaults()
    {
        // Fills both parameter boxes and the tree-count and early-stopping fields with fixed
        // defaults.
        _classifierParameters.Text = FormatParameters(DefaultParameters.Classifier());
        _rankerParameters.Text = FormatParameters(DefaultParameters.Ranker());
        _classifierIterations.Value = 1678;
        _classifierEarlyStopping.Value = 0;     // 分類は早期打ち切りなし（ランキングだけ 100）
        _rankerIterations.Value = 3000;
        _rankerEarlyStopping.Value = 100;
    }

    /// <summary>
    /// Uses CRLF because a multi-line TextBox shows line breaks only as "\r\n".
    /// </summary>
    private static string FormatParameters(Dictionary<string, string> parameters) =>
        string.Join("\r\n", parameters.Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>一行に 1「key=value」。# で始まる行と空行は飛ばす。書式が違う行は errors に入る。</summary>
    private static Dictionary<string, string> ParseParameters(string text, string title, List<string> errors)
    {
        var parameters = new Dictionary<string, string>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line == "" || line.StartsWith('#'))
                continue;
            int at = line.IndexOf('=');
            if (at <= 0 || line[(at + 1)..].Trim() == "" || line.Contains(' '))
            {
                errors.Add($"{title}: 「{line}」は「名前=値」ではありません");
                continue;
            }
            parameters[line[..at].Trim()] = line[(at + 1)..].Trim();
        }
        // These keys are set by their own fields on the page, so they are removed here and
        // reported, not passed on.
        foreach (string key in new[] { "num_iterations", "categorical_feature", "early_stopping_round" })
            if (parameters.Remove(key))
                errors.Add($"{title}: {key} は指定できません（木の本数・カテゴリ・早期打ち切りは画面の欄で）");
        return parameters;
    }

    /// <summary>選んだ特徴量の中に廃止予定があるときに、後継へ置き換えて学習するか確かめる。false は学習を中止する。</summary>
    private bool ConfirmDeprecated(IReadOnlyList<string> models, List<string> errors)
    {
        var found = models.SelectMany(m => _featureSet.Features.GetValueOrDefault(m) ?? []).Distinct()
            .Where(FeatureDeprecation.IsDeprecated).ToList();
        if (found.Count == 0)
            return true;
        // Shows at most 10 replacements. With 12 found, the message lists 10 and adds "…ほか 2 個".
        string lines = string.Join("\n", found.Take(10).Select(f => "・" + f + " → " + FeatureDeprecation.ReplacementOf(f)))
            + (found.Count > 10 ? $"\n…ほか {found.Count - 10} 個" : "");
        var answer = MessageBox.Show(this,
            $"廃止予定の特徴量が {found.Count} 個選ばれています。\n{lines}\n\n後継の特徴量に置き換えて学習しますか？\n" +
            "（［いいえ］はこのまま学習します）",
            Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel stops training, No trains with the list unchanged, and Yes goes on to replace.
        if (answer == DialogResult.Cancel)
            return false;
        if (answer == DialogResult.No)
            return true;
        // 後継が学習データにないときは置き換えず、errors に入れる
        var missing = found.Select(FeatureDeprecation.ReplacementOf).Where(f => !IsAvailable(f)).ToList();
        if (missing.Count > 0)
        {
            errors.Add("後継の特徴量が学習データにありません（" + string.Join("・", missing.Take(3)) + " など。「学習データ」で再作成してください）");
            return true;
        }
        // Replaces the features only for the given models, then saves and redraws so the tree
        // shows the new columns.
        foreach (string model in models)
            _featureSet.ReplaceFeatures(model, FeatureDeprecation.ReplacementOf);
        SaveDraft();
        ShowFeatureTree();
        return true;
    }

    /// <summary>
    /// Applies one progress report. Unknown kinds are ignored.
    /// </summary>
    private void ShowProgress(TrainingProgress p)
    {
        switch (p.Kind)
        {
            case "step":
                // The step bar counts completed steps, so step 3 of 10 shows 2 of 10. Maximum is
                // at least 1 so a zero total is still valid.
                _stepBar.Maximum = Math.Max(1, p.Total);
                _stepBar.Value = Math.Clamp(p.Current - 1, 0, _stepBar.Maximum);
                // Each new step starts its iteration bar from zero.
                _iterBar.Value = 0;
                _runStatus.Text = $"{p.Current} / {p.Total}: {p.Text}";
                _steps?.Start(p.Current, DateTime.Now);
                ShowElapsed();
                ShowSteps();
                _stepGrid.ScrollToRow(p.Current);
                break;
            case "iter":
                _iterBar.Maximum = Math.Max(1, p.Total);
                // Clamped because a ProgressBar throws when its value is outside 0..Maximum.
                _iterBar.Value = Math.Clamp(p.Current, 0, _iterBar.Maximum);
                _steps?.Iteration(p.Current);
                _stepGrid.Invalidate();
                break;
            case "plan":
                // A plan that fails to deserialize leaves the step table as it was, and the grid
                // is resized anyway.
                if (TrainingStepJson.Deserialize<List<TrainingStepInfo>>(p.Text) is { } steps)
                    _steps?.Plan(steps, DateTime.Now);
                ShowSteps();
                break;
            case "result":
                if (TrainingStepJson.Deserialize<TrainingStepResult>(p.Text) is { } result)
                    _steps?.Result(result, DateTime.Now);
                _stepGrid.Invalidate();
                break;
        }
    }

    /// <summary>実行中の段と経過時間を表示する。</summary>
    private void ShowElapsed()
    {
        // Needs both a start time and a running step. Before the plan arrives, or after the last
        // step, the text is left alone.
        if (_steps?.StartedAt is not { } at || _steps.Running is not { } running)
            return;
        _runStatus.Text = $"{running.Number} / {_steps.Rows.Count}: {running.Info.Text}" +
            $"（経過 {FormRunProgress.Clock(DateTime.Now - at)}）";
        _stepGrid.Invalidate();
    }

    /// <summary>成績の説明。使用中の世代との差が出せるときは、どの世代との差か書く。</summary>
    private void ShowStepCaption()
    {
        string basis = _steps!.HasBaseline
            ? $"使用中との差は世代 {_steps.BaselineName} との差（±{0.001:0.000} 未満は色なし）"
            : "使用中との差は、使用中の世代が学習した世代で、学習・検証・テストの年が同じときのみ表示します";
        _stepCaption.Text = "成績はテストの年の AUC（ランキングは NDCG@3）。" + basis;
    }

    /// <summary>
    /// One header row plus one row per planned step. Zero steps leaves just the header.
    /// </summary>
    private void ShowSteps()
    {
        _stepGrid.RowCount = 1 + (_steps?.Rows.Count ?? 0);
        _stepGrid.Invalidate();
    }

    /// <summary>
    /// Draws one step cell. The running step is bold, waiting steps are dimmed, and the difference
    /// column is coloured by DiffText.
    /// </summary>
    private void StepGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_stepGrid, e, StepColumns);
            return;
        }
        var style = GridColumns.CellStyleOf(StepColumns, e.Col);
        int index = e.Row - 1;
        if (_steps == null || index >= _steps.Rows.Count)
        {
            _stepGrid.PaintCell(e, "", style);
            return;
        }
        // index is within range here, because the check above painted blank cells for missing
        // rows.
        var row = _steps.Rows[index];
        if (row.State == TrainingStepState.Running)
            style.Bold = true;
        if (row.State == TrainingStepState.Waiting)
            CellColors.PaintDim(ref style, true);     // まだ実行していないところは薄くする
        string value = e.Col switch
        {
            0 => $"{row.Number}",
            1 => row.ModelLabel,
            2 => row.TrackLabel,
            3 => row.State switch { TrainingStepState.Running => "中", TrainingStepState.Done => "済", _ => "未" },
            4 => row.Trees is { } n ? $"{n:#,0}" : "",
            5 => row.SecondsAt(DateTime.Now) is { } s ? FormRunProgress.Clock(TimeSpan.FromSeconds(s)) : "",
            6 => row.TrainRows is { } tr ? $"{tr:#,0}" : "",
            7 => row.TestRows is { } te ? $"{te:#,0}" : "",
            8 => Metric(row.Score, 4),
            9 => Metric(row.BaselineScore, 4),
            10 => row.Diff is { } d ? DiffText(d, ref style) : "",
            11 => Metric(row.Metric("logloss"), 4),
            12 => Metric(row.Metric("brier"), 4),
            13 => Metric(row.Metric("ndcg@1"), 4),
            14 => Metric(row.Metric("ndcg@5"), 4),
            15 => row.Metric("top1_accuracy") is { } a ? PyMath.Format(a * 100, 1) + "%" : "",
            _ => row.Metric("top3_accuracy") is { } b ? PyMath.Format(b * 100, 1) + "%" : "",
        };
        _stepGrid.PaintCell(e, value, style);
    }

    /// <summary>
    /// Puts the run page into a mid-training state for an image export without starting any
    /// training. It plans a loading step, then each of six models on turf and dirt, then a writing
    /// step (14 steps). Steps 2–8 get fixed results, and step 9 is shown running at iteration 1100.
    /// </summary>
    internal void ShowTrainingProgressForShot()
    {
        _tabs.SelectedIndex = 2;
        var job = new TrainingJob { TrainFromYear = 2011, TrainToYear = 2023, ValidYear = 2024, TestYear = 2025 };
        _steps = new TrainingStepTable(TrainingStepTable.BaselineOf(_generations, job));
        string[] order = ["nige", "senko", "fukusho_ranking", "fukusho", "tansho", "rentai"];
        var stepList = new List<TrainingStepInfo> { new() { Text = "学習データの読み込み" } };
        foreach (string name in order)
            foreach (var (track, trackLabel) in new[] { ("shiba", "芝"), ("dirt", "ダート") })
                stepList.Add(new TrainingStepInfo
                {
                    Text = ModelDefinition.Of(name).DisplayName + "・" + trackLabel + "を学習",
                    Model = name,
                    Track = track,
                });
        stepList.Add(new TrainingStepInfo { Text = "世代の書き込み" });

        var now = DateTime.Now;
        // The plan starts 25 minutes before now, so elapsed times look consistent with the results
        // below.
        var start = now.AddMinutes(-25);
        _steps.Plan(stepList, start);
        var shibaRows = (261236, 19470);
        var dirtRows = (291709, 21607);
        var finished = new (string Name, string Track, int Trees, double Seconds, (int, int) Rows, Dictionary<string, double> M)[]
        {
            ("nige", "shiba", 1678, 166, shibaRows, new() { ["auc"] = .8307, ["logloss"] = .191, ["brier"] = .0523 }),
            ("nige", "dirt", 1678, 187, dirtRows, new() { ["auc"] = .8362, ["logloss"] = .1797, ["brier"] = .0492 }),
            ("senko", "shiba", 1678, 167, shibaRows, new() { ["auc"] = .8018, ["logloss"] = .514, ["brier"] = .1721 }),
            ("senko", "dirt", 1678, 189, dirtRows, new() { ["auc"] = .8205, ["logloss"] = .4915, ["brier"] = .1627 }),
            ("fukusho_ranking", "shiba", 3000, 291, shibaRows,
                new() { ["ndcg@1"] = .4641, ["ndcg@3"] = .5132, ["ndcg@5"] = .6074, ["top1_accuracy"] = .2849, ["top3_accuracy"] = .5937 }),
            ("fukusho_ranking", "dirt", 3000, 327, dirtRows,
                new() { ["ndcg@1"] = .4875, ["ndcg@3"] = .528, ["ndcg@5"] = .6232, ["top1_accuracy"] = .3196, ["top3_accuracy"] = .6294 }),
            ("fukusho", "shiba", 1678, 170, shibaRows, new() { ["auc"] = .7989, ["logloss"] = .4191, ["brier"] = .1349 }),
        };
        _steps.Start(1, start);
        // Result steps start 41 seconds after the plan and follow one another, each lasting its
        // own seconds value.
        var at = start.AddSeconds(41);
        for (int i = 0; i < finished.Length; i++)
        {
            var f = finished[i];
            _steps.Start(i + 2, at);
            _steps.Result(new TrainingStepResult
            {
                Step = i + 2,
                Model = f.Name,
                Track = f.Track,
                Trees = f.Trees,
                Seconds = f.Seconds,
                TrainRows = f.Rows.Item1,
                TestRows = f.Rows.Item2,
                Test = f.M,
            }, at);
            at = at.AddSeconds(f.Seconds);
        }
        // Step number finished.Length + 2 (9) is marked running, started 112 seconds ago.
        _steps.Start(finished.Length + 2, now.AddSeconds(-112));
        _steps.Iteration(1100);
        _stepBar.Maximum = stepList.Count;
        // 8 of 14 on the step bar, matching the completed-step convention in ShowProgress.
        _stepBar.Value = finished.Length + 1;
        _iterBar.Maximum = 1678;
        _iterBar.Value = 1100;
        ShowStepCaption();
        ShowSteps();
        ShowElapsed();
        _stepGrid.ScrollToRow(finished.Length + 2);
    }

    /// <summary>使用中の成績との差（差に応じてセルに色を付ける）。</summary>
    private static string DiffText(double diff, ref CellStyle style)
    {
        CellColors.PaintScoreDiff(ref style, diff);
        return PyMath.FormatSigned(diff, 4);
    }

    private void AppendLog(string line)
    {
        // CRLF so each line shows as its own line in the multi-line log box.
        _log.AppendText(line + "\r\n");
    }

    /// <summary>学習が終わったときの後始末（成功したらログを世代のフォルダーに保存し、世代の一覧を読み直す）。</summary>
    private void TrainingFinished(bool ok)
    {
        // The timer stops first so no tick rewrites the status after the final message.
        _elapsedTimer.Stop();
        _steps?.Finish(ok, DateTime.Now);
        ShowSteps();
        string folder = _run!.OutputFolder;
        _run.Dispose();
        _run = null;
        _start.Enabled = true;
        _stop.Enabled = false;
        // On failure the step bar keeps its position, showing how far the run got.
        _stepBar.Value = ok ? _stepBar.Maximum : _stepBar.Value;
        // The log is saved into the new generation's folder only when training succeeded.
        if (ok)
            _service.SaveLog(folder, _log.Text);
        _runStatus.Text = ok
            ? "モデルの学習が完了しました: " + System.IO.Path.GetFileName(folder) + "（「世代」で成績を確認して、使用する世代に選択できます）"
            : "学習が終わりませんでした（中止か失敗。記録を確認してください）";
        AppendLog(_runStatus.Text);
        // Reloading lists the new generation, and FillFeatureSources adds it to the feature source
        // combo.
        ReloadGenerations();
    }

    /// <summary>
    /// Column order must match the col switch in StepGrid_DrawCell.
    /// </summary>
    private static readonly GridColumn[] StepColumns =
    [
        new("段", new ColWidth(4), AlignRight),
        new("モデル", new ColWidth(16), AlignLeft),
        new("トラック", ColWidth.Full(3), AlignCenter),
        new("状態", ColWidth.Full(2), AlignCenter),
        new("木", new ColWidth(7), AlignRight),
        new("時間", new ColWidth(9), AlignRight),
        new("学習の行数", new ColWidth(11), AlignRight),
        new("テストの行数", new ColWidth(12), AlignRight),
        new("成績", new ColWidth(8), AlignRight),
        new("使用中の成績", new ColWidth(12), AlignRight),
        new("使用中との差", new ColWidth(12), AlignRight),
        new("logloss", new ColWidth(8), AlignRight),
        new("Brier", new ColWidth(8), AlignRight),
        new("NDCG@1", new ColWidth(8), AlignRight),
        new("NDCG@5", new ColWidth(8), AlignRight),
        new("1位が1着", new ColWidth(9), AlignRight),
        new("3位までに1着", new ColWidth(12), AlignRight),
    ];
}
