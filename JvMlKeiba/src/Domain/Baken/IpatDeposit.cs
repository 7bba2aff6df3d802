/*
 * Checks a deposit amount and returns an error message, or null when the amount is a multiple of
 * 100 from 100 to 10,000,000.
 */
namespace JvMlKeiba.Domain.Baken;

using System.Globalization;

/// <summary>入金の金額</summary>
public static class IpatDeposit
{
    /// <summary>入金できる金額の単位</summary>
    public const int Unit = 100;
    /// <summary>1 回の入金の上限</summary>
    public const int Max = 10_000_000;

    /// <summary>金額を確かめる（問題なければ null）</summary>
    public static string? Validate(int amount)
    {
        // Zero and negative amounts are reported as not entered. For example, 150 fails the unit
        // check and 10,000,100 fails the maximum.
        if (amount < Unit) return "入金する金額を入力してください";
        if (amount % Unit != 0) return $"入金する金額は {Unit}円単位で入力してください";
        if (amount > Max) return $"入金する金額は {Max.ToString("#,0", CultureInfo.InvariantCulture)}円までです";
        return null;
    }
}
