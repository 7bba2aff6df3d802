/*
 * Maps indicator values to display colors, picking light or dark variants through Theme. Speed and
 * SenkoAgari rank a value against three thresholds and color it through Of. Contribution,
 * ScoreDiff and RaceLevel return null when no color should be applied.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 指標に応じた表示色。
/// <para>
/// 1・2・3 位は Rank.Of で決め、色は Theme のライト・ダークの組から選ぶ。</para>
/// </summary>
public static class IndexColor
{
    public const double ScoreDiffThreshold = 0.001;             // この差未満なら色を付けない

    /// <summary>
    /// Values of 70 or more that are outside ranks 1 to 3 get pale purple; lower values get gray.
    /// </summary>
    public static Color Speed(double value) => Of(Rank.Of(value, 100.0, 90.0, 80.0), value >= 70.0);

    public static Color Ri(double value) => Speed(value);
    /// <summary>
    /// Every kind other than Speed is colored with the SenkoAgari thresholds.
    /// </summary>
    public static Color Ri(Ri.RiKind kind, double value) => kind == JvMlKeiba.Domain.Ri.RiKind.Speed ? Speed(value) : SenkoAgari(value);

    public static Color SenkoAgari(double value) => Of(Rank.Of(value, 20.0, 10.0, 0.0), value >= -10.0);

    public static Color? Contribution(double value) => value > 0.0 ? Theme.Pick(Color.FromArgb(25, 135, 84), Theme.DarkGreen) : value < 0.0 ? Theme.Pick(Color.FromArgb(220, 53, 69), Theme.DarkRed) : null;   // +は緑、-は赤
    /// <summary>
    /// For example, a diff of 0.0005 returns null, while 0.002 is colored green.
    /// </summary>
    public static Color? ScoreDiff(double diff) => Math.Abs(diff) < ScoreDiffThreshold ? null : Contribution(diff);       // この差未満なら色を付けない
    /// <summary>
    /// Values strictly between -5 and 5 return null.
    /// </summary>
    public static Color? RaceLevel(double value) => value >= 5.0 ? Emphasis : value <= -5.0 ? SystemColors.GrayText : null;

    public static Color Emphasis => Theme.Pick(Color.Red, Theme.DarkRed);   // 1位の強調色

    private static Color Of(int rank, bool fourth) => rank switch
    {
        1 => Emphasis,
        2 => Theme.Pick(Color.Blue, Theme.DarkBlue),
        3 => Theme.Pick(Color.Green, Theme.DarkGreen),
        _ => fourth ? Color.FromArgb(255, 127, 255) : SystemColors.GrayText,    // fourth なら薄い紫、それ以外はグレー
    };
}
