/*
 * Formats amounts, byte sizes and setting values as invariant-culture strings, so the output does
 * not change with the machine's locale. Each method is a standalone conversion with no shared
 * state.
 */
using System.Globalization;

namespace JvMlKeiba.Domain;

/// <summary>
/// Mb with digits 0 uses format "0"; otherwise it uses "0." plus that many zeros. For example,
/// 1572864 bytes with digits 1 gives "1.5". SignedYen's third format section prints 0 without a
/// sign.
/// </summary>
public static class NumberText
{
    /// <summary>通貨記号なしの千位区切り。</summary>
    public static string Yen(double yen) => yen.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>符号付きの数値（差額など）。0 は符号なしで出す。</summary>
    public static string SignedYen(double yen) =>
        yen.ToString("+#,0;-#,0;0", CultureInfo.InvariantCulture);

    /// <summary>バイト数を MB（小数 digits 桁）。</summary>
    public static string Mb(double bytes, int digits = 1) =>
        (bytes / 1024 / 1024).ToString(digits == 0 ? "0" : "0." + new string('0', digits), CultureInfo.InvariantCulture);

    /// <summary>バイト数を GB（小数 1 桁）。</summary>
    public static string Gb(double bytes) => (bytes / 1024 / 1024 / 1024).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>設定値（1.005 など）を出すときの表示。小数は 3 桁まで。</summary>
    public static string Setting(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
