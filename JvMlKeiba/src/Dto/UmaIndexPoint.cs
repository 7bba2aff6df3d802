/*
 * Pairs one of a horse's runs with the index values recorded for it.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

public sealed class UmaIndexPoint
{
    public RaceUma RaceUma = null!;
    /// <summary>このレースの競走指数（RI）。</summary>
    public double? Ri;
    /// <summary>馬個別の競走指数（RI）。推定できないときはnull。</summary>
    public double? RiAbility;
    public double? Fi;
    public double? Li;
    public double? Elv;
    public double? Rlv;
}
