/*
 * Lays out per-feature model contributions for the runners of a race. GetModels lists catalog
 * models except those named in RacePredictor.Unsupported. BuildRace turns each runner into an
 * input row ordered by the chosen tree model's feature names and hands the rows, feature groups
 * and stage-1 models to RaceShap. Build then picks one runner's row and contributions out of that
 * result.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Dto;

namespace JvMlKeiba.Services;

/// <summary>モデル予測の内訳（特徴量ごとの寄与）を組み立てる。</summary>
public sealed class PredictionBreakdownService
{
    private readonly PredictionService _prediction;
    private readonly DecisionTreeService _trees;
    private readonly FeatureDictionaryService _dictionary;

    public PredictionBreakdownService(PredictionService prediction, DecisionTreeService trees, FeatureDictionaryService dictionary)
    {
        _prediction = prediction;
        _trees = trees;
        _dictionary = dictionary;
    }

    public bool IsAvailable => _prediction.IsAvailable;

    /// <summary>内訳を出せるモデル（名前, 表示名, 既定か）。</summary>
    public List<(string Name, string DisplayName, bool IsDefault)> GetModels() =>
        _prediction.GetCatalog().Models
            .Where(m => !RacePredictor.Unsupported.Contains(m.Name))
            .Select(m => (m.Name, m.DisplayName, m.IsDefault))
            .ToList();

    public IReadOnlyDictionary<string, string> GetFeatureLabels() => _trees.GetFeatureLabels();

    /// <summary>レースの各馬の入力を並べ、モデルの寄与を計算する。値の無い特徴量は NaN。</summary>
    public RaceShap BuildRace(Denma denma, IReadOnlyList<RaceUma> umas, string modelName)
    {
        // The tree model is chosen by name plus whether the race track's TypeCode is 0.
        var model = _trees.GetModel(modelName, denma.Race.Track.TypeCode == 0);
        var inputs = umas.Select(uma =>
        {
            var flat = uma.Features.Flatten();
            // Each row follows model.FeatureNames order, and a name missing from the flattened
            // features or holding null becomes NaN, so every row has one value per feature name.
            return model.FeatureNames
                .Select(name => flat.TryGetValue(name, out var value) && value is { } v ? v : double.NaN)
                .ToArray();
        }).ToList();
        var groups = _dictionary.GetFeatureGroups();
        var stageModels = _prediction.GetCatalog().OfStage(1).Select(m => (m.Name, m.DisplayName));
        return new RaceShap(model, inputs, FeatureFactors.Of(model.FeatureNames, groups.GroupOf, stageModels));
    }

    /// <summary>
    /// uma is a zero-based position in the umas list given to BuildRace, because Inputs and Shap
    /// were built in that order.
    /// </summary>
    public PredictionBreakdown Build(RaceShap race, int uma, int topFeatures, int topTrees) =>
        PredictionBreakdown.Of(race.Model, race.Inputs[uma], topFeatures, topTrees, race.Shap[uma]);
}
