/*
 * Draws a single-line heading made of consecutive text runs, each optionally bold and in its own
 * color, and sizes the control to fit them. Setting Runs or changing the font recomputes the
 * preferred size. Painting places each run right after the previous one using the same
 * measurement, so measured width and drawn layout agree.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.Controls;

/// <summary>
/// 太字・色違いの部分を並べて1行に描く小見出し。
/// </summary>
public sealed class RunsLabel : Control
{
    private IReadOnlyList<(string Text, bool Bold, Color Color)> _runs = new List<(string Text, bool Bold, Color Color)>();
    private Font _bold;
    /// <summary>
    /// The same flags are used for measuring and drawing; NoPadding keeps runs butted together
    /// without extra side padding.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

    public RunsLabel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Margin = new Padding(0, 3, 8, 3);
        Anchor = AnchorStyles.Left;
    }

    // デザイナー直列化から外す
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<(string Text, bool Bold, Color Color)> Runs
    {
        get => _runs;
        set
        {
            // null は空の一覧として扱う
            _runs = value ?? new List<(string, bool, Color)>();
            Size = GetPreferredSize(Size.Empty); // 幅も文言に合わせる
            Invalidate();
        }
    }

    /// <summary>
    /// The cached bold font is reused only while it matches the current font's size and family;
    /// otherwise a new one is built.
    /// </summary>
    private Font BoldFont => _bold is { } f && f.Size == Font.Size && f.FontFamily.Equals(Font.FontFamily)
        ? f : (_bold = new Font(Font, FontStyle.Bold));

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Size = GetPreferredSize(Size.Empty);
    }

    private int WidthOf((string Text, bool Bold, Color Color) run)
        => TextRenderer.MeasureText(run.Text, run.Bold ? BoldFont : Font, new Size(int.MaxValue, int.MaxValue), Flags).Width;

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Height comes from one bold character, so it is the same for any text and for an empty
        // run list; the proposed size is ignored.
        int h = TextRenderer.MeasureText("0", BoldFont, new Size(int.MaxValue, int.MaxValue), Flags).Height;
        return new Size(_runs.Sum(WidthOf) + Padding.Horizontal, h + Padding.Vertical);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int x = Padding.Left;
        foreach (var run in _runs)
        {
            int w = WidthOf(run);
            // Each run gets exactly its measured width, and an empty Color means the run takes the
            // control's ForeColor.
            TextRenderer.DrawText(e.Graphics, run.Text, run.Bold ? BoldFont : Font,
                new Rectangle(x, Padding.Top, w, Height - Padding.Vertical),
                run.Color.IsEmpty ? ForeColor : run.Color, Flags);
            x += w;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bold?.Dispose();
        }

        base.Dispose(disposing);
    }
}
