/*
 * Picks font family names for bold text. A bold request on a family ending in a weight word such
 * as " Medium" uses the base family when that family is installed, and bold numeric text in Yu
 * Gothic UI uses Yu Gothic when it is installed. Installation checks are cached per name, ignoring
 * case.
 */
namespace JvMlKeiba.Controls;

/// <summary>
/// フォントの太さ違いと、数字用の族の所在。
/// 太字のときは太さの別体（" Medium" など）を外した族がインストールされていればそれに替え、
/// 数字用には Yu Gothic UI を Yu Gothic に替える。
/// </summary>
internal static class WeightFace
{
    private static readonly string[] WeightSuffixes = [" Medium", " Semilight", " Light", " Regular"];
    private static readonly Dictionary<string, bool> Exists = new(StringComparer.OrdinalIgnoreCase);

    private static bool Installed(string name)
    {
        lock (Exists)
        {
            if (Exists.TryGetValue(name, out var hit)) return hit;
            hit = true;
            // Constructing a FontFamily throws ArgumentException for a name that is not installed;
            // the result is cached either way.
            try { using var f = new FontFamily(name); }
            catch (ArgumentException) { hit = false; }
            Exists[name] = hit;
            return hit;
        }
    }

    public static string FamilyFor(string family, FontStyle style)
    {
        if ((style & FontStyle.Bold) == 0) return family;
        foreach (var suffix in WeightSuffixes)
        {
            if (!family.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            // Example: bold "Yu Gothic UI Semilight" becomes "Yu Gothic UI" if that family is
            // installed. Only the first matching suffix is tried.
            var bold = family[..^suffix.Length];
            return Installed(bold) ? bold : family;
        }
        return family;
    }

    /// <summary>
    /// 太字で Yu Gothic UI のときは、Yu Gothic が入っていればその族、なければいまのまま。
    /// 太字でないときは替えない。
    /// </summary>
    public static string NumericFamily(string family, FontStyle style)
    {
        family = FamilyFor(family, style);
        // StartsWith also matches suffixed names that FamilyFor left unchanged, such as "Yu Gothic
        // UI Light" when plain "Yu Gothic UI" is missing.
        if ((style & FontStyle.Bold) == 0 || !family.StartsWith("Yu Gothic UI", StringComparison.OrdinalIgnoreCase)) return family;
        return Installed("Yu Gothic") ? "Yu Gothic" : family;
    }

    public static bool IsAscii(string text)
    {
        // Any char of 128 or above, including each half of a surrogate pair, makes the text
        // non-ASCII; empty text counts as ASCII.
        foreach (var c in text) if (c >= 128) return false;
        return true;
    }

    /// <summary>
    /// Keeps the base font's size, unit and character set, so only the family and style change; the
    /// caller owns the new Font.
    /// </summary>
    public static Font Create(Font baseFont, FontStyle style, bool numeric = false)
        => new(numeric ? NumericFamily(baseFont.FontFamily.Name, style) : FamilyFor(baseFont.FontFamily.Name, style),
            baseFont.Size, style, baseFont.Unit, baseFont.GdiCharSet);
}
