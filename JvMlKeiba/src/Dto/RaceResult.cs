/*
 * Bundles a race with its top three finishers and a dead-heat flag; Of fills these, leaving
 * payouts, race comment and level null.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>レースの結果まわり（結果・払戻・レースコメント）をひと束にしたもの</summary>
public sealed class RaceResult
{
    public Race Race = null!;

    /// <summary>3 着内に同着がある。</summary>
    public bool HasDeadHeat;

    /// <summary>着順 1→2→3 にいる、今走の出走馬。</summary>
    public RaceUma[] Top = new RaceUma[3];

    /// <summary>出走馬から 3 着内を着順・馬番の順に並べて結果を作る</summary>
    public static RaceResult Of(Race race, IEnumerable<RaceUma> raceUmaList)
    {
        // Tied places share a Chakujun value, and the ordinal Umaban sort breaks the tie; two
        // horses placed 1st fill Top[0] and Top[1], and HasDeadHeat is true.
        var hits = raceUmaList.Where(h => h.Chakujun.IsFukusho).OrderBy(h => h.Chakujun.ToI).ThenBy(h => h.Umaban.Code, StringComparer.Ordinal).ToList();
        var result = new RaceResult { Race = race, HasDeadHeat = hits.GroupBy(h => h.Chakujun.ToI).Any(g => g.Count() > 1) };
        for (var i = 0; i < result.Top.Length && i < hits.Count; i++) result.Top[i] = hits[i];
        return result;
    }

    public HaraimodoshiData? Haraimodoshi;
    public RaceComment? RaceComment;
    public RaceLevel? Level;
}
