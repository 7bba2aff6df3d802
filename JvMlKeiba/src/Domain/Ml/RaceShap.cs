/*
 * Computes per-entry SHAP values of one model and groups them by factor keys, giving for each
 * group its total contribution and its deviation from the race average. The constructor fills
 * every derived array once, and the grouping methods only read them. Factor i is paired with SHAP
 * index i and mean index i, so Factors must follow the model's feature order.
 */
namespace JvMlKeiba.Domain.Ml;

/// <summary>そのモデルを<b>そのモデル自身</b>で説明した、1頭ぶんの寄与。</summary>
public sealed class RaceShap
{
    public LightGbmModel Model { get; }
    public IReadOnlyList<double[]> Inputs { get; }
    public IReadOnlyList<double[]> Shap { get; }

    /// <summary>特徴量ごとの要因キー・ラベル。</summary>
    public IReadOnlyList<FeatureFactor> Factors { get; }

    /// <summary>特徴量ごとの全馬平均 SHAP。馬ごとの差＝<c>Shap[i] - MeanShap</c> を要因の読みに使う。</summary>
    public double[] MeanShap { get; }

    /// <summary>馬ごとの SHAP 合計 <c>Raw[i] = Σ shap[i,f]</c>。</summary>
    public double[] Raw { get; }

    /// <summary><see cref="Raw"/> の全馬平均。</summary>
    public double MeanRaw { get; }

    public RaceShap(LightGbmModel model, IReadOnlyList<double[]> inputs, IReadOnlyList<FeatureFactor> factors)
    {
        Model = model;
        Inputs = inputs;
        Factors = factors;
        Shap = inputs.Select(x => model.ShapValues(x)).ToList();
        var n = model.FeatureNames.Count;
        // Averages each feature over the entries; with no inputs each mean is 0, since Average on
        // an empty sequence would throw.
        MeanShap = [.. Enumerable.Range(0, n).Select(f => Shap.Count == 0 ? 0.0 : Shap.Average(s => s[f]))];
        Raw = [.. Shap.Select(s => s.Sum())];
        MeanRaw = Raw.Length == 0 ? 0.0 : Raw.Average();
    }

    /// <summary>
    /// 特徴量ラベルの接頭辞で分配した各要因の寄与と、全頭の差からの差分（安定コメントの要因と同じ分配）。
    /// </summary>
    /// <returns>列（キー・ラベル。全馬での RaceDiff の RMS が大きい順）と、列ごとの各馬の RaceDiff（行＝列の並びどおり）。</returns>
    public (List<(string Key, string Label)> Columns, double[][] PerUma) GroupsBySpread()
    {
        var perUma = Enumerable.Range(0, Shap.Count).Select(h => Groups(h).ToDictionary(g => g.Key)).ToList();
        // Columns are taken from the first entry's groups; every entry is grouped with the same
        // Factors, so each key exists in every dictionary and the lookups below succeed.
        if (perUma.Count == 0) return ([], []);
        // Orders columns by how widely entries differ: RaceDiffs 0.3 and -0.1 give RMS sqrt((0.09
        // + 0.01) / 2) ≈ 0.224.
        var rmsByKey = perUma[0].Values.Select(g => (g.Key, g.Label))
                                        .OrderByDescending(g => Rms(g.Key, perUma)).ToList();
        return (rmsByKey, [.. rmsByKey.Select(g => perUma.Select(p => p[g.Key].RaceDiff).ToArray())]);
    }

    /// <summary>ある要因列の全馬での RaceDiff の RMS。</summary>
    private double Rms(string key, List<Dictionary<string, FactorRow>> perUma)
        => Math.Sqrt(perUma.Average(p => p[key].RaceDiff * p[key].RaceDiff));

    /// <summary>
    /// Groups leave GroupLabel empty, while FactorRows carry each factor's group label.
    /// </summary>
    public List<FactorRow> Groups(int uma) => Collect(uma, f => (f.GroupKey, f.GroupLabel, ""));

    public List<FactorRow> FactorRows(int uma) => Collect(uma, f => (f.FactorKey, f.FactorLabel, f.GroupLabel));

    private List<FactorRow> Collect(int uma, Func<FeatureFactor, (string Key, string Label, string Group)> keyOf)
    {
        var groups = new Dictionary<string, FactorRow>();
        var sv = Shap[uma];
        for (var i = 0; i < Factors.Count; i++)
        {
            var (key, label, group) = keyOf(Factors[i]);
            if (!groups.TryGetValue(key, out var g))
                groups[key] = g = new FactorRow { Key = key, Label = label, GroupLabel = group };
            g.Contribution += sv[i];
            // Example: two features of one group with SHAP 0.2 and -0.05 and means 0.1 and 0 give
            // Contribution 0.15 and RaceDiff 0.1 + (-0.05) = 0.05.
            g.RaceDiff += sv[i] - MeanShap[i];
            g.FeatureCount++;
        }
        // Ties in absolute RaceDiff fall back to ordinal key order, so the row order is stable.
        return [.. groups.Values.OrderByDescending(r => Math.Abs(r.RaceDiff)).ThenBy(r => r.Key, StringComparer.Ordinal)];
    }
}
