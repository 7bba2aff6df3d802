/*
 * Chooses a feature set for one second-stage classifier on one track by greedy search. Load reads
 * the needed columns for that track, adds first-stage outputs where the features ask for them, and
 * splits the target population into train, validation and test rows by year. Run scores the
 * starting set, then tries removing low-gain features, then ranks the candidates in one combined
 * run, then tries adding them in batches. CanContinue gates every step. Each trial goes through
 * Evaluate, which averages over seeds, and then Record, which writes the trial files. _best holds
 * the current set; Accept changes it and every Record saves it.
 */
using System.Diagnostics;
using System.Text.Json;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Training.Data;
using JvMlKeiba.Training.Lgbm;
using JvMlKeiba.Training.Metrics;

namespace JvMlKeiba.Training.Selection;

/// <summary>
/// 特徴量の自動選択（<c>select-features</c>）。2段目の分類のモデル1つ・馬場1つについて、
/// はじめの組（基準）を測り、効きの小さい特徴量の削除（AUC の下がりが許容以内なら採用）、
/// 候補をまとめて入れて効きを測り（候補を測る）、効きの大きい順に数個ずつの追加（AUC が基準以上
/// 上がれば採用）を、回数・時間の上限まで繰り返す。成績は検証の年の AUC を乱数の種ごとに平均したもの。
/// 出力フォルダに trials.jsonl（1回1行）・best.json（いちばん良い組。毎回書き直す）・log.txt を書く。
/// </summary>
public sealed class FeatureSelector
{
    /// <summary>
    /// Indexed by _job.Track, so 0 is shiba and 1 is dirt. Load also compares the same number with
    /// the current_track column.
    /// </summary>
    private static readonly string[] Tracks = ["shiba", "dirt"];

    private readonly FeatureSelectionJob _job;
    private readonly Action<string> _log;
    private readonly Stopwatch _clock = new();
    private readonly List<FeatureSelectionTrial> _trials = [];
    /// <summary>
    /// Replaced in Run once the baseline is scored. Accept changes it after that.
    /// </summary>
    private FeatureSelectionBest _best = new();
    /// <summary>
    /// Assigned by the using in Run. Log checks for null, so a message logged when no file is open
    /// goes only to _log.
    /// </summary>
    private StreamWriter? _logFile;

    public FeatureSelector(FeatureSelectionJob job, Action<string> log)
    {
        _job = job;
        _log = log;
    }

    /// <summary>1つの組の成績（種ごとの平均）と、特徴量ごとの gain。</summary>
    private sealed record Score(double Auc, double Logloss, double? TestAuc, double? TestLogloss, Dictionary<string, double> Gain);

    public void Run()
    {
        _clock.Start();
        Directory.CreateDirectory(_job.OutputFolder);
        // append: true means a later run into the same folder adds to log.txt. The trials.jsonl
        // file is also appended to, not replaced.
        using (_logFile = new StreamWriter(Path.Combine(_job.OutputFolder, "log.txt"), append: true) { AutoFlush = true })
        {
            var data = Load();
            var baseline = Evaluate(data, _job.Features);
            _best = new FeatureSelectionBest
            {
                Features = [.. _job.Features],
                Auc = baseline.Auc, Logloss = baseline.Logloss, TestAuc = baseline.TestAuc, TestLogloss = baseline.TestLogloss,
                BaselineAuc = baseline.Auc, BaselineLogloss = baseline.Logloss,
                BaselineTestAuc = baseline.TestAuc, BaselineTestLogloss = baseline.TestLogloss,
            };
            // started is 0 here, so the baseline's Seconds is the time since Run began, load time
            // included.
            Record("baseline", [], _job.Features.Count, baseline, true, 0);
            var gain = baseline.Gain;

            // 効きの小さいものから削除を試す。採られなければ数を半分にして、1つでも採られなければやめる。
            var size = Math.Max(1, (int)Math.Round(_best.Features.Count * _job.RemoveFraction));
            while (size > 0 && CanContinue() && _best.Features.Count > 1)
            {
                // A feature missing from the gain table counts as 0 and is removed first. Take is
                // capped at Count − 1, so at least one feature always stays.
                var remove = _best.Features.OrderBy(f => gain.GetValueOrDefault(f)).Take(Math.Min(size, _best.Features.Count - 1)).ToList();
                var started = _clock.Elapsed.TotalSeconds;
                var features = _best.Features.Except(remove).ToList();
                var score = Evaluate(data, features);
                // With best AUC 0.7500 and RemoveTolerance 0.0005, a removal is kept when the AUC
                // is 0.7495 or more. A small loss is allowed.
                var accepted = score.Auc >= _best.Auc - _job.RemoveTolerance;
                if (accepted)
                {
                    Accept(features, score);
                    // After a removal is kept, the next batch is ranked by the gains measured
                    // without the removed features.
                    gain = score.Gain;
                }
                else
                {
                    // Only a rejection halves the batch: 10 → 5 → 2 → 1 → 0, and at 0 the loop
                    // ends. An accepted batch keeps its size.
                    size /= 2;
                }
                // Record runs after Accept, so BestAuc in the trial already includes this step.
                Record("remove", remove, features.Count, score, accepted, started);
            }

            // 候補をまとめて入れて、効きの大きい順に並べる。
            var candidates = _job.Candidates.Where(c => !_best.Features.Contains(c)).ToList();
            if (candidates.Count > 0 && CanContinue())
            {
                var started = _clock.Elapsed.TotalSeconds;
                // This run only ranks the candidates; it is recorded as not accepted and leaves
                // _best unchanged. If it is skipped, the candidates stay in job order.
                var screen = Evaluate(data, [.. _best.Features, .. candidates]);
                candidates = candidates.OrderByDescending(c => screen.Gain.GetValueOrDefault(c)).ToList();
                Record("screen", candidates, _best.Features.Count + candidates.Count, screen, false, started);
            }

            // 数個ずつ足す。続けて採られない回数が上限になったらやめる。
            var misses = 0;
            var next = 0;
            while (next < candidates.Count && misses < _job.AddPatience && CanContinue())
            {
                // An AddBatch of zero or less is treated as 1.
                var add = candidates.Skip(next).Take(Math.Max(1, _job.AddBatch)).ToList();
                // next moves on whether or not the batch is kept, so each candidate is tried once.
                next += add.Count;
                var started = _clock.Elapsed.TotalSeconds;
                var features = _best.Features.Concat(add).ToList();
                var score = Evaluate(data, features);
                // With best AUC 0.7500 and AddThreshold 0.0002, an addition needs 0.7502 or more.
                var accepted = score.Auc >= _best.Auc + _job.AddThreshold;
                if (accepted)
                {
                    Accept(features, score);
                    misses = 0;
                }
                else
                {
                    misses++;
                }
                Record("add", add, features.Count, score, accepted, started);
            }

            Log($"終わり: AUC {_best.BaselineAuc:F5} → {_best.Auc:F5}（特徴量 {_job.Features.Count} → {_best.Features.Count}・{_trials.Count} 回・{_clock.Elapsed.TotalMinutes:F1} 分）");
            Console.WriteLine(TrainingProgress.FormatDone(_job.OutputFolder));
        }
    }

    /// <summary>
    /// Checked before each step, so a trial that is already running finishes even after MaxMinutes
    /// has passed.
    /// </summary>
    private bool CanContinue() => _trials.Count < _job.MaxTrials && _clock.Elapsed.TotalMinutes < _job.MaxMinutes;

    private void Accept(List<string> features, Score score)
    {
        _best.Features = features;
        _best.Auc = score.Auc;
        _best.Logloss = score.Logloss;
        _best.TestAuc = score.TestAuc;
        _best.TestLogloss = score.TestLogloss;
    }

    private void Record(string action, List<string> changed, int count, Score score, bool accepted, double started)
    {
        var trial = new FeatureSelectionTrial
        {
            No = _trials.Count + 1,
            Action = action,
            Changed = changed,
            FeatureCount = count,
            Auc = score.Auc,
            Logloss = score.Logloss,
            Accepted = accepted,
            BestAuc = _best.Auc,
            Seconds = _clock.Elapsed.TotalSeconds - started,
        };
        _trials.Add(trial);
        // best.json is written after every trial, so after an interruption it holds the latest
        // best set and trial count.
        _best.Trials = _trials.Count;
        File.AppendAllText(Path.Combine(_job.OutputFolder, "trials.jsonl"), trial.ToJson() + "\n");
        _best.Save(Path.Combine(_job.OutputFolder, "best.json"));
        Log($"#{trial.No} {action} {changed.Count} 項目 → 特徴量 {count}: AUC {score.Auc:F5}・logloss {score.Logloss:F5}"
            + $"{(accepted ? "（採用）" : "")}・最良 {_best.Auc:F5}（{trial.Seconds:F0} 秒）");
        Console.WriteLine(TrainingProgress.FormatTrial(trial, _job.MaxTrials));
    }

    private void Log(string line)
    {
        _log(line);
        _logFile?.WriteLine(line);
    }

    /// <summary>読んだ表と、学習・検証・テストの行。</summary>
    private sealed record Data(TrainingTable Table, ClassifierTarget Target, List<int> Train, List<int> Valid, List<int> Test);

    private Data Load()
    {
        var target = ClassifierTarget.Of(_job.Model);
        var track = Tracks[_job.Track];
        var stage1Columns = ModelDefinition.Stage1Columns.ToHashSet();
        var wanted = _job.Features.Concat(_job.Candidates).ToList();

        // 使う1段目の出力のモデル（世代の models.json から、この馬場のファイル）
        var stage1 = new Dictionary<string, (string Path, IReadOnlyList<string> Features)>();
        // A first-stage column's model name is the text before its first underscore.
        var needed = wanted.Where(stage1Columns.Contains).Select(f => f.Split('_')[0]).Distinct().ToList();
        if (needed.Count > 0)
        {
            using var models = JsonDocument.Parse(File.ReadAllText(Path.Combine(_job.Stage1ModelsDir, "models.json")));
            foreach (var m in models.RootElement.GetProperty("models").EnumerateArray())
            {
                var name = m.GetProperty("name").GetString() ?? "";
                if (!needed.Contains(name)) continue;
                // Each model entry holds one file per track. The track name picks which file to
                // use.
                var path = Path.Combine(_job.Stage1ModelsDir, m.GetProperty(track).GetProperty("file").GetString() ?? "");
                // The first-stage model's own feature names are read from its file so those
                // columns can be loaded even if they are not among the selection features.
                stage1[name] = (path, ReferenceModel.Read(path).FeatureNames);
            }
            var missing = needed.Where(n => !stage1.ContainsKey(n)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException("1段目のモデルがありません: " + string.Join("・", missing) + "（" + _job.Stage1ModelsDir + "）");
        }

        // The loaded columns are the wanted non-first-stage features, the first-stage models'
        // inputs, the label columns, race code and race date, with duplicates removed.
        var columns = wanted.Where(f => !stage1Columns.Contains(f))
            .Concat(stage1.Values.SelectMany(s => s.Features))
            .Concat(ClassifierTarget.LabelColumns)
            .Append(TrainingDataColumns.RaceCode).Append(TrainingDataColumns.RaceDate)
            .Distinct().ToList();
        // The row filter below compares this column with _job.Track, so only the chosen track's
        // rows are loaded.
        var trackSlot = columns.IndexOf("current_track");
        var folder = new TrainingDataFolder(_job.DataFolder);
        // For example, TrainFromYear 2015, TrainToYear 2020, ValidYear 2021 and TestYear 0 give
        // 2015 through 2021. Zero or negative years are dropped.
        var years = Enumerable.Range(_job.TrainFromYear, _job.TrainToYear - _job.TrainFromYear + 1)
            .Append(_job.ValidYear).Append(_job.TestYear).Where(y => y > 0).Distinct().OrderBy(y => y).ToList();
        Log($"{ModelDefinition.Of(_job.Model).DisplayName}・{(_job.Track == 0 ? "芝" : "ダート")}: 学習データを読む（{years.First()}〜{years.Last()}年・{columns.Count} 列）");
        var table = TrainingFileReader.Read(folder, years, columns, row => row[trackSlot] == _job.Track, Log, true);

        if (stage1.Count > 0)
        {
            // The race index is built after the track filter, so the races cover only the loaded
            // rows.
            var races = new RaceIndex(table.Column(TrainingDataColumns.RaceCode));
            var all = Enumerable.Range(0, table.RowCount).ToList();
            foreach (var (name, (path, features)) in stage1)
            {
                using var booster = LgbmBooster.Load(path);
                // Every loaded row is predicted, whatever population or year it belongs to.
                var p = booster.Predict(table.Matrix(features, all), all.Count, features.Count);
                // Passing true rounds the new columns to float32, like the columns read from
                // files.
                Stage1Outputs.Add(table, name, p, races, true);
                Log($"{name}: 1段目の出力を足した（{Path.GetFileName(path)}）");
            }
        }

        // The date is a number of the form yyyymmdd, so 20210523 / 10000 gives 2021.
        var year = table.Column(TrainingDataColumns.RaceDate).Select(d => (int)(d / 10000)).ToArray();
        var population = Enumerable.Range(0, table.RowCount).Where(r => target.InPopulation(table, r)).ToList();
        var data = new Data(table, target,
            population.Where(r => year[r] >= _job.TrainFromYear && year[r] <= _job.TrainToYear).ToList(),
            population.Where(r => year[r] == _job.ValidYear).ToList(),
            _job.TestYear > 0 ? population.Where(r => year[r] == _job.TestYear).ToList() : []);
        Log($"学習 {data.Train.Count:N0} 行・検証 {data.Valid.Count:N0} 行・テスト {data.Test.Count:N0} 行（{_clock.Elapsed.TotalSeconds:F0} 秒）");
        if (data.Train.Count == 0 || data.Valid.Count == 0)
            throw new InvalidOperationException("学習か検証の行がありません");
        return data;
    }

    /// <summary>組を種の数だけ学習し、検証（とテスト）の成績を平均する。</summary>
    private Score Evaluate(Data data, IReadOnlyList<string> features)
    {
        var definition = ModelDefinition.Of(_job.Model);
        // The job's parameters are copied so the seed and thread changes below do not alter the
        // job.
        var parameters = new Dictionary<string, string>(_job.Parameters.Count > 0 ? _job.Parameters : DefaultParameters.Classifier());
        if (_job.NumThreads > 0) parameters["num_threads"] = _job.NumThreads.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A missing or non-numeric seed falls back to 42.
        var seed = int.TryParse(parameters.GetValueOrDefault("seed"), out var s) ? s : 42;
        Func<int, float> label = r => data.Target.Label(data.Table, r) ? 1f : 0f;
        var yValid = data.Valid.Select(label).ToArray();
        var yTest = data.Test.Select(label).ToArray();

        double auc = 0, logloss = 0, testAuc = 0, testLogloss = 0;
        var gain = features.ToDictionary(f => f, _ => 0.0);
        // Seeds below 1 still run one model.
        var seeds = Math.Max(1, _job.Seeds);
        for (var k = 0; k < seeds; k++)
        {
            // Seeds run as seed, seed + 1, and so on, so the same feature set always gets the same
            // group of seeds.
            parameters["seed"] = (seed + k).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var job = new ModelJob
            {
                Name = _job.Model,
                Features = [.. features],
                Categorical = _job.Categorical.Where(features.Contains).ToList(),
                Parameters = new Dictionary<string, string>(parameters),
                Iterations = _job.Iterations,
            };
            // The empty validation list means no early stopping. Progress is ignored and
            // cancellation is never requested.
            using var model = ModelLearner.Train(data.Table, definition, job, data.Train, [], label, (_, _) => { }, () => false);
            var valid = ModelMetrics.Classifier(yValid,
                model.Booster.Predict(data.Table.Matrix(features, data.Valid), data.Valid.Count, features.Count));
            // Each run's share is divided by the seed count, so the totals end up as means.
            auc += valid["auc"] / seeds;
            logloss += valid["logloss"] / seeds;
            if (data.Test.Count > 0)
            {
                var test = ModelMetrics.Classifier(yTest,
                    model.Booster.Predict(data.Table.Matrix(features, data.Test), data.Test.Count, features.Count));
                testAuc += test["auc"] / seeds;
                testLogloss += test["logloss"] / seeds;
            }
            var importance = model.Booster.FeatureImportanceGain();
            // The importance array follows the order of features, which is how each value is
            // matched to its name.
            for (var f = 0; f < features.Count; f++) gain[features[f]] += importance[f] / seeds;
        }
        return data.Test.Count > 0
            ? new Score(auc, logloss, testAuc, testLogloss, gain)
            : new Score(auc, logloss, null, null, gain);
    }
}
