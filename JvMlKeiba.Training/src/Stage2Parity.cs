/*
 * Rebuilds a stage-2 model from the per-year files and compares it with a reference. It first
 * reads the reference for the chosen model and track. It gathers the columns that both stage-1
 * models need and loads every year. For nige and senko it predicts each row with the stage-1 model
 * of that row's track, then hands the results to Stage1Outputs.Add together with a race index
 * built from current_race_code. Only after that can the reference features be taken from the
 * table. Training and comparison then follow the same steps as parity-train.
 */
using System.Diagnostics;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Training.Data;
using JvMlKeiba.Training.Lgbm;
using JvMlKeiba.Training.Pipeline;
using Trn = JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Training;

/// <summary>
/// 2段目の学習の、合わせ込み確認用。1段目のモデル2つ（逃げ・先行）で出した値を
/// 年ごとのファイルの表に足し、2段目のモデルを学習して、比べるモデルのファイル
/// （末尾の pandas_categorical: より前）と同じになるか調べる。
/// <para>
/// 使い方: <c>parity-stage2 &lt;年ごとのファイルのフォルダ&gt; &lt;モデルのフォルダ&gt; &lt;モデル名&gt; &lt;0|1&gt; &lt;分け方.txt&gt; &lt;out.txt&gt;</c>
/// モデルのファイルは <c>&lt;モデルのフォルダ&gt;\nige_shiba.txt</c> のようにモデル名と馬場ごとに置く
/// </para>
/// </summary>
internal static class Stage2Parity
{
    public static int Run(string dataFolder, string modelsDir, string modelName, int track,
        string splitPath, string outPath)
    {
        var sw = Stopwatch.StartNew();
        var target = ClassifierTarget.Of(modelName);
        // track picks the file name through Tracks: 0 gives shiba, 1 gives dirt. Any other value
        // throws and gives exit code 1.
        var reference = ReferenceModel.Read(Path.Combine(modelsDir, $"{modelName}_{Tracks[track]}.txt"));
        // 1段目の出力の列は学習用データには無いので除き、1段目のモデルの特徴量・対象を決める列・レースコードを読む
        var stage1 = new[] { "nige", "senko" }.ToDictionary(n => n, n => ReferenceModel.Read(Path.Combine(modelsDir, n + "_shiba.txt")).FeatureNames);
        var stage1Columns = Trn.ModelDefinition.Stage1Columns.ToHashSet();
        // Stage-1 output columns are dropped because they are computed below rather than read.
        // current_race_code is added for the race index.
        var columns = reference.FeatureNames.Where(f => !stage1Columns.Contains(f))
            .Concat(stage1.Values.SelectMany(f => f)).Concat(ClassifierTarget.LabelColumns).Append("current_race_code").Distinct().ToList();
        var folder = new TrainingDataFolder(dataFolder);
        var table = TrainingFileReader.Read(folder, folder.Years(), columns, null,
            m => Console.WriteLine($"読み込み {m}（{sw.Elapsed.TotalSeconds:F0} 秒）"), true);
        var trackOf = table.Column("current_track");
        var raceIndex = new RaceIndex(table.Column("current_race_code"));
        foreach (var name in new[] { "nige", "senko" })
        {
            // Each row starts as NaN, so a row whose track is neither 0 nor 1 keeps NaN.
            var values = Enumerable.Repeat(double.NaN, table.RowCount).ToArray();
            for (int t = 0; t < Tracks.Length; t++)
            {
                // A row is predicted only by the model of its own track, and t follows the order
                // of Tracks.
                var rows = Enumerable.Range(0, table.RowCount).Where(r => trackOf[r] == t).ToList();
                using var stage1Booster = LgbmBooster.Load(Path.Combine(modelsDir, $"{name}_{Tracks[t]}.txt"));
                var stage1X = table.Matrix(stage1[name], rows);
                var p = stage1Booster.Predict(stage1X, rows.Count, stage1[name].Count);
                // p is in the order of rows, so p[i] belongs to table row rows[i].
                for (int i = 0; i < rows.Count; i++) values[rows[i]] = p[i];
            }
            // After this call, the reference features that name stage-1 outputs can be taken from
            // the table at the Matrix step below.
            Stage1Outputs.Add(table, name, values, raceIndex, true);
            Console.WriteLine($"{name}: 1段目の出力を足した（{sw.Elapsed.TotalSeconds:F0} 秒）");
        }
        // Unlike parity-train, the track filter runs after reading. The split indices count
        // positions in this filtered list, so index i means population[i].
        var population = Enumerable.Range(0, table.RowCount)
            .Where(r => trackOf[r] == track && target.InPopulation(table, r)).ToList();
        var train = DataSplit.Read(splitPath).Train.Select(i => population[i]).ToList();
        var x = table.Matrix(reference.FeatureNames, train);
        var y = train.Select(r => target.Label(table, r) ? 1f : 0f).ToArray();
        Console.WriteLine($"{target.Description} track={track}: 対象 {population.Count:N0} 行・学習 {train.Count:N0} 行・特徴量 {reference.FeatureNames.Count}");

        var parameters = LgbmParameters.From(Trn.DefaultParameters.Classifier())
            .Set("num_iterations", 1678).Set("categorical_feature", reference.CategoricalIndices);
        using var dataset = new LgbmDataset(x, train.Count, reference.FeatureNames.Count, y, reference.FeatureNames, parameters);
        using var booster = new LgbmBooster(dataset, parameters);
        // Same fixed iteration limit and early stop as parity-train, without the progress output.
        for (int i = 0; i < 1678; i++)
            if (booster.UpdateOneIter()) break;
        var text = booster.SaveModelToString();
        File.WriteAllText(outPath, text);
        Console.WriteLine($"書き出し {outPath}（{sw.Elapsed.TotalSeconds:F0} 秒）");
        return Program.CompareModels(text, reference.TextWithoutPandasTrailer);
    }

    /// <summary>
    /// The index is the current_track value, so this order must match the data's track codes.
    /// </summary>
    private static readonly string[] Tracks = ["shiba", "dirt"];
}
