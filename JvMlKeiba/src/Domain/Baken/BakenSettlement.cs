/*
 * Settles one bet against payout data. A cancelled race, a void bet type or a returned runner
 * refunds the stake, and a matching code pays per 100 yen. Otherwise the bet misses, with a
 * special payout when the data flags one for that type.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Baken;

/// <summary>結果照合と払戻金。</summary>
public static class BakenSettlement
{
    /// <summary>特払い（100円あたり）。</summary>
    public const int TokubaraiPer100 = 70;

    /// <summary>払戻データを照合して馬券の結果を付ける。</summary>
    public static BakenResult Settle(Baken baken, HaraimodoshiData? hr, bool raceCancelled = false)
    {
        var result = new BakenResult();
        var betType = baken.Type;
        if (raceCancelled)
        {
            result.Refund = baken.Amount;
            result.Status = BakenStatus.Refunded;
            return result;
        }
        // Data with neither values nor flags counts as not yet available, so the status stays
        // Pending.
        if (hr is null || (!hr.HasValue && !hr.HasFlags)) return result;
        if (hr.IsFuseiritsu(betType) || IsReturned(betType, baken.Code, hr))
        {
            result.Refund = baken.Amount;
            result.Status = BakenStatus.Refunded;
            return result;
        }
        var pays = hr.ItemsOf(betType).Where(item => item.Code == baken.Code).ToList();
        if (pays.Count > 0)
        {
            // Each matching payout line adds stake / 100 times its pay; for example, 500 yen on a
            // 340 payout returns 1,700. Several lines with the same code are all summed.
            result.Haraimodoshi = pays.Sum(item => (long)(baken.Amount / 100) * item.Pay);
            result.Status = BakenStatus.Hit;
            return result;
        }
        // Example: a 300-yen miss under a special payout returns 3 × 70 = 210 while still marked
        // Miss.
        if (hr.IsTokubarai(betType)) result.Haraimodoshi = (long)(baken.Amount / 100) * TokubaraiPer100;
        result.Status = BakenStatus.Miss;
        return result;
    }

    /// <summary>その馬券が返還されているか（取消・除外を含む馬番/枠番に掛かっている）。</summary>
    private static bool IsReturned(BetType type, string code, HaraimodoshiData hr)
    {
        var combo = BakenPlan.ParseCode(type, code);
        if (type.Name == BetType.Wakuren.Name)
        {
            // A bracket bet is returned when any of its brackets is listed, or when a same-bracket
            // pair's bracket is in the separate same-bracket list.
            return combo.Any(hr.HenkanWakuban.Contains) || (combo.Length == 2 && combo[0] == combo[1] && hr.HenkanDoWaku.Contains(combo[0]));
        }
        return combo.Any(hr.HenkanUmaban.Contains);
    }
}
