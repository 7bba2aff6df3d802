/*
 * Trains each requested model once per track (turf, then dirt) from one shared table and writes
 * the results as a generation. Run keeps only known models, orders them by stage, validates them
 * and reads just the columns they need. For each model and track it splits that track's rows by
 * year into train, validation and test sets, trains, scores the test rows and records the result.
 * Stage-1 models also predict every row of their track, and those predictions become table columns
 * before later stages train. _step and _steps carry progress between Run and Step.
 */
using System.Diagnostics;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Training.Data;
using JvMlKeiba.Training.Metrics;

namespace JvMlKeiba.Training.Pipeline;

/// <summary>
/// 学習の手順。<br/>
/// 何を学ぶかは <see cref="TrainingJob"/> と <see cref="ModelDefinition"/> にある。
/// </summary>
public sealed class TrainingPipeline
{
    /// <summary>馬場（芝・ダート）。モデルは馬場ごとに学習する。</summary>
    private static readonly string[] Tracks = [ "shiba", "dirt" ];

    /// <summary>
    /// Always read so rows can be split by year and grouped by race; they are not model features.
    /// </summary>
    private static readonly string[] IdColumns =
    [
        "current_race_code",
        "current_race_date",
    ];

    private readonly TrainingJob _job;
    private readonly Action<string> _log;
    private readonly Func<bool> _cancelled;
    /// <summary>
    /// _step counts the steps announced so far, and _steps is the total that Run sets before the
    /// first Step call.
    /// </summary>
    private int _step;
    private int _steps;

    public TrainingPipeline(TrainingJob job, Action<string> log, Func<bool> cancelled)
    {
        _job = job;
        _log = log;
        _cancelled = cancelled;
    }

    public void Run()
    {
        var clock = Stopwatch.StartNew();

        // Unknown model names are dropped without error. Sorting by Stage first trains every
        // stage-1 model, and adds its output columns, before any stage-2 model needs them. Within
        // a stage the order of ModelDefinition.All is kept.
        var models = _job.Models
            .Where(m => ModelDefinition.Exists(m.Name))
            .Select(m => (Definition: ModelDefinition.Of(m.Name), Job: m))
            .OrderBy(m => m.Definition.Stage)
            .ThenBy(m => ModelDefinition.All.ToList().IndexOf(m.Definition))
            .ToList();
        Validate(models);

        // One read step, one step per model and track, and one write step; for example, 3 models
        // give 1 + 3 * 2 + 1 = 8.
        _steps = 1 + models.Count * Tracks.Length + 1;
        Console.WriteLine(TrainingProgress.FormatPlan(
            [new TrainingStepInfo { Text = "学習データを読む" },
             .. models.SelectMany(m => Tracks.Select((track, t) => new TrainingStepInfo
                 { Text = $"{m.Definition.DisplayName}・{(t == 0 ? "芝" : "ダート")}を学習", Model = m.Definition.Name, Track = track })),
             new TrainingStepInfo { Text = "世代のフォルダに書く" }]));
        Step("学習データを読む");

        // 1段目の出力の列は学習データから読まない。
        // 1段目のモデルを学習したあとで、その予測値を足す。
        var stage1Columns = ModelDefinition.Stage1Columns.ToHashSet();

        // Every model's features except stage-1 outputs, plus label and id columns, plus
        // current_odds when a payout weight is set on either the job or the definition. Distinct
        // drops features that several models share.
        var featureColumns = models
            .SelectMany(m => m.Job.Features)
            .Where(f => !stage1Columns.Contains(f))
            .Concat(ClassifierTarget.LabelColumns)
            .Concat(IdColumns)
            .Concat(models.Any(m => !string.IsNullOrEmpty(m.Job.HaraimodoshiWeight) || !string.IsNullOrEmpty(m.Definition.HaraimodoshiWeight))
                ? [ "current_odds" ]
                : [])
            .Distinct()
            .ToList();

        var table = TrainingFileReader.Read(
            new TrainingDataFolder(_job.DataFolder),
            _job.Years(),
            featureColumns,
            progress: _log,
            pythonRounding: _job.PythonRounding);
        _log($"{table.RowCount:N0} 行・{featureColumns.Count:N0} 列（{clock.Elapsed.TotalSeconds:F0} 秒）");

        // The date's year is its integer part after dividing by 10000, so 20230415 gives 2023.
        var year = table.Column("current_race_date").Select(d => (int)(d / 10000)).ToArray();
        // Compared with the loop index t, so a value of 0 selects Tracks[0] and 1 selects
        // Tracks[1]; rows with any other value belong to no track.
        var track = table.Column("current_track");
        var races = new RaceIndex(table.Column("current_race_code"));
        var result = new GenerationResult(_job);

        foreach (var (definition, job) in models)
        {
            // 1段目のモデルは全行の予測値を次の段の特徴量にする。
            var stage1 = definition.Stage == 1
                ? Enumerable.Repeat(double.NaN, table.RowCount).ToArray()
                : null;

            for (var t = 0; t < Tracks.Length; t++)
            {
                Step($"{definition.DisplayName}・{(t == 0 ? "芝" : "ダート")}を学習");

                // 分類器は何を1とするかをここで決める。
                var target = definition.IsRanker ? null : ClassifierTarget.Of(definition.Name);

                // この馬場の行のうち、分類器なら目的の母集団に入る行。
                var train = Enumerable.Range(0, table.RowCount)
                    .Where(r => track[r] == t && (target is null || target.InPopulation(table, r)))
                    .ToList();
                // Training spans an inclusive range of years, while validation and test are single
                // years; rows from other years are not used.
                var trainRows = train.Where(r => year[r] >= _job.TrainFromYear && year[r] <= _job.TrainToYear).ToList();
                var validRows = train.Where(r => year[r] == _job.ValidYear).ToList();
                var testRows = train.Where(r => year[r] == _job.TestYear).ToList();

                // 分類器は目的に当たる行に1・それ以外に0を渡し、ランカーはランキング用のラベルを渡す。
                var label = target is not null
                    ? (Func<int, float>)(r => target.Label(table, r) ? 1f : 0f)
                    : r => ClassifierTarget.RankingLabel(table, r);

                _log($"{definition.Name}_{Tracks[t]}: 学習 {trainRows.Count:N0} 行・検証 {validRows.Count:N0} 行・テスト {testRows.Count:N0} 行");
                // Saved so the seconds logged and stored cover only this model's training, not the
                // earlier read.
                var trainClock = clock.Elapsed;
                using var model = ModelLearner.Train(
                    table, definition, job,
                    trainRows, validRows, label,
                    // 進捗は10本ごとと最後に標準出力へ出す。
                    (i, n) =>
                    {
                        // With n = 95 this prints iterations 10, 20, …, 90 and then 95.
                        if (i % 10 == 0 || i == n)
                        {
                            Console.WriteLine(TrainingProgress.FormatIteration(i, n));
                        }
                    },
                    _cancelled);
                // BestIteration can be lower than TotalIterations; the saved model and importances
                // below stop at BestIteration.
                _log($"  木 {model.BestIteration} 本（回した {model.TotalIterations} 本。{(clock.Elapsed - trainClock).TotalSeconds:F0} 秒）");

                // Importance pairs features in job order with their gains, keeps the 50 largest,
                // and loses any feature beyond the shorter of the two sequences.
                var trackResult = new TrackResult
                {
                    Model = model.Booster.SaveModelToString(model.BestIteration),
                    BestIteration = model.BestIteration,
                    TotalIterations = model.TotalIterations,
                    TrainRows = trainRows.Count,
                    ValidRows = validRows.Count,
                    TestRows = testRows.Count,
                    Seconds = (clock.Elapsed - trainClock).TotalSeconds,
                    Importance = Enumerable.Zip(job.Features, model.Booster.FeatureImportanceGain(model.BestIteration), (First, Second) => (First, Second))
                        .OrderByDescending(x => x.Second)
                        .Take(50)
                        .ToDictionary(x => x.First, x => x.Second),
                };

                // 見ていないデータを採点する。
                if (testRows.Count > 0)
                {
                    // Uses the same feature list and order as training, truncated to
                    // BestIteration.
                    var p = model.Booster.Predict(table.Matrix(job.Features, testRows), testRows.Count, job.Features.Count, false, model.BestIteration);
                    var y = testRows.Select(label).ToArray();
                    // testRows is in ascending table order, so a race whose rows are not adjacent
                    // in the table splits into several ranking groups.
                    trackResult.Test = definition.IsRanker
                        ? ModelMetrics.Ranker(y, p, RaceGroups(testRows, r => table[r, "current_race_code"]))
                        : ModelMetrics.Classifier(y, p);
                    _log("  テスト: " + string.Join("・", trackResult.Test.Select(kv => $"{kv.Key} {kv.Value:F4}")));
                }

                result.Add(definition, Tracks[t], trackResult);
                // Test stays null when there are no test rows, and it is reported as an empty set.
                Console.WriteLine(TrainingProgress.FormatResult(new TrainingStepResult
                {
                    Step = _step, Model = definition.Name, Track = Tracks[t], Trees = model.BestIteration, Seconds = trackResult.Seconds,
                    TrainRows = trainRows.Count, TestRows = testRows.Count, Test = trackResult.Test ?? [],
                }));

                // 次の段の特徴量
                if (stage1 is not null)
                {
                    // Covers every row of this track in every year, not just the test rows, so
                    // each row ends up with a value for the next stage.
                    var rows = Enumerable.Range(0, table.RowCount).Where(r => track[r] == t).ToList();
                    var p = model.Booster.Predict(table.Matrix(job.Features, rows), rows.Count, job.Features.Count, false, model.BestIteration);
                    for (var k = 0; k < rows.Count; k++)
                    {
                        stage1[rows[k]] = p[k];
                    }
                }
            }

            if (stage1 is not null)
            {
                // Runs only after both tracks have filled their rows. Rows matching neither track
                // keep NaN.
                Stage1Outputs.Add(table, definition.Name, stage1, races, _job.PythonRounding);
                _log($"{definition.Name}: 1段目の出力を2段目の特徴量に足した");
            }
        }

        Step("世代のフォルダに書く");
        // Total seconds are set just before writing so they include every training step.
        result.Seconds = clock.Elapsed.TotalSeconds;
        GenerationWriter.Write(_job, result);
        _log($"書き終えた: {_job.OutputFolder}（{clock.Elapsed.TotalMinutes:F1} 分）");
        Console.WriteLine(TrainingProgress.FormatDone(_job.OutputFolder));
    }

    private void Validate(List<(ModelDefinition Definition, ModelJob Job)> models)
    {
        if (models.Count == 0)
        {
            throw new InvalidOperationException("学習するモデルがありません");
        }

        // 1段目の出力を特徴量にした2段目は、その1段目がこの世代に揃っていることが前提。
        var stage1 = models.Where(m => m.Definition.Stage == 1).Select(m => m.Definition.Name).ToHashSet();
        foreach (var (definition, job) in models)
        {
            if (job.Features.Count == 0)
            {
                throw new InvalidOperationException($"{definition.DisplayName}: 特徴量がありません");
            }

            // 使っている1段目の出力のうち、そのモデルが学習に含まれていないもの。
            var outputs = job.Features.Where(f => ModelDefinition.Stage1Columns.Contains(f) && !stage1.Contains(f.Split('_')[0])).ToList();
            if (outputs.Count > 0)
            {
                throw new InvalidOperationException(
                    $"{definition.DisplayName}: 1段目のモデル（{string.Join("・", outputs.Select(f => f.Split('_')[0]).Distinct())}）も学習してください");
            }
            // Stage-1 outputs are added only after stage-1 training, so a stage-1 model could
            // never read them.
            if (definition.Stage == 1 && job.Features.Any(f => ModelDefinition.Stage1Columns.Contains(f)))
            {
                throw new InvalidOperationException($"{definition.DisplayName}: 1段目のモデルは1段目の出力を使えません");
            }
        }

        // The folder is checked only after the model checks, so model errors are reported first.
        if (!Directory.Exists(_job.DataFolder))
        {
            throw new DirectoryNotFoundException($"学習データのフォルダがありません: {_job.DataFolder}");
        }
    }

    private void Step(string text)
    {
        // Increments before printing, so the first step shows as 1 of _steps.
        _step++;
        Console.WriteLine(TrainingProgress.FormatStep(_step, _steps, text));
        _log($"[{_step}/{_steps}] {text}");
    }

    /// <summary>ランキング学習の群（続いて並ぶ同じレースの行を、<paramref name="rows"/> の中の位置で集める）。</summary>
    internal static IReadOnlyList<IReadOnlyList<int>> RaceGroups(IReadOnlyList<int> rows, Func<int, double> code)
    {
        // Holds positions within rows, not table row numbers; codes [5, 5, 7, 5] give groups [0,
        // 1], [2] and [3].
        var groups = new List<IReadOnlyList<int>>();
        List<int>? group = null;
        var previous = double.NaN;
        for (var i = 0; i < rows.Count; i++)
        {
            var current = code(rows[i]);
            // A null group starts the first group. Because NaN never equals NaN, each row whose
            // code is NaN gets its own group.
            if (group is null || current != previous)
            {
                group = new List<int>();
                groups.Add(group);
            }
            group.Add(i);
            previous = current;
        }
        return groups;
    }
}
