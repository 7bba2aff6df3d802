/*
 * One row of the special-registration list, joining the registration with the horse, its age, its
 * last run, and its ability and aptitude values.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>特別登録馬一覧の1頭。指数・適性は基準になる値が無ければ空。</summary>
public sealed class TokubetsuUmaRow
{
    public TokubetsuUma Entry = null!;
    public Uma? Uma;
    /// <summary>馬齢。</summary>
    public int? Barei;
    public RaceUma? LastRun;
    public double? RiAbility;
    public double? FiAbility;
    public double? LiAbility;
    public double? Aptitude;
}
