/*
 * Checks the training settings on the form and gathers every problem into one list, so they can
 * all be shown together in one warning. After that it builds a job and starts the training
 * program. The steps run in a fixed order: input checks, the deprecated-model confirmation, the
 * feature availability check, making sure the program is present, creating the job, and starting
 * the run. `_run` stays null until `Start` succeeds, and that is what blocks a second start. The
 * run's `Line`, `Progress` and `Exited` events are attached last, and each handler is forwarded
 * through `OnUi`.
 */
using System.ComponentModel;
using JvMlKeiba.Dto;
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.App;

public sealed partial class FormModelTraining
{
    /// <summary>
    /// ［学習］: 画面の設定と「特徴量」でチェックしたモデルからジョブを作り、学習のプログラムを走らせる。
    /// 進行の行は工程の一覧（<see cref="ShowProgress"/>）に、ほかの行は記録に出す。
    /// </summary>
    private void StartTraining()
    {
        // A run is already in progress, so the click is ignored.
        if (_run != null)
            return;
        var errors = new List<string>();
        var classifierParameters = ParseParameters(_classifierParameters.Text, "分類", errors);
        var rankerParameters = ParseParameters(_rankerParameters.Text, "ランキング", errors);
        var models = CheckedModels();
        int trainFrom = (int)_trainFrom.Value, trainTo = (int)_trainTo.Value;
        int validYear = (int)_validYear.Value, testYear = (int)_testYear.Value;
        if (models.Count == 0)
            errors.Add("学習するモデルを「特徴量」でチェックしてください");
        if (trainFrom > trainTo)
            errors.Add("学習の開始年が終了年より後です");
        if (validYear >= trainFrom && validYear <= trainTo)
            errors.Add("検証の年が学習の年に含まれています");
        if (testYear >= trainFrom && testYear <= trainTo)
            errors.Add("テストの年が学習の年に含まれています");
        var years = _years.Select(y => y.Year).ToHashSet();
        // The count is clamped with Math.Max so that a reversed range gives no years instead of a
        // negative count, which Enumerable.Range would reject. For example, training 2015 to 2020
        // with validation 2021 and test 2022 checks eight years. Distinct stops a year from being
        // listed twice when validation and test are the same year.
        var missingYears = Enumerable.Range(trainFrom, Math.Max(0, trainTo - trainFrom + 1)).Append(validYear).Append(testYear)
            .Where(y => !years.Contains(y)).Distinct().ToList();
        if (missingYears.Count > 0)
            errors.Add("学習データの無い年があります（" + string.Join("・", missingYears) + "。「学習データ」で作成してください）");
        // 2段目が使う1段目の出力は、その1段目も一緒に学習する
        foreach (string name in models)
        {
            var features = _featureSet.Features.GetValueOrDefault(name) ?? [];
            if (features.Count == 0)
                errors.Add(ModelDefinition.Of(name).DisplayName + "の特徴量がありません");
            // A stage-1 column names its model by the text before its first underscore, so "m_x"
            // points at model "m". Any such model that is not checked is reported, because it has
            // to be trained in the same job.
            var stage1 = features.Where(ModelDefinition.Stage1Columns.Contains).Select(f => f.Split('_')[0])
                .Distinct().Where(m => !models.Contains(m)).ToList();
            if (stage1.Count > 0)
                errors.Add(ModelDefinition.Of(name).DisplayName + ": 1段目のモデル（" +
                    string.Join("・", stage1.Select(m => ModelDefinition.Of(m).DisplayName)) + "）もチェックしてください");
        }
        // The confirmation is only asked when the input is otherwise valid. If it returns false,
        // the method ends quietly without the warning box.
        if (errors.Count == 0 && !ConfirmDeprecated(models, errors))
            return;
        // Features are pooled across all checked models and deduplicated. The message names only
        // the first three, so five unusable features show three names followed by " など".
        var unusable = models.SelectMany(m => _featureSet.Features.GetValueOrDefault(m) ?? []).Distinct().Where(f => !IsAvailable(f)).ToList();
        if (unusable.Count > 0)
            errors.Add("使用できない特徴量があります（" + string.Join("・", unusable.Take(3)) + (unusable.Count > 3 ? " など" : "") + "）");
        if (errors.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", errors), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The program is only ensured after every check has passed, so invalid settings never lead
        // to a download.
        if (!_main.EnsureTrainingProgram())
        {
            MessageBox.Show(this, "学習のプログラムをダウンロードできませんでした（ステータスバーに理由）。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var job = _service.CreateJob(_featureSet, models,
            classifierParameters, (int)_classifierIterations.Value, (int)_classifierEarlyStopping.Value,
            rankerParameters, (int)_rankerIterations.Value, (int)_rankerEarlyStopping.Value,
            trainFrom, trainTo, validYear, testYear, _pythonRounding.Checked, _note.Text.Trim());
        // Only I/O, process-start (Win32) and access errors are turned into a message. Any other
        // exception propagates.
        try
        {
            _run = _service.Start(job);
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "開始できませんでした。\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The step table and the reset UI state are set only after the run has actually started.
        _steps = new TrainingStepTable(TrainingStepTable.BaselineOf(_generations, job));
        _log.Clear();
        AppendLog($"学習: {string.Join("・", models.Select(m => ModelDefinition.Of(m).DisplayName))}" +
            $"（学習 {trainFrom}〜{trainTo}年・検証 {validYear}年・テスト {testYear}年）→ {job.OutputFolder}");
        _stepBar.Value = 0;
        _iterBar.Value = 0;
        _start.Enabled = false;
        _stop.Enabled = true;
        _runStatus.Text = "学習のプログラムを開始しました";
        ShowStepCaption();
        ShowSteps();
        _elapsedTimer.Start();
        // The handlers are attached after `_run` is assigned, and each one is forwarded through
        // `OnUi`.
        _run.Line += line => OnUi(() => AppendLog(line));
        _run.Progress += p => OnUi(() => ShowProgress(p));
        _run.Exited += ok => OnUi(() => TrainingFinished(ok));
    }
}
