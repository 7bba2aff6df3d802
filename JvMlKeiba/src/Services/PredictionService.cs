/*
 * Holds the model catalog for the folder given by ModelLocation and runs race prediction with it.
 * GetCatalog caches the loaded catalog with its folder and reloads when the folder changes.
 * Predict uses that catalog, then derives position and flop-risk values from the fresh
 * predictions.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;

namespace JvMlKeiba.Services;

/// <summary>レースのモデル予測（確率）を出馬表データへ書きつける。</summary>
public sealed class PredictionService
{
    private readonly ModelLocation _location;
    private ModelCatalog? _catalog;
    private string? _catalogDir;
    private readonly object _lock = new();

    public PredictionService(ModelLocation location) => _location = location;

    /// <summary>モデルの置かれているフォルダ。</summary>
    public string ModelsDir => _location.Dir;

    /// <summary>models.json が有るか。無ければ予測はしない。</summary>
    public bool IsAvailable => File.Exists(Path.Combine(ModelsDir, "models.json"));

    /// <summary>モデルのカタログ。フォルダが変わったら読み直す。</summary>
    public ModelCatalog GetCatalog()
    {
        // The lock keeps the catalog and its folder consistent across threads; the returned
        // catalog is used outside the lock.
        lock (_lock)
        {
            var dir = ModelsDir;
            if (_catalog == null || _catalogDir != dir)
            {
                _catalog = ModelCatalog.Load(dir);
                _catalogDir = dir;
            }
            return _catalog;
        }
    }

    /// <summary>
    /// レースの各馬をモデルで予測し、続けて位置取りの予測とモデル順位による凡走リスクを反映する。
    /// モデルが無いか、レースが無いときは何もしない。
    /// </summary>
    public void Predict(Denma? denma)
    {
        // models.json is checked on disk at every call, and a null card or a card without a race
        // returns before any prediction.
        if (!IsAvailable || denma?.Race == null)
        {
            return;
        }
        RacePredictor.Predict(GetCatalog(), denma.Race, denma.RaceUmaList);
        // 各馬の予測が揃ったところで位置取りを予測し、凡走リスクへモデル順位を反映する。
        denma.Race.PredictedPosition = PositionPrediction.Predict(denma.RaceUmaList);
        FlopRisk.ApplyModelRank(denma.RaceUmaList);
    }
}
