/*
 * Reads features.json from a models directory into a name, a description and a private
 * feature-to-group lookup. Only Load fills that lookup. A missing file yields empty strings and an
 * empty lookup, so GroupOf then returns null for every feature.
 */
using System.Text.Json;

namespace JvMlKeiba.Domain.Ml;

/// <summary>
/// 説明変数（特徴量）のグループ分け（features.json）の読み込みと引き方。
/// ファイルが無い場合は空（どの変数もグループに属さない）にする。
/// </summary>
public sealed class FeatureGroups
{
    /// <summary>features.json を読む。ファイルが無い場合は空の構成。</summary>
    public static FeatureGroups Load(string modelsDir)
    {
        var path = Path.Combine(modelsDir, "features.json");
        if (!File.Exists(path)) return new FeatureGroups();

        // The "name", "description" and "groups" properties are required. JsonElement.GetProperty
        // throws KeyNotFoundException when one is absent.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var fg = new FeatureGroups
        {
            Name = root.GetProperty("name").GetString() ?? "",
            Description = root.GetProperty("description").GetString() ?? "",
        };
        foreach (var g in root.GetProperty("groups").EnumerateArray())
        {
            var name = g.GetProperty("name").GetString() ?? "";
            foreach (var f in g.GetProperty("features").EnumerateArray())
                fg._groupOf.TryAdd(f.GetString() ?? "", name);
        }
        return fg;
    }

    public string Name { get; private init; } = "";
    public string Description { get; private init; } = "";

    /// <summary>説明変数名 → グループ名。どのグループにも無い変数はキーが無い。</summary>
    private readonly Dictionary<string, string> _groupOf = new();

    /// <summary>説明変数名 → グループ名（どのグループにも無い変数は null）。</summary>
    public string? GroupOf(string feature) => _groupOf.GetValueOrDefault(feature);
}
