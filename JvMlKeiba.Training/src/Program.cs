/*
 * Command-line entry point. It picks a command from the first argument and the argument count. The
 * commands are production training, feature selection, the two parity checks and the data check.
 * The outcome becomes an exit code: 0 for success, 1 for any exception, 2 for unrecognized
 * arguments, and 3 when a parity or data check finds a mismatch. parity-train reads a reference
 * model's feature list and loads the rows for one track. It trains a classifier with the same
 * parameters and iteration count, then compares the saved model text with the reference.
 * Stage2Parity reuses CompareModels for the same comparison.
 */
using System.Diagnostics;
using System.Text;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Training.Data;
using JvMlKeiba.Training.Lgbm;
using JvMlKeiba.Training.Pipeline;
using JvMlKeiba.Training.Selection;

namespace JvMlKeiba.Training;

/// <summary>
/// JvMlKeiba の学習を行う実行ファイル。フォルダにある学習用データ（.nc）を読んで、
/// モデルのファイルを作る。
/// <para>
/// 使い方:
/// <code>JvMlKeiba.Training train &lt;ジョブ.json&gt;</code>（本番。ジョブが指すフォルダを読む）
/// <code>JvMlKeiba.Training select-features &lt;ジョブ.json&gt;</code>（特徴量の自動選択）
/// <code>JvMlKeiba.Training parity-train &lt;学習データ（.csv かフォルダ）&gt; &lt;モデル名&gt; &lt;0|1&gt; &lt;分け方.txt&gt; &lt;比べるモデル.txt&gt; &lt;out.txt&gt;</code>（比較用。読み方を見るときはファイルの .csv、中身を見るときはフォルダ）
/// <code>JvMlKeiba.Training parity-stage2 &lt;年ごとのファイルのフォルダ&gt; &lt;モデルのフォルダ&gt; &lt;モデル名&gt; &lt;0|1&gt; &lt;分け方.txt&gt; &lt;out.txt&gt;</code>
/// <code>JvMlKeiba.Training check-data &lt;年ごとのファイルのフォルダ&gt; &lt;学習データ.csv&gt; &lt;年&gt;</code>（作り直したファイルと旧版の .csv が同じ中身かどうかを確かめる。指定した年だけ見る）
/// </para>
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // コンソールの既定の文字コードではなく、全部 UTF-8 で書き出す。
        Console.OutputEncoding = Encoding.UTF8;
        // Every command runs inside this try, so any exception, including a failed int.Parse, is
        // printed and gives exit code 1.
        try
        {
            // Both the command name and the exact argument count must match. Any other combination
            // falls through to the usage text and code 2.
            if (args.Length == 2 && args[0] == "train")
            {
                return Train(args[1]);
            }
            if (args.Length == 2 && args[0] == "select-features")
            {
                new FeatureSelector(FeatureSelectionJob.Load(args[1]), Console.WriteLine).Run();
                return 0;
            }
            if (args.Length == 7 && args[0] == "parity-train")
            {
                return ParityTrain(args[1], args[2], int.Parse(args[3]),
                    args[4], args[5], args[6]);
            }
            if (args.Length == 7 && args[0] == "parity-stage2")
            {
                return Stage2Parity.Run(args[1], args[2], args[3], int.Parse(args[4]),
                    args[5], args[6]);
            }
            if (args.Length == 4 && args[0] == "check-data")
            {
                return DataCheck.Run(args[1], args[2], int.Parse(args[3]));
            }
            Console.Error.WriteLine("使い方: train <ジョブ.json>");
            Console.Error.WriteLine("       select-features <ジョブ.json>（特徴量の自動選択。FeatureSelector）");
            Console.Error.WriteLine("       parity-train <学習データ（.csv かフォルダ）> <モデル名> <0|1> <分け方.txt> <比べるモデル.txt> <out.txt>");
            Console.Error.WriteLine("       parity-stage2 <年ごとのファイルのフォルダ> <モデルのフォルダ> <モデル名> <0|1> <分け方.txt> <out.txt>");
            Console.Error.WriteLine("       check-data <年ごとのファイルのフォルダ> <学習データ.csv> <年>");
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
    }

    private static int Train(string jobPath)
    {
        var job = TrainingJob.Load(jobPath);
        var pipeline = new TrainingPipeline(job, Console.WriteLine, () => false);
        pipeline.Run();
        return 0;
    }

    private static int ParityTrain(string source, string modelName, int track,
        string splitPath, string referencePath, string outPath)
    {
        var sw = Stopwatch.StartNew();
        var target = ClassifierTarget.Of(modelName);
        var reference = ReferenceModel.Read(referencePath);
        Console.WriteLine(
            $"{target.Description} track={track}: 特徴量 {reference.FeatureNames.Count}（カテゴリ {reference.CategoricalIndices.Count}）");
        // 学習に使う列と、対象を決める列
        var columns = reference.FeatureNames.Concat(ClassifierTarget.LabelColumns).Distinct().ToList();
        var trackSlot = columns.IndexOf("current_track");
        // The track filter is applied while reading, so all holds only rows whose current_track
        // equals track.
        Func<double[], bool> inPopulation = row => row[trackSlot] == track;
        TrainingTable all;
        if (Directory.Exists(source))
        {
            // フォルダなら年ごとのファイル、それ以外は .csv として読む
            var folder = new TrainingDataFolder(source);
            all = TrainingFileReader.Read(folder, folder.Years(), columns, inPopulation,
                m => Console.WriteLine($"読み込み {m}（{sw.Elapsed.TotalSeconds:F0} 秒）"), true);
        }
        else
        {
            all = TrainingCsvReader.Read(source, columns, inPopulation,
                n => Console.Write($"\r読み込み {n:N0} 行（{sw.Elapsed.TotalSeconds:F0} 秒）"), true);
            // Ends the progress line, which kept rewriting itself with \r.
            Console.WriteLine();
        }

        // rows maps a position in the population to a table row. The split file's indices count
        // these positions, so index 5 means rows[5].
        var rows = Enumerable.Range(0, all.RowCount).Where(r => target.InPopulation(all, r)).ToList();
        Console.WriteLine($"対象 {rows.Count:N0} 行（{sw.Elapsed.TotalSeconds:F0} 秒）");
        // 学習は対象の中の、分け方の学習用の行だけ
        var train = DataSplit.Read(splitPath).Train.Select(i => rows[i]).ToList();
        // The matrix follows the reference feature order, so CategoricalIndices point at the same
        // columns here as in the reference.
        var x = all.Matrix(reference.FeatureNames, train);
        var y = train.Select(r => target.Label(all, r) ? 1f : 0f).ToArray();
        Console.WriteLine($"学習 {train.Count:N0} 行・正解 {y.Count(v => v == 1f):N0}");

        // 1678 is set both as num_iterations and as the loop bound below.
        var parameters = LgbmParameters.From(DefaultParameters.Classifier())
            .Set("num_iterations", 1678).Set("categorical_feature", reference.CategoricalIndices);
        using var dataset = new LgbmDataset(x, train.Count, reference.FeatureNames.Count, y, reference.FeatureNames, parameters);
        using var booster = new LgbmBooster(dataset, parameters);
        for (int i = 0; i < 1678; i++)
        {
            // The loop ends early when UpdateOneIter returns true. The saved model can then have
            // fewer iterations than 1678.
            if (booster.UpdateOneIter()) break;
            if ((i + 1) % 100 == 0) Console.WriteLine($"  {i + 1} 本（{sw.Elapsed.TotalSeconds:F0} 秒）");
        }
        var text = booster.SaveModelToString();
        File.WriteAllText(outPath, text);
        Console.WriteLine($"書き出し {outPath}（{sw.Elapsed.TotalSeconds:F0} 秒）");
        // The result is compared with the reference text cut before its pandas_categorical: part.
        return CompareModels(text, reference.TextWithoutPandasTrailer);
    }

    internal static int CompareModels(string text, string expected)
    {
        if (text == expected)
        {
            Console.WriteLine("比べるモデルと一致");
            return 0;
        }
        var mine = text.Split('\n');
        var theirs = expected.Split('\n');
        var diffLine = Enumerable.Range(0, Math.Min(mine.Length, theirs.Length))
            .FirstOrDefault(i => mine[i] != theirs[i], -1);
        Console.WriteLine($"比べるモデルと食い違い（行数 {mine.Length} / {theirs.Length}、最初の違い {diffLine + 1} 行目）");
        if (diffLine >= 0)
        {
            Console.WriteLine("  C#    : " + Head(mine[diffLine]));
            Console.WriteLine("  Python: " + Head(theirs[diffLine]));
        }
        return 3;
    }

    /// <summary>
    /// Keeps printed lines to 200 characters plus an ellipsis.
    /// </summary>
    private static string Head(string s) => s.Length <= 200 ? s : s[..200] + "…";
}
