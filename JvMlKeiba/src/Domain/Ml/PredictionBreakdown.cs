/*
 * Turns one input row's SHAP values and per-tree leaf values from a LightGBM model into ranked,
 * readable summaries. `Of` computes SHAP values unless they are supplied, ranks features by
 * absolute contribution, and splits the signed and absolute sums into top-k and the rest. It also
 * records two checks, SHAP sum plus base value and leaf sum, that should each match the raw score.
 */
using JvMlKeiba.Domain.Features;

namespace JvMlKeiba.Domain.Ml;

public sealed record FeatureContribution(int Rank, string Name, double Value, double Contribution);

public sealed record TreeContribution(int Rank, int TreeIndex, double Contribution, int LeafIndex, string RootSplit);

public sealed record FeatureContributionSummary(int TopK, int FeatureCount, double TopSigned, double RestSigned, double TopAbs, double RestAbs)
{
    public double TotalSigned => TopSigned + RestSigned;
    public double TotalAbs => TopAbs + RestAbs;
    /// <summary>
    /// Ratios are null when the total is near zero; otherwise top 0.3 and rest 0.1 give 0.75.
    /// </summary>
    public double? TopSignedRatio => Math.Abs(TotalSigned) < 1e-12 ? null : TopSigned / TotalSigned;
    public double? TopAbsRatio => TotalAbs < 1e-12 ? null : TopAbs / TotalAbs;
}

/// <summary>
/// 予測が何で決まったか。値そのものは <see cref="LightGbmModel.ShapValues"/> がくれ、ここは
/// 人が読める形（件数・順位・計）にするだけ。TreeSHAP のことは知らず、知っているのは
/// ツリーと葉の数だけ、というのを保つ。
/// </summary>
public sealed class PredictionBreakdown
{
    public int FeatureCount;
    public int TreeCount;
    /// <summary>シグモイドを通す前の生スコア（葉の値の和）。</summary>
    public double RawScore;
    /// <summary>画面に出す値。分類はシグモイド後、それ以外は生スコア。</summary>
    public double Prediction;
    public bool IsClassifier;
    public double BaseValue;
    public FeatureContributionSummary Summary = null!;
    public double ContributionSumCheck;
    public double TreeSumCheck;
    /// <summary>特徴の寄与（SHAP 値）を、学習済みモデルから作った集計にする。</summary>
    public static PredictionBreakdown Of(LightGbmModel model, double[] x, int topFeatures, int topTrees, double[]? shap = null)
    {
        // The array holds `n` feature values followed by the base value at index `n`; passing a
        // precomputed array skips recomputing it.
        shap ??= model.ShapValues(x);
        var n = model.FeatureNames.Count;
        var rawScore = model.PredictRaw(x);
        // Ties on absolute value go to the higher index first, so the ranking is deterministic.
        var feats = Enumerable.Range(0, n).OrderByDescending(i => Math.Abs(shap[i])).ThenByDescending(i => i).ToList();
        // A negative `topFeatures` gives no listed features; a value above `n` is capped at `n`.
        var k = Math.Clamp(topFeatures, 0, n);
        var b = new PredictionBreakdown
        {
            FeatureCount = n,
            TreeCount = model.NumTrees,
            RawScore = rawScore,
            Prediction = model.Predict(x),
            IsClassifier = model.Sigmoid is not null,
            BaseValue = shap[n],
            Features = [.. feats.Take(k).Select((i, rank) => new FeatureContribution(
                rank + 1, model.FeatureNames[i], x[i], shap[i]))],
            Summary = new FeatureContributionSummary(k, n,
                TopSigned: feats.Take(k).Sum(i => shap[i]),
                RestSigned: feats.Skip(k).Sum(i => shap[i]),
                TopAbs: feats.Take(k).Sum(i => Math.Abs(shap[i])),
                RestAbs: feats.Skip(k).Sum(i => Math.Abs(shap[i]))),
            // 全部足して raw に戻るか。これが合わなければ葉の結線(Dump の読み方)がどこかで食い違っている。
            ContributionSumCheck = shap.Take(n).Sum() + shap[n],
        };
        // Each entry is the tree's (leaf index, leaf value) for this row; their sum is meant to
        // equal `RawScore`.
        var leaves = Enumerable.Range(0, model.NumTrees)
            .Select(t => model.LeafAt(t, x))
            .ToList();
        b.TreeSumCheck = leaves.Sum(l => l.Item2);
        // Trees are ranked by absolute leaf value with the same tie rule; a negative `topTrees`
        // lists none.
        b.Trees = [.. Enumerable.Range(0, leaves.Count)
            .OrderByDescending(t => Math.Abs(leaves[t].Item2)).ThenByDescending(t => t)
            .Take(Math.Max(topTrees, 0))
            .Select((t, rank) => new TreeContribution(
                rank + 1, t, leaves[t].Item2, leaves[t].Item1, model.RootSplit(t)))];
        return b;
    }

    public List<FeatureContribution> Features = [];
    public List<TreeContribution> Trees = [];
}
