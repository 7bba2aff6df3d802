/*
 * Keeps the list of bet amounts offered as buttons. Normalize reduces any list to positive
 * multiples of the step, removes duplicates, sorts ascending and caps it at ten, falling back to
 * the default list when nothing is left. Parse turns typed text into such a list or an error
 * message, and ToText formats a normalized list back into text.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Baken;

/// <summary>馬券金額の選択肢（100円単位・ボタンに並ぶ額）。</summary>
public static class BakenAmountChoices
{
    /// <summary>ボタンに並べる最大件数。</summary>
    public const int MaxCount = 10;

    /// <summary>既定の選択肢（100・200・300・500・1,000円）。</summary>
    public static readonly int[] Default = [100, 200, 300, 500, 1000];

    /// <summary>100円単位の正の整数だけを残し、重複をなくして小さい順に並べる。空なら既定値。</summary>
    public static int[] Normalize(IEnumerable<int>? amounts)
    {
        // Take runs after sorting, so input above the cap keeps the smallest ten; for example,
        // valid amounts 100 to 1100 keep 100 to 1000.
        var values = (amounts ?? [])
            .Where(a => a > 0 && a % BakenAmounts.Step == 0)
            .Distinct()
            .OrderBy(a => a)
            .Take(MaxCount)
            .ToArray();
        // The collection expression builds a new array, so a caller editing the result does not
        // change the shared Default array.
        return values.Length == 0 ? [.. Default] : values;
    }

    /// <summary>
    /// ユーザーが入力した文字列を解釈する。「100, 200, 300」のようにカンマや空白で区切る。
    /// 100円単位でない金額や10件を超える指定は受け付けない。
    /// </summary>
    public static (int[]? Amounts, string? Error) Parse(string? text)
    {
        // ASCII and full-width commas, the ideographic comma and ASCII and full-width spaces all
        // separate amounts, and repeated separators leave no empty pieces.
        var parts = (text ?? "").Split([',', '、', '，', ' ', '　'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return (null, "金額を入力してください");
        var values = new List<int>();
        foreach (var part in parts)
        {
            // The 円 sign is stripped before parsing, so "500円" reads as 500. Because the comma
            // already splits the text, "1,000" becomes "1" and "000", and "1" is rejected here.
            if (!int.TryParse(part.Replace("円", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount)
                || amount <= 0 || amount % BakenAmounts.Step != 0)
            {
                return (null, $"「{part}」は100円単位の金額ではありません");
            }
            values.Add(amount);
        }
        // The cap counts distinct values, so "100, 100, 200" passes and Normalize then drops the
        // duplicate.
        if (values.Distinct().Count() > MaxCount) return (null, $"金額は {MaxCount} 個までです");
        return (Normalize(values), null);
    }

    /// <summary>金額のリストをカンマ区切りの文字列にする（表示・編集用）。</summary>
    public static string ToText(IEnumerable<int> amounts) =>
        string.Join(", ", Normalize(amounts).Select(a => a.ToString(CultureInfo.InvariantCulture)));
}
