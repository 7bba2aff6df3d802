/*
 * Holds an ability distribution with its run count, plus one horse's result in one race.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// 馬の RI。事前分布 N(μ, σ²) の平均と標準偏差と、この指標で走った回数。
/// </summary>
public readonly record struct RiState(double Ability, double Sd, int Runs)
{
    /// <summary>1回以上走っているときだけ能力を返す。</summary>
    public static double? KnownAbility(RiState? state)
    {
        if (state is RiState s && s.Runs > 0) return s.Ability;
        return null;
    }

    /// <summary>能力が <paramref name="known"/> の中で何番目か。自分より大きい値の数に 1 を足す。</summary>
    public static int? RankOf(double? ability, IEnumerable<double> known)
    {
        if (ability is not double ab) return null;
        // Only strictly larger values count, so ties share a rank: 1.0 among {2, 1, 1, 0.5} ranks
        // 2.
        return 1 + known.Count(v => v > ab);
    }
}

public readonly record struct RiResult(string UmaCode, double Ri, double RaceEffect, RiState Before, RiState After);
