/*
 * Constants for the gap in days between a horse's consecutive runs, and a grading of that gap into
 * six rotation categories.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 同一馬の出走間隔（日）の区分と規則の定数。
/// </summary>
public static class RaceInterval
{
    /// <summary>出走間隔の区分境界（日。連続する 2 出走の開催日の差）</summary>
    public static readonly int[] RotationBounds = [21, 63, YasumiakeDays, YasumiakeLongFeatureDays, YasumiakeVeryLongFeatureDays];

    /// <summary>
    /// Returns the 1-based index of the first bound the gap is below: 30 days gives 2 (below 63),
    /// 100 gives 4 (below 200), and 300 or more gives 6, labelled 300日以上 in RotationChoices.
    /// </summary>
    public static int RotationCategoryOf(int days)
    {
        for (var i = 0; i < RotationBounds.Length; i++)
        {
            if (days < RotationBounds[i])
                return i + 1;
        }
        return RotationBounds.Length + 1;
    }

    /// <summary>境界の並びから作る「日未満／以上」ラベル</summary>
    public static ValueChoices RotationChoices { get; } = ValueChoices.OrderedOf(
        [.. RotationBounds.Select((d, i) => ((double)(i + 1), $"{d}日未満")), ((double)(RotationBounds.Length + 1), $"{RotationBounds[^1]}日以上")]);

    /// <summary>連闘: 前走から 10 日未満</summary>
    public const int RentouMaxDays = 10;
    public const string RentouLabel = "連闘";

    /// <summary>中 1 週（前走から 16 日未満）</summary>
    public const int Chu1MaxDays = 16;
    public const string Chu1Label = "中1週";

    /// <summary>休み明け: 100 日</summary>
    public const int YasumiakeDays = 100;

    /// <summary>半年以上の休み明け: 180 日</summary>
    public const int LongYasumiakeDays = 180;
    public const string LongYasumiakeLabel = "半年以上";

    /// <summary>長期休み明けの区分境界（日）</summary>
    public const int YasumiakeLongFeatureDays = 200;
    /// <summary>
    /// With YasumiakeDays these form the last three RotationBounds, so changing them moves the
    /// category edges and their labels.
    /// </summary>
    public const int YasumiakeVeryLongFeatureDays = 300;

    /// <summary>休み明け 2 走目とみなす前走からの間隔の上限（日）</summary>
    public const int Yasumiake2SouMaxDays = 50;
}
