/*
 * Turns a list of per-combination odds into stakes in 100-yen steps and computes the combined odds
 * of a set of combinations. A stake is either a fixed unit, a user-entered amount, or a share of a
 * budget in proportion to inverse odds. Popularity, Prob and Even all take the same inverse-odds
 * path in Allocate.
 */
namespace JvMlKeiba.Domain.Baken;

/// <summary>金額割り振りの方式。</summary>
public enum BakenAllocation
{
    /// <summary>すべて同じ金額</summary>
    Flat,

    /// <summary>組のオッズに逆比例（人気に厚く）</summary>
    Popularity,

    /// <summary>組のオッズに逆比例</summary>
    Prob,

    /// <summary>組ごとに自分で指定</summary>
    Manual,

    /// <summary>合計金額をオッズの逆数で割り振る（払い戻し均等）</summary>
    Even,
}

/// <summary>金額割り振り。</summary>
public static class BakenAmounts
{
    /// <summary>金額の刻み（100円単位）。</summary>
    public const int Step = 100;

    /// <summary>
    /// <paramref name="allocation"/> = <see cref="BakenAllocation.Manual"/> のときは
    /// <paramref name="manual"/> の各明細の金額をそのまま返し、指定のない明細は <paramref name="unit"/> にする。
    /// <see cref="BakenAllocation.Flat"/> は <paramref name="unit"/>、それ以外は <paramref name="budget"/> をオッズの逆数で割り振る。
    /// 資金は参考値なので合計が <paramref name="budget"/> を超えてもよい。
    /// </summary>
    public static int[] Allocate(BakenAllocation allocation, IReadOnlyList<double?> odds, int unit, int budget,
                                 IReadOnlyList<int?>? manual = null)
    {
        var n = odds.Count;
        var amounts = new int[n];
        // With no combinations the fill does nothing and an empty array is returned.
        if (allocation == BakenAllocation.Flat || n == 0)
        {
            Array.Fill(amounts, Round(unit));
            return amounts;
        }
        if (allocation == BakenAllocation.Manual)
        {
            for (var i = 0; i < n; i++)
            {
                // Manual amounts are truncated to the step, so 250 becomes 200 and 50 becomes 0. A
                // zero is kept here, while the other paths never go below 100.
                amounts[i] = manual is not null && i < manual.Count && manual[i] is { } m ? Math.Max(0, RoundDown(m)) : Round(unit);
            }
            return amounts;
        }
        var valid = odds.Where(o => o is > 0).Select(o => 1.0 / o!.Value).ToList();
        // Combinations without usable odds get the mean inverse odds of the others, or weight 1 if
        // none of them has odds.
        var fallback = valid.Count > 0 ? valid.Average() : 1.0;
        var weights = odds.Select(o => o is > 0 ? 1.0 / o!.Value : fallback).ToArray();
        var total = weights.Sum();
        for (var i = 0; i < n; i++)
        {
            // Example: budget 1000 with odds 2 and 4 gives weights 0.5 and 0.25 and shares of
            // 666.7 and 333.3, which round to 700 and 300. The 100 minimum can push the sum above
            // the budget.
            amounts[i] = Math.Max(Step, (int)Math.Round(budget * weights[i] / total / 100.0, MidpointRounding.AwayFromZero) * Step);
        }
        return amounts;
    }

    /// <summary>100円単位に丸める（最低100円）。</summary>
    private static int Round(int yen) =>
        Math.Max(Step, (int)Math.Round(yen / 100.0, MidpointRounding.AwayFromZero) * Step);

    /// <summary>100円単位で端数を切り捨て（手入力の金額用）。</summary>
    private static int RoundDown(int yen) => yen / Step * Step;

    /// <summary>
    /// 組のオッズから合成オッズを求める。オッズのない組が一つでもあれば null。
    /// </summary>
    public static double? CombinedOdds(IReadOnlyList<double?> odds)
    {
        if (odds.Count is 0 || odds.Any(o => o is not (> 0))) return null;
        // Example: odds 2 and 4 give 1 / (0.5 + 0.25), about 1.33.
        return 1.0 / odds.Sum(o => 1.0 / o!.Value);
    }
}
