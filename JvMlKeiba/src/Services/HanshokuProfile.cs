/*
 * Holds one breeding horse's master row together with its father's and mother's rows and its
 * sire-line entry.
 */
namespace JvMlKeiba.Services;

using JvMlKeiba.Domain.Entities;

/// <summary>繁殖馬プロファイル（本馬・両親・血統）。</summary>
public sealed class HanshokuProfile
{
    public Hanshoku Hanshoku;
    public Hanshoku Father;
    public Hanshoku Mother;
    public Keito Keito;
}
