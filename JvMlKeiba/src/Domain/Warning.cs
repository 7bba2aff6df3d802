/*
 * Provides highlight colours and the threshold tests that decide when a value is highlighted. Each
 * colour comes from Theme.Pick with two variants. Rank reduces a value to 0 (no colour), 1–3, or
 * Top (-1), and its BackColor and TextColor map that number to colours, so callers compute a rank
 * first and then ask for its colours.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.Domain;

/// 差分のある行の背景色。
public static class DiffRow
{
    public static Color BackColor => Theme.Pick(
        Color.FromArgb(0xFF, 0xF8, 0xDC), Color.FromArgb(0x4A, 0x44, 0x2A));
}

/// 注意色と、注意に当たるかの閾値判定。
public static class Warning
{
    /// 同条件出走回数が多いとみなす閾値。
    public const int SameJoukenCountMany = 15;
    public static Color BackColor => Theme.Pick(
        Color.FromArgb(0xFF, 0xC0, 0xCB), Color.FromArgb(0xBA, 0x55, 0xD3));   // 注意色
    public static Color TextColor => Theme.Pick(Color.Black, Color.White);

    /// 前走からの日数。
    public static bool OfDaysSinceLastRace(int days) => days >= 100 || days <= 10;
    /// 距離増減（距離変更）。
    public static bool OfKyoriDiff(double diff) => diff <= -400 || diff >= 400;
    /// 出遅れ率。
    public static bool OfSlowStartRatio(double ratio) => ratio >= 0.3;
    /// 同条件出走回数。15以上にあたるかどうか。
    public static bool OfSameJoukenCount(double count) => count >= SameJoukenCountMany;
}

/// 指数や確率などの表示と着色に使う順位の閾値判定。
/// このうち「-1」（Top）は1位より上の順位を表す。
public static class Rank
{
    /// 1位より上の順位。
    public const int Top = -1;
    public static Color Back1 => Theme.Pick(Color.FromArgb(0xFF, 0xF0, 0x80), Color.FromArgb(0x7A, 0x6A, 0x14));
    public static Color Back2 => Theme.Pick(Color.FromArgb(0xCC, 0xDF, 0xFF), Color.FromArgb(0x2F, 0x52, 0x88));
    public static Color Back3 => Theme.Pick(Color.FromArgb(0xF0, 0xC8, 0xA0), Color.FromArgb(0x7A, 0x4E, 0x2C));
    public static Color BackTop => Theme.Pick(Color.Orange, Color.FromArgb(0xA6, 0x5A, 0x0A));

    /// 色をつける順位の範囲に入っているか（1位〜3位）。
    public static bool HasColor(int rank) => rank is >= 1 and <= 3;
    /// 閾値による順位（1始まり、着色なしは0）。
    public static int Of(double value, double first, double second, double third)
    {
        // Tests run from the top down, so thresholds must be given in descending order. For
        // example, OfRentaiRatio(0.35) misses 0.40, meets 0.30, and returns 2.
        if (value >= first) return 1;
        if (value >= second) return 2;
        if (value >= third) return 3;
        return 0;
    }
    public static int OfRentaiRatio(double ratio) => Of(ratio, 0.40, 0.30, 0.20);
    public static int OfIndexDiff(double diff) => Of(diff, 15, 10, 5);
    /// <summary>
    /// Only the values 1, 3 and 5 map to ranks 1, 2 and 3. Every other value gives 0.
    /// </summary>
    public static int OfLetterRank(int rankValue) => rankValue switch { 1 => 1, 3 => 2, 5 => 3, _ => 0 };
    public static int OfNigeSenkoRatio(double ratio) => ratio >= 0.60 ? 1 : ratio >= 0.50 ? 2 : 0;
    /// <summary>
    /// Lower is better here: 1.5 gives 1, 3 gives 2, and 4 or more gives 0.
    /// </summary>
    public static int OfCornerAvg(double avg) => avg < 2 ? 1 : avg < 4 ? 2 : 0;
    /// レース内の順位（NaN を除く他の値のうち value を上回る数＋1。ascending なら下回る数＋1）。
    /// 色をつける範囲に入らなければ0。
    public static int InRace(double value, IEnumerable<double> others, bool ascending)
    {
        // NaN values are ignored, and equal values are not counted, so ties share a rank. For
        // example, value 5 against {7, 5, NaN, 3} in descending mode counts only 7, giving 2.
        int rank = 1 + others.Count(o => !double.IsNaN(o) && (ascending ? o < value : o > value));
        // Ranks above 3 collapse to 0, the same as "no colour".
        return HasColor(rank) ? rank : 0;
    }

    /// atMost=true なら value <= threshold、そうでなければ threshold <= value で判定する。
    public static bool OfThreshold(double value, double threshold, bool atMost) => atMost ? value <= threshold : value >= threshold;

    /// 偏差値の順位（80以上は Top）。
    public static int OfHensachi(double hensachi) => hensachi >= 80 ? Top : hensachi >= 70 ? 1 : hensachi >= 60 ? 2 : 0;
    public static int OfRawProbability(double probability) => Of(probability, 0.7, 0.6, 0.5);
    /// <summary>
    /// The mirror of OfHensachi, where lower values rank higher: 20 or below is Top, 30 or below is
    /// 1, and 40 or below is 2.
    /// </summary>
    public static int OfHensachiReversed(double hensachi) => hensachi <= 20 ? Top : hensachi <= 30 ? 1 : hensachi <= 40 ? 2 : 0;
    public static int OfRawProbabilityReversed(double probability) => probability <= 0.3 ? 1 : probability <= 0.4 ? 2 : probability <= 0.5 ? 3 : 0;

    /// 逃げ、先行以外を0、逃げを1、先行を2とするマッピング。
    public static int OfKyakushitsu(int categoryId) => categoryId switch { 1 => 1, 2 => 2, _ => 0 };
    public static bool IsLowRank(int rank) => rank >= 7;
    /// <summary>
    /// Top and 1–3 get the rank colours, while 0 and any other value fall back to the system window
    /// colour.
    /// </summary>
    public static Color BackColor(int rank) => rank switch
    {
        -1 => BackTop,
        1 => Back1,
        2 => Back2,
        3 => Back3,
        _ => SystemColors.Window,
    };
    /// <summary>
    /// The contrasting text colour is used only where BackColor gives a rank colour, so text stays
    /// readable in both theme variants.
    /// </summary>
    public static Color TextColor(int rank) => HasColor(rank) || rank == Top
        ? Theme.Pick(Color.Black, Color.White)
        : SystemColors.WindowText;
}
