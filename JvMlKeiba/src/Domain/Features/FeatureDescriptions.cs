/*
 * Looks up display labels for feature names in three definition lists: current race, past runs and
 * stage1 output. Each list is turned into a map once when the class is initialized.
 */
namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 特徴量の説明。<see cref="FeatureDefinitions"/> の表示名から引く。
/// 展開した名前（順位・着度数などの接尾辞つき）は、前方が一致する最も長い定義の表示名を返す。見当たらなければ空。
/// </summary>
public static class FeatureDescriptions
{
    /// <summary>当該レースの特徴量（定義名 → 説明）。</summary>
    public static IReadOnlyDictionary<string, string> Current { get; } = ToMap(FeatureDefinitions.Current);

    private static readonly IReadOnlyDictionary<string, string> Past = ToMap(FeatureDefinitions.Past);
    private static readonly IReadOnlyDictionary<string, string> Stage1 = ToMap(FeatureDefinitions.Stage1);

    public static string Of(string name) => Lookup(Current, name);

    /// <summary>過去走の特徴量。</summary>
    public static string OfPast(string name) => Lookup(Past, name);

    /// <summary>stage1 の出力（モデル名を除いた定義名）。</summary>
    public static string OfStage1(string name) => Lookup(Stage1, name);

    private static IReadOnlyDictionary<string, string> ToMap(IEnumerable<FeatureDefinition> defs)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // When names are duplicated, the first definition's label is kept.
        foreach (var d in defs) map.TryAdd(d.Name, d.Label);
        return map;
    }

    private static string Lookup(IReadOnlyDictionary<string, string> map, string name)
    {
        // A null or empty name gives an empty label.
        if (string.IsNullOrEmpty(name)) return "";
        if (map.TryGetValue(name, out var label)) return label;
        // A prefix counts only when it is followed by "_", and the longest matching key wins. A
        // name that extends both "x" and "x_y" gets the label of "x_y".
        return map.Where(x => name.StartsWith(x.Key + "_", StringComparison.Ordinal))
            .OrderByDescending(x => x.Key.Length).Select(x => x.Value).FirstOrDefault() ?? "";
    }
}
