/*
 * Implements a Windows Forms dialog that sets up a feature-selection job for one stage-2,
 * non-ranker model, runs it through ModelTrainingService, shows each trial in a grid and a log,
 * and can push the best feature list back through a callback. The constructor builds and seeds the
 * controls, and OnLoad sizes them and calls ShowLatest to reload the previous run from disk. Start
 * validates the inputs, creates and starts the job, and subscribes to its Line, Progress and
 * Exited events, each marshalled to the UI thread by OnUi. OnProgress appends trials that
 * Grid_DrawCell reads by row, and Finished ends the run. A non-null _run marks an active run,
 * which blocks Start and makes closing ask first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Dto;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 特徴量の自動選択（FeatureSelection）。
///
/// 2段目のモデルについて、特徴量の組を変えながら学習を繰り返し、各回の検証 AUC・logloss を一覧に出す。
/// 追加の基準（AUC ＋）と削除の許容（AUC −）、回数の上限・時間の上限は画面で指定する。
/// 採用した組は、確認のうえ特徴量セットに適用できる。
/// </summary>
public sealed class FormFeatureSelection : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    /// <summary>
    /// The column order must match the switch in Grid_DrawCell: indexes 0 to 8 are mapped
    /// explicitly, and the last column falls to the default branch that renders ChangedText.
    /// </summary>
    private static readonly GridColumn[] Columns =
    [
        new("#", 4, AlignRight),
        new("操作", ColWidth.Full(5), AlignCenter),
        new("変更数", 6, AlignRight),
        new("特徴量", 6, AlignRight),
        new("AUC", 8, AlignRight),
        new("logloss", 8, AlignRight),
        new("採用", ColWidth.Full(2), AlignCenter),
        new("最良AUC", 8, AlignRight),
        new("秒", 5, AlignRight),
        new("変更した項目", ColWidth.Full(60), AlignLeft),
    ];
    /// <summary>
    /// The model combo box is filled in this array's order, so _model.SelectedIndex indexes this
    /// array directly in Start and ShowLatest.
    /// </summary>
    private static readonly ModelDefinition[] Models = ModelDefinition.All.Where(m => m.Stage == 2 && !m.IsRanker).ToArray();

    private readonly FormMain _main;
    private readonly ModelTrainingService _service;
    private readonly FeatureSet _set;
    private readonly ModelGeneration _stage1Source;
    private readonly Dictionary<string, string> _parameters;
    private readonly int _iterations;
    /// <summary>
    /// Receives a model name and the new feature list; this form never writes the feature set
    /// itself and leaves that to the caller.
    /// </summary>
    private readonly Action<string, List<string>> _apply;
    /// <summary>
    /// Maps feature names to display names built from the stage-1 model names, so ChangedText can
    /// show stage-1 derived columns readably.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _labels;
    private readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    private readonly ComboBox _track = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly NumericUpDown _trainFrom = NewNumber(1986, 2100);
    private readonly NumericUpDown _trainTo = NewNumber(1986, 2100);
    private readonly NumericUpDown _validYear = NewNumber(1986, 2100);
    private readonly NumericUpDown _testYear = NewNumber(0, 2100);
    private readonly NumericUpDown _threads = NewNumber(1, 256);
    private readonly NumericUpDown _maxTrials = NewNumber(1, 100_000);
    private readonly NumericUpDown _maxMinutes = NewNumber(1, 100_000);
    private readonly NumericUpDown _removePercent = NewNumber(1, 50);
    private readonly NumericUpDown _seeds = NewNumber(1, 20);
    private readonly NumericUpDown _addBatch = NewNumber(1, 100);
    private readonly NumericUpDown _addPatience = NewNumber(1, 100);
    private readonly TextBox _addThreshold = new() { Width = 70, Text = "0.0003" };
    private readonly TextBox _removeTolerance = new() { Width = 70, Text = "0.0001" };
    private readonly CheckBox _ungrouped = new()
    {
        Text = "グループ外の列も追加の候補にする",
        AutoSize = true,
        Checked = true,
        Margin = new Padding(12, 5, 0, 0),
    };
    private readonly Button _start = new() { Text = "選択", AutoSize = true };
    private readonly Button _stop = new() { Text = "中止", AutoSize = true, Enabled = false };
    private readonly Button _applyButton = new() { Text = "採用した組を特徴量セットに適用", AutoSize = true, Enabled = false };
    private readonly Button _openFolder = new() { Text = "フォルダを開く", AutoSize = true, Enabled = false };
    private readonly Label _status = new() { AutoSize = true, UseMnemonic = false, Margin = new Padding(12, 7, 0, 0) };
    private readonly Label _summary = new() { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(6, 4, 6, 4) };
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1, RowSelect = true };
    private readonly TextBox _log = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        Font = new Font("Consolas", 9),
    };

    /// <summary>
    /// Holds one entry per trial in arrival order; grid row r shows _trials[r - 1], because row 0
    /// is the header.
    /// </summary>
    private readonly List<FeatureSelectionTrial> _trials = [];
    /// <summary>
    /// Kept after a run ends, or loaded by ShowLatest, so that applying the result and opening the
    /// output folder keep working.
    /// </summary>
    private FeatureSelectionJob? _job;
    /// <summary>
    /// Set only between a successful StartSelection and Finished; Start returns early and closing
    /// prompts while it is non-null.
    /// </summary>
    private TrainingRun? _run;

    public FormFeatureSelection(FormMain main, FeatureSet set, ModelGeneration stage1Source,
        int trainFrom, int trainTo, int validYear, int testYear,
        Dictionary<string, string> parameters, int iterations, Action<string, List<string>> apply)
    {
        _main = main;
        _service = main.Services.ModelTraining;
        _set = set;
        _stage1Source = stage1Source;
        _parameters = parameters;
        _iterations = iterations;
        _apply = apply;
        _labels = FeatureNameMap.Build(ModelDefinition.All.Where(m => m.Stage == 1).Select(m => (m.Name, m.DisplayName)));

        AppIcon.Apply(this);
        Text = "特徴量の自動選択";

        foreach (var d in Models)
        {
            _model.Items.Add(ModelLabels.Of(d.Name, d.DisplayName));
        }
        _model.SelectedIndex = Array.FindIndex(Models, m => m.IsDefault);
        _track.Items.AddRange(["芝", "ダート"]);
        // Index 1 is ダート; the index is passed to the job as the track, and UpdateSummary reads
        // track 0 as 芝.
        _track.SelectedIndex = 1;

        _trainFrom.Value = trainFrom;
        _trainTo.Value = trainTo;
        _validYear.Value = validYear;
        _testYear.Value = testYear;
        // Caps the default at 16 threads: an 8-core machine gets 8, and a 32-core machine gets 16.
        _threads.Value = Math.Min(16, Environment.ProcessorCount);
        _maxTrials.Value = 200;
        _maxMinutes.Value = 480;
        _seeds.Value = 3;
        _removePercent.Value = 10;
        _addBatch.Value = 5;
        _addPatience.Value = 6;

        GridColumns.Apply(_grid, Columns);
        // A row count of 1 leaves only the header row until trials arrive.
        _grid.RowCount = 1;
        _grid.DrawCell += Grid_DrawCell;
        _start.Click += (_, _) => Start();
        // Only requests cancellation; the buttons are reset later, when Exited fires and Finished
        // runs.
        _stop.Click += (_, _) => _run?.Cancel();
        _applyButton.Click += (_, _) => ApplyBest();
        _openFolder.Click += (_, _) =>
        {
            // The output folder may have been removed since the job was created, so it is checked
            // before it is opened in the shell.
            if (_job != null && Directory.Exists(_job.OutputFolder))
            {
                Process.Start(new ProcessStartInfo(_job.OutputFolder) { UseShellExecute = true });
            }
        };

        var flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4) };
        void Row(params Control[] c) => flow.Controls.AddRange(c);
        Row(Caption("モデル"), _model, Caption("トラック"), _track,
            Caption("1段目: " + (stage1Source?.Label ?? "（なし）")));
        Row(Caption("学習の年"), _trainFrom, Caption("〜"), _trainTo, Caption("検証の年"), _validYear, Caption("テストの年"), _testYear);
        // Forces the controls that follow onto a new line of the wrapping flow panel.
        flow.SetFlowBreak(_testYear, true);
        Row(Caption("スレッド"), _threads, Caption("1回に学習する通り（乱数の種）"), _seeds,
            Caption("回数の上限"), _maxTrials, Caption("時間の上限（分）"), _maxMinutes);
        Row(Caption("追加: AUC ＋"), _addThreshold, Caption("以上"), Caption("削除: AUC −"), _removeTolerance, Caption("以内"),
            Caption("はじめに削除する割合（%）"), _removePercent, Caption("1回に追加する数"), _addBatch,
            Caption("追加を中止する連続の不採用"), _addPatience, _ungrouped);
        flow.SetFlowBreak(_ungrouped, true);
        Row(_start, _stop, _applyButton, _openFolder, _status);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_log);
        Controls.Add(split);
        Controls.Add(_summary);
        Controls.Add(flow);
        // Places the splitter at two thirds of the height only when that lies inside both panels'
        // minimum sizes; for example, a height of 600 gives 400, used if 400 exceeds Panel1MinSize
        // and is below 600 minus Panel2MinSize, and otherwise the default distance stays.
        Load += (_, _) =>
        {
            var preferred = split.Height * 2 / 3;
            if (preferred > split.Panel1MinSize
                && preferred < split.Height - split.Panel2MinSize)
            {
                split.SplitterDistance = preferred;
            }
        };
        FormClosing += OnFormClosing;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        foreach (var c in new[]
        {
            _trainFrom, _trainTo, _validYear, _testYear, _threads, _seeds,
            _maxTrials, _maxMinutes, _removePercent, _addBatch, _addPatience,
        })
        {
            // Sizes each spinner to fit six digits, enough for the largest maximum of 100000, plus
            // room for the spin buttons.
            c.Width = TextRenderer.MeasureText("000000", c.Font).Width
                + SystemInformation.VerticalScrollBarWidth * 2;
        }
        foreach (var c in new Control[] { _model, _track, _addThreshold, _removeTolerance })
        {
            // These widths were set in logical pixels in the field initializers and are scaled to
            // the current DPI here.
            c.Width = LogicalToDeviceUnits(c.Width);
        }
        _main.FitChild(this, LogicalToDeviceUnits(1400), LogicalToDeviceUnits(900), true);
        // Runs after sizing, so a previous run's grid, log and summary are visible as soon as the
        // dialog opens.
        ShowLatest();
    }

    private static Label Caption(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(8, 7, 4, 0),
        UseMnemonic = false,
    };

    private static NumericUpDown NewNumber(int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        Margin = new Padding(0, 3, 0, 0),
    };

    /// <summary>
    /// Collects every validation problem and shows them together in one warning before anything is
    /// created. The validation year must lie outside the training range: with training years 2010
    /// to 2020, a validation year of 2015 is rejected and 2021 is accepted. The test year is not
    /// checked.
    /// </summary>
    private void Start()
    {
        if (_run != null)
        {
            return;
        }
        var model = Models[_model.SelectedIndex];
        var problems = new List<string>();
        if (_stage1Source == null)
        {
            problems.Add("1段目のモデルがありません（モデルの学習で元にする世代を読み込んでください）");
        }
        if (!TryParse(_addThreshold.Text, out var addThreshold))
        {
            problems.Add("追加の基準が数ではありません");
        }
        if (!TryParse(_removeTolerance.Text, out var removeTolerance))
        {
            problems.Add("削除の許容が数ではありません");
        }
        if (_set.FeaturesOf(model.Name).Count == 0)
        {
            problems.Add(model.DisplayName + "の特徴量がありません");
        }
        if (_trainFrom.Value > _trainTo.Value)
        {
            problems.Add("学習の開始年が終了年より後です");
        }
        if (_validYear.Value >= _trainFrom.Value && _validYear.Value <= _trainTo.Value)
        {
            problems.Add("検証の年が学習の年に含まれています");
        }
        if (problems.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", problems), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The null-forgiving operator relies on the check above, which returns before this point
        // when _stage1Source is null.
        var job = _service.CreateSelectionJob(_set, model.Name, _track.SelectedIndex, _stage1Source!,
            _parameters, _iterations, _ungrouped.Checked);
        job.TrainFromYear = (int)_trainFrom.Value;
        job.TrainToYear = (int)_trainTo.Value;
        job.ValidYear = (int)_validYear.Value;
        job.TestYear = (int)_testYear.Value;
        job.NumThreads = (int)_threads.Value;
        job.Seeds = (int)_seeds.Value;
        job.MaxTrials = (int)_maxTrials.Value;
        job.MaxMinutes = (int)_maxMinutes.Value;
        job.AddThreshold = addThreshold;
        job.RemoveTolerance = removeTolerance;
        // Converts the percent to a fraction, so 10 becomes 0.1.
        job.RemoveFraction = (double)_removePercent.Value / 100.0;
        job.AddBatch = (int)_addBatch.Value;
        job.AddPatience = (int)_addPatience.Value;

        // The job object already exists at this point, but nothing has started, so returning here
        // leaves the earlier results on screen.
        if (!_main.EnsureTrainingProgram())
        {
            MessageBox.Show(this, "学習のプログラムをダウンロードできませんでした（ステータスバーに理由）。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Only IO, Win32 and access-denied exceptions are turned into a message; any other
            // exception propagates.
            _run = _service.StartSelection(job);
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "開始できませんでした。\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The state is reset only after a successful start, so a failed start keeps the previous
        // job, grid and log intact.
        _job = job;
        _openFolder.Enabled = true;
        _trials.Clear();
        _grid.RowCount = 1;
        _grid.Invalidate();
        _log.Clear();
        _log.AppendText($"{model.DisplayName}・{_track.Text}: はじめの特徴量 {job.Features.Count}・追加の候補 {job.Candidates.Count}（{job.OutputFolder}）\r\n");
        // Every handler goes through OnUi, which posts to the form's thread with BeginInvoke, so
        // the controls are touched only on that thread.
        _run.Line += line => OnUi(() => _log.AppendText(line + "\r\n"));
        _run.Progress += p => OnUi(() => OnProgress(p));
        _run.Exited += ok => OnUi(() => Finished(ok));
        _start.Enabled = false;
        _stop.Enabled = true;
        _applyButton.Enabled = false;
        _status.Text = "動いています（学習データを読み込んでいます）";
        // Passing null makes the summary show the model and track header with the note that the
        // initial features are being measured.
        UpdateSummary(null);
    }

    /// <summary>
    /// Parses with the invariant culture after trimming and rejects negatives: " 0.0003 " gives
    /// 0.0003, "1e-4" is accepted through NumberStyles.Float, and "-0.1" or "0,0003" fail.
    /// </summary>
    private static bool TryParse(string text, out double value) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;

    /// <summary>
    /// Only progress of kind "trial" is handled; its Text carries one trial as JSON. The best
    /// result is reloaded from the output folder after each trial, so the summary follows what has
    /// been written to disk.
    /// </summary>
    private void OnProgress(TrainingProgress p)
    {
        if (p.Kind != "trial")
        {
            return;
        }
        var trial = FeatureSelectionTrial.FromJson(p.Text);
        _trials.Add(trial);
        _grid.RowCount = _trials.Count + 1;
        _grid.Invalidate();
        _status.Text = $"{trial.No} 回目（上限 {p.Total}）";
        UpdateSummary(_service.LoadSelectionBest(_job!.OutputFolder));
    }

    /// <summary>
    /// Disposing and clearing _run lets Start run again and stops the close prompt. Apply is
    /// enabled whenever a best result file can be loaded, even after a stop or a failure. The
    /// status line picks one of three texts: finished, stopped with a result that can still be
    /// applied, or unfinished with no result.
    /// </summary>
    private void Finished(bool ok)
    {
        _run!.Dispose();
        _run = null;
        _start.Enabled = true;
        _stop.Enabled = false;
        var best = _job == null ? null : _service.LoadSelectionBest(_job.OutputFolder);
        _applyButton.Enabled = best != null;
        _status.Text = ok ? "終わりました" : (best != null ? "中止しました（それまでにいちばん良かった組は適用できます）" : "終わりませんでした（記録を確認してください）");
        UpdateSummary(best);
    }

    /// <summary>
    /// Choosing Cancel keeps the form open. Choosing OK requests cancellation and lets the close
    /// proceed, and the later Exited callback is then dropped by OnUi once the form is disposed.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_run == null)
        {
            return;
        }
        if (MessageBox.Show(this, "特徴量の自動選択が動いています。中止して閉じますか？（それまでの結果は保持されます）",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            e.Cancel = true;
            return;
        }
        _run.Cancel();
    }

    /// <summary>
    /// Drops the action when the form is disposed or has no handle. The InvalidOperationException
    /// is swallowed for the case where the handle is destroyed between that check and BeginInvoke.
    /// </summary>
    private void OnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// 前の選択の記録があれば開く
    private void ShowLatest()
    {
        // Restores the job, its trials and its best result together. The model selection changes
        // only when the saved model is in Models, while the track index is assigned directly.
        var loaded = _service.LoadLatestSelection();
        if (loaded == null)
        {
            _summary.Text = "";
            return;
        }
        var (job, trials, best) = loaded.Value;
        _job = job;
        _trials.AddRange(trials);
        _grid.RowCount = _trials.Count + 1;
        var index = Array.FindIndex(Models, m => m.Name == job.Model);
        if (index >= 0)
        {
            _model.SelectedIndex = index;
        }
        _track.SelectedIndex = job.Track;
        _applyButton.Enabled = best != null;
        _openFolder.Enabled = true;
        _log.Text = _service.LoadSelectionLog(job.OutputFolder);
        // Moves the caret to the end and scrolls there, so the newest log lines are visible.
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
        _status.Text = "前の結果（" + Path.GetFileName(job.OutputFolder) + "）";
        UpdateSummary(best);
    }

    /// <summary>
    /// Does nothing until a job exists. The test-year line is added only when the best result
    /// carries a test AUC.
    /// </summary>
    private void UpdateSummary(FeatureSelectionBest? best)
    {
        if (_job == null)
        {
            return;
        }
        var model = ModelDefinition.Of(_job.Model);
        var head = $"{model.DisplayName}・{(_job.Track == 0 ? "芝" : "ダート")}（検証 {_job.ValidYear}年）: ";
        if (best == null)
        {
            _summary.Text = head + "はじめの特徴量を測っています";
            return;
        }
        var text = head
            + $"はじめ AUC {F(best.BaselineAuc)}・logloss {F(best.BaselineLogloss)}（{_job.Features.Count} 項目）"
            + $" → 採用 AUC {F(best.Auc)}・logloss {F(best.Logloss)}（{best.Features.Count} 項目・{best.Trials} 回）";
        if (best.TestAuc is { } test)
        {
            text += $"\r\nテスト {_job.TestYear}年（選択には使用していない）: はじめ AUC {F(best.BaselineTestAuc)}・logloss {F(best.BaselineTestLogloss)} → 採用 AUC {F(test)}・logloss {F(best.TestLogloss)}";
        }
        _summary.Text = text;
    }

    /// <summary>
    /// Null becomes an empty cell; other values are formatted by PyMath.Format with precision
    /// argument 5.
    /// </summary>
    private static string F(double? value) =>
        value == null ? "" : PyMath.Format(value.Value, 5);

    /// 採用した組を、この配分（モデル＋トラック）の特徴量セットにする。確認してから書く
    private void ApplyBest()
    {
        // Reloads the best result from the output folder rather than using the copy shown in the
        // summary. The confirmation compares the current count in the set with the adopted one,
        // for example 120 → 85 項目, and nothing is applied unless the user chooses OK.
        if (_job == null)
        {
            return;
        }
        var best = _service.LoadSelectionBest(_job.OutputFolder);
        if (best == null)
        {
            return;
        }
        var model = ModelDefinition.Of(_job.Model);
        var current = _set.FeaturesOf(model.Name).Count;
        if (MessageBox.Show(this,
                $"{model.DisplayName}の特徴量を {current} 項目 → {best.Features.Count} 項目（採用した組）にしますか？\n"
                + "特徴量セットは芝・ダートで共通です（どちらのトラックの学習にも効きます）。",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }
        _apply(model.Name, best.Features.ToList());
        _status.Text = $"{model.DisplayName}の特徴量を {best.Features.Count} 項目にしました（モデルの学習の「特徴量」）";
    }

    /// <summary>
    /// Unknown action names are shown unchanged.
    /// </summary>
    private static string ActionLabel(string action) => action switch
    {
        "baseline" => "基準",
        "remove" => "削除",
        "add" => "追加",
        "screen" => "候補を測る",
        _ => action,
    };

    /// 変更した項目は日本語名（原名）で 8 列まで。残りは数だけ
    private string ChangedText(List<string> changed)
    {
        // Each of the first 8 names is shown as label（name） when a non-empty label exists, and as
        // the bare name otherwise. With 11 changed features, 8 names are followed by "ほか 3".
        var names = changed.Take(8).Select(f => _labels.TryGetValue(f, out var d) && d != ""
            ? d + "（" + f + "）" : f);
        var text = string.Join("、", names);
        return changed.Count <= 8 ? text : $"{text} ほか {changed.Count - 8}";
    }

    /// <summary>
    /// Rows past the end of _trials are painted with empty text, and accepted trials are drawn in
    /// bold.
    /// </summary>
    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_grid, e, Columns);
            return;
        }
        var i = e.Row - 1;
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        var text = "";
        if (i < _trials.Count)
        {
            var t = _trials[i];
            if (t.Accepted)
            {
                style.Bold = true;
            }
            text = e.Col switch
            {
                0 => t.No.ToString(CultureInfo.InvariantCulture),
                1 => ActionLabel(t.Action),
                2 => t.Changed.Count.ToString(CultureInfo.InvariantCulture),
                3 => t.FeatureCount.ToString(CultureInfo.InvariantCulture),
                4 => F(t.Auc),
                5 => F(t.Logloss),
                6 => t.Accepted ? "○" : "",
                7 => F(t.BestAuc),
                8 => t.Seconds.ToString("0", CultureInfo.InvariantCulture),
                _ => ChangedText(t.Changed),
            };
        }
        _grid.PaintCell(e, text, style);
    }
}
