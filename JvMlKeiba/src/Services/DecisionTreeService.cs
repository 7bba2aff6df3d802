/*
 * Lists the models in the PredictionService catalog, loads a model file for one surface on request
 * while caching only the last one loaded, and builds feature labels from the stage 1 models.
 */
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Services;

public sealed class DecisionTreeService
{
    private readonly PredictionService _prediction;
    /// <summary>
    /// The default holds a null key, so the first request always loads.
    /// </summary>
    private (string Key, LightGbmModel Model) _loaded;

    public DecisionTreeService(PredictionService prediction)
    {
        _prediction = prediction;
    }

    public bool IsAvailable => _prediction.IsAvailable;

    public List<(string Name, string DisplayName, string Kind)> GetModels()
        => [.. _prediction.GetCatalog().Models.Select(m => (m.Name, m.DisplayName, m.Kind))];

    public LightGbmModel GetModel(string modelName, bool shiba)
    {
        // First throws when no model has this name. Switching surface or model replaces the cached
        // entry, so alternating requests reload each time.
        var entry = _prediction.GetCatalog().Models.First(m => m.Name == modelName);
        var path = shiba ? entry.ShibaPath : entry.DirtPath;
        if (_loaded.Key != path)
            _loaded = (path, LightGbmModel.Load(path, true));
        return _loaded.Model;
    }

    public IReadOnlyDictionary<string, string> GetFeatureLabels()
        => FeatureNameMap.Build(_prediction.GetCatalog().OfStage(1).Select(m => (m.Name, m.DisplayName)));
}
