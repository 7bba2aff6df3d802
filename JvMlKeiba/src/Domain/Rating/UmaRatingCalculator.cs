/*
 * Keeps a TrueSkill state for each horse across races and turns each race result into UmaRating
 * records. StateOf looks in the in-memory dictionary first, then asks the injected fallback for
 * the last stored record, and otherwise uses a fresh default rating. Rate exposes each horse's
 * rating before the race, calls TrueSkill.Rate in the finish order given, and stores the new
 * states. It also records the peak exposed rating and a rate relative to the field average.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Rating;

/// <summary>馬のレーティングの状態（TrueSkill の Gaussian と最大レートの時点）。Python 版の <c>RatingState</c>。</summary>
public readonly record struct UmaRatingState(
    Gaussian Rating,
    double MaxMu,
    double MaxSigma,
    int TotalRaces);

/// <summary>
/// 馬のレーティング計算。Python 版の <c>UmaRatingCalculator</c>。
/// 過去のレーティングの取り出しは外部から注入される関数で行う。
/// </summary>
public sealed class UmaRatingCalculator
{
    private readonly TrueSkill _env;
    /// <summary>
    /// Optional lookup of the last stored record for a horse, used when the horse is not yet in
    /// _states.
    /// </summary>
    private readonly Func<string, RaceCode, UmaRating?>? _fallback;
    /// <summary>
    /// Keyed by horse code with ordinal comparison. Entries are written by Restore and after each
    /// rated race.
    /// </summary>
    private readonly Dictionary<string, UmaRatingState> _states = new(StringComparer.Ordinal);

    /// <summary>Python 版の初期状態（<c>RatingState = None</c> → TrueSkill の <c>CreateRating()</c>）。</summary>
    public UmaRatingCalculator(TrueSkill env, Func<string, RaceCode, UmaRating?>? fallback = null)
    {
        _env = env;
        _fallback = fallback;
    }

    /// <summary>レーティング履歴から状態を復元する（<c>CurrentRating</c> は後から変えうる値なので履歴から復元する）。</summary>
    public void Restore(UmaRating last)
    {
        // The Gaussian is rebuilt from the stored mean and sigma, while the peak and race count
        // are copied as they are.
        _states[last.UmaCode] = new UmaRatingState(
            _env.CreateRating(last.CurrentMu, last.CurrentSigma),
            last.MaxMu,
            last.MaxSigma,
            last.TotalRaces);
    }

    private UmaRatingState StateOf(string umaCode, RaceCode raceCode)
    {
        if (_states.TryGetValue(umaCode, out var state))
        {
            return state;
        }

        // A record from the fallback is cached through Restore, so later races skip the lookup.
        var last = _fallback?.Invoke(umaCode, raceCode);
        if (last is not null)
        {
            Restore(last);
            return _states[umaCode];
        }

        var rating = _env.CreateRating();
        // A fresh default is returned but not stored. With KeibaWeb the initial MaxMu is the
        // exposed value ≈ 0, and TotalRaces is 0.
        return new UmaRatingState(rating, _env.Expose(rating), rating.Sigma, 0);
    }

    /// <summary>1 レースのレーティングを更新する。Python 版の <c>Rate</c>。</summary>
    public List<UmaRating> Rate(RaceCode raceCode, IReadOnlyList<string> umaCodes)
    {
        // 1 頭のみのレースは更新の意味がない（Python 版のコメント通り）。
        if (umaCodes.Count < 2)
        {
            // No update takes place. Before and after are equal, the race rate is 0, and the state
            // is not written back.
            var single = new List<UmaRating>(umaCodes.Count);
            foreach (var umaCode in umaCodes)
            {
                var state = StateOf(umaCode, raceCode);
                var before = _env.Expose(state.Rating);
                single.Add(new UmaRating
                {
                    RaceCode = raceCode,
                    UmaCode = umaCode,
                    UmaRateBefore = before,
                    RaceUmaRate = 0,
                    UmaRateAfter = before,
                    CurrentMu = state.Rating.Mu,
                    CurrentSigma = state.Rating.Sigma,
                    MaxMu = state.MaxMu,
                    MaxSigma = state.MaxSigma,
                    TotalRaces = state.TotalRaces,
                });
            }

            return single;
        }

        var states = new UmaRatingState[umaCodes.Count];
        var befores = new double[umaCodes.Count];
        var ratings = new Gaussian[umaCodes.Count];
        var average = 0d;
        for (var i = 0; i < umaCodes.Count; i++)
        {
            states[i] = StateOf(umaCodes[i], raceCode);
            ratings[i] = states[i].Rating;
            befores[i] = _env.Expose(ratings[i]);
            average += befores[i];
        }

        // Mean of the exposed ratings before the race, used as the baseline for RaceUmaRate.
        average /= befores.Length;
        // umaCodes order is passed on unchanged and becomes the finish order in TrueSkill.Rate.
        var newRatings = _env.Rate(ratings);

        var results = new List<UmaRating>(umaCodes.Count);
        for (var i = 0; i < umaCodes.Count; i++)
        {
            var state = states[i];
            var rating = newRatings[i];
            var after = _env.Expose(rating);
            var newMaxMu = Math.Max(state.MaxMu, after);
            // The peak's sigma changes only when the new exposed value sets a new maximum. Equal
            // values keep the old sigma.
            var newMaxSigma = newMaxMu == state.MaxMu ? state.MaxSigma : rating.Sigma;
            var newState = new UmaRatingState(rating, newMaxMu, newMaxSigma, state.TotalRaces + 1);
            _states[umaCodes[i]] = newState;

            results.Add(new UmaRating
            {
                RaceCode = raceCode,
                UmaCode = umaCodes[i],
                UmaRateBefore = befores[i],
                RaceUmaRate = ((after - average) / (average + 0.001)) * 100,
                UmaRateAfter = after,
                CurrentMu = rating.Mu,
                CurrentSigma = rating.Sigma,
                MaxMu = newMaxMu,
                MaxSigma = newMaxSigma,
                TotalRaces = newState.TotalRaces,
            });
        }

        return results;
    }
}
