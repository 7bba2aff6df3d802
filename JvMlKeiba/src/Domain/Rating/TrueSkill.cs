/*
 * Updates TrueSkill ratings for a single race by passing messages over a factor graph. Each horse
 * is its own team, and the list order is the finish order. Rate builds variables and factors and
 * runs a downward pass from prior to team performance. It then sweeps the neighbor difference and
 * truncation factors until the changes are small, and passes the results back up to the rating
 * variables. Variables hold a message per factor, keyed by reference, which all the factors share.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Rating;

/// <summary>TrueSkill 評価システム本体。Python 版 TrueSkill クラス相当。</summary>
/// <remarks>
/// <para>Python 版との差分と意図</para>
/// <para><c>rate</c> の収束ループは Python 版の <c>for 10回: break</c> を、出力の
/// バランスメッセージのしきい値で打ち切る（<see cref="Delta"/>）。</para>
/// </remarks>
public sealed class TrueSkill
{
    /// <summary>
    /// Convergence threshold for the largest change reported by a truncation update within one
    /// sweep.
    /// </summary>
    private const double Delta = 0.0001;

    /// <summary>または <see cref="KeibaWeb"/> を使う。</summary>
    public TrueSkill(
        double mu,
        double sigma,
        double beta,
        double tau,
        double drawProbability)
    {
        Mu = mu;
        SigmaDefault = sigma;
        Beta = beta;
        TauDynamic = tau;
        DrawProbability = drawProbability;
    }

    /// <summary>馬券師のコード（<see cref="TrueSkill"/> クラスの派生クラス）の再現モデル。</summary>
    public static TrueSkill KeibaWeb()
    {
        const double mu = 25;
        // Gives mu 25, sigma ≈ 8.333, beta ≈ 4.167, tau ≈ 0.0833 and draw probability 0.001.
        const double sigma = mu / 3;
        return new TrueSkill(
            mu,
            sigma,
            sigma / 2,
            sigma / 100,
            drawProbability: 1d / 1000);
    }

    public double Mu { get; }

    /// <summary><c>CreateRating(sigma: …)</c> の既定値。</summary>
    public double SigmaDefault { get; }

    public double Beta { get; }

    public double TauDynamic { get; }

    public double DrawProbability { get; }

    /// <summary>レーティングを作成する。Python 版の <c>CreateRating</c>。</summary>
    /// <remarks>
    /// Python 版は <c>sigma</c> のデフォルト値を環境の <c>sigma</c> で評価しており、
    /// 環境の <c>sigma</c> を上書きした後に呼んだ場合は新しい値が使われる。C# では呼ばれた時点の値で解決する。
    /// </remarks>
    public Gaussian CreateRating(double? mu = null, double? sigma = null) =>
        Gaussian.FromMuSigma(mu ?? Mu, sigma ?? SigmaDefault);

    /// <summary>チーム強さ関数 c。</summary>
    public double Expose(Gaussian rating) => rating.Mu - (Mu / SigmaDefault) * rating.Sigma;

    /// <summary>
    /// Approximates erfc for |x| with a fixed polynomial inside an exponential. For negative x it
    /// uses erfc(−x) = 2 − erfc(x).
    /// </summary>
    private static double Erfc(double x)
    {
        var a = Math.Abs(x);
        var z = 1 / (1 + (a / 2));
        var r =
            z * Math.Exp(
                (-a * a) - 1.26551223 + z * (1.00002368 + z * (0.37409196 + z * (0.09678418 + z * (-0.18628806 +
                     z * (0.27886807 + z * (-1.13520398 + z * (1.48851587 + z * (-0.82215223 + z * 0.17087277)))))))));
        return x < 0 ? 2 - r : r;
    }

    /// <summary>
    /// Standard normal CDF (mean 0, standard deviation 1) written in terms of erfc.
    /// </summary>
    private static double Cdf(double x) => 0.5 * Erfc(-(x - 0) / (1 * Math.Sqrt(2)));

    /// <summary>
    /// Standard normal density. The shifts by 0 and the scales by 1 leave the value unchanged.
    /// </summary>
    private static double Pdf(double x)
    {
        var a = (x - 0) / Math.Abs(1);
        return 1 / Math.Sqrt(2 * Math.PI) * Math.Abs(1) * Math.Exp(-(a * a / 2));
    }

    /// <summary>erfc の逆関数（Python 版の <c>erfcinv</c>）。</summary>
    private static double Erfcinv(double y)
    {
        // Ends of the domain are clamped to large finite values instead of infinities. y ≥ 2 gives
        // −100 and y ≤ 0 gives 100.
        if (y >= 2)
        {
            return -100;
        }

        if (y <= 0)
        {
            return 100;
        }

        // Inputs of 1 or more are mirrored to 2 − y, and the sign of the result is flipped back at
        // the end.
        var y_is_not_minus = y < 1;
        if (!y_is_not_minus)
        {
            y = 2 - y;
        }

        // Closed-form starting estimate, refined below by two Newton-type correction steps.
        var t = Math.Sqrt(-2 * Math.Log(y / 2));
        var x = -0.70711 * ((2.30753 + t * 0.27061) / (1 + t * (0.99229 + t * 0.04481)) - t);

        for (var i = 0; i < 2; i++)
        {
            var err = Erfc(x) - y;
            x += err / (1.1283791670955126 * Math.Exp(-(x * x)) - x * err);
        }

        return y_is_not_minus ? x : -x;
    }

    /// <summary>
    /// Standard normal quantile. For example, x = 0.5 gives erfcinv(1), which is about 0.
    /// </summary>
    private static double Ppf(double x) => 0 - 1 * Math.Sqrt(2) * Erfcinv(2 * x);

    /// <summary>
    /// With draw probability 0.001 and size 2, Ppf(0.5005) ≈ 0.00125 is scaled by √2 × beta ≈ 5.89,
    /// so the margin is about 0.0074.
    /// </summary>
    private double DrawMargin(int size) => Ppf((DrawProbability + 1) / 2) * Math.Sqrt(size) * Beta;

    /// <summary>
    /// The ratio of density to CDF at the margin-shifted difference. If the CDF underflows to 0, −x
    /// is returned in place of the ratio.
    /// </summary>
    private double VWin(double diff, double drawMargin)
    {
        var x = diff - drawMargin;
        var denom = Cdf(x);
        return denom == 0 ? -x : Pdf(x) / denom;
    }

    /// <summary>
    /// The result must lie strictly between 0 and 1. TruncateFactor divides by 1 − W, and any other
    /// value makes the update invalid, so it throws instead.
    /// </summary>
    private double WWin(double diff, double drawMargin)
    {
        var x = diff - drawMargin;
        var vwin = VWin(diff, drawMargin);
        var ret = vwin * (vwin + x);
        if (ret is > 0 and < 1)
        {
            return ret;
        }

        throw new ArithmeticException("TrueSkill の計算が浮動小数の範囲を超えました（trueskill の FloatingPointError）");
    }

    /// <summary>各チームからレーティングを差し引いて状態を更新する。Python 版の <c>rate</c>。</summary>
    /// <param name="ratings">各チームのレーティング。チーム順は賞金の高い順（理想は着順）。1 チーム 1 頭。</param>
    public Gaussian[] Rate(IReadOnlyList<Gaussian> ratings)
    {
        // Needs at least two ratings, because teamDiffFactors[0] and truncateFactors[0] are
        // indexed unconditionally.
        var n = ratings.Count;
        // One rating variable, one performance variable and one team-performance variable per
        // horse, plus n − 1 differences between neighbors in the list.
        var ratingVars = Enumerable.Range(0, n).Select(static _ => new Variable()).ToArray();
        var perfVars = Enumerable.Range(0, n).Select(static _ => new Variable()).ToArray();
        var teamPerfVars = Enumerable.Range(0, n).Select(static _ => new Variable()).ToArray();
        var teamDiffVars = Enumerable.Range(0, n - 1).Select(static _ => new Variable()).ToArray();

        var priorFactors = Enumerable.Range(0, n)
            .Select(i => new PriorFactor(ratingVars[i], ratings[i], TauDynamic)).ToArray();
        // Performance is the rating plus noise with variance beta².
        var likelihoodFactors = Enumerable.Range(0, n)
            .Select(i => new LikelihoodFactor(ratingVars[i], perfVars[i], Beta * Beta)).ToArray();
        // Each team has one horse, so the team performance is that horse's performance with
        // coefficient 1.
        var teamPerfFactors = Enumerable.Range(0, n)
            .Select(i => new SumFactor(teamPerfVars[i], new[] { perfVars[i] }, new[] { 1d })).ToArray();

        // The order prior → likelihood → team sum is required, because each Down reads the value
        // set by the step before it.
        foreach (var f in priorFactors)
        {
            f.Down();
        }

        foreach (var f in likelihoodFactors)
        {
            f.Down();
        }

        foreach (var f in teamPerfFactors)
        {
            f.Down();
        }

        // Difference i is perf[i] − perf[i + 1], so an earlier entry is treated as beating the
        // next one.
        var teamDiffFactors = Enumerable.Range(0, n - 1).Select(i =>
            new SumFactor(teamDiffVars[i], new[] { teamPerfVars[i], teamPerfVars[i + 1] }, new[] { 1d, -1d })).ToArray();
        // Size 2 because each comparison is between two single-horse teams.
        var drawMargin = DrawMargin(2);
        var truncateFactors = Enumerable.Range(0, n - 1)
            .Select(i => new TruncateFactor(teamDiffVars[i], this, drawMargin)).ToArray();

        var size = teamDiffFactors.Length;
        var maxIterations = 10;
        for (var i = 0; i < maxIterations; i++)
        {
            var delta = 0d;
            // With two horses there is one difference, and a single down/truncate step per
            // iteration is enough.
            if (size == 1)
            {
                teamDiffFactors[0].Down();
                delta = truncateFactors[0].Up();
            }
            else
            {
                // Forward sweep: after truncating difference j, the update is pushed into the
                // right-hand team (index 1), which feeds difference j + 1.
                for (var j = 0; j < size - 1; j++)
                {
                    teamDiffFactors[j].Down();
                    delta = Math.Max(delta, truncateFactors[j].Up());
                    teamDiffFactors[j].Up(1);
                }

                // Backward sweep: pushes into the left-hand team (index 0), stopping before j = 0.
                for (var j = size - 1; j > 0; j--)
                {
                    teamDiffFactors[j].Down();
                    delta = Math.Max(delta, truncateFactors[j].Up());
                    teamDiffFactors[j].Up(0);
                }
            }

            // Stops once the largest change in a pass is within Delta. Otherwise it runs at most
            // 10 iterations.
            if (delta <= Delta)
            {
                break;
            }
        }

        // The sweeps never update the first team from difference 0 or the last team from the final
        // difference, so these two updates finish the ends. With two horses, they are the only
        // updates.
        teamDiffFactors[0].Up(0);
        teamDiffFactors[size - 1].Up(1);

        // Upward pass in reverse order, from team performance to performance to rating.
        foreach (var f in teamPerfFactors)
        {
            f.Up(0);
        }

        foreach (var f in likelihoodFactors)
        {
            f.Up();
        }

        // New ratings are returned in input order. The tau widening from the prior is included.
        return ratingVars.Select(v => Gaussian.FromMuSigma(v.Value.Mu, v.Value.Sigma)).ToArray();
    }

    /// <summary>グラフの変数。Python 版の <c>variable</c> 相当。</summary>
    private sealed class Variable
    {
        // メッセージは因子ごとに保持する必要があるため class。Python でも全体で参照共有されており、
        // 構造体にすると値の代入で他因子のメッセージから参照できなくなる。
        // キーは因子をインスタンスとして比較するため参照等価でよい。
        public readonly Dictionary<object, Gaussian> Messages = new(); // net48: 因子は Equals を上書きしないので既定の比較が参照等価

        /// <summary>
        /// Current marginal, which is the product of all the factor messages stored in Messages.
        /// </summary>
        public Gaussian Value;

        /// <summary>
        /// Returns the size of the change: the larger of |Δtau| and √|Δpi|. It returns 0 when the
        /// pi difference is infinite.
        /// </summary>
        public double Set(Gaussian val)
        {
            var delta = DeltaOf(val);
            Value = val;
            return delta;
        }

        private double DeltaOf(Gaussian other)
        {
            var diffPi = Math.Abs(Value.Pi - other.Pi);
            return double.IsPositiveInfinity(diffPi)
                ? 0d
                : Math.Max(Math.Abs(Value.Tau - other.Tau), Math.Sqrt(diffPi));
        }

        /// <summary>
        /// Swaps this factor's message by dividing the old one out of the value and multiplying the
        /// new one in.
        /// </summary>
        public double UpdateMessage(object factor, double pi, double tau)
        {
            var message = new Gaussian(pi, tau);
            var old = Messages[factor];
            Messages[factor] = message;
            return Set(Value / old * message);
        }

        /// <summary>
        /// Sets the value directly and derives the factor's message again, so that the value stays
        /// consistent with the other messages.
        /// </summary>
        public double UpdateValue(object factor, Gaussian value)
        {
            var old = Messages[factor];
            Messages[factor] = value * old / Value;
            return Set(value);
        }
    }

    /// <summary>因子グラフの因子。Python 版の <c>factor</c>（因子ごとにメッセージの辞書を持つ）。</summary>
    private abstract class Factor
    {
        /// <summary>
        /// Registers an entry for this factor in each variable. The Messages[factor] lookups in the
        /// update methods need it, or they would throw.
        /// </summary>
        protected Factor(params Variable[] vars)
        {
            foreach (var f in vars)
            {
                f.Messages[this] = default;
            }
        }
    }

    /// <summary>変数へ事前分布（平均 <c>val</c> の平均、標準偏差は <c>val</c> の標準偏差と <c>dynamic</c> の二乗和平方根）のメッセージを送る因子。</summary>
    private sealed class PriorFactor : Factor
    {
        private readonly Variable _var;
        private readonly Gaussian _val;
        private readonly double _dynamic;

        public PriorFactor(Variable var, Gaussian val, double dynamic)
            : base(var)
        {
            _var = var;
            _val = val;
            _dynamic = dynamic;
        }

        public double Down()
        {
            // Widens the prior by the dynamics term in quadrature. For example, sigma 8.333 and
            // tau 0.0833 give ≈ 8.3337.
            var sigma = Math.Sqrt((_val.Sigma * _val.Sigma) + (_dynamic * _dynamic));
            return _var.UpdateValue(this, Gaussian.FromMuSigma(_val.Mu, sigma));
        }
    }

    /// <summary>実績と変数の「差」を測る因子。</summary>
    private sealed class LikelihoodFactor : Factor
    {
        private readonly Variable _mean;
        private readonly Variable _value;
        private readonly double _variance;

        public LikelihoodFactor(Variable mean, Variable value, double variance)
            : base(mean, value)
        {
            _mean = mean;
            _value = value;
            _variance = variance;
        }

        /// <summary>
        /// Shrink factor 1 / (1 + variance × pi). It adds the beta² noise to the precision form of
        /// a message.
        /// </summary>
        private double CalcA(Gaussian var) => 1d / (1d + (_variance * var.Pi));

        public double Down()
        {
            // Cavity of the mean variable: its value without this factor's own message.
            var msg = _mean.Value / _mean.Messages[this];
            var a = CalcA(msg);
            return _value.UpdateMessage(this, a * msg.Pi, a * msg.Tau);
        }

        public double Up()
        {
            var msg = _value.Value / _value.Messages[this];
            var a = CalcA(msg);
            return _mean.UpdateMessage(this, a * msg.Pi, a * msg.Tau);
        }
    }

    /// <summary>変数を足し合わせて実績を作る因子。</summary>
    private sealed class SumFactor : Factor
    {
        private readonly Variable _sum;
        private readonly Variable[] _terms;
        private readonly double[] _coeffs;

        public SumFactor(Variable sum, Variable[] terms, double[] coeffs)
            : base(new[] { sum }.Concat(terms).ToArray())
        {
            _sum = sum;
            _terms = terms;
            _coeffs = coeffs;
        }

        public double Down() => Update(_sum, _terms, _terms.Select(v => v.Messages[this]).ToArray(), _coeffs);

        /// <summary>
        /// Solves the sum for term index. For coefficients [1, −1] and index 1, the new
        /// coefficients are [1, −1] over the variables [term0, sum], so perf1 = perf0 − diff.
        /// </summary>
        public double Up(int index)
        {
            var coeff = _coeffs[index];
            var coeffs = new double[_coeffs.Length];
            for (var i = 0; i < _coeffs.Length; i++)
            {
                coeffs[i] = coeff == 0 ? 0 : (i == index ? 1 / coeff : -_coeffs[i] / coeff);
            }

            // A copy, so that replacing slot index with the sum variable leaves _terms unchanged.
            var vars = (Variable[])_terms.Clone();
            vars[index] = _sum;

            return Update(_terms[index], vars, vars.Select(v => v.Messages[this]).ToArray(), coeffs);
        }

        /// <summary>
        /// Adds up the coefficient-weighted cavity means and the variances coeff²/pi. The message
        /// gets pi = 1/div and tau = pi × mean.
        /// </summary>
        private double Update(Variable var, Variable[] vals, Gaussian[] msgs, double[] coeffs)
        {
            var div = 0d;
            var mean = 0d;
            for (var i = 0; i < vals.Length; i++)
            {
                var v = vals[i].Value / msgs[i];
                mean += coeffs[i] * v.Mu;
                if (double.IsPositiveInfinity(div))
                {
                    continue;
                }

                // Pi が 0 の場合は無限大として扱う。
                div = v.Pi == 0 ? double.PositiveInfinity : div + (coeffs[i] * coeffs[i] / v.Pi);
            }

            var newVal = 1 / div;
            var newMsg = newVal * mean;
            return var.UpdateMessage(this, newVal, newMsg);
        }
    }

    /// <summary>変数を打ち切る因子。勝利確率を求める。</summary>
    private sealed class TruncateFactor : Factor
    {
        private readonly Variable _var;
        private readonly TrueSkill _env;
        private readonly double _drawMargin;

        public TruncateFactor(Variable var, TrueSkill env, double drawMargin)
            : base(var)
        {
            _var = var;
            _env = env;
            _drawMargin = drawMargin;
        }

        public double Up()
        {
            // Cavity of the difference variable. a is mean/std and b is the margin scaled by √pi.
            var val = _var.Value / _var.Messages[this];
            var sqrtPi = Math.Sqrt(val.Pi);
            var a = val.Tau / sqrtPi;
            var b = _drawMargin * sqrtPi;
            var vWin = _env.VWin(a, b);
            var wWin = _env.WWin(a, b);
            var denom = 1 - wWin;
            // Moment-matched truncated Gaussian written in precision form. Dividing by 1 − W
            // relies on WWin being strictly between 0 and 1.
            var newPi = val.Pi / denom;
            var newTau = (val.Tau + (sqrtPi * vWin)) / denom;
            return _var.UpdateValue(this, new Gaussian(newPi, newTau));
        }
    }
}
