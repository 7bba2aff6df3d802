/*
 * Builds a jockey's or trainer's running-style tally from nine consecutive ints in a flat array,
 * starting at offset o. Of turns the two corner sum/count pairs into averages and divides the four
 * style counts by the total to get ratios. Any zero denominator yields null instead of a number.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 騎手または調教師の、脚質別の成績集計。騎手・調教師はどちらもこの同じ形。
///
/// Of は配列 v の o から 9 要素（Total, Corner3合計・頭数, Corner4合計・頭数, 逃/先/差/追 回数）から組み立てる。該当なし＝null。
/// </summary>
public sealed record KishuKyakushitsuStats(
    int Total,
    double? Corner3Avg,
    double? Corner4Avg,
    int Nige,
    int Senko,
    int Sashi,
    int Oikomi,
    double? NigeRatio,
    double? SenkoRatio,
    double? SashiRatio,
    double? OikomiRatio)
{
    /// <summary>
    /// Zero counts and null averages and ratios, the same result Of gives for nine zeros.
    /// </summary>
    public static readonly KishuKyakushitsuStats Empty = new(0, null, null, 0, 0, 0, 0, null, null, null, null);

    /// <summary>配列 v の o から始まる 9 要素から組み立てる。</summary>
    public static KishuKyakushitsuStats Of(int[] v, int o)
    {
        // Sum divided by count, e.g. sum 30 over count 6 gives 5.0; a count of zero or less gives
        // null, which avoids division by zero.
        static double? Avg(int sum, int count) => count > 0 ? (double)sum / count : null;

        // 率は「回数 ÷ Total」（0〜1）。Total が 0 なら null。
        int n = v[o];
        // The denominator is the total at v[o], not the sum of the four style counts; e.g. n = 10
        // and nige = 3 gives 0.3.
        double? Ratio(int count) => n > 0 ? (double)count / n : null;

        // Offsets o+5 to o+8 must exist, so v needs at least o+9 elements or indexing throws.
        int nige = v[o + 5], senko = v[o + 6], sashi = v[o + 7], oikomi = v[o + 8];
        return new KishuKyakushitsuStats(
            Total: n,
            Corner3Avg: Avg(v[o + 1], v[o + 2]),
            Corner4Avg: Avg(v[o + 3], v[o + 4]),
            Nige: nige,
            Senko: senko,
            Sashi: sashi,
            Oikomi: oikomi,
            NigeRatio: Ratio(nige),
            SenkoRatio: Ratio(senko),
            SashiRatio: Ratio(sashi),
            OikomiRatio: Ratio(oikomi));
    }

    /// <summary>逃げ＋先行の合計回数。</summary>
    public int NigeSenko => Nige + Senko;

    /// <summary>逃げ＋先行の割合（0〜1）。どちらの率も無ければ null。</summary>
    public double? NigeSenkoRatio => NigeRatio != null || SenkoRatio != null
        ? (NigeRatio ?? 0) + (SenkoRatio ?? 0)
        : null;
}
