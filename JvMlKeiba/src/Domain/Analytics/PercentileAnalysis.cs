/*
 * Collects per-finish values into percentile cells keyed by track and class, and supplies exact
 * decimal and rational arithmetic that rounds results the way Python's Decimal, statistics and
 * round do. ChakujunValueCollector puts values into three lists for 1st to 3rd place and counts
 * distinct race codes, and ToPercentiles passes each list with a digit count to
 * PercentilePoints.Of. PercentileAnalysisTable stores cells per (track, class) and reads unset
 * keys as Empty, so AddTrackDiff should run after the 芝 and ダート cells are filled. PyDecimal keeps
 * a BigInteger coefficient with a power-of-ten exponent and rounds sums, products and quotients to
 * 28 digits, half-even. PyMath splits doubles into exact integer × 2^e, does mean, deviation and
 * rounding on exact rationals, and converts back with one correct rounding.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Analytics;

/// <summary>
/// 分位分析の 1 セル。全体・表・裏それぞれの着別分位点を持つ。
/// </summary>
/// <param name="Overall">全体の集計</param>
/// <param name="Omote">表の集計</param>
/// <param name="Ura">裏の集計</param>
public sealed record PercentileAnalysisCell(
    ChakujunPercentiles Overall,
    ChakujunPercentiles Omote,
    ChakujunPercentiles Ura)
{
    /// <summary>データが 1 件も無かったセル</summary>
    public static readonly PercentileAnalysisCell Empty = new(ChakujunPercentiles.Empty, ChakujunPercentiles.Empty, ChakujunPercentiles.Empty);

    /// <summary>
    /// 全体・表・裏それぞれを差し引く。
    /// </summary>
    public static PercentileAnalysisCell Subtract(PercentileAnalysisCell left, PercentileAnalysisCell right)
    {
        return new PercentileAnalysisCell(
            ChakujunPercentiles.Subtract(left.Overall, right.Overall),
            ChakujunPercentiles.Subtract(left.Omote, right.Omote),
            ChakujunPercentiles.Subtract(left.Ura, right.Ura));
    }
}

/// <summary>着別に値を集める蓄積器</summary>
public sealed class ChakujunValueCollector
{
    /// <summary>
    /// Index 0, 1 and 2 hold the values for 1st, 2nd and 3rd place; Add stores finish n at index
    /// n-1.
    /// </summary>
    private readonly List<double>[] _values = { new(), new(), new() };
    /// <summary>
    /// Ordinal set, so a race code added several times, even for different places, counts once;
    /// only its Count is read.
    /// </summary>
    private readonly HashSet<string> _raceCodes = new(StringComparer.Ordinal); // 数だけ使う

    /// <param name="chakujun">1〜3着だけ</param>
    /// <param name="value">集める値</param>
    public void Add(int chakujun, double value, string? raceCode)
    {
        // Finishes outside 1–3 throw rather than being skipped, so callers must filter other
        // finishes out first.
        if (chakujun is < 1 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(chakujun), "集計は1〜3着だけ");
        }

        _values[chakujun - 1].Add(value);
        // A value with a null race code is still collected but does not raise the race count.
        if (raceCode is not null)
        {
            _raceCodes.Add(raceCode);
        }
    }

    /// <param name="digits">丸め桁</param>
    public ChakujunPercentiles ToPercentiles(int digits)
    {
        // The race count is the number of distinct codes across all three places together, not a
        // count per place.
        return new ChakujunPercentiles(
            PercentilePoints.Of(_values[0], digits),
            PercentilePoints.Of(_values[1], digits),
            PercentilePoints.Of(_values[2], digits),
            _raceCodes.Count);
    }
}

/// <summary>分位分析の結果表。キーは <c>(track_type, class)</c></summary>
public sealed class PercentileAnalysisTable
{
    /// <summary>結果の丸め桁</summary>
    public int Digits { get; init; } = 2;
    public const string TrackDiff = "差";
    public static readonly string[] TrackTypes = { "芝", "ダート" };

    /// <summary>
    /// Tuple key, so a cell is found only when both the track string and the class string match
    /// exactly.
    /// </summary>
    private readonly Dictionary<(string Track, string RaceClass), PercentileAnalysisCell> _cells = new();

    public PercentileAnalysisCell this[string track, string raceClass]
    {
        // An unset key returns the shared Empty cell instead of throwing; the setter adds the key
        // or replaces the existing cell.
        get => _cells.GetValueOrDefault((track, raceClass), PercentileAnalysisCell.Empty);
        set => _cells[(track, raceClass)] = value;
    }

    /// <summary>1 件も集計できなかった場合</summary>
    public bool IsEmpty => _cells.Values.All(c => (c.Overall.RaceCount is null or 0) && c.Overall.Chaku1.P50 is null);

    /// <summary>
    /// 「差」列（芝 − ダート）を <paramref name="raceClasses"/> の順で足す。
    /// </summary>
    public void AddTrackDiff(IEnumerable<string> raceClasses)
    {
        // A class with neither track filled gets Subtract(Empty, Empty); calling this again
        // replaces the earlier 差 cells.
        foreach (var raceClass in raceClasses)
        {
            this[TrackDiff, raceClass] = PercentileAnalysisCell.Subtract(this["芝", raceClass], this["ダート", raceClass]);
        }
    }
}

/// <summary>28 桁に丸める 10 進数。値 = 係数 × 10^指数</summary>
public readonly struct PyDecimal
{
    public const int Precision = 28;
    /// <summary>
    /// 10^28 is the smallest 29-digit value, so a coefficient below it fits the 28-digit precision.
    /// </summary>
    private static readonly System.Numerics.BigInteger Limit = System.Numerics.BigInteger.Pow(10, Precision);

    /// <summary>値 = Coefficient × 10^Exponent</summary>
    public System.Numerics.BigInteger Coefficient { get; }
    public int Exponent { get; }

    /// <summary>
    /// No rounding or normalisation happens here, so 1 can be (1, 0) or (10, -1), and values from
    /// Of or Scaled may exceed 28 digits until an operator rounds them.
    /// </summary>
    private PyDecimal(System.Numerics.BigInteger coefficient, int exponent)
    {
        Coefficient = coefficient;
        Exponent = exponent;
    }

    public static PyDecimal Of(long value) => new(value, 0);
    /// <summary>
    /// The scale becomes a negative exponent: Scaled(12345, 2) is 123.45.
    /// </summary>
    public static PyDecimal Scaled(System.Numerics.BigInteger scaled, int scale) => new(scaled, -scale);

    public static PyDecimal operator +(PyDecimal a, PyDecimal b)
    {
        // Both coefficients are brought to the smaller exponent before adding: 1.5 (15, -1) + 2
        // (2, 0) gives 15 + 20 = 35 at exponent -1, which is 3.5.
        var exp = Math.Min(a.Exponent, b.Exponent);
        return RoundToPrecision(
            a.Coefficient * System.Numerics.BigInteger.Pow(10, a.Exponent - exp)
            + b.Coefficient * System.Numerics.BigInteger.Pow(10, b.Exponent - exp), exp);
    }

    /// <summary>
    /// Exponents add and coefficients multiply exactly, then only the product is rounded to 28
    /// digits.
    /// </summary>
    public static PyDecimal operator *(PyDecimal a, PyDecimal b) =>
        RoundToPrecision(a.Coefficient * b.Coefficient, a.Exponent + b.Exponent);

    /// <summary>Python の <c>Decimal.__truediv__</c> と同じ（ROUND_HALF_EVEN）。結果は 28 桁</summary>
    public static PyDecimal operator /(PyDecimal a, PyDecimal b)
    {
        if (b.Coefficient.IsZero)
        {
            throw new DivideByZeroException();
        }

        // A zero dividend returns plain 0 at exponent 0, whatever the divisor's exponent.
        if (a.Coefficient.IsZero)
        {
            return new PyDecimal(0, 0);
        }

        var num = System.Numerics.BigInteger.Abs(a.Coefficient);
        var den = System.Numerics.BigInteger.Abs(b.Coefficient);
        // k is the number of decimal places to scale the dividend by so that the quotient has 28
        // digits: for 1/3 both have one digit, k = 28, and q = 333…3 (28 threes) at exponent -28.
        var k = Precision - (Digits(num) - Digits(den));
        var q = DivRound(num, den, k);
        // When the dividend's leading digits are not smaller than the divisor's, the quotient has
        // 29 digits; for 9/1, k = 28 gives 9×10^28 ≥ Limit, so k = 27 gives 9×10^27 at exponent
        // -27.
        if (q >= Limit)
        {
            k--;
            q = DivRound(num, den, k);
        }

        // Division and rounding work on magnitudes and the sign is put back afterwards, so
        // half-even ties are symmetric around zero.
        var negative = a.Coefficient.Sign * b.Coefficient.Sign < 0;
        return RoundToPrecision(negative ? -q : q, a.Exponent - b.Exponent - k);
    }

    /// <summary>小数点以下 <paramref name="places"/> 桁に丸める（ROUND_HALF_EVEN）</summary>
    public PyDecimal Quantize(int places)
    {
        var targetExp = -places;
        // A value that already has no more places than asked is only scaled up, exactly: (5,
        // 0).Quantize(2) gives (500, -2).
        if (Exponent >= targetExp)
        {
            return new PyDecimal(Coefficient * System.Numerics.BigInteger.Pow(10, Exponent - targetExp), targetExp);
        }

        // Otherwise extra places are dropped half-even: (125, -2).Quantize(1) divides by 10 to 12
        // with remainder 5, an exact tie with an even quotient, so the result is 1.2.
        return new PyDecimal(RoundHalfEven(Coefficient, System.Numerics.BigInteger.Pow(10, targetExp - Exponent)), targetExp);
    }

    public double ToDouble()
    {
        // The exact fraction goes to FractionToDouble, so the conversion rounds only once.
        if (Exponent < 0)
        {
            return PyMath.FractionToDouble(Coefficient, System.Numerics.BigInteger.Pow(10, -Exponent));
        }

        return PyMath.FractionToDouble(Coefficient * System.Numerics.BigInteger.Pow(10, Exponent), System.Numerics.BigInteger.One);
    }

    /// <summary>指数表記を使わない 10 進文字列</summary>
    public override string ToString()
    {
        var digits = System.Numerics.BigInteger.Abs(Coefficient).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var sign = Coefficient.Sign < 0 ? "-" : "";
        // A non-negative exponent pads zeros: (12, 2) gives "1200".
        if (Exponent >= 0)
        {
            return sign + digits + new string('0', Exponent);
        }

        var intPartLen = digits.Length + Exponent;
        // Fewer digits than places means leading zeros after the point: (5, -3) has intPartLen -2
        // and gives "0.005".
        if (intPartLen <= 0)
        {
            return sign + "0." + new string('0', -intPartLen) + digits;
        }

        // (12345, -2) splits after three digits into "123.45".
        return sign + digits[..intPartLen] + "." + digits[intPartLen..];
    }

    /// <summary>
    /// Zero counts as one digit and the sign is ignored.
    /// </summary>
    private static int Digits(System.Numerics.BigInteger v) =>
        v.IsZero ? 1 : System.Numerics.BigInteger.Abs(v).ToString(System.Globalization.CultureInfo.InvariantCulture).Length;

    /// <summary>⌊num × 10^k ÷ den⌉（ROUND_HALF_EVEN）。k は負にもなる</summary>
    private static System.Numerics.BigInteger DivRound(System.Numerics.BigInteger num, System.Numerics.BigInteger den, int k)
    {
        // A negative k divides by the extra power of ten instead of multiplying the dividend.
        return k < 0
            ? RoundHalfEven(num, den * System.Numerics.BigInteger.Pow(10, -k))
            : RoundHalfEven(num * System.Numerics.BigInteger.Pow(10, k), den);
    }

    /// <summary>
    /// Rounds num/den to an integer, half-even, on the magnitude: -25/10 gives quotient 2 with
    /// remainder 5, a tie with an even quotient, so -2; 35/10 gives 4.
    /// </summary>
    private static System.Numerics.BigInteger RoundHalfEven(System.Numerics.BigInteger num, System.Numerics.BigInteger den)
    {
        var quotient = System.Numerics.BigInteger.DivRem(System.Numerics.BigInteger.Abs(num), den, out var remainder);
        var twice = remainder * 2;
        if (twice > den || (twice == den && !quotient.IsEven))
        {
            quotient += 1;
        }

        return num.Sign < 0 ? -quotient : quotient;
    }

    /// <summary>
    /// Excess digits are dropped by dividing by 10^extra and raising the exponent by the same
    /// amount, so the value is unchanged apart from rounding.
    /// </summary>
    private static PyDecimal RoundToPrecision(System.Numerics.BigInteger coefficient, int exponent)
    {
        var digits = Digits(coefficient);
        if (digits <= Precision)
        {
            return new PyDecimal(coefficient, exponent);
        }

        var extra = digits - Precision;
        return new PyDecimal(RoundHalfEven(coefficient, System.Numerics.BigInteger.Pow(10, extra)), exponent + extra);
    }
}

/// <summary>
/// Python の <c>statistics.mean</c> / <c>statistics.stdev</c> / <c>statistics.pstdev</c> / <c>round</c> の相当品。
///
/// 値はすべて有限の <c>double</c> なので、整数 × 2^（負の指数）として扱えば厳密な有理数になる。
/// 有理数で計算してから正しく丸めた <c>double</c> に戻す。
/// </summary>
public static class PyMath
{
    /// <summary>x = mantissa × 2^exponent に分解する</summary>
    private static void Decompose(double x, out long m, out int e)
    {
        // NaN and infinities have no exact rational form, so they throw here.
        if (double.IsNaN(x) || double.IsInfinity(x))
        {
            throw new ArgumentException("有限の値だけを扱う");
        }

        var bits = BitConverter.DoubleToInt64Bits(x);
        var negative = bits < 0;
        // Bits 52–62 are the biased exponent and the low 52 bits the stored fraction.
        var rawExp = (int)((bits >> 52) & 0x7FF);
        var mantissa = bits & 0xFFFFFFFFFFFFFL;
        if (rawExp == 0)
        {
            rawExp = 1; // 非正規数。仮数の暗黙ビット（52 ビット目）は無い
        }
        else
        {
            mantissa |= 1L << 52;
        }

        e = rawExp - 1075; // 正規数は 仮数(53bit) × 2^(rawExp-1023-52)
        // Both +0.0 and -0.0 give m = 0 and e = 0, so the sign of negative zero is lost.
        if (mantissa == 0)
        {
            m = 0;
            e = 0;
            return;
        }

        // Stripping trailing zero bits makes m odd and e as large as possible; 0.5 has rawExp 1022
        // and fraction 2^52, so e starts at -53 and tz = 52 gives m = 1, e = -1.
        var tz = System.Numerics.BitOperations.TrailingZeroCount(mantissa);
        mantissa >>= tz;
        e += tz;
        m = negative ? -mantissa : mantissa;
    }

    /// <summary>
    /// 全部 1 つの 2^-k に通分して整数化する。
    /// </summary>
    private static System.Numerics.BigInteger[] ScaledAll(IReadOnlyList<double> values, out int k)
    {
        // k becomes the largest negative exponent among the nonzero values, never below 0, and
        // each value is shifted left by exp + k ≥ 0; {0.5, 0.25, 3} has exponents -1, -2, 0, so k
        // = 2 and the integers are 2, 1, 12 over 4.
        var mantissa = new long[values.Count];
        var exp = new int[values.Count];
        k = 0;
        for (var i = 0; i < values.Count; i++)
        {
            Decompose(values[i], out mantissa[i], out exp[i]);
            if (mantissa[i] != 0)
            {
                k = Math.Max(k, -exp[i]);
            }
        }

        var scaled = new System.Numerics.BigInteger[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            scaled[i] = mantissa[i] == 0
                ? System.Numerics.BigInteger.Zero
                : (System.Numerics.BigInteger)mantissa[i] << (exp[i] + k);
        }

        return scaled;
    }

    /// <summary>正しく丸めた <c>double</c> に変換する（IEEE 754 の最近接偶数丸め）</summary>
    public static double FractionToDouble(System.Numerics.BigInteger num, System.Numerics.BigInteger den)
    {
        // The sign is moved into the numerator so the denominator is positive from here on.
        if (den.Sign < 0)
        {
            num = -num;
            den = -den;
        }

        if (num.IsZero)
        {
            return 0.0;
        }

        var negative = num.Sign < 0;
        if (negative)
        {
            num = -num;
        }

        // 商が 64 ビット以上になるようにずらし、余りがあれば最下位ビットを立てて丸めに反映する
        var shift = 64 - (num.GetBitLength() - den.GetBitLength());
        System.Numerics.BigInteger scaled, rest;
        if (shift >= 0)
        {
            scaled = System.Numerics.BigInteger.DivRem(num << (int)shift, den, out rest);
        }
        else
        {
            scaled = System.Numerics.BigInteger.DivRem(num, den << (int)-shift, out rest);
        }

        // The quotient keeps at least 11 bits below the 53 that are kept, so setting its lowest
        // bit when the division was inexact does not change the rounding except to break a false
        // exact half.
        if (!rest.IsZero)
        {
            scaled |= System.Numerics.BigInteger.One;
        }

        var bitLen = (int)scaled.GetBitLength();
        // Power of two of the leading bit of num/den, undoing the earlier shift.
        var exponent = bitLen - 1 - shift;
        // Below 2^-1022 the result is subnormal and keeps fewer bits: an exponent of -1030 keeps
        // 45.
        var keepBits = exponent >= -1022 ? 53 : (int)Math.Max(0L, 53 - (-1022 - exponent));
        var drop = bitLen - keepBits;
        var mant = scaled >> drop;
        var tail = scaled - (mant << drop);
        var half = System.Numerics.BigInteger.One << (drop - 1);
        // Half-even rounding on the dropped bits; a carry can make mant 2^53, which is still exact
        // as a double.
        if (tail > half || (tail == half && !mant.IsEven))
        {
            mant += 1;
        }

        // mant fits 53 bits and the factor is a power of two, so this product adds no further
        // rounding within the normal range.
        var value = (double)mant * Math.Pow(2, drop - shift);
        return negative ? -value : value;
    }

    /// <summary>
    /// Python の <c>round(x, n)</c>。
    /// 丸めた有理数を <see cref="FractionToDouble"/> に渡して正しく丸める。
    /// </summary>
    public static double Round(double x, int n) => FractionToDouble(RoundScaled(x, n), System.Numerics.BigInteger.Pow(10, n));

    /// <summary>
    /// Python の <c>round(x, n)</c> の結果（小数点以下 <paramref name="n"/> 桁の整数に直したもの）。
    /// </summary>
    public static System.Numerics.BigInteger RoundScaled(double x, int n)
    {
        // x equals scaled / 2^k exactly, so num/den is exactly x × 10^n and the tie test works on
        // the true value: 0.125 with n = 2 gives 100/8 = 12 remainder 4, a tie with an even
        // quotient, so 12 (0.12); n must not be negative, since BigInteger.Pow throws for a
        // negative exponent.
        var scaled = ScaledAll(new[] { x }, out var k)[0];
        var num = scaled * System.Numerics.BigInteger.Pow(10, n);
        var den = System.Numerics.BigInteger.One << k;
        var quotient = System.Numerics.BigInteger.DivRem(System.Numerics.BigInteger.Abs(num), den, out var remainder);
        var twice = remainder * 2;
        if (twice > den || (twice == den && !quotient.IsEven))
        {
            quotient += 1;
        }

        return num.Sign < 0 ? -quotient : quotient;
    }

    /// <summary>Python の <c>f'{round(x,n):.{n}f}'</c></summary>
    public static string Format(double x, int n) => Round(x, n).ToString("F" + n.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Python の <c>str(float)</c>。整数になる値には ".0" を付ける。
    /// </summary>
    public static string Str(double x)
    {
        // "R" gives a string that parses back to the same double; strings in E notation are
        // returned as they are.
        var s = x.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        if (!s.Contains('.') && !s.Contains('E'))
        {
            return s + ".0";
        }

        return s;
    }

    /// <summary>float へ丸め、有効 6 桁の文字列を経て読み戻す</summary>
    public static double MySqlFloat(double x) =>
        double.Parse(((float)x).ToString("G6", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// decimal を経て小数点以下 <paramref name="n"/> 桁に丸めた（0 から遠い方へ）値を double へ戻す
    /// </summary>
    public static double MySqlDecimal(double x, int n) => (double)decimal.Round(decimal.Parse(x.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture), n, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 値があれば <see cref="Format"/>、無ければ空文字
    /// </summary>
    public static string FormatFloat(double? x, int n) => x is { } v ? PyMath.Format(v, n) : "";

    /// <summary>
    /// Only strictly positive inputs get "+", so a small positive value that rounds to zero still
    /// shows as "+0.00" for n = 2, while zero gets no sign.
    /// </summary>
    public static string FormatSigned(double x, int n) => (x > 0 ? "+" : "") + PyMath.Format(x, n);

    /// <summary>Python の <c>statistics.mean</c> 相当</summary>
    public static double Mean(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            throw new ArgumentException("空の列の平均は算出できない");
        }

        // The sum of the scaled integers is exact and is divided by 2^k × count once: {0.5, 0.25}
        // gives k = 2, a total of 3 and 3/8 = 0.375.
        var scaled = ScaledAll(values, out var k);
        var total = System.Numerics.BigInteger.Zero;
        foreach (var v in scaled)
        {
            total += v;
        }

        return FractionToDouble(total, (System.Numerics.BigInteger.One << k) * values.Count);
    }

    /// <summary>標本標準偏差（Python の <c>statistics.stdev</c> 相当）</summary>
    public static double Stdev(IReadOnlyList<double> values)
    {
        if (values.Count < 2)
        {
            throw new ArgumentException("2個以上いる");
        }

        // Divisor n-1 gives the sample variance; Math.Sqrt rounds once more after the variance is
        // rounded to a double.
        return Math.Sqrt(SumSquaredDeviations(values, values.Count - 1));
    }

    /// <summary>母標準偏差（Python の <c>statistics.pstdev</c> 相当）</summary>
    public static double Pstdev(IReadOnlyList<double> values)
    {
        if (values.Count < 1)
        {
            throw new ArgumentException("1個以上いる");
        }

        // Divisor n gives the population variance, so one value yields 0.
        return Math.Sqrt(SumSquaredDeviations(values, values.Count));
    }

    /// <summary>Σ(x-mean)² ÷ divisor を有理数で求めて double に丸める</summary>
    private static double SumSquaredDeviations(IReadOnlyList<double> values, int divisor)
    {
        var n = values.Count;
        // 全部 2^-k に通分する。Σ(nxᵢ-S)² = n²Σ(xᵢ-mean)² なので、分母に n² を掛けて割る
        var scaled = ScaledAll(values, out var k);
        var sum = System.Numerics.BigInteger.Zero;
        foreach (var v in scaled)
        {
            sum += v;
        }

        var numeratorTotal = System.Numerics.BigInteger.Zero;
        foreach (var v in scaled)
        {
            // d is n·xᵢ − S in scaled integers, which avoids dividing by n before the end.
            var d = v * n - sum;
            numeratorTotal += d * d;
        }

        // For {1, 3}, k = 0, S = 4, d = -2 and 2, the numerator is 8 and the denominator 4 ×
        // divisor, so stdev gives √2 and pstdev gives 1.
        var denominator = (System.Numerics.BigInteger.One << (2 * k)) * n * n * divisor;
        return FractionToDouble(numeratorTotal, denominator);
    }
}
