/*
 * Caches TextRenderer measurements made without padding, keyed by font name, point size, style,
 * horizontal DPI and the text itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.Controls;

/// <summary>
/// 同じ文字列・フォント・倍率をくり返し測らないためのキャッシュ。
/// </summary>
internal static class TextSizeCache
{
    private static readonly Dictionary<(string Name, float Size, FontStyle Style, float Dpi, string Text), Size> Cache = [];
    private const int MaxEntries = 200000;

    public static Size Measure(System.Drawing.IDeviceContext g, string text, Font font)
    {
        // Only a Graphics supplies a DPI; any other device context, or null, uses 0, so all of
        // these share entries.
        var dpi = g is Graphics gg ? gg.DpiX : 0f;
        var key = (font.Name, font.SizeInPoints, font.Style, dpi, text);
        lock (Cache)
            if (Cache.TryGetValue(key, out var cached)) return cached;

        // A null device is measured through the overload that takes no device context.
        var size = g == null
            ? TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding)
            : TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        lock (Cache)
        {
            // When the limit is reached, the whole cache is emptied rather than single entries,
            // which keeps its size bounded.
            if (Cache.Count >= MaxEntries) Cache.Clear();
            Cache[key] = size;
        }
        return size;
    }
}
