/*
 * Supplies theme-dependent row background colors and a sort key for racecourses. The key is group
 * × 100 + ToI, so a group 1 course with ToI 8 sorts as 108.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 開催・競馬場の表示色と並び順。
/// </summary>
public static class KaisaiColors
{
    public static Color FilteredOutBackColor => Theme.Pick(Color.FromArgb(224, 224, 224), Color.FromArgb(40, 40, 40));  // 除外されている行の背景色
    public static Color TokubetsuBackColor => Theme.Pick(Color.FromArgb(251, 245, 220), Color.FromArgb(74, 68, 42));   // 特別登録の行の背景色

    /// <summary>競馬場の並び順（場コードで 3 群に分け、群の中は場の番号順）</summary>
    public static int OrderOf(Place place) => (place.Code switch
    {
        "05" or "06" => 0,
        "08" or "09" or "07" => 1,
        _ => 2,
    }) * 100 + place.ToI;
}
