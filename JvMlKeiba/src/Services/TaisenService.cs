/*
 * Builds the matchup table from the race card's horse list via Taisen.Of.
 */
using JvMlKeiba.Dto;

namespace JvMlKeiba.Services;

/// <summary>出馬表の馬から対戦表を組み立てる。</summary>
public sealed class TaisenService
{
    public Taisen Build(Denma denma) => Taisen.Of(denma.RaceUmaList);
}
