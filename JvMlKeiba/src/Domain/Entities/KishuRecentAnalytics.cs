/*
 * Holds the recent-period tallies for one jockey or trainer code on one date. Groups runs parallel
 * to Names: it is allocated with Names.Length slots, and the indexer turns a name into a slot by
 * its position in Names. Names lists eight keys, two periods times four groups (all, shiba, dirt,
 * obstacle).
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 騎手または調教師の、直近の期間（30日・60日）を全体・芝・ダート・障害に分けて数えた集計。騎手も調教師も同じ形。
/// </summary>
public sealed class KishuRecentAnalytics
{
    /// <summary>まとまり名（Names の要素）→ その集計。未知の名前は <see cref="ArgumentException"/>。</summary>
    public ChakuCount this[string name]
    {
        get
        {
            // Exact, case-sensitive linear search. The position in Names is also the index into
            // Groups.
            int i = System.Array.IndexOf(Names, name);
            // An unknown key throws rather than returning a default tally.
            if (i < 0)
                throw new ArgumentException($"まとまり {name} はありません");
            return Groups[i];
        }
    }

    /// <summary>割合（0〜1）。分母0などで求まらなければ 0。</summary>
    public static double Ratio(int num, int den) => ChakuCount.Ratio(num, den) ?? 0;

    /// <summary>集計の日付（YYYYMMDD）。</summary>
    public string RaceDate = "";

    /// <summary>集計対象の騎手または調教師コード。</summary>
    public string KishuCode = "";

    /// <summary><see cref="Names"/> 順の集計（要素数 <see cref="Names"/>.Length）。</summary>
    public ChakuCount[] Groups = new ChakuCount[Names.Length];

    /// <summary>集計期間の日数。</summary>
    public static readonly int[] Periods = [30, 60];

    /// <summary>まとまり名（期間 × 全体・芝・ダート・障害）。</summary>
    public static readonly string[] Names = ["d30", "d30_shiba", "d30_dirt", "d30_shougai", "d60", "d60_shiba", "d60_dirt", "d60_shougai"];
}
