/*
 * Holds one race of the head-to-head table together with each entry's run in it.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>
/// 対戦表の1レースぶんの記録。<see cref="Race"/> はそのレース自体で、過去走として取れた場合だけセットされる。
/// </summary>
public sealed class TaisenRace
{
    public RaceCode RaceCode;
    public Race? Race;
    /// <summary>出走馬の並び順（<see cref="Taisen.Entries"/> の添字）をキーにした、そのレースでの各馬の走り。</summary>
    public Dictionary<int, RaceUma> Runs = [];

    /// <summary>
    /// Gives the best positive finishing position among the runs, or 0 when no run has one.
    /// </summary>
    public int BestChakujun => Runs.Values.Select(h => h.Chakujun.ToI).Where(c => c > 0).DefaultIfEmpty(0).Min();
}
