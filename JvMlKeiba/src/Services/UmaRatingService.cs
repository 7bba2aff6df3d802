using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Rating;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 馬のレーティング（TrueSkill）の計算と保存。中央のレースを日付・レース番号の順にたどり、着順で更新する。
/// 開始日より前の状態は、保存済みのレーティング、無ければ種ファイルから引き継ぐ。
/// </summary>
public sealed class UmaRatingService
{
    private const int SaveBatchSize = 5000;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly UmaRatingRepository _repository;
    private readonly UmaRatingSeedRepository? _seedRepository;

    public UmaRatingService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, UmaRatingRepository repository, UmaRatingSeedRepository? seedRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _repository = repository;
        _seedRepository = seedRepository;
    }

    /// <summary>[from, to] の中央のレースのレーティングを計算して保存する。計算済みのものは上書きする。</summary>
    public UmaRatingSaveResult SaveByRaceDateRange(string from, string to, Action<string>? progress, Func<bool>? cancelled)
    {
        var result = new UmaRatingSaveResult();
        using var _ = _repository.KeepOpen();
        var calculator = new UmaRatingCalculator(TrueSkill.KeibaWeb(), (umaCode, raceCode) =>
        {
            var last = _repository.FindByUmaCode(umaCode).LastOrDefault(e => string.CompareOrdinal(e.RaceCode.Value, raceCode.Value) < 0)
                       ?? _seedRepository?.FindBefore(umaCode, raceCode);
            if (last != null) result.RestoredUmaCount++;
            return last;
        });
        var batch = new List<UmaRating>();
        var date = _raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, forward: true);
        while (date != null && string.CompareOrdinal(date, to) <= 0)
        {
            if (cancelled != null && cancelled())
            {
                result.Cancelled = true;
                break;
            }
            progress?.Invoke($"レーティングを計算しています… {date[..4]}/{date[4..6]}/{date[6..8]}（{result.RaceCount:0} レース）");
            var races = _raceRepository.FindByRaceDate(date)
                .Where(r => r.RaceCode.Place.IsJra && r.DataKubun.HasResult && !r.DataKubun.IsCancelled)
                .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal)
                .ToList();
            if (races.Count > 0)
            {
                var umasByRace = _raceUmaRepository.FindByRaceDate(date).GroupBy(h => h.RaceCode.Value).ToDictionary(g => g.Key, g => g.ToList());
                foreach (var race in races)
                {
                    if (!umasByRace.TryGetValue(race.RaceCode.Value, out var umas)) continue;
                    var order = FinishOrder(umas);
                    if (order.Count == 0) continue;
                    var rated = calculator.Rate(race.RaceCode, order);
                    batch.AddRange(rated);
                    result.RaceCount++;
                    result.UmaCount += rated.Count;
                }
                if (batch.Count >= SaveBatchSize)
                {
                    _repository.Save(batch);
                    batch.Clear();
                }
            }
            date = _raceRepository.FindNeighborRaceDate(date, forward: true);
        }
        // 中断しても計算済みの分は残す
        if (batch.Count > 0) _repository.Save(batch);
        return result;
    }

    /// <summary>着順の付いた馬の馬コードを着順（同着は馬番）の順に。取消・除外・中止は除く。</summary>
    public static List<string> FinishOrder(IEnumerable<RaceUma> umas)
        => umas.Where(h => h.Chakujun.OrderOrNull.HasValue && !h.Chakujun.IsScratchedIjo)
            .OrderBy(h => h.Chakujun.ToI).ThenBy(h => h.Umaban.ToI)
            .Select(h => h.UmaCode).ToList();
}

/// <summary>レーティングの一括計算の集計結果。</summary>
public sealed class UmaRatingSaveResult
{
    public int RaceCount;
    public int UmaCount;

    /// <summary>開始日より前の状態（保存済み・種）から続けた馬の数。</summary>
    public int RestoredUmaCount;

    public bool Cancelled;
}
