/*
 * Supplies small helpers for the value types: a digit check, integer parsing with a default,
 * bounded substrings, and one-decimal formatting, all using the invariant culture.
 */
using System.Globalization;

namespace JvMlKeiba.Domain;

/// VO 実装用ヘルパ
internal static class VoUtil
{
    public static bool IsAllDigits(string s)
    {
        // Null or empty returns false, so callers such as Place.IsJra treat an empty code as
        // non-numeric.
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
            if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>
    /// Unparsable or out-of-range text returns def instead of throwing.
    /// </summary>
    public static int ToInt(string s, int def = 0) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;

    public static long ToLong(string s, long def = 0) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : def;

    /// substr(s, start, len) 相当
    public static string Sub(string s, int start, int len)
    {
        // A start outside the string gives "". A length running past the end is cut short, so
        // Sub("ABCDE", 3, 5) gives "DE".
        if (string.IsNullOrEmpty(s) || start < 0 || start >= s.Length) return "";
        if (start + len > s.Length) len = s.Length - start;
        return s.Substring(start, len);
    }

    public static string F1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
}
