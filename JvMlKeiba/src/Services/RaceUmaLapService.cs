/*
 * Computes estimated laps per horse for every non-cancelled race on each race date from a start
 * date up to an end date, stepping forward with the neighbor-date lookup. A shared private loop
 * passes each race's lap list to a sink. The save path gathers laps into a batch, which is saved
 * at a size threshold and once more at the end. The calculate path keeps every lap in memory.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Lap;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// レース馬ごとの推定ラップを計算し（<see cref="RaceUmaLapBuilder"/>）、
/// 開催日の範囲ごとにまとめて保存する。
/// </summary>
public sealed class RaceUmaLapService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaLapRepository _repository;

    // 十分に大きいバッチごとに保存してメモリに溜め込まない。
    private const int SaveBatchSize = 5000;

    /// <summary>馬番をキーにした、指定レースの推定ラップの辞書を返す。</summary>
    public Dictionary<string, RaceUmaLap> GetByRaceCode(RaceCode raceCode)
    {
        // ToDictionary throws if two laps share one UmaCode; keys are compared ordinally.
        return _repository.FindByRaceCode(raceCode)
            .ToDictionary(e => e.UmaCode, StringComparer.Ordinal);
    }

    public RaceUmaLapService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, RaceUmaLapRepository repository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _repository = repository;
    }

    public RaceUmaLapSaveResult SaveByRaceDateRange(string startDate, string endDate,
        Action<string> progress, Func<bool> cancelled)
    {
        // The handle is disposed when the method returns, which is after the final Save below.
        using var _ = _repository.KeepOpen();
        var batch = new List<RaceUmaLap>();
        var result = Run(startDate, endDate, list =>
        {
            // 十分に大きいバッチで保存し、メモリに推定ラップを溜め込まない。
            batch.AddRange(list);
            // Whole race lists are added before the check, so a batch can go past the threshold:
            // 4990 + 20 saves 5010.
            if (batch.Count >= SaveBatchSize)
            {
                _repository.Save(batch);
                batch.Clear();
            }
        }, progress, cancelled);
        // キャンセル時も計算済みの分は残す。
        _repository.Save(batch);
        return result;
    }

    public List<RaceUmaLap> CalculateByRaceDateRange(string startDate, string endDate)
    {
        var laps = new List<RaceUmaLap>();
        // With no progress or cancellation, every date runs and the counts are discarded.
        Run(startDate, endDate, laps.AddRange, null, null);
        return laps;
    }

    private RaceUmaLapSaveResult Run(string startDate, string endDate,
        Action<List<RaceUmaLap>> sink, Action<string> progress, Func<bool> cancelled)
    {
        var result = new RaceUmaLapSaveResult();
        // If startDate has no races, the walk begins at the date FindNeighborRaceDate returns for
        // it.
        var raceDate = _raceRepository.FindByRaceDate(startDate).Count > 0
            ? startDate
            : _raceRepository.FindNeighborRaceDate(startDate, true);

        // Dates are compared as ordinal strings, so they need one fixed-width format; endDate is
        // inclusive.
        while (raceDate != null && string.CompareOrdinal(raceDate, endDate) <= 0)
        {
            // Cancellation is checked only between dates, so each started date finishes.
            if (cancelled != null && cancelled())
            {
                result.Cancelled = true;
                break;
            }

            foreach (var race in _raceRepository.FindByRaceDate(raceDate).Where(r => r.DataKubun.IsCancelled == false))
            {
                var umaList = _raceUmaRepository.FindByRaceCode(race.RaceCode, null).Where(e => e.DataKubun.IsCancelled == false).ToList();
                var laps = RaceUmaLapBuilder.Build(race, umaList);
                // Races that yield no laps are neither sent to the sink nor counted.
                if (laps.Count == 0) continue;
                sink(laps);
                result.RaceCount++;
                result.UmaCount += laps.Count;
            }

            progress?.Invoke($"推定ラップを計算しています… {raceDate}（{result.RaceCount:0} レース）");
            raceDate = _raceRepository.FindNeighborRaceDate(raceDate, true);
        }

        return result;
    }
}

/// <summary>推定ラップの一括計算の集計結果。</summary>
public sealed class RaceUmaLapSaveResult
{
    public int RaceCount;
    public int UmaCount;
    public bool Cancelled;
}
