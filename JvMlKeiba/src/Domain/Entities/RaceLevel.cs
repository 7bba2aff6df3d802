/*
 * Holds one race's field-strength figures: in-race values for the winner, the top three, the
 * result and the members, each paired with a level field, all nullable.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>レースレベル（相手関係）の計算結果。</summary>
public sealed class RaceLevel
{
    public RaceCode RaceCode;
    /// <summary>勝ち馬レース内RI。</summary>
    public double? WinnerRi;
    /// <summary>3着内平均レース内RI。</summary>
    public double? Top3Ri;
    public double? ResultRi;
    public double? MemberAbility;

    public double? WinnerLevel;
    public double? Top3Level;
    public double? ResultLevel;
    public double? MemberLevel;
}
