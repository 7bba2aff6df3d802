/*
 * Estimates how far a horse's index tends to stray from its pre-race ability under given race
 * conditions, using its past runs. The full overload weighs past runs on the same surface by a
 * Gaussian in distance, then divides by total weight plus Lambda, so few or distant runs pull the
 * result toward 0. The single-run overload reads distance and surface from the run's own race and
 * delegates.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// RI の適性。そのレースに出ることでその指標が平均から何秒ずれるかの見込み。
/// </summary>
public static class RiAptitude
{
    /// <summary>事前分布の強さ。</summary>
    public const double Lambda = 2.0;

    /// <summary>
    /// 距離の近さを測るガウス核の帯域（m）。
    /// </summary>
    public const double KyoriWidth = 400.0;

    /// <summary>
    /// 1頭の過去走から、指標ごとの適性を求める。
    ///
    /// 同じ馬場（芝かダートか）の走りだけを使い、距離が近い走りほど重く、RI が走る前の能力からどれだけずれたかを
    /// 平均する。重みの合計に <see cref="Lambda"/> を足して 0 の側へ縮める。走る前の能力を持たない走りは除く。
    /// </summary>
    public static double? Of(IEnumerable<RaceUma> past, RiKind kind, int kyori, bool shiba)
    {
        if (past is null) return null;
        double w = 0, s = 0;
        int n = 0;
        foreach (var r in past)
        {
            var ri = r.RiOf(kind);
            var race = r.Race;
            if (ri is null || ri.Before.Runs <= 0 || race is null || !race.Kyori.HasValue) continue;
            if (!race.Track.IsShiba && !race.Track.IsDirt) continue;          // 芝・ダート以外は除く
            if (race.Track.IsShiba != shiba) continue;
            // Weight is 1 at equal distance, e^-1 ≈ 0.37 at 400 m apart and e^-4 ≈ 0.02 at 800 m
            // apart.
            var d = Math.Exp(-Math.Pow((race.Kyori.ToI - kyori) / KyoriWidth, 2.0));
            w += d;
            s += d * (ri.Ri - ri.Before.Ability);
            n++;
        }
        // Null when no run qualified; one run at the same distance deviating by +1.0 gives 1/(1+2)
        // ≈ 0.33.
        return n == 0 ? null : s / (w + Lambda);
    }

    /// <summary>1走の適性。そのレースの距離と馬場に近い走りから求める。</summary>
    public static double? Of(RaceUma h, RiKind kind)
    {
        var race = h.Race;
        if (race is null || !race.Kyori.HasValue || (!race.Track.IsShiba && !race.Track.IsDirt)) return null;
        return Of(h.PastRaces, kind, race.Kyori.ToI, race.Track.IsShiba);
    }
}
