/*
 * Maps each model feature name to a factor (a group key and label plus a factor key and label) so
 * that contributions can be added up by meaning rather than per column. For each name, `Of` first
 * tests the caller's stage-1 prediction columns. Otherwise it builds the group from the caller's
 * `groupOf` through `Group`, then looks up the feature definition. Past-race features with a
 * numeric prefix get keys that carry the race count. `FactorRow` holds the per-key sums.
 */
using System.Text.RegularExpressions;
using JvMlKeiba.Domain.Features;

namespace JvMlKeiba.Domain.Ml;

public sealed record FeatureFactor(string GroupKey, string GroupLabel, string FactorKey, string FactorLabel);

/// <summary>キー(<see cref="FeatureFactor.FactorKey"/>)ごとに足した寄与。</summary>
public sealed class FactorRow
{
    public string Key = "";
    public string Label = "";
    public string GroupLabel = "";
    public double Contribution;
    public double RaceDiff;
    public int FeatureCount;
}

/// <summary>特徴名を意味で括る（表示の側へ渡すのはこのキー）。</summary>
public static class FeatureFactors
{
    /// <summary>
    /// Returns one factor per name, in the same order as `featureNames`; `stage1` is copied to a
    /// list once because it is scanned again for every name.
    /// </summary>
    public static FeatureFactor[] Of(IReadOnlyList<string> featureNames,
        Func<string, string> groupOf,
        IEnumerable<(string Column, string Label)> stage1)
    {
        var stage1List = stage1.ToList();
        return featureNames.Select(name =>
        {
            foreach (var (column, label) in stage1List)
            {
                // A name counts as stage-1 only if it starts with a column plus "_" and the rest
                // is a defined stage-1 name; the first matching column wins, and its label has
                // "モデル" removed.
                if (name.StartsWith(column + "_", StringComparison.Ordinal)
                    && FeatureNameMap.IsDefinedStage1(name[(column.Length + 1)..]))
                    return new FeatureFactor("stage1", "1段目の予測", "stage1:" + column,
                        label.Replace("モデル", "") + "の予測");
            }
            var (factorKey, factorLabel) = Group(groupOf(name));
            var definition = FeatureNameMap.DefinitionOf(name);
            // Names with no definition keep their raw name as both factor key and label, under the
            // resolved group.
            if (definition is null)
                return new FeatureFactor(factorKey, factorLabel, "feature:" + name, name);
            var match = PastFeature.Match(name);
            // For example "3_x", whose definition is a past feature, gets the key "past:3:" plus
            // the definition name and a label starting "3走前". The group is only replaced by
            // "past:3" when it resolved to "other".
            if (match.Success && FeatureDefinitions.Past.Contains(definition))
            {
                var n = match.Groups[1].Value;
                if (factorKey == "other")
                {
                    factorKey = "past:" + n;
                    factorLabel = n + "走前";
                }
                return new FeatureFactor(factorKey, factorLabel,
                    "past:" + n + ":" + definition.Name, n + "走前 " + definition.Label);
            }
            return new FeatureFactor(factorKey, factorLabel,
                "current:" + definition.Name, definition.Label);
        }).ToArray();
    }

    private static readonly Dictionary<string, string> GroupLabels = new()
    {
        ["main"] = "基本",
        ["graph"] = "PageRank",
        ["rating"] = "レーティング",
        ["speed_analytics"] = "指数統計",
        ["speed"] = "スピード指数",
        ["uma_seiseki"] = "馬の成績",
        ["kishu"] = "騎手",
        ["chokyoshi"] = "調教師",
        ["sire"] = "父",
        ["bms"] = "母父",
        ["kishu_kyakushitsu"] = "騎手の脚質",
    };

    private static (string key, string label) Group(string group)
    {
        // A null or empty group falls into "other", which the past-feature branch above may still
        // override.
        if (string.IsNullOrEmpty(group))
            return ("other", "その他");
        // Slash-separated groups are mapped segment by segment and joined back in order. For
        // example "past_race_2_speed/kishu" becomes key "past:2/kishu" and label "2走前/騎手"; unknown
        // segments are labelled with themselves.
        var parts = group.Split('/').Select(segment =>
        {
            var match = PastGroup.Match(segment);
            if (match is not null && match.Success)
                return ("past:" + match.Groups[1].Value, match.Groups[1].Value + "走前");
            return (segment, GroupLabels.GetValueOrDefault(segment, segment));
        }).ToList();
        return (string.Join("/", parts.Select(p => p.Item1)),
            string.Join("/", parts.Select(p => p.Item2)));
    }

    private static readonly Regex PastGroup = new(@"^past_race_(\d+)(_speed)?$");

    private static readonly Regex PastFeature = new(@"^(\d+)_(.+)$");
}
