/*
 * Holds one horse's rating for one race: the value, the race effect, and the states before and
 * after.
 */
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.Domain.Entities;

/// <summary>馬ごとのレース前状態スナップショット。</summary>
public sealed class RaceUmaRi
{
    public RaceCode RaceCode;
    public string UmaCode = "";

    public double Ri;
    public double RaceEffect;

    public RiState Before;

    public RiState After;
}
