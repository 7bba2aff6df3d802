/*
 * Splits a raw corner-passing string at its first space into the passing order and the trimmed
 * remainder of horses that did not pass, then builds a corner label and display text from those
 * parts.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// コーナー通過順位の値オブジェクト。コーナー番号・周回数・通過順位と、
/// 通過しなかった馬の部分を分けて持つ。
/// </summary>
public readonly record struct CornerOrder(int Corner, int Shukaisu, string Juni, string NotPassed)
{
    /// <summary>
    /// 生の通過順位文字列から作る。最初の空白より後ろを通過しなかった馬の部分として切り分ける。
    /// </summary>
    public static CornerOrder Of(int corner, int shukaisu, string raw)
    {
        string text = (raw ?? "").TrimEnd();
        int space = text.IndexOf(' ');
        if (space >= 0)
        {
            // For "1,2,3 5" this gives "1,2,3" and "5"; trailing spaces were trimmed first, so
            // NotPassed is never empty here.
            return new CornerOrder(corner, shukaisu, text.Substring(0, space), text.Substring(space).Trim());
        }
        return new CornerOrder(corner, shukaisu, text, "");
    }

    /// <summary>"3角" 形式のラベル。2 周目以降は "3角(2周目)" 形式。</summary>
    public string Label => Shukaisu <= 1 ? $"{Corner}角" : $"{Corner}角({Shukaisu}周目)";

    /// <summary>表示用文字列。通過しなかった馬がいれば括弧書きで付ける。</summary>
    public string ToS() => NotPassed != "" ? Juni + "（通過せず " + NotPassed + "）" : Juni;
}
