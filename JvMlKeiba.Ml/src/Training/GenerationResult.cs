using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace JvMlKeiba.Ml.Training;

/// <summary>1つのモデル・1つの馬場の学習の結果。</summary>
public sealed class TrackResult
{
    /// <summary>LightGBM のモデルのテキスト（最良の本数まで）。</summary>
    public string Model { get; set; } = "";
    /// <summary>
    /// The Model text keeps trees only up to BestIteration. TotalIterations counts every round that
    /// ran, so it can be larger.
    /// </summary>
    public int BestIteration { get; set; }
    public int TotalIterations { get; set; }
    public int TrainRows { get; set; }
    public int ValidRows { get; set; }
    public int TestRows { get; set; }
    public double Seconds { get; set; }
    /// <summary>効いた特徴量（gain の大きい順に 50 まで）。</summary>
    public Dictionary<string, double> Importance { get; set; } = [];
    /// <summary>テストの年の評価指標（テストの行が無ければ null）。</summary>
    public Dictionary<string, double>? Test { get; set; }
}

/// <summary>1回の学習（世代）の結果。モデルごと・馬場ごとに集める。</summary>
public sealed class GenerationResult
{
    public TrainingJob Job { get; }
    /// <summary>
    /// Several entries share one definition, one entry per track, and GenerationWriter groups them
    /// by that definition.
    /// </summary>
    public List<(ModelDefinition Definition, string Track, TrackResult Result)> Tracks { get; } = [];
    public double Seconds { get; set; }

    public GenerationResult(TrainingJob job) => Job = job;

    public void Add(ModelDefinition definition, string track, TrackResult result) => Tracks.Add((definition, track, result));
}

/// <summary>
/// 世代のフォルダを書く: モデルのテキスト（<c>&lt;名前&gt;_&lt;馬場&gt;.txt</c>）・metrics.json・features.json・
/// training.json、最後に models.json（これがあるフォルダだけが世代として一覧に出る）。
/// </summary>
public static class GenerationWriter
{
    public static void Write(TrainingJob job, GenerationResult result)
    {
        // The folder is created if needed, and existing files with the same names are overwritten.
        var dir = job.OutputFolder;
        Directory.CreateDirectory(dir);

        var models = new JsonArray();
        var metrics = new JsonObject();
        // ModelDefinition does not override Equals, so grouping compares by reference. All tracks
        // of one model must therefore carry the same instance.
        foreach (var group in result.Tracks.GroupBy(t => t.Definition))
        {
            var definition = group.Key;
            var entry = new JsonObject
            {
                ["name"] = definition.Name,
                ["display_name"] = definition.DisplayName,
                ["stage"] = definition.Stage,
                ["default"] = definition.IsDefault,
                ["kind"] = definition.Kind,
            };
            var byTrack = new JsonObject();
            foreach (var (_, track, r) in group)
            {
                // models.json refers to this file name under the track's key, so the name written
                // here and that entry must stay the same.
                var file = $"{definition.Name}_{track}.txt";
                File.WriteAllText(Path.Combine(dir, file), r.Model);
                entry[track] = new JsonObject { ["file"] = file };
                byTrack[track] = JsonSerializer.SerializeToNode(new
                {
                    best_iteration = r.BestIteration,
                    total_iterations = r.TotalIterations,
                    train_rows = r.TrainRows,
                    valid_rows = r.ValidRows,
                    test_rows = r.TestRows,
                    seconds = r.Seconds,
                    test = r.Test,
                    importance = r.Importance,
                }, TrainingJson.Options);
            }
            models.Add(entry);
            metrics[definition.Name] = byTrack;
        }

        Save(Path.Combine(dir, "metrics.json"), new JsonObject { ["seconds"] = result.Seconds, ["models"] = metrics });
        Save(Path.Combine(dir, "features.json"), new JsonObject
        {
            ["name"] = job.FeatureSetName,
            ["description"] = job.Note,
            ["groups"] = JsonSerializer.SerializeToNode(job.Groups, TrainingJson.Options),
        });
        job.Save(Path.Combine(dir, "training.json"));
        // models.json is written last. A folder whose earlier writes failed has no models.json and
        // so is never listed as a generation.
        Save(Path.Combine(dir, "models.json"), new JsonObject
        {
            ["features"] = job.FeatureSetName,
            ["created"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            ["models"] = models,
        });
    }

    private static void Save(string path, JsonNode node) =>
        File.WriteAllText(path, node.ToJsonString(TrainingJson.Options));
}
