/*
 * Models one decision tree from LightGBM and produces display text and colors for drawing it. Each
 * DecisionTreeNode is either a leaf holding a score and row count, or a split holding a feature, a
 * threshold or category list, and two children. DecisionTree wraps the root and walks it
 * depth-first to find the depth. The static helpers turn thresholds and leaf values into text and
 * background colors.
 */
using System.Drawing;
using System.Globalization;

namespace JvMlKeiba.Domain.Ml;

/// <summary>
/// LightGBM の木の 1 ノード（葉または分岐）。
/// </summary>
public sealed class DecisionTreeNode
{
    public bool IsLeaf;

    // LightGBM が葉/分岐に振る index。木の可視化の identity。
    public int Index;

    public int Depth;
    public int[] Categories = [];
    public bool IsCategorical;
    public bool DefaultLeft;
    public int Feature;
    public int MissingType;

    public double Threshold;

    /// <summary>このノードでの分岐の利得。</summary>
    public double SplitGain;
    public DecisionTreeNode? Left;
    public DecisionTreeNode? Right;

    /// <summary>葉の値（スコア）。</summary>
    public double Value;

    /// <summary>葉に入るデータ数。</summary>
    public int Count;

    /// <summary>
    /// Recurses through both children of a split, so every split must have non-null Left and Right.
    /// </summary>
    public int LeafCount => IsLeaf ? 1 : Left!.LeafCount + Right!.LeafCount;

    /// <summary>
    /// ノードの分岐条件の表示文。
    /// 数値分岐は <c>特徴量 &lt;= 閾値</c>、カテゴリカル特徴量での分岐は
    /// <c>特徴量 = カテゴリ値||…</c> で表す。
    /// </summary>
    public string Condition(Func<int, string> featureName) =>
        IsCategorical
            ? $"{featureName(Feature)} = {string.Join("||", Categories.Select(c => c.ToString(CultureInfo.InvariantCulture)))}"
            : $"{featureName(Feature)} <= {DecisionTree.Format(Threshold)}";

    /// <summary>
    /// 欠損値が判定でどちらへ行くか（true が左）。
    /// <see cref="MissingType"/> が 0（欠損値を扱わない）の場合は <c>null</c>。
    /// </summary>
    public bool? MissingGoesLeft => MissingType == 0 ? null : DefaultLeft;
}

/// <summary>LightGBM の決定木 1 本（ブースティングでは各反復で作られる木が 1 本）。</summary>
public sealed record DecisionTree(
    int Index,
    double TotalGain,
    int NumLeaves,
    DecisionTreeNode Root)
{
    /// <summary>木の深さ（各ノードの深さの最大値）。</summary>
    public int Depth => Nodes().Max(n => n.Depth);

    /// <summary>
    /// Depth-first pre-order walk with an explicit stack. Right is pushed before Left so the left
    /// subtree comes out first.
    /// </summary>
    public IEnumerable<DecisionTreeNode> Nodes()
    {
        var stack = new Stack<DecisionTreeNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            yield return n;
            if (!n.IsLeaf)
            {
                stack.Push(n.Right!);
                stack.Push(n.Left!);
            }
        }
    }

    /// <summary>可視化で使う表示文。</summary>
    public static string Format(double v)
    {
        if (double.IsPositiveInfinity(v))
        {
            return "inf";
        }

        if (double.IsNegativeInfinity(v))
        {
            return "-inf";
        }

        // Finite values get exactly three invariant-culture decimals, so 1.23456 gives "1.235".
        return v.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 葉の背景色（正負で色を分け、値が大きいほど濃い）。
    /// 明るいテーマでは淡色、暗いテーマでは同じ色相を沈めた暗色にしてから混ぜる。
    /// </summary>
    public static Color LeafBack(double value, double maxAbs)
    {
        // k is the value's strength, from 0 to 1. A maxAbs of 0 or less gives 0, so every leaf
        // gets the weakest tint.
        var k = maxAbs > 0 ? Math.Min(1, Math.Abs(value) / maxAbs) : 0;
        // Weight runs from 0.15 to 1. For example, maxAbs 2 and value 1 give k 0.5 and weight
        // 0.575, so red 241 on a white background gives 255 + (241 - 255) × 0.575 ≈ 247.
        int Mix(int s, int w) => (int)Math.Round(w + ((s - w) * (0.15 + 0.85 * k)));
        Color src = value >= 0 ? Theme.Pick(Color.FromArgb(241, 156, 156), Color.FromArgb(138, 43, 43)) : Theme.Pick(Color.FromArgb(156, 192, 241), Color.FromArgb(43, 78, 138));
        var bg = Theme.Pick(Color.White, Color.FromArgb(51, 51, 51));
        return Color.FromArgb(Mix(src.R, bg.R), Mix(src.G, bg.G), Mix(src.B, bg.B));
    }
}
