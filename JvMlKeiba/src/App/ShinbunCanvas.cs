/*
 * Draws newspaper-style text onto a printer Graphics in millimetre coordinates by dropping to the
 * raw GDI device context, creating a font per call, measuring it and writing with TextOut or
 * ExtTextOut. Each drawing method converts mm to device pixels by hand through ToPageX/ToPageY,
 * the hard-margin offset and the DPI captured at construction, so the zoom from SetZoom must be
 * set before text is drawn. Text fits one horizontal line into a rectangle, Fields lays a row of
 * such boxes left to right, and VText stacks vertical text after splitting it into segments.
 * ShinbunGdi wraps the gdi32 calls and font creation.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;

namespace JvMlKeiba.App;

/// <summary>GDIで文字を焼き込む紙面用キャンバス。座標はmm。</summary>
internal sealed class ShinbunCanvas
{
    public const string FontName = "MS Mincho";

    private readonly Graphics _g;
    /// <summary>
    /// Hard printer margins in mm, subtracted from page positions because the device context's
    /// origin sits at the printable area, not at the paper corner.
    /// </summary>
    private readonly float _hardX;
    private readonly float _hardY;
    /// <summary>
    /// DPI read once from the Graphics; every mm-to-pixel conversion uses it, e.g. 600 dpi gives
    /// about 23.6 px per mm.
    /// </summary>
    private readonly float _dpiX;
    private readonly float _dpiY;
    /// <summary>
    /// Zoom state is kept alongside the Graphics transform so that GDI drawing, which works in raw
    /// device pixels, can apply the same scaling by hand.
    /// </summary>
    private float _originX;
    private float _originY;
    private float _zoom = 1f;

    public ShinbunCanvas(Graphics g, float hardX, float hardY)
    {
        _g = g;
        _hardX = hardX;
        _hardY = hardY;
        _dpiX = g.DpiX;
        _dpiY = g.DpiY;
    }

    /// <summary>(originX, originY)を中心に拡大縮小する。ページ変換だけでなく、GDIで焼き込む文字の
    /// 大きさと位置も同じ式で縮める。</summary>
    public void SetZoom(float zoom, float originX, float originY)
    {
        // Stores the values for ToPageX/ToPageY, then composes translate, scale, translate onto
        // the existing transform so GDI+ drawing scales about the origin point; the transforms
        // accumulate on the Graphics while these fields are overwritten, so the two agree only for
        // a single call per Graphics.
        _zoom = zoom;
        _originX = originX;
        _originY = originY;
        _g.TranslateTransform(_originX, _originY);
        _g.ScaleTransform(_zoom, _zoom);
        _g.TranslateTransform(-_originX, -_originY);
    }

    /// <summary>
    /// Maps a logical mm coordinate to zoomed page mm about the origin, matching SetZoom; with
    /// origin 100, zoom 0.5 and x 140 the result is 100 + 40 × 0.5 = 120.
    /// </summary>
    private float ToPageX(float x) => _originX + (x - _originX) * _zoom;
    private float ToPageY(float y) => _originY + (y - _originY) * _zoom;

    public Graphics Graphics => _g;

    /// <summary>
    /// Points to mm, one point being 1/72 inch: 10 pt gives 10 × 25.4 / 72 ≈ 3.53 mm, used as the
    /// em size.
    /// </summary>
    public static float Em(float points) => points * 25.4f / 72f;

    /// <summary>
    /// Font height in device pixels; 10 pt at 600 dpi rounds to 83 px.
    /// </summary>
    private int HeightPx(float points) => (int)Math.Round(points * _dpiY / 72f);

    /// <summary>文字列の幅(mm)。</summary>
    public float MeasureMm(string text, float points, bool bold)
    {
        // Measures with the unzoomed height, so the result is logical mm at zoom 1; the HDC is
        // released in finally because the Graphics can't be used while it is held.
        var hdc = _g.GetHdc();
        try
        {
            var height = HeightPx(points);
            var size = ExtentPx(hdc, text, height, widthPx: 0, bold);
            return size.Width * 25.4f / _dpiX;
        }
        finally { _g.ReleaseHdc(hdc); }
    }

    /// <summary>
    /// Width of one digit, averaged by measuring ten zeros and dividing by ten.
    /// </summary>
    public float UnitMm(float points) => MeasureMm("0000000000", points, false) / 10f;

    private static Size ExtentPx(IntPtr hdc, string text, int heightPx, int widthPx, bool bold)
    {
        // Creates a temporary font, selects it, measures, then reselects the previous object
        // before deleting the font, since a font still selected into a DC should not be deleted;
        // width 0 lets GDI pick the natural width.
        var hFont = ShinbunGdi.CreateFont(heightPx, widthPx, bold);
        var old = ShinbunGdi.SelectObject(hdc, hFont);
        try
        {
            ShinbunGdi.GetTextExtentPoint32W(hdc, text, text.Length, out var size);
            return new Size(size.cx, size.cy);
        }
        finally
        {
            ShinbunGdi.SelectObject(hdc, old);
            ShinbunGdi.DeleteObject(hFont);
        }
    }

    public void Text(string text, float points, bool bold, RectangleF r,
        StringAlignment align = StringAlignment.Near,
        StringAlignment lineAlign = StringAlignment.Center,
        Brush? brush = null, float scale = 1f, bool justify = false,
        Color? color = null)
    {
        // Empty text or a box with no width or height draws nothing.
        if (string.IsNullOrEmpty(text) || r.Width <= 0 || r.Height <= 0) return;
        // Colour precedence is the explicit colour, then the brush colour if it is a SolidBrush,
        // else black.
        var textColor = color ?? (brush as SolidBrush)?.Color ?? Color.Black;
        var pxPerMmX = _dpiX / 25.4f;
        var pxPerMmY = _dpiY / 25.4f;

        var hdc = _g.GetHdc();
        try
        {
            // Measures at the zoomed pixel height, then divides back by _zoom so widthMm is in the
            // same logical mm as r.
            var heightPxZoom = HeightPx(points * _zoom);
            var size = ExtentPx(hdc, text, heightPxZoom, widthPx: 0, bold);
            var widthMm = size.Width / pxPerMmX / _zoom;
            // Shrink to fit: a 40 mm string in a 30 mm box at scale 1 gets scale 0.75; a requested
            // scale can only be lowered here.
            if (widthMm * scale > r.Width) scale = r.Width / widthMm;

            // Compression goes through the font width: below 0.999 the width is half the pixel
            // height times scale (83 px at 0.75 gives 31), never under 1; otherwise 0 keeps the
            // natural width.
            var wpx = scale < 0.999f ? Math.Max(1, (int)Math.Round(heightPxZoom / 2.0 * scale)) : 0;
            var hFont = ShinbunGdi.CreateFont(heightPxZoom, wpx, bold);
            var old = ShinbunGdi.SelectObject(hdc, hFont);
            try
            {
                // Extent of the compressed font, which the alignment below uses instead of the
                // earlier estimate.
                ShinbunGdi.GetTextExtentPoint32W(hdc, text, text.Length, out var actual);
                // Box edges in device pixels: zoom about the origin, subtract the hard margin,
                // multiply by pixels per mm.
                var leftPx = (ToPageX(r.X) - _hardX) * pxPerMmX;
                var rightPx = (ToPageX(r.Right) - _hardX) * pxPerMmX;
                // Near starts at the left edge, Far ends the string at the right edge, Center
                // splits the leftover space.
                float originPxX = align switch
                {
                    StringAlignment.Center => (leftPx + rightPx - actual.cx) / 2f,
                    StringAlignment.Far => rightPx - actual.cx,
                    _ => leftPx,
                };
                var topPx = (ToPageY(r.Y) - _hardY) * pxPerMmY;
                var botPx = (ToPageY(r.Bottom) - _hardY) * pxPerMmY;
                // Center is the default; with text align 0 the origin is the top of the cell, so
                // Far subtracts the whole cell height.
                float originPxY = lineAlign switch
                {
                    StringAlignment.Near => topPx,
                    StringAlignment.Far => botPx - actual.cy,
                    _ => (topPx + botPx - actual.cy) / 2f,
                };

                // Transparent background keeps the text from painting a box over earlier drawing;
                // align 0 makes x,y the cell's top-left corner, as the origin maths assume.
                ShinbunGdi.SetBkMode(hdc, ShinbunGdi.Transparent);
                ShinbunGdi.SetTextColor(hdc, ColorTranslator.ToWin32(textColor));
                ShinbunGdi.SetTextAlign(hdc, 0);

                // Justification needs two or more characters and spare room; text as wide as the
                // box or wider takes the plain TextOut path.
                if (justify && text.Length > 1 && actual.cx < (rightPx - leftPx))
                {
                    // 余りを字間に等分して両端揃えにする
                    var partial = new int[text.Length];
                    // partial[i] receives the cumulative extent up to and including character i.
                    ShinbunGdi.GetTextExtentExPointW(hdc, text, text.Length, 0, IntPtr.Zero, partial, out _);
                    // Spare pixels are spread evenly over the gaps between characters: 3
                    // characters measuring 100 px in a 130 px box give a gap of 15.
                    var gap = (rightPx - leftPx - actual.cx) / (text.Length - 1);
                    var dx = new int[text.Length];
                    var prev = 0;
                    for (int i = 0; i < text.Length; i++)
                    {
                        // Each boundary but the last is shifted by gap times its index and dx
                        // holds the differences; partial 30, 60, 100 with gap 15 gives positions
                        // 45, 90, 100 and dx 45, 45, 10.
                        var pos = i + 1 < text.Length ? (int)Math.Round(partial[i] + gap * (i + 1)) : partial[i];
                        dx[i] = pos - prev;
                        prev = pos;
                    }
                    ShinbunGdi.ExtTextOutW(hdc, (int)Math.Round(originPxX), (int)Math.Round(originPxY), 0, IntPtr.Zero, text, text.Length, dx);
                }
                else ShinbunGdi.TextOutW(hdc, (int)Math.Round(originPxX), (int)Math.Round(originPxY), text, text.Length);
            }
            finally
            {
                // Restores the previous font before deleting the temporary one.
                ShinbunGdi.SelectObject(hdc, old);
                ShinbunGdi.DeleteObject(hFont);
            }
        }
        finally { _g.ReleaseHdc(hdc); }
    }

    /// <summary>
    /// Settings shared by a row of fields: point size, mm width of one unit, and horizontal scale
    /// passed to Text.
    /// </summary>
    public readonly record struct FieldFont(float Points, float Unit, float Scale);

    /// <summary>1段のフィールド。Units＝幅(Unitの倍数、0以下なら残り全部)。Right＝右寄せ。
    /// Cut＝段に収まるまで末尾を一字ずつ削る。Color＝この段だけの文字色。</summary>
    public readonly record struct Field(string Text, float Units, bool Right,
        bool Bold, Color? Color, bool Cut);

    /// <summary>
    /// Null text becomes empty; Text then draws nothing, but the field still takes its width.
    /// </summary>
    public static Field F(string? text, float units, bool right = false, bool bold = false,
        Color? color = null, bool cut = false) =>
        new Field(text ?? "", units, right, bold, color, cut);

    /// <summary>フィールドを左から順に並べて描く。</summary>
    public void Fields(FieldFont font, float x, float y, float height, float width, params Field[] fields)
    {
        // x advances by each field's width; Units 3 with Unit 2 mm gives 6 mm, and Units of 0 or
        // less takes everything up to right.
        var right = x + width;
        foreach (var f in fields)
        {
            var w = f.Units > 0 ? f.Units * font.Unit : right - x;
            // The loop ends once the row is used up or overrun, so fields after a fill-the-rest
            // field are not drawn.
            if (w <= 0) break;
            var text = f.Text;
            if (f.Cut)
            {
                // Trims one trailing character at a time, measured at zoom 1 times the row scale,
                // keeping at least one character; Text still compresses what remains if it is too
                // wide.
                while (text.Length > 1 && MeasureMm(text, font.Points, f.Bold) * font.Scale > w)
                    text = text[..^1];
            }
            // The brush only carries the colour into Text and is disposed at the end of each
            // iteration.
            using var brush = new SolidBrush(f.Color ?? Color.Black);
            Text(text, font.Points, f.Bold, new RectangleF(x, y, w, height),
                f.Right ? StringAlignment.Far : StringAlignment.Near, StringAlignment.Center, brush,
                font.Scale, false);
            x += w;
        }
    }

    /// <summary>
    /// Writes text top to bottom centred on cx and returns the mm length used, measured from top;
    /// empty text returns 0 and draws nothing.
    /// </summary>
    public float VText(string text, float points, bool bold, float cx, float top, float maxH, Color? color = null)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var lineMm = Em(points);
        var lenMm = VLength(text, points, bold);
        // Compression factor when the natural length exceeds maxH: 60 mm of text in 45 mm gives
        // 0.75, applied to em slots, combined segments and the font width.
        var zoom = lenMm > maxH ? maxH / lenMm : 1f;
        var heightPx = HeightPx(points * _zoom);
        // Same width method as Text: half the pixel height times the factor, or 0 for natural
        // width.
        var widthPx = zoom < 0.999f ? Math.Max(1, (int)Math.Round(heightPx / 2.0 * zoom)) : 0;
        var dx = color ?? (Color?)null;
        int ct = ColorTranslator.ToWin32(dx ?? Color.Black);
        var pxPerMmY = _dpiY / 25.4f;

        float PxX(float mm) => (ToPageX(mm) - _hardX) * (_dpiX / 25.4f);
        float PxY(float mm) => (ToPageY(mm) - _hardY) * pxPerMmY;

        // Running logical-mm cursor down the column.
        float y = top;
        var hdc = _g.GetHdc();
        try
        {
            // Background, colour and alignment are set once on the DC for every segment.
            ShinbunGdi.SetBkMode(hdc, ShinbunGdi.Transparent);
            ShinbunGdi.SetTextColor(hdc, ct);
            ShinbunGdi.SetTextAlign(hdc, 0);

            foreach (var (s, kind) in Segments(text))
            {
                if (kind == VKind.Tcy)
                {
                    // 縦中横
                    var span = lineMm * zoom;
                    // A combined segment is drawn with an unrotated font scaled by the factor,
                    // centred both ways in one em slot at cx.
                    var curY = y + span / 2;
                    var hFont = ShinbunGdi.CreateFont((int)Math.Round(heightPx * zoom), 0, bold);
                    var old = ShinbunGdi.SelectObject(hdc, hFont);
                    try
                    {
                        ShinbunGdi.GetTextExtentPoint32W(hdc, s, s.Length, out var tsz);
                        ShinbunGdi.TextOutW(hdc,
                            (int)Math.Round(PxX(cx) - tsz.cx / 2f),
                            (int)Math.Round(PxY(curY) - tsz.cy / 2f),
                            s, s.Length);
                    }
                    finally { ShinbunGdi.SelectObject(hdc, old); ShinbunGdi.DeleteObject(hFont); }
                    y += span;
                    continue;
                }

                // Every other segment uses the rotated "@" face with the compressed width.
                var hFontSeg = ShinbunGdi.CreateFont(heightPx, widthPx, bold, vertical: true);
                var oldSeg = ShinbunGdi.SelectObject(hdc, hFontSeg);
                try
                {
                    ShinbunGdi.GetTextExtentPoint32W(hdc, s, s.Length, out var sz);
                    // A full-width character advances one em slot; a sideways run advances by its
                    // measured extent along the rotated baseline, turned from zoomed pixels back
                    // into logical mm.
                    float cursor = kind == VKind.Full ? lineMm * zoom : sz.cx / pxPerMmY / _zoom;
                    // Full-width characters are centred in their slot; sideways runs start at the
                    // cursor.
                    float py = kind == VKind.Full ? PxY(y + cursor / 2) - sz.cx / 2f : PxY(y);
                    // The x origin sits half the cell height right of cx because the rotated cell
                    // extends leftward from its origin, which centres the column on cx.
                    ShinbunGdi.TextOutW(hdc,
                        (int)Math.Round(PxX(cx) + sz.cy / 2f),
                        (int)Math.Round(py),
                        s, s.Length);
                    y += cursor;
                }
                finally { ShinbunGdi.SelectObject(hdc, oldSeg); ShinbunGdi.DeleteObject(hFontSeg); }
            }
        }
        finally { _g.ReleaseHdc(hdc); }
        return y - top;
    }

    public float VLength(string text, float points, bool bold = false)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Uncompressed length at zoom 1: each full-width character and each combined segment
        // counts one em, sideways runs their measured width; at 10 pt three full-width characters
        // plus a two-digit pair give 4 × 3.53 ≈ 14.1 mm.
        return Segments(text).Sum(s => s.Kind == VKind.Sideways ? MeasureMm(s.Text, points, bold) : Em(points));
    }

    private static List<(string Text, VKind Kind)> Segments(string text)
    {
        // Each non-half-width character is its own Full segment; a maximal half-width run becomes
        // Tcy if it has at most two characters and no ASCII letters, otherwise Sideways, so a
        // two-digit number is Tcy while three digits or any letter make it Sideways.
        var result = new List<(string Text, VKind Kind)>();
        int i = 0;
        while (i < text.Length)
        {
            if (!IsHalf(text[i])) { result.Add((text[i].ToString(), VKind.Full)); i++; continue; }
            int j = i;
            while (j < text.Length && IsHalf(text[j])) j++;
            var run = text.Substring(i, j - i);
            var combined = run.Length <= 2 && run.All(c => !char.IsAsciiLetter(c));
            result.Add((run, combined ? VKind.Tcy : VKind.Sideways));
            i = j;
        }
        return result;
    }
    /// <summary>
    /// Half-width means below 128 or within 65377 to 65439.
    /// </summary>
    private static bool IsHalf(char c) => c < 128 || (c >= 65377 && c <= 65439);

    private enum VKind { Full, Tcy, Sideways }
}

/// <summary>gdi32のP/Invoke。</summary>
internal static class ShinbunGdi
{
    public const int Transparent = 1;
    private const int ShiftJisCharset = 128;
    private const int FwNormal = 400;
    private const int FwBold = 700;
    /// <summary>
    /// Escapement and orientation in tenths of a degree, as GDI takes them.
    /// </summary>
    private const int VerticalEscapement = 2700;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontW(int height, int width, int escapement, int orientation,
        int weight, uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision,
        uint clipPrecision, uint quality, uint pitchAndFamily, string faceName);

    [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] public static extern int SetBkMode(IntPtr hdc, int mode);
    [DllImport("gdi32.dll")] public static extern int SetTextColor(IntPtr hdc, int color);
    [DllImport("gdi32.dll")] public static extern uint SetTextAlign(IntPtr hdc, uint align);
    /// <summary>dxの1要素＝字送り幅(ドット)。</summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool ExtTextOutW(IntPtr hdc, int x, int y, uint options, IntPtr rect,
        string text, int count, int[] dx);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetTextExtentExPointW(IntPtr hdc, string text, int count, int maxExtent,
        IntPtr fit, int[] partial, out SIZE size);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool TextOutW(IntPtr hdc, int x, int y, string text, int count);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetTextExtentPoint32W(IntPtr hdc, string text, int count, out SIZE size);

    /// <summary>heightPxは物理ドット。縦書きは"@"付きのフェイス名を使う。</summary>
    public static IntPtr CreateFont(int heightPx, int widthPx, bool bold, bool vertical = false)
    {
        // A negative height asks GDI for character height rather than cell height; vertical fonts
        // set both escapement and orientation and use the "@" face.
        return CreateFontW(
            height: -heightPx,
            width: widthPx,
            escapement: vertical ? VerticalEscapement : 0,
            orientation: vertical ? VerticalEscapement : 0,
            weight: bold ? FwBold : FwNormal,
            italic: 0, underline: 0, strikeOut: 0,
            charSet: ShiftJisCharset,
            outPrecision: 0 /* 既定 */,
            clipPrecision: 0,
            quality: 0 /* 既定 */,
            pitchAndFamily: 0,
            faceName: vertical ? "@MS Mincho" : "MS Mincho");
    }

    /// <summary>Win32のSIZE構造体</summary>
    public struct SIZE { public int cx; public int cy; }
}
