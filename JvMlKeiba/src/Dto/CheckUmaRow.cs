/*
 * One checklist row pairing a marked horse with its latest run.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>馬チェックリストの1行。</summary>
public sealed class CheckUmaRow
{
    /// <summary>馬に付けた印。</summary>
    public CheckMark Mark;
    public Uma Uma;
    /// <summary>直近の出走。出走歴がなければ null。</summary>
    public RaceUma? LastRun;
}
