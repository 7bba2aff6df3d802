/*
 * Builds the list of usable model pairs from models.json in a directory. Each entry not named in
 * ModelDefinition.Retired has its shiba and dirt text models loaded eagerly through
 * LightGbmModel.Load, along with their resolved paths. ModelEntry.For then picks one model of the
 * pair by track type.
 */
using System.Text.Json;
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Domain.Ml;

public sealed class ModelEntry
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public int Stage { get; init; }
    public bool IsDefault { get; init; }
    public string Kind { get; init; } = "";

    public LightGbmModel Shiba { get; init; }

    public LightGbmModel Dirt { get; init; }

    /// <summary>
    /// モデルの .txt ファイルパス（models.json で指定されたファイル名を結合したパス）。
    /// </summary>
    public string ShibaPath { get; init; } = "";

    public string DirtPath { get; init; } = "";

    /// <summary>
    /// TypeCode 0 selects Shiba. Every other code selects Dirt.
    /// </summary>
    public LightGbmModel For(Track track) =>
        track.TypeCode == 0 ? Shiba : Dirt;
}

/// <summary>
/// models.json から読み込んだモデル（芝・ダートの binary モデルペア）の一覧を管理する。
/// </summary>
public sealed class ModelCatalog
{
    public IReadOnlyList<ModelEntry> Models { get; }

    private ModelCatalog(IReadOnlyList<ModelEntry> models) => Models = models;

    public static ModelCatalog Load(string modelsDir)
    {
        // A missing key makes GetProperty throw, so one malformed entry fails the whole load.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(modelsDir, "models.json")));
        var list = new List<ModelEntry>();
        string PathOf(JsonElement m, string track) =>
            Path.Combine(modelsDir, m.GetProperty(track).GetProperty("file").GetString()!);
        // Loads without withDetails, so these models cannot compute SHAP values.
        LightGbmModel Model(JsonElement m, string track) => LightGbmModel.Load(PathOf(m, track));
        foreach (var m in doc.RootElement.GetProperty("models").EnumerateArray())
        {
            // Retired names are skipped before any model file is read.
            if (ModelDefinition.Retired.Contains(m.GetProperty("name").GetString()!))
            {
                continue;
            }

            list.Add(new ModelEntry
            {
                Name = m.GetProperty("name").GetString()!,
                DisplayName = m.GetProperty("display_name").GetString() ?? "",
                Stage = m.GetProperty("stage").GetInt32(),
                IsDefault = m.GetProperty("default").GetBoolean(),
                Kind = m.GetProperty("kind").GetString() ?? "",
                Shiba = Model(m, "shiba"),
                Dirt = Model(m, "dirt"),
                ShibaPath = PathOf(m, "shiba"),
                DirtPath = PathOf(m, "dirt"),
            });
        }

        return new ModelCatalog(list);
    }

    public IEnumerable<ModelEntry> OfStage(int stage) => Models.Where(m => m.Stage == stage);
}
