/*
 * Builds per-race finishing-order probabilities from per-horse win, top-2 and top-3 probabilities.
 * Each instance holds a win vector plus full n×n exacta and n×n×n trifecta tables. Unordered bets,
 * wide and the Top2/Top3 marginals are sums over those tables. ForRace chains three steps.
 * FitToMarginals tunes the second- and third-place strengths so that Harville matches the given
 * marginals. Discounted builds an order model from powered win probabilities. Reorder keeps the
 * first model's unordered totals but splits them by the order model's ratios.
 */
namespace JvMlKeiba.Domain.Ml;

/// <summary>
/// 券種ごとの組合せ確率（着順付き）。1着・2着・3着の強さから Harville 式で馬単・3連単の確率を作り、
/// 馬連・3連複・ワイドと周辺（2着内 / 3着内）はその足し合わせで得る。
/// </summary>
public sealed class KumiProbability
{
    /// <summary>
    /// Every array and table is indexed by horse position 0..n-1. Entries where any two positions
    /// are equal stay 0.
    /// </summary>
    private readonly double[] _s1, _s2, _s3;   // length = 出走頭数
    private readonly double[,] _exacta;        // _exacta[i,j] = 1着=i and 2着=j
    private readonly double[,,] _trifecta;     // _trifecta[i,j,k] = 1着=i and 2着=j and 3着=k

    public int Count => _s1.Length;

    /// <summary>1着確率（正規化済み）。</summary>
    public double Win(int i) => _s1[i];

    /// <summary>2着内確率（馬単から集計）。</summary>
    public double[] Top2 { get; }

    /// <summary>3着内確率（3連単から集計）。</summary>
    public double[] Top3 { get; }

    private KumiProbability(double[] s1, double[] s2, double[] s3)
    {
        int n = s1.Length;
        _s1 = s1; _s2 = s2; _s3 = s3;
        _exacta = new double[n, n];
        _trifecta = new double[n, n, n];
        // Fill must run before Marginals, because Marginals only reads the filled tables.
        Fill(s1, s2, s3);
        Top2 = new double[n];
        Top3 = new double[n];
        Marginals();
    }

    /// <summary>
    /// Used by Reorder. The given tables become this instance's tables as they are.
    /// </summary>
    private KumiProbability(double[] s1, double[,] exacta, double[,,] trifecta)
    {
        _s1 = s1;
        _exacta = exacta;
        _trifecta = trifecta;
        Top2 = new double[s1.Length];
        Top3 = new double[s1.Length];
        Marginals();
    }

    /// <summary>Harville 式：馬単(i,j) = s1[i]·s2[j] / (Σs2 − s2[i])、
    /// 3連単(i,j,k) = 馬単(i,j)·s3[k] / (Σs3 − s3[i] − s3[j])。</summary>
    private void Fill(double[] s1, double[] s2, double[] s3)
    {
        int n = s1.Length;
        double sum2 = s2.Sum();
        double sum3 = s3.Sum();

        for (int i = 0; i < n; i++)
        for (int j = 0; j < n; j++)
        {
            if (i == j) continue;
            // rem2 is the second-place strength left once horse i has won. For example,
            // s2=[0.5,0.3,0.2] and i=0 give rem2=0.5, so exacta(0,1)=s1[0]·0.6. If all the
            // strength is on i, rem2 is 0 and the entry stays 0.
            double rem2 = sum2 - s2[i];
            double e = rem2 > 0 ? s1[i] * s2[j] / rem2 : 0;
            _exacta[i, j] = e;

            double rem3 = sum3 - s3[i] - s3[j];
            // When only i and j carry third-place strength, no third horse can be weighted, so
            // that trifecta row stays 0.
            if (rem3 <= 0) continue;
            for (int k = 0; k < n; k++)
            {
                if (k == i || k == j) continue;
                _trifecta[i, j, k] = e * s3[k] / rem3;
            }
        }
    }

    /// <summary>周辺：2着内 = 1着 + 2着（馬単の和）、3着内 = 2着内 + 3着（3連単の和）。</summary>
    private void Marginals()
    {
        int n = _s1.Length;
        for (int j = 0; j < n; j++)
        {
            double to2 = 0, to3 = 0;
            for (int i = 0; i < n; i++)
            {
                to2 += _exacta[i, j];
                // Here j is the third-placed horse and k runs over the second place.
                for (int k = 0; k < n; k++) to3 += _trifecta[i, k, j];
            }
            // Top2 is the win probability plus the chance of finishing second. Top3 adds the
            // chance of finishing third.
            Top2[j] = _s1[j] + to2;
            Top3[j] = Top2[j] + to3;
        }
    }

    public double Umatan(int first, int second) => _exacta[first, second];
    public double Umaren(int i, int j) => _exacta[i, j] + _exacta[j, i];
    public double Sanrentan(int first, int second, int third) => _trifecta[first, second, third];
    /// <summary>
    /// The six terms are every finishing order of the three horses.
    /// </summary>
    public double Sanrenpuku(int i, int j, int k) =>
        _trifecta[i, j, k] + _trifecta[i, k, j] + _trifecta[j, i, k] + _trifecta[j, k, i] + _trifecta[k, i, j] + _trifecta[k, j, i];
    /// <summary>ワイド（2頭とも3着以内）＝ 残り1頭についての3連複の和。</summary>
    public double Wide(int i, int j)
    {
        double s = 0;
        for (int k = 0; k < Count; k++)
            if (k != i && k != j) s += Sanrenpuku(i, j, k);
        return s;
    }

    /// <summary>1レース分。周辺（1着・2着内・3着内）に合わせた組合せの確率を、
    /// <see cref="OrderLambda"/> / <see cref="OrderTau"/> で広がりを改めた勝率の着順配分で並べ直す。</summary>
    public static KumiProbability ForRace(
        IReadOnlyList<double> win, IReadOnlyList<double> top2, IReadOnlyList<double> top3) =>
        Reorder(FitToMarginals(win, top2, top3), Discounted(win, OrderLambda, OrderTau));

    /// <summary>勝率だけから作る。2着・3着の強さは勝率の lambda 乗・tau 乗。</summary>
    public static KumiProbability Discounted(IReadOnlyList<double> win, double lambda = 1, double tau = 1)
    {
        // With lambda=tau=1, s2 and s3 equal s1, which is plain Harville. Exponents below 1
        // flatten the field: with 0.82, 0.5→0.566 and 0.1→0.151, so a 5:1 strength ratio becomes
        // about 3.7:1.
        var s1 = Normalize(win, 1);
        return new KumiProbability(
            s1,
            s1.Select(p => Math.Pow(p, lambda)).ToArray(),
            s1.Select(p => Math.Pow(p, tau)).ToArray());
    }

    /// <summary>2着・3着の強さを反復で合わせ込み、Harville 式の2着確率・3着確率が
    /// 周辺から求めた目標（2着内 − 1着、3着内 − 2着内）に近づくようにする。</summary>
    public static KumiProbability FitToMarginals(
        IReadOnlyList<double> win, IReadOnlyList<double> top2, IReadOnlyList<double> top3, int iterations = 60)
    {
        int n = win.Count;
        var s1 = Normalize(win, 1);
        // Scaling top2 to sum 2 and top3 to sum 3 matches two horses finishing in the top 2 and
        // three in the top 3.
        var t2 = Normalize(top2, 2);
        var t3 = Normalize(top3, 3);

        // The target for finishing exactly second is top2 − win. For example, 0.6 − 0.3 = 0.3
        // before rescaling. The floor keeps every target positive, so no strength is driven to 0.
        var target2 = Normalize(Enumerable.Range(0, n).Select(m => Math.Max(t2[m] - s1[m], Floor)).ToArray(), 1);
        var target3 = Normalize(Enumerable.Range(0, n).Select(m => Math.Max(t3[m] - t2[m], Floor)).ToArray(), 1);

        // 2着 → 3着の順に、Harville 式の確率が目標に合うよう倍率をかけて反復する。
        var s2 = (double[])s1.Clone();
        for (int k = 0; k < iterations; k++)
        {
            var second = SecondPlace(s1, s2);
            // This is a multiplicative update: a horse predicted second less often than its target
            // gets more strength. It runs a fixed number of passes with no convergence test.
            for (int m = 0; m < n; m++) if (second[m] > 0) s2[m] *= target2[m] / second[m];
        }
        var s3 = (double[])s1.Clone();
        for (int k = 0; k < iterations; k++)
        {
            var third = ThirdPlace(s1, s2, s3);
            for (int m = 0; m < n; m++) if (third[m] > 0) s3[m] *= target3[m] / third[m];
        }
        return new KumiProbability(s1, s2, s3);
    }

    /// <summary>組合せ（馬連・3連複）の確率は <paramref name="unordered"/> から取り、
    /// その中の着順の配分は <paramref name="order"/> の比率で決める。</summary>
    public static KumiProbability Reorder(KumiProbability unordered, KumiProbability order)
    {
        int n = unordered.Count;
        var ex = new double[n, n];
        var tri = new double[n, n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                if (i == j) continue;
                // For example, order exacta 0.06 for (i,j) and 0.04 for (j,i) gives oU=0.10. With
                // an unordered quinella of 0.2, ex[i,j]=0.12 and ex[j,i]=0.08.
                double oU = order.Umaren(i, j);
                ex[i, j] = oU > 0
                    ? unordered.Umaren(i, j) * order.Umatan(i, j) / oU
                    : unordered.Umaren(i, j) / 2;     // 配分が無ければ均等
                for (int k = 0; k < n; k++)
                {
                    if (k == i || k == j) continue;
                    double oP = order.Sanrenpuku(i, j, k);
                    // Each trifecta entry gets the unordered trio total times the order model's
                    // share of that permutation among the six.
                    tri[i, j, k] = oP > 0
                        ? unordered.Sanrenpuku(i, j, k) * order.Sanrentan(i, j, k) / oP
                        : unordered.Sanrenpuku(i, j, k) / 6;
                }
            }
        // The win vector comes from the unordered model, and the marginals are recomputed from the
        // reordered tables.
        return new KumiProbability(unordered._s1, ex, tri);
    }

    /// <summary>Harville 式の2着確率（1着 = s1、2着の強さ = s2）。2着は1着と別の馬。</summary>
    private static double[] SecondPlace(double[] s1, double[] s2)
    {
        int n = s1.Length;
        double s2sum = s2.Sum();
        var result = new double[n];
        for (int i = 0; i < n; i++)
        {
            double rest = s2sum - s2[i];
            // This skips a winner that holds all of the second-place strength, so it avoids a
            // division by zero.
            if (rest <= 0) continue;
            for (int j = 0; j < n; j++)
            {
                if (j == i) continue;
                result[j] += s1[i] * s2[j] / rest;
            }
        }
        return result;
    }

    /// <summary>Harville 式の3着確率（1着 = s1、2着の強さ = s2、3着の強さ = s3）。3着は1・2着馬と別。</summary>
    private static double[] ThirdPlace(double[] s1, double[] s2, double[] s3)
    {
        int n = s1.Length;
        double s2sum = s2.Sum();
        double s3sum = s3.Sum();
        var result = new double[n];
        for (int i = 0; i < n; i++)
        {
            double rest2 = s2sum - s2[i];
            if (rest2 <= 0) continue;
            for (int j = 0; j < n; j++)
            {
                if (j == i) continue;
                double pij = s1[i] * s2[j] / rest2;          // 1着=i、2着=j の確率
                double rest3 = s3sum - s3[i] - s3[j];
                if (rest3 <= 0) continue;
                for (int k = 0; k < n; k++)
                {
                    if (k == i || k == j) continue;
                    result[k] += pij * s3[k] / rest3;
                }
            }
        }
        return result;
    }

    /// <summary>有限でない値・正でない値を 0 にしてから、合計が <paramref name="total"/> になるよう正規化する。
    /// 合計が 0 なら均等に割る。</summary>
    public static double[] Normalize(IReadOnlyList<double> values, double total)
    {
        var clean = values.Select(x => double.IsFinite(x) && x > 0 ? x : 0).ToArray();
        double sum = clean.Sum();
        // When all values are invalid or non-positive, the total is split evenly. For example,
        // total 3 over four zeros gives 0.75 each. Math.Max keeps an empty input from dividing by
        // zero and returns an empty array.
        if (sum <= 0) return Enumerable.Repeat(total / Math.Max(1, clean.Length), clean.Length).ToArray();
        return clean.Select(x => x / sum * total).ToArray();
    }

    /// <summary>
    /// This is the lower bound applied to the second- and third-place targets in FitToMarginals.
    /// </summary>
    private const double Floor = 0.0001;

    /// <summary><see cref="ForRace"/> の着順配分で、2着の強さに使う勝率の指数。</summary>
    public const double OrderLambda = 0.82;

    /// <summary><see cref="ForRace"/> の着順配分で、3着の強さに使う勝率の指数。</summary>
    public const double OrderTau = 0.65;
}
