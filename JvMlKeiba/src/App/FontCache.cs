/*
 * Hands out shared Font objects keyed by family, size, style and unit. Each font is created on the
 * first request and then kept for the life of the process, so callers must not dispose the fonts
 * they get.
 */
using JvMlKeiba.Controls;

namespace JvMlKeiba.App;

/// <summary>
/// 字体の使い回し。都度 new する字体は後始末しないと残るので、
/// 家族・サイズ・字体・単位をキーにして使い回す。
/// </summary>
internal static class FontCache
{
    private static readonly Dictionary<(string Family, float Size, FontStyle Style, GraphicsUnit Unit), Font> Fonts = [];

    /// <summary>この字体の家族・サイズ・単位のままで、字体だけを変えたもの。</summary>
    public static Font Of(Font baseFont, FontStyle style) => Of(baseFont.FontFamily.Name, baseFont.Size, style, baseFont.Unit);

    public static Font Of(string family, float size, FontStyle style, GraphicsUnit unit = GraphicsUnit.Point)
    {
        var key = (family, size, style, unit);
        if (!Fonts.TryGetValue(key, out var font))
            Fonts[key] = font = new Font(WeightFace.FamilyFor(family, style), size, style, unit);
        return font;
    }
}
