/*
 * Builds the per-horse values for the index tab of the race card. Of works in two passes. The
 * first pass makes each horse's view and gathers its raw values: pre-race ability, corrected
 * expectation, aptitude, and last-run, last-3 average and last-3 best indices. The second pass,
 * once the field lists are known, fills in the ranks and the differences from the field mean. Only
 * runners that are not scratched form the comparison field, but every horse gets values.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// 出馬表の指数タブの 1 頭分。レース前の力・補正後の見込み・適性と、過去走の指数を出走馬の中で比べた値。
/// </summary>
public sealed class RiRaceView
{
    /// <summary>レース前の力（走ったことがある馬だけ）。</summary>
    public double? Ability { get; private init; }

    /// <summary>レース前の力の標準偏差。</summary>
    public double? AbilitySd { get; private init; }

    /// <summary>年齢季節・牝馬・斤量で補正した見込み。</summary>
    public double? Expected { get; private init; }

    /// <summary>補正の量。</summary>
    public double? ExpectedOffset { get; private init; }

    /// <summary>距離・馬場の適性（<see cref="RiAptitude"/>）。</summary>
    public double? Aptitude { get; private init; }

    /// <summary>力 + 適性。</summary>
    public double? AbilityApt { get; private init; }

    public int? AbilityRank { get; private set; }

    public int? ExpectedRank { get; private set; }

    public int? AbilityAptRank { get; private set; }

    /// <summary>前走の指数。</summary>
    public RiDiff Last1 { get; private set; }

    /// <summary>前 3 走の指数の平均。</summary>
    public RiDiff Last3Avg { get; private set; }

    /// <summary>前 3 走の指数の最高。</summary>
    public RiDiff Last3Max { get; private set; }

    /// <summary>出走馬の前走の指数の平均（前走の差の基準）。前走の指数を持つ馬がいなければ null。</summary>
    public static double? Last1Base(IEnumerable<RaceUma> rows, RiKind kind)
    {
        // A horse with no past runs yields null here and drops out of the average.
        var v = rows.Select(h => Past(h, kind, 1).FirstOrDefault()).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        return v.Count == 0 ? null : v.Average();
    }

    /// <summary>出走各馬（馬コード → 表示値）。順位と差は取消・除外を除いた馬の中で比べる。</summary>
    public static Dictionary<string, RiRaceView> Of(IReadOnlyList<RaceUma> entries, RiKind kind)
    {
        var views = new Dictionary<string, RiRaceView>(StringComparer.Ordinal);
        var rows = new List<(RaceUma H, RiRaceView V, double? L1, double? L3Avg, double? L3Max)>();
        foreach (var h in entries)
        {
            // If a horse code repeats, the first entry is kept and later ones are skipped.
            if (views.ContainsKey(h.UmaCode)) continue;
            var pre = h.PreRaceOf(kind);
            var ability = RiState.KnownAbility(pre);
            // Returns both the corrected expectation and the size of the correction applied.
            var (expected, offset) = h.ExpectedOf(kind);
            var apt = RiAptitude.Of(h, kind);
            var v = new RiRaceView
            {
                Ability = ability,
                AbilitySd = ability.HasValue ? pre!.Value.Sd : null,
                Expected = expected,
                ExpectedOffset = offset,
                Aptitude = apt,
                AbilityApt = ability + (apt ?? 0.0),
            };
            views[h.UmaCode] = v;
            // Only known indices are used. Past values of 80, null and 90 give an average of 85
            // and a best of 90.
            var p3 = Past(h, kind, 3).Where(x => x.HasValue).Select(x => x!.Value).ToList();
            rows.Add((h, v, Past(h, kind, 1).FirstOrDefault(), p3.Count > 0 ? p3.Average() : null, p3.Count > 0 ? p3.Max() : null));
        }

        // Scratched horses keep their views but are left out of the lists the others are compared
        // against.
        var active = rows.Where(r => !r.H.IsScratched).ToList();
        List<double> Known(Func<(RaceUma H, RiRaceView V, double? L1, double? L3Avg, double? L3Max), double?> f)
            => active.Select(f).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        var abilities = Known(r => r.V.Ability);
        var expecteds = Known(r => r.V.Expected);
        var apts = Known(r => r.V.AbilityApt);
        var l1 = Known(r => r.L1);
        var l3a = Known(r => r.L3Avg);
        var l3m = Known(r => r.L3Max);
        // Runs over every row, scratched ones included, and compares each against the active
        // field.
        foreach (var r in rows)
        {
            r.V.AbilityRank = RiState.RankOf(r.V.Ability, abilities);
            r.V.ExpectedRank = RiState.RankOf(r.V.Expected, expecteds);
            r.V.AbilityAptRank = RiState.RankOf(r.V.AbilityApt, apts);
            r.V.Last1 = DiffOf(r.L1, l1);
            r.V.Last3Avg = DiffOf(r.L3Avg, l3a);
            r.V.Last3Max = DiffOf(r.L3Max, l3m);
        }
        return views;
    }

    /// <summary>値と、出走馬の平均との差と、順位の割合（1 位 = 1/頭数）。</summary>
    public static RiDiff DiffOf(double? value, IReadOnlyList<double> field)
    {
        // With no value, or an empty field, only the raw value is returned.
        if (value is not double v || field.Count == 0) return new RiDiff(value, null, null);
        // The difference is the value minus the field mean. The ratio is rank divided by field
        // size, so 2nd of 8 gives 0.25.
        return new RiDiff(v, v - field.Average(), (double)RiState.RankOf(v, field)!.Value / field.Count);
    }

    /// <summary>過去 n 走のその指数（走りが無い・指数が無いところは null）。</summary>
    private static IEnumerable<double?> Past(RaceUma h, RiKind kind, int n)
        => (h.PastRaces ?? new List<RaceUma>()).Take(n).Select(p => p.RiOf(kind)?.Ri);
}
