/*
 * Maps a one-character code to a display symbol and a weight reduction in kg, and builds a choice
 * list from the two. Any code outside the table gives an empty symbol and 0 kg.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 見習騎手の記号。
/// </summary>
public static class MinaraiKigou
{
    public static string Of(string code) => code switch
    {
        "1" => "☆",
        "2" => "△",
        "3" => "▲",
        "4" => "★",
        "9" => "◇",
        _ => "",
    };

    /// <summary>減量（kg）。</summary>
    public static int GenryoOf(string code) => code switch
    {
        "1" => 1,
        "2" => 2,
        "3" => 3,
        "4" => 4,
        "9" => 2,
        _ => 0,
    };

    /// <summary>
    /// Code "0" has no symbol, so its label falls back to なし; "9" gives ◇（2kg減）.
    /// </summary>
    public static ValueChoices Choices { get; } =
        ValueChoices.OfCodes(["0", "1", "2", "3", "4", "9"],
            c => Of(c) is { Length: > 0 } s ? $"{s}（{GenryoOf(c)}kg減）" : "なし");
}
