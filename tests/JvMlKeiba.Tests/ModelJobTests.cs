/*
 * Drives ModelTrainingService the way the training screen does, against a temporary folder holding
 * one year of training data. The constructor writes a 2026 data file, and its six columns are all
 * the service learns about the data. One test uses those columns to drop unknown feature-set names
 * and build a trainer job that is saved and reloaded. The other uses them to pick
 * feature-selection candidates, and Dispose removes the whole temporary tree.
 */
using JvMlKeiba.Dto;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Services;

namespace JvMlKeiba.Tests;

/// <summary>
/// モデルの学習の画面がたどる手順（特徴量セットのファイル → 学習の指示 → 学習のプログラムが読むジョブ、
/// 特徴量の自動選択の指示）を、画面の裏の ModelTrainingService で。
/// </summary>
public class ModelJobTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, so data and job files are never shared between tests or
    /// left over from earlier runs.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "modeljob-" + Guid.NewGuid().ToString("N"));
    private readonly ModelTrainingService _service;

    public ModelJobTests()
    {
        // Both model folders sit under the temporary root, and the job's OutputFolder is expected
        // to start with the models one.
        var location = new ModelLocation(Path.Combine(_root, "bundled"), Path.Combine(_root, "models"), "");
        // 学習データの書き出し（TrainingDataService）はこの手順では使わない
        _service = new ModelTrainingService(null!, new PredictionService(location), location, _root);

        // 「学習データ」タブが作る年のファイル（列だけ見られる）
        Directory.CreateDirectory(_service.DataFolder.Path);
        // The first three columns are race code, date and horse number, which the selection test
        // expects never to become candidates; the last three are feature columns.
        string[] columns = ["current_race_code", "current_race_date", "current_umaban",
            "current_sire_total", "current_kinryo_vs_race_avg_diff", "current_sire_fukusho_ratio_hensachi"];
        using var writer = new TrainingDataWriter(_service.DataFolder.FileOf(2026), columns);
        // A single group with one row is enough because only the column names matter here; the
        // values line up with the columns in order.
        writer.WriteGroup(1, [2026112905050911, 20261129, 1, 12, 0.5, 51.2]);
    }

    public void Dispose()
    {
        // Deletion failures are ignored so that a file still held open does not fail the test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// 「ファイルから読み込む...」の特徴量セット（FeatureSet の欄の名）から「学習」ボタンの指示まで。
    /// 学習データに無い名はグループから落ち、モデルごとの特徴量・カテゴリ・分類とランキングの設定が
    /// 学習のプログラムの読むジョブ（TrainingJob.Load）にそのまま渡る。
    /// </summary>
    [Fact]
    public void FeatureSetFileBecomesTheTrainerJob()
    {
        var file = Path.Combine(_service.FeatureSetFolder, "sample.json");
        File.WriteAllText(file, """
            {"Name":"sample","Groups":[{"Name":"base","Features":["current_sire_total","current_kinryo_vs_race_avg_diff","gone_column"]}],
             "Features":{"nige":["current_kinryo_vs_race_avg_diff"],
                         "fukusho_ranking":["current_sire_total","nige_probability"],
                         "fukusho":["current_sire_total","current_kinryo_vs_race_avg_diff","nige_probability"]},
             "Categorical":["current_sire_total"]}
            """);
        // gone_column is not a column of the data file, so loading drops it from the group and
        // leaves the two names asserted next.
        var set = _service.LoadFeatureSetFile(file);
        Assert.Equal(["current_sire_total", "current_kinryo_vs_race_avg_diff"], set.Groups.Single().Features);

        // The first parameters, iterations and early-stopping rounds apply to nige and fukusho,
        // and the second set to fukusho_ranking, as checked below. The four years, with 2024 given
        // twice, come back as the three distinct years 2024 to 2026.
        var job = _service.CreateJob(set, ["nige", "fukusho_ranking", "fukusho"],
            new() { ["objective"] = "binary" }, 200, 0,
            new() { ["objective"] = "lambdarank" }, 3000, 100,
            2024, 2024, 2025, 2026, pythonRounding: true, note: "memo");
        var path = Path.Combine(_root, "job.json");
        // Saving and reloading checks what the trainer will actually read, not just the job in
        // memory.
        job.Save(path);
        var read = TrainingJob.Load(path);

        Assert.Equal(_service.DataFolder.Path, read.DataFolder);
        Assert.StartsWith(Path.Combine(_root, "models"), read.OutputFolder);
        Assert.Equal([2024, 2025, 2026], read.Years());
        Assert.Equal("sample", read.FeatureSetName);
        var ranking = read.Models.Single(m => m.Name == "fukusho_ranking");
        Assert.Equal(("lambdarank", 3000, 100), (ranking.Parameters["objective"], ranking.Iterations, ranking.EarlyStoppingRounds));
        var fukusho = read.Models.Single(m => m.Name == "fukusho");
        Assert.Equal(("binary", 200, 0), (fukusho.Parameters["objective"], fukusho.Iterations, fukusho.EarlyStoppingRounds));
        // Per-model lists pass through unfiltered: nige_probability is not a data column, yet it
        // stays in fukusho's features.
        Assert.Equal(["current_sire_total", "current_kinryo_vs_race_avg_diff", "nige_probability"], fukusho.Features);
        Assert.Equal(["current_sire_total"], fukusho.Categorical);
        // Categorical names follow each model's features, so nige gets none because it does not
        // use current_sire_total.
        Assert.Empty(read.Models.Single(m => m.Name == "nige").Categorical);
    }

    /// <summary>
    /// 特徴量の自動選択の候補: 学習データの列のうち、モデルがまだ使っていない特徴量。
    /// 馬番のような結果・識別子の列と ID は候補にしない。グループ外の列は頼んだときだけ。
    /// </summary>
    [Fact]
    public void SelectionCandidatesAreUnusedFeatureColumns()
    {
        var set = new FeatureSet
        {
            Name = "sample",
            Groups = [new FeatureGroup { Name = "base", Features = ["current_sire_total", "current_kinryo_vs_race_avg_diff"] }],
            Features = new() { ["fukusho"] = ["current_sire_total"] },
        };
        var source = new ModelGeneration { Name = "20261210203555", Dir = Path.Combine(_root, "models", "20261210203555") };

        // fukusho already uses current_sire_total, so only the other grouped column remains a
        // candidate. The current features and the stage-one folder come from the set and the
        // source generation.
        var grouped = _service.CreateSelectionJob(set, "fukusho", 0, source, new() { ["objective"] = "binary" }, 100, includeUngrouped: false);
        Assert.Equal(["current_kinryo_vs_race_avg_diff"], grouped.Candidates);
        Assert.Equal(["current_sire_total"], grouped.Features);
        Assert.Equal(source.Dir, grouped.Stage1ModelsDir);
        Assert.StartsWith(_service.SelectionRoot, grouped.OutputFolder);

        // Allowing ungrouped columns adds current_sire_fukusho_ratio_hensachi, while race code,
        // date and horse number still stay out; an empty parameter set is accepted.
        var all = _service.CreateSelectionJob(set, "fukusho", 0, source, [], 100, includeUngrouped: true);
        Assert.Equal(["current_kinryo_vs_race_avg_diff", "current_sire_fukusho_ratio_hensachi"], all.Candidates);
    }
}
