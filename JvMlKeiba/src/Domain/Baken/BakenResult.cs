namespace JvMlKeiba.Domain.Baken;

/// <summary>馬券の結果。</summary>
public sealed class BakenResult
{
    /// <summary>
    /// Holds the outcome of one bet: its status plus the payout and refund amounts, with the total
    /// return taken from both. Any status other than Pending counts as settled.
    /// </summary>
    public BakenStatus Status;

    /// <summary>払戻金。</summary>
    public long Haraimodoshi;

    /// <summary>返還金。</summary>
    public long Refund;

    /// <summary>払戻と返還の合計。</summary>
    public long Return => Haraimodoshi + Refund;

    /// <summary>確定済みかどうか。</summary>
    public bool IsSettled => Status != BakenStatus.Pending;

    /// <summary>状態の表示名。</summary>
    public string StatusName => Status switch { BakenStatus.Hit => "的中", BakenStatus.Miss => "不的中", BakenStatus.Refunded => "返還", _ => "未確定" };
}
