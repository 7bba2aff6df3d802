/*
 * A Label that measures and paints its text with TextRenderer using the same flags, so the
 * preferred size matches what is drawn. It sets UserPaint, so base Label painting is replaced by
 * OnPaint. The last measurement is reused while the text, the Font instance and the wrap width
 * stay the same.
 */
namespace JvMlKeiba.App;

/// <summary>
/// 自動幅の <see cref="Label"/>。
///
/// TextRenderer(NoPadding|NoPrefix|WordBreak)で計測・描画し、余白のない大きさを
/// 優先サイズとして返す。MaximumSize.Width があればその幅(Padding を除く)で折り返す。
/// 計測結果は文字列・フォント・折り返し幅が同じ間は使い回す。
/// <see cref="MinWidthSample"/> を指定すると、その文字列の幅より狭くならない。
/// </summary>
internal sealed class TightLabel : Label
{
    /// <summary>
    /// NoPrefix shows "&amp;" literally, matching UseMnemonic = false, and WordBreak wraps at the
    /// measured width.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
        | TextFormatFlags.WordBreak;

    public TightLabel()
    {
        UseMnemonic = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// 最小描画幅のサンプル文字列。自動幅(AutoSize)の Label はこれより短くならない。
    /// 文字列が変わっても幅を固定したいラベルに使える。指定時は文字を中央に描く。
    /// </summary>
    public string? MinWidthSample { get; set; }

    // 前回の計測(文字列・フォント・折り返し幅・結果の大きさ)。
    private (string Text, Font Font, int WrapWidth, Size Size) _measured;

    public override Size GetPreferredSize(Size proposedSize)
    {
        // MaximumSize.Width 230 with 4px padding on each side gives a wrap width of 222; 0 means
        // no wrapping.
        int wrapWidth = MaximumSize.Width > 0
            ? Math.Max(1, MaximumSize.Width - Padding.Horizontal)
            : int.MaxValue;
        var measured = _measured;
        // Fonts are compared by reference, so an equal but separate Font object forces a new
        // measurement.
        if (measured.Text != Text || !ReferenceEquals(measured.Font, Font) || measured.WrapWidth != wrapWidth)
        {
            // 空文字は「幅 0・1 行分の高さ」。
            var size = TextRenderer.MeasureText(Text == "" ? " " : Text, Font,
                new Size(wrapWidth, int.MaxValue), Flags);
            // A space is measured to get a one-line height, and then the width is set to 0.
            if (Text == "") size.Width = 0;
            _measured = (Text, Font, wrapWidth, size);
        }
        int width = _measured.Size.Width;
        // The sample is measured on every call, without the cache and without wrapping.
        if (!string.IsNullOrEmpty(MinWidthSample))
            width = Math.Max(width, TextRenderer.MeasureText(MinWidthSample, Font,
                new Size(int.MaxValue, int.MaxValue), Flags).Width);
        return new Size(width + Padding.Horizontal, _measured.Size.Height + Padding.Vertical);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Text is drawn inside the client area minus padding, in GrayText when the label is
        // disabled.
        var bounds = new Rectangle(Padding.Left, Padding.Top,
            ClientSize.Width - Padding.Horizontal, ClientSize.Height - Padding.Vertical);
        // サンプルで最小幅を取るときは、余った描画幅の中央に描く。
        var flags = string.IsNullOrEmpty(MinWidthSample) ? Flags : Flags | TextFormatFlags.HorizontalCenter;
        TextRenderer.DrawText(e.Graphics, Text, Font, bounds,
            Enabled ? ForeColor : SystemColors.GrayText, flags);
    }
}
