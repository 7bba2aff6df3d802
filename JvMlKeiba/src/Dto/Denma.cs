/*
 * Race card data for one race: runners, code and payouts.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>出馬表で使う出走レースのデータ。</summary>
public sealed class Denma
{
    public Race? Race;
    public List<RaceUma> RaceUmaList = new();
    public RaceCode RaceCode;
    public HaraimodoshiData? Haraimodoshi;

    /// <summary>出走馬（<see cref="RaceUmaList"/>）。</summary>
    public List<RaceUma> Uma => RaceUmaList;
}
