/*
 * Turns finishing-order records into a directed graph in which each lower-placed horse points at
 * every horse that finished ahead of it in the same race, then scores horses with weighted
 * PageRank. CalculateScores first groups records by race and numbers the horses, then uses
 * StableSortByChakujun to order each race's rows. The edges are packed into a compressed
 * per-source adjacency before power iteration. Horses that appear in no edge get no entry in the
 * result.
 */
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain.Graph;

/// <summary>
/// 馬の力関係グラフと PageRank による実力スコア算出。
/// Python: <c>Analytics/IndividualPredictor/GraphPagerank.py</c>
///         （<c>create_graph</c> / <c>evaluate_pagerank</c> / <c>cal_pagerank_one_race</c>）に対応。
/// </summary>
public static class GraphPagerankCalculator
{
    /// <summary>
    /// Damping factor: each round keeps 85% of the rank flowing along edges and spreads the other
    /// 15% evenly over all nodes.
    /// </summary>
    private const double Alpha = 0.85;
    private const int MaxIter = 100;
    /// <summary>
    /// Iteration stops once the summed absolute change falls below n times this value, or after
    /// MaxIter rounds.
    /// </summary>
    private const double Tol = 1e-6;

    /// <summary>
    /// 1 着順結果の列から馬ごとの PageRank 実力スコア（<c>pr * count</c>）を算出する。
    /// Python <c>create_graph</c> + <c>evaluate_pagerank</c> に対応。
    ///
    /// <list type="bullet">
    /// <item><description>ノードはエッジに初めて現れた順に採番する。</description></item>
    /// <item><description>有向グラフは「格下→格上」の同一レース内ペアを、着順で安定ソートして
    ///   内側→外側の二重ループで追加する。</description></item>
    /// <item><description>同一ペアの重複エッジは重みとして加算し、ソースごとの重み合計で正規化する。</description></item>
    /// </list>
    /// </summary>
    public static Dictionary<string, double> CalculateScores(IEnumerable<GraphResult> results)
    {
        // ---- 馬コードを入力全体の初出順で採番 ----
        var nodeOf = new Dictionary<string, int>(StringComparer.Ordinal); // UmaCode -> 入力全体の初出順
        var umaCodes = new List<string>();                                // 入力全体の初出順

        // ---- レース→(UmaIndex, 着順) を記録 ----
        var raceCodeOf = new Dictionary<string, int>(StringComparer.Ordinal);
        var raceRows = new List<List<(int UmaIndex, int Chakujun)>>();
        string? curRace = null;
        List<(int, int)>? curList = null;

        foreach (var r in results)
        {
            // The reference comparison is a cheap shortcut before the string comparison. Records
            // of one race need not be contiguous, because a race seen earlier is looked up again
            // and its list reused.
            if (!ReferenceEquals(r.RaceCode, curRace) && r.RaceCode != curRace)
            {
                if (!raceCodeOf.TryGetValue(r.RaceCode, out var ridx))
                {
                    raceCodeOf[r.RaceCode] = ridx = raceRows.Count;
                    raceRows.Add([]);
                }
                curList = raceRows[ridx];
                curRace = r.RaceCode;
            }
            if (!nodeOf.TryGetValue(r.UmaCode, out var ui))
            {
                nodeOf[r.UmaCode] = ui = umaCodes.Count;
                umaCodes.Add(r.UmaCode);
            }
            curList!.Add((ui, r.Chakujun));
        }

        // ---- エッジに現れた順でグラフ上のノードを採番 ----
        var nodeOfPr = new int[umaCodes.Count];
        // A value of -1 marks a horse that has not yet been given a graph node.
        Array.Fill(nodeOfPr, -1);
        var nodes = new List<string>(); // エッジに現れた順
        int Node(int uma)
        {
            if (nodeOfPr[uma] >= 0) return nodeOfPr[uma];
            nodeOfPr[uma] = nodes.Count;
            nodes.Add(umaCodes[uma]);
            return nodes.Count - 1;
        }

        var from = new List<int>();
        var to = new List<int>();
        foreach (var rows in raceRows)
        {
            // 着順昇順に安定ソート（挿入ソート）
            StableSortByChakujun(rows);
            for (var i = 0; i < rows.Count; i++)
                for (var j = i + 1; j < rows.Count; j++)
                {
                    var (ouma, ochak) = rows[i];
                    var (iuma, ichak) = rows[j];
                    // Equal finishing positions yield no edge in either direction, so for places
                    // 1, 2, 2 only the two second-place horses point at the winner.
                    if (ochak < ichak)                     // 既にソート済みなので < の判定だけで「格下→格上」
                    {
                        var fr = Node(iuma);               // 格下（ソース）
                        var to2 = Node(ouma);              // 格上（ターゲット）
                        from.Add(fr);
                        to.Add(to2);
                    }
                }
        }

        var n = nodes.Count;
        var scores = new Dictionary<string, double>(StringComparer.Ordinal);
        if (n == 0) return scores;

        // =====================================================================================
        // CSR 形式の隣接リストによる power iteration
        //  - ソースごとにターゲットをまとめ、同一ターゲットの重複エッジは重みとして加算
        //  - 各ソースの重みを重み合計で正規化（外向きエッジのないノードは dangling）
        // =====================================================================================
        var cnt = new int[n + 1];
        // After counting into cnt[s+1] and accumulating, source i's targets occupy
        // to1[cnt[i]..cnt[i+1]).
        foreach (var s in from) cnt[s + 1]++;
        for (var i = 0; i < n; i++) cnt[i + 1] += cnt[i];
        var to1 = new int[to.Count];
        {
            // A copy of the offsets serves as write cursors, so cnt stays intact for the merging
            // loop below.
            var pos = (int[])cnt.Clone();
            for (var k = 0; k < to.Count; k++) to1[pos[from[k]]++] = to[k];
        }

        var xs = new int[n + 1];
        var od = new int[to1.Length];
        var ws = new double[to1.Length];
        var sink = new List<int>();
        var blk = 0;
        for (var i = 0; i < n; i++)
        {
            xs[i] = blk;
            // Sorting each source's targets puts duplicates side by side, so the loop below can
            // merge them into one weighted entry.
            Array.Sort(to1, cnt[i], cnt[i + 1] - cnt[i]); // ターゲット index 昇順
            var blkS = blk;
            for (var k = cnt[i]; k < cnt[i + 1]; k++)
            {
                // Merged entries are written at blk, so xs becomes a compacted offset table. For
                // example, a source with edges to A twice and to B once gets weights 2/3 and 1/3
                // after normalising.
                if (blk > blkS && od[blk - 1] == to1[k]) { ws[blk - 1] += 1; }
                else { od[blk] = to1[k]; ws[blk] = 1.0; blk++; }
            }
            double sumW = 0;
            for (var k = blkS; k < blk; k++) sumW += ws[k];
            // A source with no outgoing edges, such as a horse never placed behind another, goes
            // to sink and keeps no entries.
            if (sumW == 0.0) { sink.Add(i); continue; } // dangling
            var inv = 1.0 / sumW;
            for (var k = blkS; k < blk; k++) ws[k] *= inv;
        }
        xs[n] = blk;

        var nd = 1.0 / n;
        var fill = (1 - Alpha) * nd;
        var x = new double[n];
        for (var i = 0; i < n; i++) x[i] = nd;
        var xl = new double[n];
        var sumDang = 0.0;
        for (var _ = 0; _ < MaxIter; _++)
        {
            Array.Clear(xl);
            for (var i = 0; i < n; i++)
            {
                var xi = x[i];
                var bEnd = xs[i + 1];
                for (var k = xs[i]; k < bEnd; k++)
                    xl[od[k]] += xi * ws[k]; // x[j] += xlast[nbr] * wt
            }
            sumDang = 0.0;
            // Rank held by dangling nodes is spread evenly over all nodes. Together with the
            // normalised weights, this keeps the vector summing to 1 each round.
            foreach (var i in sink) sumDang += x[i];
            var dFill = sumDang * nd;
            var err = 0.0;
            for (var i = 0; i < n; i++)
            {
                var xv = Alpha * (xl[i] + dFill) + fill;
                err += Math.Abs(xv - x[i]);
                x[i] = xv;
            }
            if (err < n * Tol) break;
        }

        for (var i = 0; i < n; i++)
            scores[nodes[i]] = x[i] * n; // pr * count

        return scores;
    }

    /// <summary>Python <c>sorted(key=lambda x: x[0])</c> と等価な「安定ソート」（挿入ソートで同着順を維持）。</summary>
    private static void StableSortByChakujun(List<(int UmaIndex, int Chakujun)> list)
    {
        for (var i = 1; i < list.Count; i++)
        {
            var key = list[i];
            var j = i - 1;
            // The strict comparison stops before equal keys, so rows with the same position keep
            // their input order.
            while (j >= 0 && list[j].Chakujun > key.Chakujun) { list[j + 1] = list[j]; j--; }
            list[j + 1] = key;
        }
    }
}
