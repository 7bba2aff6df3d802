/*
 * Classifies a horse's running style into one of seventeen pattern codes (0–16) from its corner
 * positions, finishing place and field size. Each code maps to a full name, a short name and one
 * of six categories. Create puts positions on a 0–10 scale relative to the field size and tests
 * rules in a fixed order, so the first matching rule decides the code. The struct carries only the
 * code, and every name lookup goes through the static Patterns table.
 */
using System.Collections.Generic;

namespace JvMlKeiba.Domain;

/// <summary>
/// 脚質パターンコード。races.kyakushitsu_pattern の値を一箇所で定義する。
/// </summary>
/// <remarks>
/// 脚質パターンは4角までの位置取りと着順から導く。
/// 他の場所で数値を直接ならべず、必ずこの型を通すことで、
/// パターン表示・脚質区分の分類が一様になる。
/// </remarks>
public readonly struct Kyakushitsu(int patternId)
{
    /// <summary>
    /// A default Kyakushitsu has code 0, which maps to the その他 pattern.
    /// </summary>
    public int PatternId { get; } = patternId;

    /// <summary>
    /// 値から名前へ引く表。
    /// </summary>
    private static readonly Dictionary<int, Pattern> Patterns = new()
    {
        [0] = new("その他", "自在", "自", 0),
        [1] = new("逃げ切り", "逃切", "逃", 1),
        [2] = new("逃げ粘り", "逃粘", "逃", 1),
        [3] = new("逃げ差され", "逃垂", "逃", 1),
        [4] = new("逃げバテ", "逃バ", "逃", 1),
        [5] = new("先行抜け出し", "先抜", "先", 2),
        [6] = new("先行粘り", "先粘", "先", 2),
        [7] = new("先行差され", "先垂", "先", 2),
        [8] = new("先行バテ", "先バ", "先", 2),
        [9] = new("まくり成功", "ま成", "ま", 3),
        [10] = new("まくり惜敗", "ま惜", "ま", 3),
        [11] = new("まくり失敗", "ま不", "ま", 3),
        [12] = new("差し成功", "差し", "差", 5),
        [13] = new("差し届かず", "差不", "差", 5),
        [14] = new("追い込み決まる", "追成", "追", 4),
        [15] = new("追い込み届かず", "追惜", "追", 4),
        [16] = new("追い込み失敗", "追不", "追", 4),
    };

    /// <summary>
    /// Indexing the table throws KeyNotFoundException for any code outside 0–16, so callers holding
    /// raw values can check IsValid first.
    /// </summary>
    public string Name => Patterns[PatternId].Name;
    public string ShortName => Patterns[PatternId].ShortName;
    public string CategoryShort => Patterns[PatternId].CategoryShort;
    public int CategoryId => Patterns[PatternId].CategoryId;

    public static bool IsValid(int patternId) => Patterns.ContainsKey(patternId);

    /// <summary>
    /// Returns an empty string for any category outside 0–5. The numbering is not display order: 4
    /// is 追い込み and 5 is 差し.
    /// </summary>
    public static string CategoryName(int category) => category switch
    {
        0 => "自在",
        1 => "逃げ",
        2 => "先行",
        3 => "まくり",
        4 => "追い込み",
        5 => "差し",
        _ => "",
    };

    public static string CategoryShortName(int category) => category switch
    {
        0 => "自",
        1 => "逃",
        2 => "先",
        3 => "ま",
        4 => "追",
        5 => "差",
        _ => "",
    };

    /// <summary>脚質区分の選択肢。表示名は CategoryName から引く。</summary>
    public static ValueChoices CategoryChoices { get; } = ValueChoices.Of(new[] { 1, 2, 5, 4, 3, 0 }
        .Select(c => ((double)c, CategoryName(c))));

    /// <summary>1レースの数字だけから脚質パターンを導く。数字が足りないときは null（判定しない）。</summary>
    /// <param name="corner">1〜4角の位置取り（0以下は通過していない角）。</param>
    /// <param name="chakujun">着順（不明のときは null）。</param>
    /// <param name="shussoTosu">出走頭数。</param>
    public static Kyakushitsu? Create(Corner corner, int? chakujun, int shussoTosu)
    {
        // A field size of zero or less would make the relative positions meaningless, so no
        // pattern is produced.
        if (shussoTosu <= 0)
        {
            return null;
        }
        IReadOnlyList<int> c = corner.Positions;
        // Positions of zero or less mean that corner was not passed. The first two positions are
        // optional and become null, which makes later comparisons against them false.
        int? j2 = c[0] > 0 ? c[0] : null;
        int? j3 = c[1] > 0 ? c[1] : null;
        // The positions at indices 2 and 3 are required, and without both no pattern is given.
        if (c[2] <= 0 || c[3] <= 0)
        {
            return null;
        }
        int l1 = c[2];
        int l2 = c[3];
        // Scales a position to 0–10: 3rd of 15 runners gives 2.0, and 12th of 15 gives 8.0.
        double? p2 = j2 / (double)shussoTosu * 10;
        double? p3 = j3 / (double)shussoTosu * 10;
        double pL1 = l1 / (double)shussoTosu * 10;
        double pL2 = l2 / (double)shussoTosu * 10;

        // A position beyond the field size would scale above 10, and it is rejected.
        if (pL1 < 0 || pL1 > 10 || pL2 < 0 || pL2 > 10)
        {
            return null;
        }

        // A horse far back early (7 or more at either optional position) that is 3rd or better at
        // the last position counts as まくり. A missing place is treated like a top-3 finish.
        if (l2 <= 3 && (p2 >= 7 || p3 >= 7))
        {
            return new Kyakushitsu(chakujun is null or <= 3 ? 9 : chakujun is <= 6 ? 10 : 11);
        }
        // Leading at both required positions is 逃げ. The place then picks the code: 1st, 2nd–3rd,
        // 4th–6th, or worse.
        if (l1 == 1 && l2 == 1)
        {
            return new Kyakushitsu(chakujun is null or 1 ? 1 : chakujun is <= 3 ? 2 : chakujun is <= 6 ? 3 : 4);
        }
        // Both positions within the front 40 percent is 先行. For example, 4th then 6th of 16 scales
        // to 2.5 and 3.75.
        if (pL1 <= 4 && pL2 <= 4)
        {
            return new Kyakushitsu(chakujun is null or 1 ? 5 : chakujun is <= 3 ? 6 : chakujun is <= 6 ? 7 : 8);
        }
        // Back at index 2 but ahead of 6 at the last position is a late move, and it uses the same
        // codes as the first rule.
        if (pL1 >= 6 && pL2 < 6)
        {
            return new Kyakushitsu(chakujun is null or <= 3 ? 9 : chakujun is <= 6 ? 10 : 11);
        }
        // Back at both positions is 追い込み.
        if (pL1 >= 6 && pL2 >= 6)
        {
            return new Kyakushitsu(chakujun is null or <= 3 ? 14 : chakujun is <= 6 ? 15 : 16);
        }
        // Reached only with pL1 below 6. This is 差し, split solely into top 3 or not.
        if (pL1 <= 6 && pL2 <= 6)
        {
            return new Kyakushitsu(chakujun is null or <= 3 ? 12 : 13);
        }
        // Reached when a mid-field horse drops behind 6 at the last position. For example, 5th
        // then 14th of 16 scales to 3.1 and 8.75, and neither value fits any rule above.
        return new Kyakushitsu(0);
    }

    /// <summary>
    /// CategoryId uses the same numbering as CategoryName, so CategoryName(CategoryId) gives the
    /// long category name.
    /// </summary>
    private readonly record struct Pattern(string Name, string ShortName, string CategoryShort, int CategoryId);
}
