/*
 * Holds one bet: its race, bet type, combination code, stake and purchase progress. The
 * combination and its display text are not stored; they are parsed again from Type and Code by
 * BakenPlan on every read.
 */
namespace JvMlKeiba.Domain.Baken;

/// <summary>
/// 馬券1件。
/// </summary>
public sealed class Baken
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" form (32 hex digits, no hyphens) unless a loader
    /// overwrites it.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public RaceCode RaceCode;
    public BetType Type = BetType.Umaren;
    /// <summary>買い目のコード（<see cref="BakenPlan.ParseCode"/> で馬番の組にする）。</summary>
    public string Code = "";
    public int Amount;
    public string CreatedAt = "";
    public string UpdatedAt = "";
    /// <summary>購入済み金額</summary>
    public int PurchasedAmount;
    /// <summary>購入日時（未購入なら空）</summary>
    public string PurchasedAt = "";

    /// <summary>買う金額 − 購入済み金額（0 未満にはしない）</summary>
    public int Unpurchased => Math.Max(0, Amount - PurchasedAmount);

    /// <summary>
    /// Parsed on every access, so changing Type or Code changes Combo and ComboText at once.
    /// </summary>
    public int[] Combo => BakenPlan.ParseCode(Type, Code);
    public string ComboText => BakenPlan.ComboText(Type, Combo);
}
