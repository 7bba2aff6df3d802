/*
 * Holds a normal distribution as precision Pi and precision times mean Tau, so multiplying or
 * dividing two densities only adds or subtracts these fields. Mu and Sigma convert back, reading
 * Pi of 0 as mean 0 and infinite spread.
 */
namespace JvMlKeiba.Domain.Rating;

/// <summary>精度（Pi）と精度×平均（Tau）で表す正規分布</summary>
public readonly record struct Gaussian(double Pi, double Tau)
{
    /// <summary>平均・標準偏差から作る</summary>
    public static Gaussian FromMuSigma(double mu, double sigma)
    {
        // Example: sigma 2 gives Pi 0.25, and with mu 10, Tau is 2.5.
        var pi = Math.Pow(sigma, -2);
        return new Gaussian(pi, pi * mu);
    }

    /// <summary>平均</summary>
    public double Mu => Pi == 0 ? 0 : Tau / Pi;

    /// <summary>標準偏差</summary>
    public double Sigma => Pi == 0 ? double.PositiveInfinity : Math.Sqrt(1 / Pi);

    /// <summary>乗算は Pi と Tau の和、除算は差</summary>
    public static Gaussian operator *(Gaussian a, Gaussian b) => new(a.Pi + b.Pi, a.Tau + b.Tau);
    public static Gaussian operator /(Gaussian a, Gaussian b) => new(a.Pi - b.Pi, a.Tau - b.Tau);
}
