/*
 * Holds per-group ChakuCount tallies for a trainer and jockey pair, and for a trainer's derived
 * groups. Each is a fixed-size array read by group name through an indexer that maps the name to a
 * slot. The pair class also exposes slot 0 directly, and the derived class forwards Ratio to
 * ChakuCount.Ratio.
 */
using System;
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 騎手×調教師 コンビ別の1着数集計。
/// グループは名前で引く（先頭 INDEX 0=全体）。
/// </summary>
public sealed class ChokyoshiKishuAnalytics
{
    public string RaceDate = "";
    public string ChokyoshiCode = "";
    public string KishuCode = "";

    /// <summary>長さ 73 のグループ別1着数集計。</summary>
    public ChakuCount[] Groups = new ChakuCount[AnalyticsGroups.ChokyoshiCount];

    /// <summary>
    /// The name-to-slot lookup comes from ChokyoshiAnalytics, so Groups must follow that ordering;
    /// a slot outside the array throws IndexOutOfRangeException.
    /// </summary>
    public ChakuCount this[string group] => Groups[ChokyoshiAnalytics.ChokyoshiGroupIndex(group)];

    public ChakuCount All => Groups[0];
}

/// <summary>
/// 調教師別の派生グループ1着数集計。
/// </summary>
public sealed class ChokyoshiDerivedAnalytics
{
    public string RaceDate = "";
    public string ChokyoshiCode = "";

    /// <summary>派生グループ別の1着数集計。長さは<see cref="ChokyoshiDerivedGroups.Count"/>。</summary>
    public ChakuCount[] Groups = new ChakuCount[ChokyoshiDerivedGroups.Count];

    /// <summary>グループ名で引く。</summary>
    public ChakuCount this[string group] => Groups[ChokyoshiDerivedGroups.IndexOf(group)];

    /// <summary>率の計算（<see cref="ChakuCount.Ratio"/> と同じ）。</summary>
    public static double? Ratio(int num, int den) => ChakuCount.Ratio(num, den);
}
