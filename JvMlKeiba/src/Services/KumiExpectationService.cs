/*
 * Builds the input for expected-value calculations on combination bets. If the prediction service
 * is available, it builds the race card, runs the prediction on it, and keeps each eligible
 * horse's horse number, bracket number and three raw probabilities as a tuple. The result is
 * wrapped in a KumiExpectation only when at least three horses remain.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Dto;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 組み合わせ馬券の期待値計算用に、出走馬の馬番・枠番と単勝・連対・複勝の予測確率を用意する。
/// 取消・除外の馬、馬番の無い馬、予測の揃っていない馬は載せない。
/// 載せる馬が 3 頭に満たないとき、予想が使えないときは null。
/// </summary>
public sealed class KumiExpectationService
{
    private readonly DenmaService _denma;
    private readonly PredictionService _prediction;

    public KumiExpectationService(DenmaService denma, PredictionService prediction)
    {
        _denma = denma;
        _prediction = prediction;
    }

    public KumiExpectation? Build(RaceCode raceCode)
    {
        if (!_prediction.IsAvailable)
        {
            return null;
        }

        var denma = _denma.Build(raceCode);
        // The prediction runs on the freshly built card before the filter below reads each horse's
        // Predictions.
        _prediction.Predict(denma);
        var horses = denma.RaceUmaList
            .Where(h => !h.IsScratched &&
                        h.Umaban.HasValue &&
                        h.Predictions != null &&
                        h.Predictions.ContainsKey("tansho") &&
                        h.Predictions.ContainsKey("rentai") &&
                        h.Predictions.ContainsKey("fukusho"))
            .Select(h => (Umaban: h.Umaban.ToI, Wakuban: h.Wakuban.ToI,
                Tansho: h.Predictions!["tansho"].Raw,
                Rentai: h.Predictions!["rentai"].Raw,
                Fukusho: h.Predictions!["fukusho"].Raw))
            .ToList();
        // For example, if only 2 horses are left after the filter, the result is null instead of
        // an expectation.
        if (horses.Count < 3)
        {
            return null;
        }
        return new KumiExpectation(horses);
    }
}
