/*
 * Finds inbreeding by scanning a flat pedigree array in which each generation's positions follow
 * the previous generation's. Find groups positions by breeding registration number and keeps
 * numbers that appear at two or more positions. It drops an ancestor when all of its positions lie
 * above another repeated ancestor. Each result lists its generations sire side first, and results
 * are sorted by blood share. BloodBand then grades a list by its largest share.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// インブリード: 血統表を辿って共通の先祖を探す。
/// </summary>
public sealed class Inbreed
{
    public string HanshokuNum = "";        // 繁殖登録番号
    public string Name = "";               // 馬名
    /// <summary>
    /// For a 3×4 cross this holds [3, 4], giving Blood 12.5 + 6.25 = 18.75.
    /// </summary>
    public List<int> Generations = new();  // 先祖の現れた世代（父方が先）

    /// <summary>
    /// 血量（100/2^g をその馬の現れたすべての世代で合計したもの）。
    /// </summary>
    public double Blood => Generations.Sum(g => 100.0 / (1 << g));

    /// <summary>例: "ライデンフラッシュ 2×5"</summary>
    public string ToS() => $"{Name} {string.Join("×", Generations.Select(g => g.ToString(System.Globalization.CultureInfo.InvariantCulture)))}";

    /// <summary>例: "ライデンフラッシュ 2×5（18.75%）"</summary>
    public string ToLong() => ToS() + $"（{Analytics.PyMath.Format(Blood, 2)}%）";

    /// <summary>インブリード一覧をつなげた文字列</summary>
    public static string Join(IReadOnlyList<Inbreed> list, bool withBlood) => list.Count == 0 ? "なし" : string.Join("、", list.Select(e => withBlood ? e.ToLong() : e.ToS()));

    /// <summary>
    /// インブリードの段階。最大の血量で分ける。
    /// </summary>
    public static (string Label, int Level) BloodBand(IReadOnlyList<Inbreed> list)
    {
        // An empty list gives a maximum of 0, so it falls into the "なし" band with level 0.
        var max = list.Count == 0 ? 0d : list.Max(e => e.Blood);
        if (max == 0d) return ("なし", 0);
        // 5×5 gives 3.125 + 3.125 = 6.25, which is exactly this boundary and lands at level 1.
        if (max <= 6.25) return ("6.25%以下（5×5 など）", 1);
        if (max <= 9.375) return ("9.38%以下（4×5 など）", 2);
        if (max <= 12.5) return ("12.5%以下（4×4 など）", 3);
        if (max <= 18.75) return ("18.75%以下（3×4 など）", 4);
        return ("18.75%超（3×3 など）", 5);
    }

    /// <summary>
    /// インブリードを探す。nodes は先祖の配列で、世代ごとに並んでいる。
    /// 同じ繁殖登録番号が generations 代以内の 2 つ以上の位置に現れたら共通の先祖とする。
    /// ただし、そのすべての位置が別の共通の先祖の先祖にあたるものは除く。
    /// </summary>
    /// <param name="nodes">先祖表</param>
    /// <param name="generations">何代までを調べるか</param>
    public static List<Inbreed> Find(IReadOnlyList<KettoNode> nodes, int generations)
    {
        // Clamping to nodes.Count keeps a short pedigree array from being indexed past its end.
        var count = Math.Min(nodes.Count, KettoTable.CountOf(generations));
        var positionsByHanshokuNum = new Dictionary<string, List<int>>();      // 繁殖登録番号 → その先祖の置かれた位置
        for (int i = 0; i < count; i++)
        {
            var key = nodes[i].HanshokuNum;
            if (string.IsNullOrEmpty(key)) continue;                           // 繁殖登録番号のない先祖は判定から外す
            // The first time a number is seen, an empty position list is created for it.
            if (!positionsByHanshokuNum.TryGetValue(key, out var groupPositions)) positionsByHanshokuNum[key] = groupPositions = [];
            groupPositions.Add(i);
        }
        var crossed = positionsByHanshokuNum.Where(e => e.Value.Count >= 2).ToDictionary(e => e.Key, e => e.Value);  // 共通の先祖は2つ以上の位置に現れる

        var list = new List<Inbreed>();
        foreach (var (num, members) in crossed)
        {
            // An ancestor is skipped when every one of its positions is an ancestor of some
            // position of another repeated ancestor, so the repetition is already explained by
            // that nearer one.
            if (members.All(p => crossed.Any(x => x.Key != num && x.Value.Any(a => IsAncestorOf(p, a)))))
                continue;
            // The name comes from the lowest-index position, and the ordering puts sire-side
            // positions first, then nearer generations.
            list.Add(new() { HanshokuNum = num, Name = nodes[members[0]].Name, Generations = members.OrderBy(p => IsSireSide(p) ? 0 : 1).ThenBy(GenerationOf).Select(GenerationOf).ToList() });
        }
        // Sorting is by largest blood first, then by nearest generation, then by name, so ties
        // have a fixed order.
        return list.OrderByDescending(e => e.Blood).ThenBy(e => e.Generations.Min()).ThenBy(e => e.Name).ToList();
    }

    /// <summary>位置から世代を導く（FirstOf(g) ≤ i &lt; FirstOf(g+1)）。</summary>
    private static int GenerationOf(int i)
    {
        // The generation is found by a linear walk from generation 1 until the next generation's
        // first index passes i.
        var g = 1;
        while (KettoTable.FirstOf(g + 1) <= i) g++;
        return g;
    }
    /// <summary>
    /// A position is on the sire side when its offset within generation g is below 2^(g-1); for g =
    /// 2, offsets 0 and 1 count as sire side.
    /// </summary>
    private static bool IsSireSide(int i) { var g = GenerationOf(i); return i - KettoTable.FirstOf(g) < 1 << g - 1; }

    /// <summary>position が inner の先祖にあたるか（自分自身は含まない）。</summary>
    private static bool IsAncestorOf(int position, int inner)
    {
        var gp = GenerationOf(position);
        var offset = position - KettoTable.FirstOf(gp);
        var gi = GenerationOf(inner);
        // An ancestor must sit in a strictly later generation, which also makes a position never
        // count as its own ancestor.
        if (gp <= gi) return false;
        // Shifting right by the generation gap walks down one generation per bit; for example,
        // offset 5 in generation 3 maps to offset 2 in generation 2. This relies on offset o
        // having its parents at offsets 2o and 2o+1.
        offset >>= gp - gi;
        return KettoTable.FirstOf(gi) + offset == inner;
    }

}
