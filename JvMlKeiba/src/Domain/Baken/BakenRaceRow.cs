/*
 * Holds the purchased bets of one race, each paired with its result, and derives settlement, hit,
 * point count, stake, return, profit and a status label from that list. Summary code uses OnlyType
 * and ClassName to split or group these rows, and Ordered to sort bets by bet type and then by
 * combination.
 */
namespace JvMlKeiba.Domain.Baken;

using JvMlKeiba.Domain.Entities;

/// <summary>購入済み買い目の 1 レース分</summary>
public sealed class BakenRaceRow
{
    public RaceCode RaceCode;
    public List<(Baken, BakenResult)> Bakens = [];
    /// <summary>
    /// Race may be null, and ClassName then yields "その他". Otherwise ClassName takes the first
    /// JoukenGroups entry whose condition code matches and whose grade list is null or contains the
    /// race's grade.
    /// </summary>
    public Race? Race;

    /// <summary>確定しているか</summary>
    public bool IsSettled => Bakens.Count > 0 && Bakens.All(b => b.Item2.IsSettled);
    /// <summary>的中したか</summary>
    public bool IsHit => Bakens.Any(b => b.Item2.Status == BakenStatus.Hit);

    /// <summary>点数</summary>
    public int Points => Bakens.Count;
    /// <summary>購入金額</summary>
    public long Amount => Bakens.Sum(b => b.Item1.Amount);
    /// <summary>返還額</summary>
    public long Return => Bakens.Sum(b => b.Item2.Return);
    /// <summary>収支</summary>
    public long Profit => Return - Amount;

    /// <summary>状態</summary>
    public string StatusName => IsSettled
        ? IsHit ? "的中" : Bakens.Any(b => b.Item2.Refund > 0) ? "返還あり" : "不的中"
        : "未確定";

    /// <summary>券種の表示順に並べる</summary>
    public static IEnumerable<(Baken, BakenResult)> Ordered(
        IEnumerable<(Baken, BakenResult)> list) =>
        list.OrderBy(b => Array.FindIndex(BakenSummary.TypeOrder, n => n == b.Item1.Type.Name))
            .ThenBy(b => b.Item1.Combo, BakenSummary.ComboComparer);

    /// <summary>指定した券種の買い目だけ</summary>
    public BakenRaceRow? OnlyType(BetType type)
    {
        // Bet types are matched by Name. A race with no bets of the type gives null, so the Type
        // summary leaves that race out of that type's total.
        var list = Bakens.Where(b => b.Item1.Type.Name == type.Name).ToList();
        return list.Count == 0 ? null : new BakenRaceRow { RaceCode = RaceCode, Race = Race, Bakens = list };
    }

    /// <summary>条件別集計で使う、条件のコード</summary>
    public string ClassName => Race == null
        ? "その他"
        : RaceUmaSearchCondition.JoukenGroups
            .FirstOrDefault(g => Race.Joken.JokenCode == g.Item2
                                 && (g.Item3 == null || g.Item3.Contains(Race.Joken.GradeCode))).Item1 ?? "その他";
}
