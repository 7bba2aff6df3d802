/*
 * Pairs training works with their races for a lap line graph.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>調教ラップ折線グラフ用データ。</summary>
public sealed class ChokyoLapGraph
{
    /// <summary>調教とそれに対応するレース。</summary>
    public Dictionary<ChokyoListItem, RaceUma> GoodFinals = new();
    public List<ChokyoListItem> Works = new();
}
