/*
 * Shows a borderless, topmost splash window while the app starts and closes it on request; a
 * static field holds it, so only one exists at a time. The window is sized from a 720x405 base
 * scaled by device DPI. Its Paint handler draws the embedded background image, then the status,
 * version and product-name lines stacked upward from the bottom, each with a soft shadow. The
 * background is loaded once and kept for later Show calls.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 起動時のスプラッシュ画面. 背景画像の上に製品名・版・状態を描く.
/// サイズはデバイス DPI に合わせて拡大する.
/// </summary>
internal static class SplashScreen
{
    private const int BaseWidth = 720;
    private const int BaseHeight = 405;

    private static Form? _form;
    private static Image? _background;

    public static void Show()
    {
        // A second Show while the splash is open does nothing.
        if (_form is not null) return;
        _background ??= LoadBackground();

        var form = new SplashForm
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterScreen,
            ShowInTaskbar = false,
            TopMost = true,
            BackColor = UiColors.SplashBack,
        };
        // The scale is relative to 96 DPI: at 144 DPI it is 1.5, giving a 1080x607 client area
        // because 607.5 is truncated.
        var scale = form.DeviceDpi / 96f;
        form.ClientSize = new Size((int)(BaseWidth * scale), (int)(BaseHeight * scale));
        AppIcon.Apply(form);
        form.Text = AppInfo.Product;
        form.Paint += (_, e) => Draw(e.Graphics, form.ClientRectangle, scale);
        _form = form;
        form.Show();
        // Refresh paints synchronously, so the image is on screen before startup work continues.
        form.Refresh();
    }

    public static void Close()
    {
        // Close without a prior Show does nothing, and clearing the field lets Show be called
        // again.
        if (_form is null) return;
        _form.Close();
        _form.Dispose();
        _form = null;
    }

    private static Image? LoadBackground()
    {
        using var s = typeof(SplashScreen).Assembly.GetManifestResourceStream("JvMlKeiba.splash.png");
        if (s is null) return null;
        using var img = Image.FromStream(s);
        // Image.FromStream needs its stream kept open, so a copy is made before the stream and the
        // temporary image are disposed. A missing resource leaves only the back colour.
        return new Bitmap(img);
    }

    private static void Draw(Graphics g, Rectangle r, float scale)
    {
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        if (_background is not null)
            g.DrawImage(_background, r);

        // pad is in base units and is scaled where it is used, like every other size here.
        const float pad = 36f;
        var bottom = r.Height - 30f * scale;
        using var nameFont = new Font("Meiryo", 34f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using var bodyFont = new Font("Meiryo", 15f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        using var statusFont = new Font("Meiryo", 12.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        using var text = new SolidBrush(UiColors.SplashText);
        using var accent = new SolidBrush(UiColors.SplashAccent);
        using var muted = new SolidBrush(UiColors.SplashMuted);

        // Lines are placed bottom-up. The status line ends 30 scaled units above the bottom edge.
        // The body line sits a status-line height plus a 14-unit gap above it, and the product
        // name sits its own height, less 2, above the body line.
        var y = bottom - statusFont.Height;
        Text(g, "データを開いています…", statusFont, muted, pad * scale, y, scale);
        y -= statusFont.Height + 14f * scale;
        Text(g, "競馬予想支援ソフト　版 " + AppInfo.Version, bodyFont, accent, pad * scale, y, scale);
        y -= nameFont.Height - 2f * scale;
        // The product name starts 3 units left of the other lines.
        Text(g, AppInfo.Product, nameFont, text, (pad - 3f) * scale, y, scale);

        using var frame = new Pen(UiColors.SplashLine);
        // Uses Width - 1 and Height - 1 because DrawRectangle also covers its right and bottom
        // edge pixels.
        g.DrawRectangle(frame, 0, 0, r.Width - 1, r.Height - 1);
    }

    private static void Text(Graphics g, string text, Font font, Brush brush, float x, float y, float scale)
    {
        using var shadow = new SolidBrush(UiColors.SplashShadow);
        // The shadow is drawn nine times on a 3x3 grid spaced 1.5 scaled units apart. Because of
        // dy + 1, the vertical offsets run from 0 to 3 and the horizontal ones from -1.5 to 1.5,
        // so the shadow falls below the text.
        for (var dx = -1; dx <= 1; dx++)
            for (var dy = -1; dy <= 1; dy++)
                g.DrawString(text, font, shadow, x + dx * 1.5f * scale, y + (dy + 1) * 1.5f * scale);
        g.DrawString(text, font, brush, x, y);
    }

    /// <summary>ダブルバッファで自前描画するスプラッシュ用フォーム.</summary>
    private sealed class SplashForm : Form
    {
        public SplashForm()
        {
            // Double buffering with all painting done in WM_PAINT keeps the layered text from
            // flickering.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }
    }
}
