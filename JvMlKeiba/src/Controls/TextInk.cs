/*
 * Finds the vertical ink extent of the digits 0 to 9 for a font by drawing them black on white
 * into a bitmap and scanning for dark rows. Results are cached by family name, size, unit and
 * vertical DPI. The style is left out of the key, and measuring always uses a regular copy of the
 * font, so bold and regular share one entry.
 */
using System.Runtime.CompilerServices;

namespace JvMlKeiba.Controls;

/// <summary>
/// フォントごとの実効インク範囲（縦方向）。呼び出し元から届いた Graphics を引数に取る。
/// </summary>
internal static class TextInk
{
    /// <summary>
    /// 数字を描いたときのインクの上端・下端の行。フォントと DPI ごとにキャッシュする。
    /// </summary>
    public static (int top, int bottom) Of(Graphics g, Font font)
    {
        var key = (font.FontFamily.Name, font.Size, font.Unit, g.DpiY);
        // The lock covers only the lookup and the store, not the measuring, so two callers may
        // measure the same key, and the later store overwrites the earlier one.
        lock (Cache)
            if (Cache.TryGetValue(key, out var hit)) return hit;
        var f = new Font(font.FontFamily, font.Size, FontStyle.Regular, font.Unit, font.GdiCharSet);
        try
        {
            var ink = Measure(g, f, DigitSample);
            lock (Cache) Cache[key] = ink;
            return ink;
        }
        finally
        {
            f?.Dispose();
        }
    }

    private static (int top, int bottom) Measure(Graphics g, Font font, string sample)
    {
        var ext = TextRenderer.MeasureText(g, sample, font, System.Drawing.Size.Empty, TextFormatFlags.NoPadding);
        // Four spare pixels in each direction leave room for ink outside the measured box; the
        // bitmap takes its resolution from g.
        using var bmp = new Bitmap(Math.Max(1, ext.Width + 4), Math.Max(1, ext.Height + 4), g);
        using (var bg = Graphics.FromImage(bmp))
        {
            bg.Clear(Color.White);
            TextRenderer.DrawText(bg, sample, font, Point.Empty, Color.Black, Color.White, TextFormatFlags.NoPadding);
        }
        int top = -1, bottom = -1;
        for (int y = 0; y < bmp.Height; y++)
        for (int x = 0; x < bmp.Width; x++)
            if (bmp.GetPixel(x, y).R < 160) { if (top < 0) top = y; bottom = y; break; }
        // If no ink is found, the full measured height is returned.
        return top < 0 ? (0, ext.Height - 1) : (top, bottom);
    }

    private static readonly Dictionary<(string, float, GraphicsUnit, float), (int, int)> Cache = [];
    private const string DigitSample = "0123456789";
}
