/*
 * Looks up a race's mining prediction by passing its race code straight to MiningRepository.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// マイニング予想の取得。
/// </summary>
public sealed class MiningService
{
    private readonly MiningRepository _repository;

    public MiningService(MiningRepository repository)
    {
        _repository = repository;
    }

    /// <summary>レースのマイニング予想、なければ null。</summary>
    public MiningPrediction? GetByRaceCode(string raceCode) => _repository.FindByRaceCode(raceCode);
}
