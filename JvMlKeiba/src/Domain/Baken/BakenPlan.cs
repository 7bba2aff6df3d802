/*
 * Holds the bet type, the building mode and four pick lists chosen on screen, and expands them
 * into concrete combinations. ModesOf limits which modes a type allows, and Columns describes the
 * segments whose picks land in Picks by index. Expand reads those lists according to Size and
 * Mode, drops invalid and duplicate combinations by their CodeOf code, and sorts the result.
 * CodeOf and ParseCode convert between a combination and its fixed-width code string, which
 * settlement parses back.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Baken;

/// <summary>式別ごとの組み立てモード。</summary>
public enum BakenMode
{
    /// <summary>通常</summary>
    Normal,

    /// <summary>ボックス</summary>
    Box,

    /// <summary>ながし（軸から）</summary>
    Nagashi,

    /// <summary>マルチ</summary>
    Multi,

    /// <summary>フォーメーション</summary>
    Formation,
}

/// <summary>
/// 馬券の組み立て。選んだ馬・枠から組み合わせを作る。
/// <para>セグメントの列（<see cref="Columns"/>）ごとに選んだ馬・枠（<see cref="Picks"/>）から
/// 買い目（<see cref="Expand"/>）を作る。</para>
/// </summary>
public sealed class BakenPlan
{
    public BetType Type = BetType.Umaren;
    public BakenMode Mode;
    /// <summary>
    /// Four lists cover the widest layout: three placing columns plus the partner column of an
    /// ordered nagashi.
    /// </summary>
    public List<int>[] Picks = [new(), new(), new(), new()];

    /// <summary>モードの表示名。</summary>
    public static string ModeName(BakenMode mode) => mode switch
    {
        BakenMode.Normal => "通常",
        BakenMode.Box => "ボックス",
        BakenMode.Nagashi => "ながし",
        BakenMode.Multi => "マルチ",
        _ => "フォーメーション",
    };

    public int Size => SizeOf(Type);
    public bool IsWaku => Type.Name == BetType.Wakuren.Name;
    /// <summary>
    /// Three-runner types allow up to two axis picks and other types allow one; only the unordered
    /// nagashi and multi branch of Expand checks this limit.
    /// </summary>
    public int AxisLimit => Size == 3 ? 2 : 1;

    /// <summary>順序あり式別のながし（軸着付き）かどうか。</summary>
    public bool IsOrderedNagashi => Type.Ordered && Mode == BakenMode.Nagashi;

    /// <summary>式別の組数（馬番ごとの式別は 1、3 連系は 3、それ以外は 2）。</summary>
    public static int SizeOf(BetType type)
    {
        if (type.ByUmaban) return 1;
        // Any type that is neither per-runner nor one of the two three-runner types counts as a
        // pair.
        return type.Name is var n && (n == BetType.Sanrenpuku.Name || n == BetType.Sanrentan.Name) ? 3 : 2;
    }

    /// <summary>式別が対応しているモード。</summary>
    public static IReadOnlyList<BakenMode> ModesOf(BetType type)
    {
        if (type.ByUmaban) return [BakenMode.Normal];
        if (SizeOf(type) == 3)
        {
            return type.Ordered
                ? [BakenMode.Normal, BakenMode.Box, BakenMode.Multi, BakenMode.Formation]
                : [BakenMode.Normal, BakenMode.Box, BakenMode.Formation];
        }
        return type.Ordered
            ? [BakenMode.Normal, BakenMode.Box, BakenMode.Nagashi, BakenMode.Multi, BakenMode.Formation]
            : [BakenMode.Normal, BakenMode.Box, BakenMode.Nagashi, BakenMode.Formation];
    }

    /// <summary>選択の列（セグメント）。</summary>
    public IReadOnlyList<BakenColumn> Columns()
    {
        // Ordered nagashi uses one column per finishing place plus a partner column at index Size,
        // which Expand reads as p[Size].
        if (IsOrderedNagashi)
        {
            return [.. Enumerable.Range(0, Size).Select(i => new BakenColumn(Place(i), false)), new BakenColumn("相手", true)];
        }
        switch (Mode)
        {
            case BakenMode.Normal:
                return Size == 1 ? [new BakenColumn("選択", true)] : [.. Enumerable.Range(0, Size).Select(i => new BakenColumn(Place(i), false))];
            case BakenMode.Box:
                return [new BakenColumn("選択", true)];
            case BakenMode.Nagashi:
            case BakenMode.Multi:
                return [new BakenColumn("軸", true), new BakenColumn("相手", true)];
            default:
                return [.. Enumerable.Range(0, Size).Select(i => new BakenColumn(Place(i), true))];
        }
    }

    /// <summary>買い目を展開する。<paramref name="sameWakuOk"/> は「同枠でもよい枠」の判定。</summary>
    public List<int[]> Expand(Func<int, bool>? sameWakuOk = null)
    {
        // Each column is deduplicated and sorted first, so the order in which numbers were picked
        // does not change the result.
        var p = Picks.Select(l => l.Distinct().OrderBy(n => n).ToList()).ToArray();
        // For bracket bets, a pair in the same bracket passes only when sameWakuOk approves that
        // bracket. For other types, every number in a combination must differ.
        bool ok(int[] c) => IsWaku ? c[0] != c[1] || (sameWakuOk?.Invoke(c[0]) ?? false) : c.Distinct().Count() == c.Length;
        var found = new List<int[]>();
        if (Size == 1)
        {
            found.AddRange(p[0].Select(n => new[] { n }));
        }
        else if (Mode == BakenMode.Box)
        {
            // Box skips ok because p[0] is already distinct, so neither Choose nor Permutations
            // can repeat a number.
            found.AddRange(Type.Ordered ? Permutations(p[0], Size) : Choose(p[0], Size));
        }
        else if (Mode == BakenMode.Normal || Mode == BakenMode.Formation)
        {
            // acc starts as one empty combination and gains one column per step, building the
            // Cartesian product. Example: columns {1,2} and {2,3} give 1-2, 1-3, 2-2 and 2-3, and
            // ok then drops 2-2.
            IEnumerable<int[]> acc = [[]];
            for (var i = 0; i < Size; i++)
            {
                var column = p[i];
                acc = acc.SelectMany(a => column.Select(n => a.Append(n).ToArray()));
            }
            // Unordered results are sorted so that 3-1 and 1-3 collapse into one entry in the
            // final grouping.
            found.AddRange(acc.Where(ok).Select(c => Type.Ordered ? c : c.OrderBy(n => n).ToArray()));
        }
        else if (!IsOrderedNagashi)
        {
            // 順序なしのながし・マルチ：軸に相手を順不同で組む
            var axis = p[0];
            // Bracket partners may repeat an axis bracket so that same-bracket pairs reach ok. For
            // runners, axis numbers are removed from the partners.
            var partners = IsWaku ? p[1] : p[1].Where(n => !axis.Contains(n)).ToList();
            var rest = Size - axis.Count;
            // With no axis pick or too many, nothing is produced. Example: a trio with axis {5}
            // draws two partners, and with axis {5,7} it draws one.
            if (axis.Count >= 1 && axis.Count <= AxisLimit && rest >= 1)
            {
                foreach (var comb in Choose(partners, rest))
                {
                    var combo = axis.Concat(comb).ToArray();
                    if (!ok(combo)) continue;
                    // Multi adds every ordering of each combination; for example, axis 5 with
                    // partner 3 gives 5→3 and 3→5.
                    if (Mode == BakenMode.Multi) found.AddRange(Permutations([.. combo], combo.Length));
                    else found.Add([.. combo.OrderBy(n => n)]);
                }
            }
        }
        else
        {
            // 順序ありのながし：軸の決まっていない着順に相手を並べる
            int[] fixedAt = [.. Enumerable.Range(0, Size).Select(i => p[i].Count == 1 ? p[i][0] : 0)];
            // A place counts as fixed only when its column holds exactly one pick; 0 marks an open
            // place, so a pick of 0 would read as open.
            var axis = fixedAt.Where(n => n != 0).ToList();
            var partners = p[Size].Where(n => !axis.Contains(n)).ToList();
            var rest = Size - axis.Count;
            // No combinations come out when the same number is fixed at two places, when no place
            // is fixed, or when no place is open.
            if (axis.Count >= 1 && rest >= 1 && axis.Distinct().Count() == axis.Count)
            {
                foreach (var perm in Permutations(partners, rest))
                {
                    var combo = new int[Size];
                    var k = 0;
                    // Open places are filled left to right from each permutation. Example: 1st
                    // place fixed at 4 with partners {2,6} in a three-place bet gives 4→2→6 and
                    // 4→6→2.
                    for (var i = 0; i < Size; i++) combo[i] = fixedAt[i] != 0 ? fixedAt[i] : perm[k++];
                    found.Add(combo);
                }
            }
        }
        // Grouping by code keeps the first of each duplicate. CompareCombo then sorts element by
        // element, and on a tie the shorter combination comes first.
        return [.. found.GroupBy(CodeOf).Select(g => g.First()).OrderBy(c => c, Comparer<int[]>.Create(CompareCombo))];
    }

    /// <summary>組を数字の小さい順に並べるための比較。</summary>
    private static int CompareCombo(int[] a, int[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        }
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>馬券コード（2 桁数字を連結、枠番連勝は 1 桁）。順列は着順、組合せは小さい順に並べる。</summary>
    public string CodeOf(int[] combo) => CodeOf(Type, combo);

    /// <summary>馬券コード（2 桁数字を連結、枠番連勝は 1 桁）。順列（<see cref="BetType.Ordered"/>）は着順のまま、それ以外は小さい順に並べてコードにする。</summary>
    public static string CodeOf(BetType type, int[] combo)
    {
        // Example: unordered 7 and 3 give "0307", ordered 7→3 stays "0703", and bracket pair 3 and
        // 7 gives "37".
        var ordered = type.Ordered ? combo : combo.OrderBy(n => n).ToArray();
        var format = type.Name == BetType.Wakuren.Name ? "D1" : "D2";
        return string.Concat(ordered.Select(n => n.ToString(format, CultureInfo.InvariantCulture)));
    }

    public static int[] ParseCode(BetType type, string code)
    {
        var width = type.Name == BetType.Wakuren.Name ? 1 : 2;
        // The code is cut into fixed-width pieces, and the integer division ignores a trailing
        // partial piece.
        return Enumerable.Range(0, code.Length / width)
            .Select(i => int.Parse(code.Substring(i * width, width), CultureInfo.InvariantCulture))
            .ToArray();
    }

    public static string ComboText(BetType type, int[] combo) =>
        string.Join(type.Ordered ? " → " : " － ", combo.Select(n => n.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Each pick list is copied, so editing the copy's picks does not touch this plan.
    /// </summary>
    public BakenPlan Copy() => new() { Type = Type, Mode = Mode, Picks = Picks.Select(l => new List<int>(l)).ToArray() };

    /// <summary>順番を守った重複なし組合せの列挙。</summary>
    private static IEnumerable<int[]> Choose(List<int> items, int n)
    {
        if (n == 0) { yield return []; yield break; }
        // Start indexes stop at Count - n so that enough items remain. The output keeps input
        // order, so sorted input gives sorted combinations.
        for (var i = 0; i <= items.Count - n; i++)
        {
            foreach (var rest in Choose(items.Skip(i + 1).ToList(), n - 1))
            {
                yield return new[] { items[i] }.Concat(rest).ToArray();
            }
        }
    }

    /// <summary>順番つき（順列）の列挙。</summary>
    private static IEnumerable<int[]> Permutations(List<int> items, int n)
    {
        if (n == 0) { yield return []; yield break; }
        for (var i = 0; i < items.Count; i++)
        {
            // The item is removed by position, not by value, so each pick is used once per
            // permutation.
            var rest = items.Where((_, j) => j != i).ToList();
            foreach (var p in Permutations(rest, n - 1))
            {
                yield return new[] { items[i] }.Concat(p).ToArray();
            }
        }
    }

    /// <summary>
    /// Column labels show a finishing place for ordered types, a bracket slot for bracket bets, or
    /// a runner slot otherwise.
    /// </summary>
    private string Place(int i) => Type.Ordered ? $"{i + 1}着" : IsWaku ? $"枠{i + 1}" : $"{i + 1}頭目";
}

/// <summary>馬券を組み立てる列（セグメント）。</summary>
public sealed record BakenColumn(string Name, bool Multi);
