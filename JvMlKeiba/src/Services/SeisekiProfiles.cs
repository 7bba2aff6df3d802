using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Services;

/// <summary>騎手・調教師の画面に出すマスタと年間順位（null は順位なし）。</summary>
public sealed class SeisekiProfile<T> where T : SeisekiMaster
{
    public T Master { get; init; } = null!;
    public int? ThisYearRank { get; init; }
    public int? LastYearRank { get; init; }
}

/// <summary>馬主・生産者の一覧の 1 行。本年の成績は最新データ年のマスタだけが持つ。</summary>
public sealed class ShokinProfile
{
    public ShokinMaster Master { get; init; } = null!;
    public bool IsThisYear { get; init; }
    public int? ThisYearRank { get; init; }
}
