/*
 * Loads a LightGBM text model into flat per-tree arrays and evaluates it in managed code. Parse
 * splits the file into header keys and one key/value block per tree, and ParseTree turns each
 * block into a Tree. Every predictor walks those arrays from node 0 through Numerical or
 * Categorical until a negative child index names a leaf. PredictRaw sums one leaf per tree, and
 * Predict maps that sum through the sigmoid for binary objectives. ShapValues, GetTree, TreeGains
 * and FeatureGains also read the optional count and gain arrays, which are filled only when the
 * model is parsed with withDetails.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Ml;

/// <summary>
/// LightGBM のテキストモデルを読み込む純 C# 実装。
/// 学習済みモデルは JSON に変換せず、そのまま .txt テキストとして読み込む。
/// <para>
/// 推論は LightGBM 本家の Tree::GetLeaf（数値分岐 fval &lt;= threshold ? left : right）と
/// Sigmoid を再現する。binary 分類（sigmoid 変換）と
/// regression（生のスコアをそのまま返す）の両方を扱う。
/// </para>
/// </summary>
public sealed class LightGbmModel
{
    /// <summary>
    /// Trees in the order their Tree= blocks appear in the file.
    /// </summary>
    private readonly List<Tree> _trees = [];

    /// <summary>
    /// Space-separated feature_names from the header. Its count sizes the FeatureGains and
    /// ShapValues arrays, and RootSplit looks names up in it by split feature index.
    /// </summary>
    public IReadOnlyList<string> FeatureNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The whole objective value, e.g. "binary sigmoid:1", or empty if the header has none.
    /// </summary>
    public string Objective { get; private set; } = "";

    /// <summary>
    /// `binary sigmoid:X` 目的関数の X。binary 以外は null。
    /// </summary>
    public double? Sigmoid { get; private set; }

    /// <summary>
    /// Number of Tree= blocks parsed, single-leaf trees included.
    /// </summary>
    public int NumTrees => _trees.Count;

    /// <summary>
    /// File.ReadLines streams the file lazily, so Parse stops reading at "end of trees" and never
    /// loads what follows.
    /// </summary>
    public static LightGbmModel Load(string path, bool withDetails = false) =>
        Parse(File.ReadLines(path), withDetails);

    /// <summary>
    /// LightGBM テキストモデルを解釈する。<paramref name="withDetails"/> の既定値 false は、
    /// SHAP 値（<see cref="ShapValues(ReadOnlySpan{double})"/>）専用のフィールド（SplitGain・
    /// InternalValue・InternalCount・LeafCount）を読み込まない軽量モードであり、
    /// フィールドを参照しない既存の推論・分析処理では挙動が変わらない。
    /// </summary>
    public static LightGbmModel Parse(IEnumerable<string> lines, bool withDetails = false)
    {
        var model = new LightGbmModel();
        // Key/value pairs of the tree currently being read. It is null before the first Tree= line
        // and after each Flush.
        Dictionary<string, string>? block = null;
        // Once the first Tree= line has been seen, every later key goes to a tree block and never
        // back to the header.
        var inTree = false;
        var header = new Dictionary<string, string>(StringComparer.Ordinal);

        // Turns the pending block into a Tree. Calling it with no pending block does nothing, so
        // the extra call after the loop is harmless.
        void Flush()
        {
            if (block != null)
            {
                model._trees.Add(ParseTree(block, withDetails));
            }
            block = null;
        }

        foreach (var raw in lines)
        {
            // Drops a trailing carriage return, so files with CRLF endings split and compare the
            // same way.
            var line = raw.TrimEnd('\r');
            // Each Tree= line closes the previous block and starts a new one.
            if (line.StartsWith("Tree=", StringComparison.Ordinal))
            {
                Flush();
                inTree = true;
                block = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            else if (line == "end of trees")
            {
                // Lines after this marker are never read.
                Flush();
                break;
            }
            else
            {
                var eq = line.IndexOf('=');
                // Lines without '=', such as a bare heading, or with '=' first carry no key and
                // are skipped.
                if (eq <= 0)
                {
                    continue;
                }

                // Splits at the first '=', so a value that itself contains '=' stays intact.
                var key = line.Substring(0, eq);
                var value = line.Substring(eq + 1);
                if (inTree)
                {
                    block?.TryAdd(key, value);
                }
                else
                {
                    // TryAdd keeps the first occurrence when a key repeats.
                    header.TryAdd(key, value);
                }
            }
        }

        // Handles files that end without "end of trees". After the break, block is already null
        // and this call does nothing.
        Flush();

        // Absent keys default to "1", so only an explicit multi-class or multi-tree-per-iteration
        // setting is rejected. Every tree here adds to a single score.
        if (header.GetValueOrDefault("num_class", "1") != "1"
            || header.GetValueOrDefault("num_tree_per_iteration", "1") != "1")
        {
            throw new InvalidDataException("1クラスのモデルのみ読み込めます");
        }

        model.FeatureNames = header.GetValueOrDefault("feature_names", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        model.Objective = header.GetValueOrDefault("objective", "");
        // The sigmoid slope comes from a "sigmoid:X" token and defaults to 1; e.g. "binary
        // sigmoid:2" gives 2. Other objectives leave Sigmoid null, so Predict returns the raw sum.
        if (model.Objective.StartsWith("binary", StringComparison.Ordinal))
        {
            var sig = model.Objective.Split(' ').FirstOrDefault(p => p.StartsWith("sigmoid:", StringComparison.Ordinal));
            model.Sigmoid = sig == null
                ? 1d
                : double.Parse(sig.Substring("sigmoid:".Length), CultureInfo.InvariantCulture);
        }

        return model;
    }

    /// <summary>
    /// Builds one Tree from its key/value block. Required keys are read with the indexer and throw
    /// KeyNotFoundException when absent. Optional lists fall back to empty arrays, because
    /// GetValueOrDefault yields null and the helpers map null to empty.
    /// </summary>
    private static Tree ParseTree(Dictionary<string, string> b, bool withDetails)
    {
        // Parses a space-separated integer list. A missing or empty value gives an empty array.
        static int[] Ints(string s) => string.IsNullOrEmpty(s)
            ? Array.Empty<int>()
            : s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => int.Parse(v, CultureInfo.InvariantCulture))
                .ToArray();

        static double[] Doubles(string s) => string.IsNullOrEmpty(s)
            ? Array.Empty<double>()
            : s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ParseDouble).ToArray();

        // Leaf outputs here are plain constants taken from leaf_value, so trees flagged as linear
        // are rejected.
        if (b.GetValueOrDefault("is_linear", "0") != "0")
        {
            throw new InvalidDataException("線形の木は読み込めません");
        }

        var t = new Tree
        {
            NumLeaves = int.Parse(b["num_leaves"], CultureInfo.InvariantCulture),
            LeafValue = Doubles(b.GetValueOrDefault("leaf_value"))
        };
        // LeafCount is read even for stumps, because ShapValues treats a non-null LeafCount as the
        // sign that the model was loaded withDetails.
        if (withDetails)
        {
            t.LeafCount = Ints(b.GetValueOrDefault("leaf_count"));
        }

        // A single-leaf tree has no split arrays, so they stay null. The readers in this class
        // check NumLeaves or SplitGain for null before using them.
        if (t.NumLeaves <= 1)
        {
            return t;
        }

        if (withDetails)
        {
            t.SplitGain = Doubles(b.GetValueOrDefault("split_gain"));
            t.InternalValue = Doubles(b.GetValueOrDefault("internal_value"));
            t.InternalCount = Ints(b.GetValueOrDefault("internal_count"));
        }

        t.SplitFeature = Ints(b["split_feature"]);
        t.Threshold = Doubles(b["threshold"]);
        t.DecisionType = Ints(b["decision_type"]);
        t.LeftChild = Ints(b["left_child"]);
        t.RightChild = Ints(b["right_child"]);
        // Categorical bitsets exist only when the tree has categorical splits. Otherwise
        // CatBoundaries and CatThreshold stay null.
        if (int.Parse(b.GetValueOrDefault("num_cat", "0"), CultureInfo.InvariantCulture) > 0)
        {
            t.CatBoundaries = Ints(b["cat_boundaries"]);
            t.CatThreshold = b["cat_threshold"].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => uint.Parse(v, CultureInfo.InvariantCulture))
                .ToArray();
        }

        return t;
    }

    /// <summary>
    /// Maps the lowercase infinity and NaN tokens explicitly. Every other value is parsed with the
    /// invariant culture, so a comma-decimal locale cannot misread "0.5".
    /// </summary>
    private static double ParseDouble(string v) => v switch
    {
        "inf" or "+inf" => double.PositiveInfinity,
        "-inf" => double.NegativeInfinity,
        "nan" or "-nan" => double.NaN,
        _ => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Flat array form of one tree. Internal nodes are numbered from 0 with node 0 as the root. A
    /// negative child index means leaf ~index, so -1 is leaf 0 and -3 is leaf 2.
    /// </summary>
    private sealed class Tree
    {
        public int NumLeaves;
        public int[] SplitFeature;
        public int[] LeftChild;
        public int[] RightChild;
        /// <summary>
        /// Bit 0 marks a categorical split and bit 1 sends missing values left. Bits 2–3 hold the
        /// missing-value type that Numerical reads.
        /// </summary>
        public int[] DecisionType;
        /// <summary>
        /// CatBoundaries[k] to CatBoundaries[k+1] delimit the 32-bit words of CatThreshold that
        /// form categorical bitset k.
        /// </summary>
        public int[] CatBoundaries;
        /// <summary>
        /// For a categorical split this holds the bitset index k rather than a cut point.
        /// </summary>
        public double[] Threshold;
        public double[] LeafValue;
        public uint[] CatThreshold;
        public double[]? SplitGain;
        public double[]? InternalValue;
        public int[]? InternalCount;
        public int[]? LeafCount;
    }

    /// <summary>
    /// Total split gain per tree. It is 0 for stumps and for models loaded without withDetails.
    /// </summary>
    public double[] TreeGains() => _trees.Select(t => t.SplitGain?.Sum() ?? 0d).ToArray();

    /// <summary>
    /// Rebuilds tree index as linked DecisionTreeNode objects by recursing from node 0. Gains and
    /// counts are filled when details were loaded and are 0 otherwise.
    /// </summary>
    public DecisionTree GetTree(int index)
    {
        var t = _trees[index];
        DecisionTreeNode Build(int node, int depth)
        {
            if (node < 0)
            {
                // A negative index encodes leaf ~node.
                var leaf = ~node;
                return new DecisionTreeNode
                {
                    IsLeaf = true,
                    Index = leaf,
                    Depth = depth,
                    Value = t.LeafValue[leaf],
                    Count = t.LeafCount is { Length: > 0 } lc ? lc[leaf] : 0,
                };
            }

            var dt = t.DecisionType[node];
            var n = new DecisionTreeNode
            {
                Index = node,
                Depth = depth,
                Feature = t.SplitFeature[node],
                IsCategorical = (dt & 1) != 0,
                DefaultLeft = (dt & 2) != 0,
                MissingType = (dt >> 2) & 3,
                Threshold = t.Threshold[node],
                SplitGain = t.SplitGain is { Length: > 0 } g ? g[node] : 0,
                Value = t.InternalValue is { Length: > 0 } v ? v[node] : 0,
                Count = t.InternalCount is { Length: > 0 } c ? c[node] : 0,
            };
            if (n.IsCategorical)
            {
                n.Categories = CategoriesOf(t, node);
            }

            n.Left = Build(t.LeftChild[node], depth + 1);
            n.Right = Build(t.RightChild[node], depth + 1);
            return n;
        }

        // 根のみ（葉 1 つ）の木は node <= 0 になるため葉としてたどる
        var root = t.NumLeaves > 1
            ? Build(0, 0)
            : new DecisionTreeNode { IsLeaf = true, Value = t.LeafValue[0], Count = t.LeafCount is { Length: > 0 } lc ? lc[0] : 0 };
        return new DecisionTree(index, t.SplitGain?.Sum() ?? 0, t.NumLeaves, root);
    }

    /// <summary>
    /// Gain importance: every split's gain is credited to its feature, summed over all trees. The
    /// result is all zeros for a model loaded without withDetails, and a split feature index at or
    /// above FeatureNames.Count makes the accumulation throw.
    /// </summary>
    public double[] FeatureGains()
    {
        var gains = new double[FeatureNames.Count];
        foreach (var t in _trees)
        {
            if (t.SplitGain == null)
            {
                continue;
            }

            for (var i = 0; i < t.SplitGain.Length; i++)
            {
                gains[t.SplitFeature[i]] += t.SplitGain[i];
            }
        }

        return gains;
    }

    /// <summary>木構造のパス追跡。(LightGBM treeshap.cpp の移植)</summary>
    private struct PathElement
    {
        public int FeatureIndex;
        public double ZeroFraction;
        public double OneFraction;
        public double PWeight;
    }

    /// <summary>
    /// TreeSHAP (KDD 2018) による予測値寄与度。戻り値は長さ特長数+1の配列で、末尾がベース値（expected_value）。
    /// 各木について Σ(特徴量寄与) + ベース値 == PredictRaw(x) が成り立ちます。
    /// 分類モデルの場合、戻り値はシグモイド前のスコア空間です。
    /// </summary>
    /// <remarks>InternalCount / LeafCount に依存するため withDetails で読み込んだモデル専用です。</remarks>
    public double[] ShapValues(ReadOnlySpan<double> x)
    {
        // One slot per feature, plus the bias slot at the end.
        var phi = new double[FeatureNames.Count + 1];
        foreach (var t in _trees)
        {
            // A null LeafCount means details were not loaded.
            if (t.LeafCount == null)
            {
                throw new InvalidOperationException("SHAP 値は withDetails で読み込んだモデルのみ計算できます");
            }

            if (t.NumLeaves <= 1)
            {
                // A stump contributes only a constant, which goes to the bias.
                phi[^1] += t.LeafValue[0];
                continue;
            }

            // The bias is the count-weighted average leaf value. E.g. leaf counts 30 and 70 with
            // values 0.2 and -0.1 give 0.3*0.2 + 0.7*(-0.1) = -0.01.
            phi[^1] += ExpectedValue(t);
            // MaxDepth counts split levels. The extra 1 leaves room for the root element with
            // feature -1.
            var maxDepth = MaxDepth(t, 0) + 1;
            // Each recursion level copies its path into a fresh slice one element longer, so the
            // buffer needs 1 + 2 + ... + (maxDepth + 1) elements. For maxDepth 3 that is 10.
            var buffer = new PathElement[(maxDepth + 1) * (maxDepth + 2) / 2];
            // Starts at the root with a dummy path element (feature -1, both fractions 1), which
            // the leaf loop skips.
            TreeShap(t, x, phi, 0, 0, buffer, 0, 1d, 1d, -1);
        }

        return phi;
    }

    /// <summary>
    /// Number of training rows that reached a node: the internal count for a non-negative index, or
    /// the leaf count for an encoded leaf.
    /// </summary>
    private static double DataCount(Tree t, int node) =>
        node >= 0 ? t.InternalCount![node] : t.LeafCount![~node];

    private static double ExpectedValue(Tree t)
    {
        // The root's internal count serves as the total number of rows.
        var total = (double)t.InternalCount![0];
        var ev = 0d;
        for (var i = 0; i < t.NumLeaves; i++)
        {
            ev += t.LeafCount![i] / total * t.LeafValue[i];
        }

        return ev;
    }

    /// <summary>
    /// Number of internal nodes on the longest root-to-leaf path. A leaf index returns 0.
    /// </summary>
    private static int MaxDepth(Tree t, int node) =>
        node < 0 ? 0 : 1 + Math.Max(MaxDepth(t, t.LeftChild[node]), MaxDepth(t, t.RightChild[node]));

    /// <summary>(LightGBM treeshap.cpp TreeSHAP の移植。再帰で開始バッファをコピー)</summary>
    private static void TreeShap(
        Tree t, ReadOnlySpan<double> x, double[] phi, int node, int uniqueDepth,
        PathElement[] buffer, int parentStart, double parentZero, double parentOne, int parentFeature)
    {
        // This level's path starts right after the parent's, and the parent's elements are copied
        // there. The hot and cold calls therefore each extend an unchanged copy, and neither
        // overwrites the parent's segment.
        var start = parentStart + uniqueDepth;
        if (uniqueDepth > 0)
        {
            Array.Copy(buffer, parentStart, buffer, start, uniqueDepth);
        }

        var path = new Span<PathElement>(buffer, start, buffer.Length - start);
        // Appends the edge from the parent split: zero is the fraction of rows that took it, and
        // one says whether x took it.
        ExtendPath(path, uniqueDepth, parentZero, parentOne, parentFeature);
        if (node < 0)
        {
            // 葉
            var value = t.LeafValue[~node];
            // Index 0 is the dummy root element, so attribution starts at 1. Each feature gets its
            // unwound weight times (one - zero) times the leaf value.
            for (var i = 1; i <= uniqueDepth; ++i)
            {
                var w = UnwoundPathSum(path, uniqueDepth, i);
                phi[path[i].FeatureIndex] += w * (path[i].OneFraction - path[i].ZeroFraction) * value;
            }

            return;
        }

        var fval = x[t.SplitFeature[node]];
        // hot is the child that x actually follows, and cold is the other.
        var hot = (t.DecisionType[node] & 1) != 0 ? Categorical(t, node, fval) : Numerical(t, node, fval);
        var cold = hot == t.LeftChild[node] ? t.RightChild[node] : t.LeftChild[node];
        var parentDataCount = DataCount(t, node);
        // Share of this node's rows that went each way; e.g. 40 of 100 rows going to the hot child
        // gives 0.4.
        var hotZeroFraction = DataCount(t, hot) / parentDataCount;
        var coldZeroFraction = DataCount(t, cold) / parentDataCount;
        var incomingZeroFraction = 1d;
        var incomingOneFraction = 1d;

        // このノードの特徴量が既に通過していたならば、重複してカウントしない
        int pathIndex;
        for (pathIndex = 0; pathIndex <= uniqueDepth; ++pathIndex)
        {
            if (path[pathIndex].FeatureIndex == t.SplitFeature[node])
            {
                break;
            }
        }

        // If the feature was found, its earlier element is removed and its fractions are carried
        // into the new one. A feature split twice on one path is then counted once.
        if (pathIndex != uniqueDepth + 1)
        {
            incomingZeroFraction = path[pathIndex].ZeroFraction;
            incomingOneFraction = path[pathIndex].OneFraction;
            UnwindPath(path, uniqueDepth, pathIndex);
            uniqueDepth -= 1;
        }

        // x follows hot, so hot inherits the one fraction. cold gets 0 because x never reaches it.
        TreeShap(t, x, phi, hot, uniqueDepth + 1, buffer, start,
            hotZeroFraction * incomingZeroFraction, incomingOneFraction, t.SplitFeature[node]);
        TreeShap(t, x, phi, cold, uniqueDepth + 1, buffer, start,
            coldZeroFraction * incomingZeroFraction, 0, t.SplitFeature[node]);
    }

    /// <summary>
    /// Adds a path element and updates the permutation weights in place. From one element with
    /// weight 1, extending with zero z and one o sets weight[1] to o/2 and weight[0] to z/2.
    /// </summary>
    private static void ExtendPath(Span<PathElement> path, int uniqueDepth,
        double zero, double one, int feature)
    {
        path[uniqueDepth].FeatureIndex = feature;
        path[uniqueDepth].ZeroFraction = zero;
        path[uniqueDepth].OneFraction = one;
        path[uniqueDepth].PWeight = uniqueDepth == 0 ? 1 : 0;
        for (var i = uniqueDepth - 1; i >= 0; --i)
        {
            path[i + 1].PWeight += one * path[i].PWeight * (i + 1) / (uniqueDepth + 1);
            path[i].PWeight = zero * path[i].PWeight * (uniqueDepth - i) / (uniqueDepth + 1);
        }
    }

    /// <summary>
    /// Reverses ExtendPath for element pathIndex. The first loop divides that element's factor back
    /// out of the weights, and the second shifts later features and fractions down one slot. The
    /// caller lowers uniqueDepth afterwards.
    /// </summary>
    private static void UnwindPath(Span<PathElement> path, int uniqueDepth, int pathIndex)
    {
        var oneFraction = path[pathIndex].OneFraction;
        var zeroFraction = path[pathIndex].ZeroFraction;
        var nextOnePortion = path[uniqueDepth].PWeight;
        for (var i = uniqueDepth - 1; i >= 0; --i)
        {
            // When x did not take this element's branch, the one fraction is 0 and the weights are
            // recovered from the zero factor alone.
            if (oneFraction != 0)
            {
                var tmp = path[i].PWeight;
                path[i].PWeight = nextOnePortion * (uniqueDepth + 1) / ((i + 1) * oneFraction);
                nextOnePortion = tmp - path[i].PWeight * zeroFraction * (uniqueDepth - i) / (uniqueDepth + 1);
            }
            else
            {
                path[i].PWeight = path[i].PWeight * (uniqueDepth + 1) / (zeroFraction * (uniqueDepth - i));
            }
        }

        for (var i = pathIndex; i < uniqueDepth; ++i)
        {
            path[i].FeatureIndex = path[i + 1].FeatureIndex;
            path[i].ZeroFraction = path[i + 1].ZeroFraction;
            path[i].OneFraction = path[i + 1].OneFraction;
        }
    }

    /// <summary>
    /// Computes the weight sum that UnwindPath would leave for pathIndex without changing the path.
    /// The leaf loop needs this for every element in turn.
    /// </summary>
    private static double UnwoundPathSum(Span<PathElement> path, int uniqueDepth, int pathIndex)
    {
        var oneFraction = path[pathIndex].OneFraction;
        var zeroFraction = path[pathIndex].ZeroFraction;
        var nextOnePortion = path[uniqueDepth].PWeight;
        var total = 0d;
        for (var i = uniqueDepth - 1; i >= 0; --i)
        {
            if (oneFraction != 0)
            {
                var tmp = nextOnePortion * (uniqueDepth + 1) / ((i + 1) * oneFraction);
                total += tmp;
                nextOnePortion = path[i].PWeight - tmp * zeroFraction * (((double)(uniqueDepth - i)) / (uniqueDepth + 1));
            }
            else if (zeroFraction != 0)
            {
                total += path[i].PWeight / zeroFraction / (((double)(uniqueDepth - i)) / (uniqueDepth + 1));
            }
        }

        return total;
    }

    /// <summary>
    /// Expands categorical bitset k, whose index is stored in Threshold, into category numbers. Bit
    /// s of word j means category j*32+s, so words {5, 1} give 0, 2 and 32.
    /// </summary>
    private static int[] CategoriesOf(Tree t, int node)
    {
        var cat = (int)t.Threshold[node];
        var bound = t.CatBoundaries[cat];
        var len = t.CatBoundaries[cat + 1] - bound;
        var cats = new List<int>();
        for (var k = 0; k < len; k++)
        {
            for (var s = 0; s < 32; s++)
            {
                if (((t.CatThreshold[bound + k] >> s) & 1u) != 0)
                {
                    cats.Add(k * 32 + s);
                }
            }
        }

        return [.. cats];
    }

    /// <summary>
    /// 指定した木が x の予測を決めた葉（葉の番号と値）。
    /// </summary>
    public (int Leaf, double Value) LeafAt(int index, ReadOnlySpan<double> x)
    {
        var t = _trees[index];
        if (t.NumLeaves <= 1)
        {
            return (0, t.LeafValue[0]);
        }

        var node = 0;
        while (node >= 0)
        {
            var fval = x[t.SplitFeature[node]];
            node = (t.DecisionType[node] & 1) != 0 ? Categorical(t, node, fval) : Numerical(t, node, fval);
        }

        var leaf = ~node;
        return (leaf, t.LeafValue[leaf]);
    }

    /// <summary>木の根ノードで見ている特徴量と閾値の条件</summary>
    public string RootSplit(int index)
    {
        var t = _trees[index];
        if (t.NumLeaves <= 1)
        {
            return "(stump)";
        }

        var name = FeatureNames[t.SplitFeature[0]];
        if ((t.DecisionType[0] & 1) == 0)
        {
            return $"{name} <= {t.Threshold[0].ToString("0.0000", CultureInfo.InvariantCulture)}";
        }

        var cats = CategoriesOf(t, 0);
        return $"{name} == {string.Join("||", cats)}";
    }

    /// <summary>
    /// 生のスコアを返します。分類モデルの場合はシグモイドを適用する前のスコア、
    /// 回帰モデルの場合は目的変数そのものの予測値です。
    /// </summary>
    public double PredictRaw(ReadOnlySpan<double> x)
    {
        var sum = 0d;
        foreach (var t in _trees)
        {
            sum += LeafOf(t, x);
        }

        return sum;
    }

    /// <summary>
    /// 学習済みモデルを直接使って推論する。分類モデル（objective が "binary" で始まる）の場合は
    /// シグモイドを適用して確率（0～1）で返す。回帰モデルの場合は目的変数そのものの予測値を返す。
    /// </summary>
    public double Predict(ReadOnlySpan<double> x)
    {
        // With Sigmoid 1, raw 0 gives 0.5 and raw 2 gives about 0.881.
        var raw = PredictRaw(x);
        return Sigmoid is { } sig ? 1d / (1d + Math.Exp(-sig * raw)) : raw;
    }

    /// <summary>
    /// Walks from the root until the child index turns negative, then decodes leaf ~node.
    /// </summary>
    private static double LeafOf(Tree t, ReadOnlySpan<double> x)
    {
        if (t.NumLeaves <= 1)
        {
            return t.LeafValue[0];
        }

        var node = 0;
        while (node >= 0)
        {
            var fval = x[t.SplitFeature[node]];
            node = (t.DecisionType[node] & 1) != 0 ? Categorical(t, node, fval) : Numerical(t, node, fval);
        }

        return t.LeafValue[~node];
    }

    /// <summary>
    /// Values whose magnitude is at most this count as zero for missing-type 1 splits.
    /// </summary>
    private const double ZeroThreshold = 1.0000000180025095e-35;

    private static int Numerical(Tree t, int node, double fval)
    {
        var dt = t.DecisionType[node];
        var missing = (dt >> 2) & 3;
        // NaN becomes 0 unless the split treats NaN as missing. With type 1 a NaN then takes the
        // default direction, and with type 0 it is compared to the threshold as 0.
        if (double.IsNaN(fval) && missing != 2)
        {
            fval = 0;
        }

        if ((missing == 1 && fval >= -ZeroThreshold && fval <= ZeroThreshold)
            || (missing == 2 && double.IsNaN(fval)))
        {
            // Bit 1 chooses the default direction.
            return (dt & 2) != 0 ? t.LeftChild[node] : t.RightChild[node];
        }

        return fval <= t.Threshold[node] ? t.LeftChild[node] : t.RightChild[node];
    }

    private static int Categorical(Tree t, int node, double fval)
    {
        if (double.IsNaN(fval))
        {
            return t.RightChild[node];
        }

        // The cast truncates toward zero, so 2.7 becomes category 2. NaN and negative values go
        // right.
        var ifval = (int)fval;
        if (ifval < 0)
        {
            return t.RightChild[node];
        }

        var cat = (int)t.Threshold[node];
        var bound = t.CatBoundaries[cat];
        var len = t.CatBoundaries[cat + 1] - bound;
        // Categories beyond the stored words are not in the set, so they go right.
        if (ifval / 32 >= len)
        {
            return t.RightChild[node];
        }

        // Reads word ifval/32, bit ifval%32; e.g. category 37 reads bit 5 of the second word. A
        // set bit sends x left.
        return ((t.CatThreshold[bound + ifval / 32] >> (ifval % 32)) & 1) != 0 ? t.LeftChild[node] : t.RightChild[node];
    }

}
