namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 調教師の派生値別の成績のまとめ方（ローテーション・騎手の乗り替わり・ブリンカーの着脱・番組条件の変化、
/// ローテーション×番組条件の変化）。名前は <see cref="Analytics.AnalyticsSelection.ChokyoshiDerivedGroup"/> が作るもの。
/// </summary>
public static class ChokyoshiDerivedGroups
{
    /// <summary>
    /// Rotation buckets are numbered from 1, with one more bucket than there are bounds.
    /// </summary>
    private static readonly int[] Rotations = Enumerable.Range(1, RaceInterval.RotationBounds.Length + 1).ToArray();
    private static readonly int[] Flags = [0, 1];
    private static readonly int[] GradeJouken = [0, 1, 2];
    /// <summary>
    /// Static field initializers run before the static constructor, so this map already exists when
    /// it is filled.
    /// </summary>
    private static readonly Dictionary<string, int> IndexByName = new(StringComparer.Ordinal);

    public static IReadOnlyList<string> Names { get; }

    static ChokyoshiDerivedGroups()
    {
        // Insertion order fixes column positions. With B bounds: B+1 rotation names, 2+2+3 flag
        // names, then 3×(B+1) combined names, 4(B+1)+7 in all.
        var names = new List<string>();
        names.AddRange(Rotations.Select(r => $"rotation_{r}"));
        names.AddRange(Flags.Select(k => $"kishu_changed_{k}"));
        names.AddRange(Flags.Select(b => $"blinker_changed_{b}"));
        names.AddRange(GradeJouken.Select(g => $"grade_jouken_changed_{g}"));
        foreach (var r in Rotations) names.AddRange(GradeJouken.Select(g => $"rotation_{r}_grade_jouken_changed_{g}"));
        Names = names;
        // The map must follow the same order as Names.
        for (var i = 0; i < names.Count; i++) IndexByName[names[i]] = i;
    }

    public static int Count => Names.Count;

    public static bool Contains(string name) => IndexByName.ContainsKey(name);

    /// <summary>名前から列位置。無ければ例外。</summary>
    public static int IndexOf(string name) =>
        IndexByName.TryGetValue(name, out var i) ? i : throw new ArgumentException("まとまり " + name + " はありません");

    /// <summary>派生値が入るまとまりを <paramref name="into"/> に足す。値が無い（null）・範囲外の項目は足さない。</summary>
    public static void Match(int? rotation, int? kishuChanged, int? blinkerChanged, int? gradeJoukenChanged, List<int> into)
    {
        // Names not built above, such as kishu_changed_2 or rotation_0, are skipped silently.
        void Add(string name)
        {
            if (IndexByName.TryGetValue(name, out var i)) into.Add(i);
        }
        if (rotation is { } r) Add($"rotation_{r}");
        if (kishuChanged is { } k) Add($"kishu_changed_{k}");
        if (blinkerChanged is { } b) Add($"blinker_changed_{b}");
        if (gradeJoukenChanged is { } g)
        {
            Add($"grade_jouken_changed_{g}");
            // The combined name is added only when both rotation and grade/jouken change are
            // present.
            if (rotation is { } rr) Add($"rotation_{rr}_grade_jouken_changed_{g}");
        }
    }
}
