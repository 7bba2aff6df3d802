using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// 騎手ランク。複勝率(fuku/total)と合計騎乗数から決める。30% 以上は A、20% 以上は B、15% 以上は C、10% 以上は D、5% 以上は E、それ未満は F。
/// 合計 30 騎乗未満は D、着内数 20 以上は D より下にしない。複勝率が無ければ E。
/// </summary>
public readonly struct KishuRank
{
    public const int MinTotal = 30;     // 騎乗数がこれ未満なら D
    public const int WinFloor = 20;     // 着内がこれ以上なら D より下にしない
    /// <summary>
    /// Same value as None, which shows as E.
    /// </summary>
    public const int Unknown = 9;

    /// <summary>1:A, 3:B, 5:C, 7:D, 9:E, 11:F。それ以外の値は 9 に直す。</summary>
    public int Value { get; }

    /// <summary>
    /// Ranks use odd steps 1 to 11. Any other value, including 0, becomes 9 (E).
    /// </summary>
    public KishuRank(int value) => Value = value is 1 or 3 or 5 or 7 or 9 or 11 ? value : 9;

    public static KishuRank None => new(9);

    /// <param name="rentaiRatio">fuku/total。null ならランク無し。</param>
    /// <param name="total">合計騎乗数。</param>
    /// <param name="chaku1">着内数。</param>
    public static KishuRank Calculate(double? rentaiRatio, int? total, int chaku1)
    {
        if (rentaiRatio == null) return None;

        int rank;
        // A null total compares false here, so it falls through to the ratio bands instead of D.
        if (total < MinTotal) rank = 7;
        else if (rentaiRatio >= 0.30) rank = 1;
        else if (rentaiRatio >= 0.20) rank = 3;
        else if (rentaiRatio >= 0.15) rank = 5;
        else if (rentaiRatio >= 0.10) rank = 7;
        else if (rentaiRatio >= 0.05) rank = 9;
        else rank = 11;

        // This only lifts E or F up to D. A to D are left as they are.
        if (chaku1 >= WinFloor && rank > 7) rank = 7;
        return new(rank);
    }

    public string ToS() => Value switch
    {
        1 => "A",
        3 => "B",
        5 => "C",
        7 => "D",
        11 => "F",
        _ => "E",
    };

    /// <summary>
    /// Offered in A to F order.
    /// </summary>
    public static ValueChoices Choices { get; } = ValueChoices.OrderedOf(new[] { 1, 3, 5, 7, 9, 11 }.Select(v => ((double)v, new KishuRank(v).ToS())));
}
