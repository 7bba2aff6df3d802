/*
 * Tests the training data path from file format to model. TrainingDataFile must pick a compact
 * encoding per column and decode it back bit for bit. The writer and reader must keep groups
 * (races) and return columns in the order asked. Progress lines must parse back. In the last test
 * a full TrainingPipeline run trains on synthetic years, and the saved model must predict the same
 * in the C# LightGbmModel as in native LightGBM. Its second model lists the features
 * nige_probability and nige_rank, which are not columns in the data files.
 */
using System.Runtime.InteropServices;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Training.Lgbm;
using JvMlKeiba.Training.Pipeline;

namespace JvMlKeiba.Tests;

public class TrainingTests
{
    /// <summary>
    /// Each case expects the smallest form that still keeps every value exactly: small integers fit
    /// Int8, 30000 and −200 need Int16, 20240101 needs Int32, 0.5, 0.25 and 1e10 are exact as
    /// float, while 0.1, a 13-digit code and −0.0 force Float64.
    /// </summary>
    [Theory]
    [InlineData(new[] { double.NaN, double.NaN }, TrainingDataFile.AllNaN)]
    [InlineData(new[] { 3.5, 3.5, 3.5 }, TrainingDataFile.Constant)]
    [InlineData(new[] { 1.0, -127, double.NaN, 127 }, TrainingDataFile.Int8)]
    [InlineData(new[] { 1.0, 30000, double.NaN, -200 }, TrainingDataFile.Int16)]
    [InlineData(new[] { 20240101.0, double.NaN, -5 }, TrainingDataFile.Int32)]
    [InlineData(new[] { 0.5, 0.25, double.NaN, 1e10 }, TrainingDataFile.Float32)]
    [InlineData(new[] { 0.1, 2015100000123.0, double.NaN, -0.0 }, TrainingDataFile.Float64)]
    public void EncodeGivesSmallestFormAndDecodesBack(double[] values, byte expected)
    {
        var (encoding, data) = TrainingDataFile.Encode(values);
        Assert.Equal(expected, encoding);
        var decoded = new double[values.Length];
        TrainingDataFile.Decode(encoding, data, values.Length, decoded);
        // Values are compared as raw bits, so NaN must equal NaN and −0.0 must stay apart from
        // 0.0.
        Assert.Equal(values.Select(BitConverter.DoubleToInt64Bits), decoded.Select(BitConverter.DoubleToInt64Bits));
    }

    [Fact]
    public void WriterAndReaderRoundTripByRaceAndColumn()
    {
        var path = Path.Combine(Path.GetTempPath(), "jvtd-" + Guid.NewGuid().ToString("N") + ".jvtd");
        string[] columns = ["current_race_code", "a", "b"];
        // Each race is a flat row-major array with 3 columns per horse: the first race has 2 rows,
        // the second has 1.
        var races = new[]
        {
            new double[] { 2024010105010101, 1, 0.5, 2024010105010101, double.NaN, 0.25 },
            new double[] { 2024010105010102, 7, 1.0 / 3 },
        };
        try
        {
            using (var writer = new TrainingDataWriter(path, columns))
                foreach (var race in races) writer.WriteGroup(race.Length / 3, race);
            using var reader = new TrainingDataReader(path);
            Assert.Equal(columns, reader.Columns);
            Assert.Equal(3, reader.RowCount);
            Assert.Equal(2, reader.GroupCount);
            // 列は頼んだ順に並ぶ
            var groups = reader.ReadGroups([2, 0]).ToList();
            // For each row the values are column 2 then column 0, b then race code, row after row.
            Assert.Equal(new[] { 0.5, 2024010105010101, 0.25, 2024010105010101 }, groups[0].Values);
            Assert.Equal(new[] { 1.0 / 3, 2024010105010102 }, groups[1].Values);
            // Column a of the first race's second row was NaN and reads back as NaN.
            Assert.True(double.IsNaN(reader.ReadGroups([1]).First().Values[1]));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ProgressLinesParseBack()
    {
        // A leading BOM must not stop Parse from reading the step line.
        var step = TrainingProgress.Parse("\uFEFF" + TrainingProgress.FormatStep(3, 14, "逃げモデル・芝を学習"))!;
        Assert.Equal(("step", 3, 14, "逃げモデル・芝を学習"), (step.Kind, step.Current, step.Total, step.Text));
        var line = TrainingProgress.FormatResult(new TrainingStepResult
            { Step = 4, Model = "nige", Track = "dirt", Trees = 50, Test = new() { ["auc"] = 0.75 } });
        // A result line carries JSON in its Text, which TrainingStepJson turns back into the
        // object.
        var result = TrainingStepJson.Deserialize<TrainingStepResult>(TrainingProgress.Parse(line)!.Text)!;
        Assert.Equal((4, "nige", "dirt", 50, 0.75), (result.Step, result.Model, result.Track, result.Trees, result.Test["auc"]));
        // A plain "[1/14]" line is not a progress line, so it parses to null.
        Assert.Null(TrainingProgress.Parse("[1/14] 学習データを読む"));
    }

    /// <summary>
    /// dlopen from glibc's libdl is used to load the native library by its full path before
    /// LightGBM is first called.
    /// </summary>
    [DllImport("libdl.so.2")]
    private static extern nint dlopen(string path, int flags);

    /// <summary>
    /// 学習のプログラムの手順で小さな世代を作り、アプリの純 C# の予測（LightGbmModel）が
    /// LightGBM（LgbmBooster.Predict）と同じ値を出すこと。LightGBM の native は x86_64 だけ（README）。
    /// </summary>
    [Fact]
    public void TrainedModelPredictsTheSameInPureCSharp()
    {
        // The test just returns, and so passes, on any architecture other than x64.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64) return;
        // テストのホストは別のフォルダで動くので、出力にある native を先に読み込んでおく（名前で見つかる）
        var native = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TrainingTests).Assembly.CodeBase).LocalPath)!, "lib_lightgbm.so");
        // dlopen returns 0 on failure.
        Assert.NotEqual(0, dlopen(native, 0x102));
        var dir = Path.Combine(Path.GetTempPath(), "jvml-train-" + Guid.NewGuid().ToString("N"));
        try
        {
            string[] columns = ["current_race_code", "current_race_date", "current_track", "current_chakujun",
                "current_corner3", "current_corner4", "current_ninki", "f_ability", "f_speed", "f_cat"];
            var rng = new Random(3);
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            for (var year = 2021; year <= 2023; year++)
            {
                using var writer = new TrainingDataWriter(Path.Combine(dir, "data", year + ".jvtd"), columns);
                for (var race = 0; race < 80; race++)
                {
                    const int n = 8;
                    var ability = Enumerable.Range(0, n).Select(_ => rng.NextDouble()).ToArray();
                    var speed = Enumerable.Range(0, n).Select(_ => rng.NextDouble()).ToArray();
                    // The finishing order follows ability plus noise, while both corner positions
                    // follow speed, so f_speed is tied to running position and f_ability to the
                    // finish.
                    var order = Enumerable.Range(0, n).OrderByDescending(i => ability[i] + 0.3 * rng.NextDouble()).ToList();
                    var pos = Enumerable.Range(0, n).OrderByDescending(i => speed[i]).ToList();
                    // Columns per horse: race code year × 10¹² + race, date year × 10000 + 101 +
                    // race % 28, track alternating 0 and 1, finish, two corners both the speed
                    // rank, popularity i + 1, ability to 3 places, speed with horse 0 as NaN, and
                    // a category 0 to 3.
                    var values = Enumerable.Range(0, n).SelectMany(i => new double[]
                    {
                        year * 1_000_000_000_000d + race, year * 10000 + 101 + race % 28, race % 2, order.IndexOf(i) + 1,
                        pos.IndexOf(i) + 1, pos.IndexOf(i) + 1, i + 1, Math.Round(ability[i], 3), i == 0 ? double.NaN : speed[i], rng.Next(4),
                    }).ToArray();
                    writer.WriteGroup(n, values);
                }
            }
            var parameters = new Dictionary<string, string> { ["objective"] = "binary", ["num_leaves"] = "7", ["min_data_in_leaf"] = "5", ["verbosity"] = "-1", ["num_threads"] = "1" };
            // Training uses the 2021 file, validation 2022 and test 2023, which matches the three
            // files written above.
            var job = new TrainingJob
            {
                DataFolder = Path.Combine(dir, "data"), OutputFolder = Path.Combine(dir, "gen"),
                TrainFromYear = 2021, TrainToYear = 2021, ValidYear = 2022, TestYear = 2023,
                Models =
                [
                    new ModelJob { Name = "nige", Features = ["f_speed", "f_cat"], Categorical = ["f_cat"], Parameters = parameters, Iterations = 20 },
                    new ModelJob { Name = "fukusho", Features = ["f_ability", "f_speed", "nige_probability", "nige_rank"], Parameters = parameters, Iterations = 20 },
                ],
            };
            // The progress callback ignores everything and the stop check always answers false, so
            // the run goes to the end.
            new TrainingPipeline(job, _ => { }, () => false).Run();

            // 世代の一覧に出る形（models.json）と、予測の画面が読むモデルのファイル
            using var models = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(job.OutputFolder, "models.json")));
            // models.json lists the models in the job's order.
            Assert.Equal(["nige", "fukusho"], models.RootElement.GetProperty("models").EnumerateArray().Select(m => m.GetProperty("name").GetString()));
            var path = Path.Combine(job.OutputFolder, "nige_shiba.txt");
            var model = LightGbmModel.Load(path);
            // Four rows of the nige model's two features, f_speed and f_cat, one with a NaN speed.
            var x = new double[] { 0.3, 1, 0.9, 2, double.NaN, 0, 0.6, 3 };
            using var booster = LgbmBooster.Load(path);
            // The booster is asked for 4 rows of 2 columns; each C# prediction takes the matching
            // 2-value slice.
            var expected = booster.Predict(x, 4, 2);
            for (var r = 0; r < 4; r++)
                Assert.Equal(expected[r], model.Predict(x.AsSpan(r * 2, 2)), 12);
            // The training.json saved with the models loads back with both model jobs.
            Assert.True(TrainingJob.Load(Path.Combine(job.OutputFolder, "training.json")).Models.Count == 2);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }
}
