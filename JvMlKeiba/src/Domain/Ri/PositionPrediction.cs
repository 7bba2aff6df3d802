/*
 * Splits a race's runners into front, middle and back groups and reports each group's horse
 * numbers. Predict drops scratched runners and runners without a number, and needs at least five
 * left. It then orders them by learned senko scores when every runner has both senko and nige
 * predictions; otherwise it uses ScoreOf, which blends an FI rank with the past early positions
 * from EarlyAverage. Each position in that order becomes a rank from 0 to 1, cut at FrontCut and
 * MiddleCut, with the likely leaders from the nige model forced into front.
 */
using System.Globalization;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Ri;

/// <summary>出走馬を 前/中/後 の位置グループに分け, 各グループの馬番 (1から) を返す.</summary>
public sealed class PositionPrediction
{
    public const double FiWeight = 0.5;
    public const int PastCount = 3;
    /// <summary>
    /// Cut points on the rank t: with 10 runners, i = 3 gives 0.333 (front), i = 4 and i = 5 give
    /// 0.444 and 0.556 (middle), and i = 6 gives 0.667 (back).
    /// </summary>
    public const double FrontCut = 0.41;
    public const double MiddleCut = 0.61;
    public const double HanaRatio = 0.7;

    public IReadOnlyDictionary<PositionGroup, IReadOnlyList<int>> Groups { get; }

    /// <summary>逃げるかもしれない馬 (nige モデルの値が最大値の HanaRatio 倍以上. モデルを使うときだけ). この馬は前に入る.</summary>
    public IReadOnlyList<int> Hana { get; }

    /// <summary>脚質モデル (senko/nige) の値で並べたか. false なら FI と過去走の位置で並べた.</summary>
    public bool UsesModels { get; }

    /// <summary>脚質モデル名.</summary>
    public const string SenkoModel = "senko";
    public const string NigeModel = "nige";

    private PositionPrediction(
        IReadOnlyDictionary<PositionGroup, IReadOnlyList<int>> groups,
        IReadOnlyList<int> hana,
        bool usesModels)
    {
        Groups = groups;
        Hana = hana;
        UsesModels = usesModels;
    }

    /// <summary>表示名 (前/中/後) と各組の馬番を " | " でつないだもの.</summary>
    public static string GroupName(PositionGroup g) => g switch { PositionGroup.Front => "前", PositionGroup.Middle => "中", _ => "後" };
    public static string Join(IEnumerable<int> umaban) => string.Join(",", umaban.Select(u => u.ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// Empty groups are left out, so a race with no back runners prints only the front and middle
    /// parts.
    /// </summary>
    public string Text => string.Join(" | ", Groups.Where(g => g.Value.Count > 0).Select(g => GroupName(g.Key) + " " + Join(g.Value)));

    public static PositionPrediction? Predict(IEnumerable<RaceUma> rows)
    {
        var list = rows.Where(h => !h.IsScratched && h.Umaban.HasValue).ToList();
        if (list.Count < 5) return null;

        // 全馬に senko/nige の値があれば senko の大きい順, 無ければ ScoreOf の小さい順に並べる.
        var learned = list.All(h => h.Predictions != null && h.Predictions.ContainsKey(SenkoModel) && h.Predictions.ContainsKey(NigeModel));
        List<RaceUma> order;
        var hana = new HashSet<RaceUma>();
        if (learned)
        {
            // A higher senko value means further forward; ties fall back to horse number so the
            // order is stable.
            order = list.OrderByDescending(h => h.Predictions![SenkoModel].Raw).ThenBy(h => h.Umaban!.ToI).ToList();
            var top = list.Max(h => h.Predictions![NigeModel].Raw);
            // A runner counts as a likely leader when its nige value is at least 70% of the top
            // one: with a top of 0.8 the threshold is 0.56. If the top value is negative, the
            // runner holding it does not qualify.
            foreach (var h in list.Where(h => h.Predictions![NigeModel].Raw >= top * HanaRatio)) hana.Add(h);
        }
        else
        {
            // The known FI values, sorted in descending order and shared by every ScoreOf call, so
            // a runner's FI rank is its position in this list.
            var known = list.Select(h => RiState.KnownAbility(h.PreRaceFi)).Where(v => v != null).Select(v => v!.Value).OrderByDescending(v => v).ToList();
            order = list.OrderBy(h => ScoreOf(h, known)).ThenBy(h => h.Umaban!.ToI).ToList();
        }
        var groupOf = new Dictionary<RaceUma, PositionGroup>();
        for (var i = 0; i < order.Count; i++)
        {
            // t spreads positions evenly from 0 to 1; at least five runners reach this point, so
            // the single-runner branch is not taken here.
            var t = order.Count > 1 ? (double)i / (order.Count - 1) : 0.0; // 0=一番前
            groupOf[order[i]] = hana.Contains(order[i]) || t < FrontCut
                ? PositionGroup.Front
                : t < MiddleCut ? PositionGroup.Middle : PositionGroup.Back;
        }
        var groups = new Dictionary<PositionGroup, IReadOnlyList<int>>();
        // Every enum value gets an entry, empty or not, so Groups can be indexed by any group.
        foreach (var g in Enum.GetValues<PositionGroup>())
            groups[g] = order.Where(h => groupOf[h] == g).OrderBy(h => h.Umaban!.ToI).Select(h => h.Umaban!.ToI).ToList();
        return new(groups, hana.OrderBy(h => h.Umaban!.ToI).Select(h => h.Umaban!.ToI).ToList(), learned);
    }

    /// <summary>JRA の芝・ダートの過去走で, 最初に記録された角の位置を (位置-1)/(頭数-1) にして最大 PastCount 走ぶん平均した値. 無ければ null.</summary>
    internal static double? EarlyAverage(RaceUma h)
    {
        // A null PastRaces counts as no races, and only the first positive corner position is
        // used. It is scaled so first is 0 and last is 1: 4th of 13 gives 3/12 = 0.25. Take keeps
        // the first PastCount qualifying races in list order.
        var xs = (h.PastRaces ?? [])
            .Where(p => !p.IsScratched && (p.Race?.IsJraShibaDirt ?? false))
            .Select(p => (Early: p.Corner.Positions.FirstOrDefault(x => x > 0), Heads: p.Race.ShussoOrTorokuTosu))
            .Where(x => x.Early > 0 && x.Heads > 1)
            .Select(x => (x.Early - 1.0) / (x.Heads - 1))
            .Take(PastCount)
            .ToList();
        return xs.Count > 0 ? xs.Average() : null;
    }
    // FI の順位 (0〜1) と過去走の位置を半々で混ぜた値. 小さいほど前.
    // FI が分からなければ 0.5, 過去走の位置が無ければ FI の順位だけを使う.
    private static double ScoreOf(RaceUma h, IReadOnlyList<double> known)
    {
        // Because known is sorted in descending order, a higher FI gives a smaller rank and so a
        // more forward score: 4th of 11 known values gives 3/10 = 0.3, and blended with an early
        // value of 0.5 the score is 0.4.
        double fi = RiState.KnownAbility(h.PreRaceFi) is { } v && known.Count > 1 ? (double)IndexOf(known, v) / (known.Count - 1) : 0.5;
        return EarlyAverage(h) is { } e ? 0.5 * fi + 0.5 * e : fi;
    }

    /// <summary>大きい順に並んだ列の中で v と同じ値の一番前の位置 (同着は同じ値). 見つからなければ頭数-1.</summary>
    private static int IndexOf(IReadOnlyList<double> sorted, double v)
    {
        // Returns the first match, so tied values share the smaller index.
        for (var i = 0; i < sorted.Count; i++) if (sorted[i] == v) return i;
        return sorted.Count - 1;
    }
}
