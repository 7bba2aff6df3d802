/*
 * Builds the lookup from every expanded feature column name to its display label, and alongside it
 * the definition each column came from. Each current definition is expanded by its kind into a
 * family of "current_"-prefixed columns, and each past definition is repeated for runs 1 to
 * PastRuns as "N_name". Static, DefinitionOf and IsDefinedCurrent all read the result of that one
 * build, while Build copies it and adds per-model Stage1 columns. When two writes use the same
 * key, the later one replaces the earlier.
 */
using System.Text.Json;
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

/// <summary>サマリ・分析の対象特徴量のみを扱うユーティリティ。</summary>
public static class FeatureNameMap
{
    /// <summary>表示する過去走の本数。ここを変えると全件数も追従する。</summary>
    public const int PastRuns = 6;

    /// <summary>
    /// These are plain suffix sets, so IsDefinedPast and IsDefinedStage1 test a bare definition
    /// name, not a run-numbered or model-prefixed column.
    /// </summary>
    private static readonly HashSet<string> PastNames =
        FeatureDefinitions.Past.Select(d => d.Name).ToHashSet();

    private static readonly HashSet<string> Stage1Names =
        FeatureDefinitions.Stage1.Select(d => d.Name).ToHashSet();

    /// <summary>
    /// Takes the part after "current_", so an expanded name such as "x_rank" passes when x is
    /// Ranked, and a bare past name does not.
    /// </summary>
    public static bool IsDefinedCurrent(string name) => Static.ContainsKey("current_" + name);
    public static bool IsDefinedPast(string name) => PastNames.Contains(name);
    public static bool IsDefinedStage1(string name) => Stage1Names.Contains(name);

    private static IReadOnlyDictionary<string, string>? _static;
    private static Dictionary<string, FeatureDefinition>? _definitionOf;

    /// <summary>
    /// Built lazily on first read; the build also fills _definitionOf, which DefinitionOf depends
    /// on.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Static =>
        _static ??= BuildStatic();

    /// <summary>current_* / N_* のいずれでも、それを展開した基底の定義を返します。</summary>
    public static FeatureDefinition? DefinitionOf(string feature)
    {
        // BuildStatic assigns _definitionOf itself, so calling it is enough here even though its
        // returned label map is not kept.
        if (_definitionOf is null) BuildStatic();
        // Lookup uses the full column name, such as "current_x_rank" or "3_y"; an unknown name
        // gives null.
        return _definitionOf!.GetValueOrDefault(feature);
    }

    /// <summary>Stage1 Label を前置した拡張版。</summary>
    public static Dictionary<string, string> Build(IEnumerable<(string Key, string Label)> stage1Models)
    {
        // Copied so that the added Stage1 entries never land in the shared Static map.
        var map = Static.ToDictionary(p => p.Key, p => p.Value);
        foreach (var (key, label) in stage1Models)
            foreach (var d in FeatureDefinitions.Stage1)
                map[key + "_" + d.Name] = label.Replace("モデル", "") + d.Label;
        return map;
    }

    private static Dictionary<string, string> BuildStatic()
    {
        var map = new Dictionary<string, string>();
        var defs = new Dictionary<string, FeatureDefinition>();
        foreach (var d in FeatureDefinitions.Current)
        {
            var expanded = new Dictionary<string, string>();
            var prefix = "current_" + d.Name;
            switch (d.Kind)
            {
                case FeatureKind.Ranked: Ranked(expanded, prefix, d.Label); break;
                case FeatureKind.SireBmsChaku: SireBmsChaku(expanded, prefix, d.Label); break;
                case FeatureKind.Chaku: Chaku(expanded, prefix, d.Label); break;
                case FeatureKind.Smoothed: Smoothed(expanded, prefix, d.Label); break;
                default: expanded[prefix] = d.Label; break;
            }
            foreach (var (name, label) in expanded)
            {
                map[name] = label;
                defs[name] = d;
            }
        }
        // Past columns are numbered from 1; with PastRuns = 6, a definition "z" yields "1_z"
        // through "6_z", each label led by its run number.
        for (var run = 1; run <= PastRuns; run++)
        {
            foreach (var d in FeatureDefinitions.Past)
            {
                map[$"{run}_{d.Name}"] = $"{run}走前 {d.Label}";
                defs[$"{run}_{d.Name}"] = d;
            }
        }
        _definitionOf = defs;
        return map;
    }

    // current_* を種別ごとの順序・ラベルで展開
    private static void Ranked(Dictionary<string, string> map, string prefix, string label)
    {
        map[prefix] = label;
        map[prefix + "_rank"] = label + "（順位）";
        map[prefix + "_rank_ratio"] = label + "（順位比率）";
        map[prefix + "_hensachi"] = label + "（偏差値）";
        map[prefix + "_std"] = label + "（標準偏差）";
    }

    private static void Smoothed(Dictionary<string, string> map, string prefix, string label)
    {
        map[prefix] = label;
        map[prefix + "_smoothed"] = label + "（平滑化）";
        map[prefix + "_logit"] = label + "（logit）";
        map[prefix + "_rank"] = label + "（順位）";
        map[prefix + "_rank_ratio"] = label + "（順位比率）";
        map[prefix + "_is_top3"] = label + "（上位3）";
        map[prefix + "_is_top5"] = label + "（上位5）";
        map[prefix + "_hensachi"] = label + "（偏差値）";
        map[prefix + "_std"] = label + "（標準偏差）";
        map[prefix + "_absolute_rank"] = label + "（絶対ランク）";
    }

    /// <summary>
    /// Writes no bare-prefix entry: 5 count columns, plus three rates that Smoothed expands into 9
    /// columns each, for 32 columns in all.
    /// </summary>
    private static void Chaku(Dictionary<string, string> map, string prefix, string label)
    {
        map[prefix + "_total"] = label + "（出走数）";
        map[prefix + "_chaku_1"] = label + "（1着数）";
        map[prefix + "_chaku_2"] = label + "（2着数）";
        map[prefix + "_chaku_3"] = label + "（3着数）";
        map[prefix + "_chakugai"] = label + "（着外数）";
        Smoothed(map, prefix + "_win_ratio", label + "勝率");
        Smoothed(map, prefix + "_rentai_ratio", label + "連対率");
        Smoothed(map, prefix + "_fukusho_ratio", label + "複勝率");
    }

    /// <summary>
    /// Adds six distance columns to Chaku's 32, giving 38 columns per definition.
    /// </summary>
    private static void SireBmsChaku(Dictionary<string, string> map, string prefix, string label)
    {
        Chaku(map, prefix, label);
        map[prefix + "_avg_kyori_win"] = label + "平均勝利距離";
        map[prefix + "_avg_kyori_rentai"] = label + "平均連対距離";
        map[prefix + "_avg_kyori_fukusho"] = label + "平均複勝距離";
        map[prefix + "_avg_kyori_win_diff"] = label + "勝利距離差";
        map[prefix + "_avg_kyori_rentai_diff"] = label + "連対距離差";
        map[prefix + "_avg_kyori_fukusho_diff"] = label + "複勝距離差";
    }

}
