/*
 * Fits the fixed-effect table by backfitting. Each of Iterations passes re-estimates course means,
 * age-season means, the mare difference and the weight slope, then the error variance, then
 * shrunken race and unit effects, each step using the current values of all the others. The race
 * and unit variances set the shrinkage for the next pass. The returned table holds only the
 * course, age-season, mare and slope values and the three sigmas; race and unit effects are
 * discarded.
 */
namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// RI の表を作る。コース・年齢季節・牝馬・斤量の傾きと、レース・単位の効果を交互に解き、分散も推定する。
/// </summary>
public static class RiFitter
{
    /// <summary>反復回数。</summary>
    public const int Iterations = 40;

    /// <summary>
    /// 反復でコース・年齢季節・牝馬・斤量の傾き・レース・単位を解いて表を作る。
    /// </summary>
    public static RiTable Fit(IReadOnlyList<FitRun> runs, int raceCount, int unitCount, Action<string>? progress = null)
    {
        // Courses are sorted ordinally, so for the same input the indices and the table come out
        // the same.
        var courses = runs.Select(r => r.Run.CourseKey).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();
        var courseIndex = courses.Select((k, i) => (k, i)).ToDictionary(p => p.k, p => p.i);
        var course = runs.Select(r => courseIndex[r.Run.CourseKey]).ToArray();
        int nRuns = runs.Count;

        var c = new double[courses.Count];
        // Age-season keys must lie in 0–19, or indexing throws.
        var g = new double[20];
        var race = new double[raceCount];
        var unit = new double[unitCount];
        double hinba = 0, slope = 0;
        // These shrinkage ratios apply to the first pass only. After that each one is e2 divided
        // by its estimated variance.
        double raceLambda = 1.0, unitLambda = 3.0, e2 = 0;
        double raceVar = 0, unitVar = 0;

        // Fixed part of a run's prediction; weight carried enters as its deviation from 55.
        double BaseOf(int i) => c[course[i]] + g[runs[i].Run.AgeSeason] + (runs[i].Run.Hinba ? hinba : 0.0) + slope * (runs[i].Run.Kinryo - 55.0);

        for (int it = 0; it < Iterations; it++)
        {
            // 1. コースの平均。
            Mean(nRuns, i => course[i], i => runs[i].Run.Y - (BaseOf(i) - c[course[i]]) - race[runs[i].Race] - unit[runs[i].Unit], c, 0.0, 0.0);
            // 2. 年齢季節の平均。
            Mean(nRuns, i => runs[i].Run.AgeSeason, i => runs[i].Run.Y - (BaseOf(i) - g[runs[i].Run.AgeSeason]) - race[runs[i].Race] - unit[runs[i].Unit], g, 0.0, 0.0);

            // 3. 牝馬の差と斤量の傾き。
            double sumH = 0, sumO = 0;
            int nH = 0, nO = 0;
            double num = 0, den = 0;
            for (int i = 0; i < nRuns; i++)
            {
                var a = runs[i].Run;
                // Residual without the mare and slope terms. The mare means remove the current
                // slope, and the slope removes the current mare difference.
                double resA = a.Y - c[course[i]] - g[a.AgeSeason] - race[runs[i].Race] - unit[runs[i].Unit];
                double z = a.Kinryo - 55.0;
                if (a.Hinba) { sumH += resA - slope * z; nH++; }
                else { sumO += resA - slope * z; nO++; }
                // Least squares through the origin on z.
                num += z * (resA - (a.Hinba ? hinba : 0.0));
                den += z * z;
            }
            // The difference is 0 unless both mares and other horses are present.
            hinba = nH > 0 && nO > 0 ? sumH / nH - sumO / nO : 0.0;
            slope = den > 0 ? num / den : 0.0;

            // 4. 誤差の分散は残差の二乗平均で。
            double rss = 0;
            // Full residual with the current race and unit effects; its mean square becomes σe².
            for (int i = 0; i < nRuns; i++) { double d = runs[i].Run.Y - BaseOf(i) - race[runs[i].Race] - unit[runs[i].Unit]; rss += d * d; }
            e2 = rss / nRuns;

            // 5. レースと単位の効果。分散との比を次の反復の縮め具合にする。
            raceVar = Mean(nRuns, i => runs[i].Race, i => runs[i].Run.Y - BaseOf(i) - unit[runs[i].Unit], race, raceLambda, e2);
            // Unit effects use the race effects just updated on the line above.
            unitVar = Mean(nRuns, i => runs[i].Unit, i => runs[i].Run.Y - BaseOf(i) - race[runs[i].Race], unit, unitLambda, e2);
            // Mean floors each variance at 1e-6, so these ratios stay finite.
            raceLambda = e2 / raceVar;
            unitLambda = e2 / unitVar;

            progress?.Invoke($"RI の表を解いています… {it + 1} / {Iterations}（σe {Math.Sqrt(e2):0.000}・σr {Math.Sqrt(raceVar):0.000}・σa {Math.Sqrt(unitVar):0.000}）");
        }

        return new RiTable
        {
            Course = courses.Select((k, i) => (k, i)).ToDictionary(p => p.k, p => c[p.i]),
            AgeSeason = g, Hinba = hinba, KinryoSlope = slope,
            SigmaE = Math.Sqrt(e2), SigmaR = Math.Sqrt(raceVar), SigmaA = Math.Sqrt(unitVar),
            RunCount = nRuns
        };
    }

    /// <summary>
    /// 添字への写像 <paramref name="key"/> ごとに <paramref name="residual"/> を合計し、件数に
    /// <paramref name="lambda"/> を足した数で割って <paramref name="values"/> に書く。
    /// 戻り値は添字ごとの平均のばらつきから誤差ぶんを引いた分散の推定。
    /// </summary>
    private static double Mean(int n, Func<int, int> key, Func<int, double> residual, double[] values, double lambda, double errorVar)
    {
        // Slots with no runs are set to 0. The variance estimate uses the unshrunk slot means:
        // their spread minus the average sampling variance errorVar/count, floored at 1e-6. It
        // also returns 1e-6 when fewer than two slots are filled.
        var sum = new double[values.Length];
        var count = new int[values.Length];
        for (int i = 0; i < n; i++) { int k = key(i); sum[k] += residual(i); count[k]++; }

        double m = 0, s = 0, ev = 0; int ne = 0;
        for (int k = 0; k < values.Length; k++)
        {
            if (count[k] == 0) { values[k] = 0; continue; }
            double x = sum[k] / count[k];
            m += x; s += x * x; ev += errorVar / count[k]; ne++;
            // This is the shrunk mean: a sum of 2.0 over 4 runs with lambda 1 gives 0.4 instead of
            // 0.5. The course and age-season calls pass lambda 0 and ignore the return value.
            values[k] = sum[k] / (count[k] + lambda);
        }
        if (ne < 2) return 1e-6;
        double mean = m / ne;
        return Math.Max(s / ne - mean * mean - ev / ne, 1e-6);
    }

    /// <summary>1走分の入力。レースと単位の通し番号と、その走り。</summary>
    public readonly record struct FitRun(int Race, int Unit, RiRun Run);
}
