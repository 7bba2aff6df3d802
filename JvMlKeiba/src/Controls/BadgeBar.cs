/*
 * Abstract control that lays out and paints wrapping rows of badges and sets its own height from
 * the width it has. Subclasses supply NeededHeight for a width and LayoutBadges. OnPaint clears
 * the surface and then calls LayoutBadges with the paint Graphics. Content changes and resizes
 * both recompute the height. FitHeight blocks re-entry while it sets Height, then posts a layout
 * request to the parent, because a new height can change the width the parent gives back.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.Controls;

// バッジを並べる帯の部品。実描画幅なしには正確な高さが決められない。
public abstract class BadgeBar : Control
{
    protected const int PadX = 8;
    protected const int PadY = 5;
    protected const int BadgePadX = 6;
    protected const int BadgePadY = 2;
    protected const int Gap = 6;
    protected const int GroupGap = 16;
    protected const int LineGap = 4;

    /// <summary>
    /// Set only while FitHeight assigns Height, because that assignment raises OnResize again and
    /// would call FitHeight recursively.
    /// </summary>
    private bool _fitting;

    protected BadgeBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = SystemColors.Control;
        TabStop = false;
    }

    public abstract int NeededHeight(int width);

    /// <summary>
    /// OnPaint calls this with the paint Graphics and the current Width.
    /// </summary>
    protected abstract int LayoutBadges(int width, Graphics? paint);

    // 行数を結果として高さに反映する。
    protected void ContentChanged()
    {
        // A bar docked top or bottom takes the parent's client width, so that width is used
        // instead of Width, which may not be updated yet.
        var fillsWidth = Dock is DockStyle.Top or DockStyle.Bottom;
        Height = NeededHeight(fillsWidth && Parent != null ? Parent.ClientSize.Width : Width);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        FitHeight();
    }

    // シートの幅に合わせて折り返す帯は、高さが変わるとシート本体が詰め直されて幅も変わる。
    // 幅に応じて高さが返る場所では終わることを保証する部品側の責任（#44）。
    private void FitHeight()
    {
        var height = NeededHeight(Width);
        // Returning when the height already matches ends the resize loop: a changed height
        // triggers OnResize, which lands here again with an equal height.
        if (height == Height || _fitting)
        {
            return;
        }
        _fitting = true;
        try
        {
            Height = height;
        }
        finally
        {
            _fitting = false;
        }
        // レイアウトの途中では親の座標が走査済みで、こちらの高さが変わると親の ClientSize との食い違いが残る。
        // 次のレイアウト周回で入力中の行が持っていた寸法を使わないよう、親へ取り次ぐ（#44）。
        if (Parent is { IsHandleCreated: true } parent)
        {
            // BeginInvoke runs the relayout after the current layout pass finishes; the parent may
            // be disposed before the posted call runs, hence the check.
            parent.BeginInvoke(() =>
            {
                if (!parent.IsDisposed)
                {
                    parent.PerformLayout();
                }
            });
        }
    }

    /// <summary>
    /// Converts a 96-DPI design value to device pixels, e.g. 8 at 144 DPI gives 12.
    /// </summary>
    protected int Scaled(int v) => (int)Math.Round(v * DeviceDpi / 96.0);

    /// <summary>
    /// One badge row is the font's text height plus the scaled vertical badge padding above and
    /// below.
    /// </summary>
    protected int LineHeight => TextRenderer.MeasureText("単勝", Font).Height + Scaled(BadgePadY) * 2;

    protected int BadgeWidth(string text) => TextWidth(text, Font) + Scaled(BadgePadX) * 2;

    protected static int TextWidth(string text, Font font)
        => TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;

    protected void DrawBadge(Graphics g, Rectangle badge, string text, Color back, Color fore)
    {
        using (var brush = new SolidBrush(back))
        {
            g.FillRectangle(brush, badge);
        }
        TextRenderer.DrawText(g, text, Font, badge, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected void DrawValue(Graphics g, string text, Font font, int x, int y, int width, int height)
        => TextRenderer.DrawText(g, text, font, new Rectangle(x, y, width + 4, height), ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        LayoutBadges(Width, e.Graphics);
    }
}
