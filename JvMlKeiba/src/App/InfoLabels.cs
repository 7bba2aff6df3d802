/*
 * Builds the labels shown in an information panel: bold section titles, key–value rows, clickable
 * link rows and standalone value items, all added to the end of a FlowLayoutPanel. Each key–value
 * row is its own non-wrapping, auto-sized FlowLayoutPanel that holds a bold key label followed by
 * a value label from Value. AddPair, AddWrappedPair and AddText return that value label, so
 * callers can later rewrite it with SetValue or cap its width with FitWrapped. Bold keys and bold
 * values take their font from flow.Font when they are created, so UseItemFont has to run before
 * rows are added for them to match the enlarged size.
 */
namespace JvMlKeiba.App;

/// <summary>
/// 情報パネル(FlowLayoutPanel)に出すラベルの組み立て。
/// キー・値の配置規約を1箇所に揃え、値ラベルには <see cref="TightLabel"/> を置く。
/// </summary>
internal static class InfoLabels
{
    /// <summary>項目テーブルから継承したフォントを、項目用にひと回り大きくした量。</summary>
    public const float ItemFontGrow = 1f;

    /// <summary>
    /// Margins are 0 left, 3 top, 10 right and 3 bottom; FitWrapped subtracts the horizontal part
    /// (10) when it fits a row to a width.
    /// </summary>
    private static readonly Padding ItemMargin = new(0, 3, 10, 3);

    /// <summary>
    /// 親(項目テーブル等)から継承されたフォントを、項目用にひと回り大きくして
    /// コントロールに直接指定する。
    /// </summary>
    public static void UseItemFont(Control flow)
    {
        // The base size comes from the parent's font whenever a parent exists, so repeated calls
        // stay at parent + 1 (a 9pt parent gives 10pt); without a parent, each call grows the size
        // again.
        var parent = flow.Parent?.Font ?? flow.Font;
        flow.Font = FontCache.Of(parent.FontFamily.Name, parent.SizeInPoints + ItemFontGrow,
            FontStyle.Regular, GraphicsUnit.Point);
    }

    /// <summary>節の見出し(太字)。</summary>
    public static Label AddTitle(FlowLayoutPanel flow, string text)
    {
        // Titles use a fixed 13pt bold font, whatever size the items use.
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(0, 0, 14, 0),
            Font = FontCache.Of(flow.Font.FontFamily.Name, 13f, FontStyle.Bold, GraphicsUnit.Point),
        };
        flow.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// キー(見出し付き)と値のペア。値ラベルを返すので、値だけ後から書き換えられる。
    /// back を与えると値に背景色と左右 4px の余白がつく。
    /// </summary>
    public static Label AddPair(FlowLayoutPanel flow, string key, string value,
        Color back = default, Color fore = default, bool boldValue = false)
    {
        // WrapContents is false so the key and its value stay on one line inside the row.
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = ItemMargin,
            Padding = Padding.Empty,
        };
        row.Controls.Add(new TightLabel
        {
            Text = key + ": ",
            AutoSize = true,
            Margin = Padding.Empty,
            Font = FontCache.Of(flow.Font, FontStyle.Bold),
        });
        // A non-empty back also adds 4px of padding on the left and right of the value.
        var v = Value(flow, value, back, fore, boldValue);
        row.Controls.Add(v);
        flow.Controls.Add(row);
        return v;
    }

    /// <summary>
    /// 値ラベルの文字と色を書き換える。back・fore が空なら既定色に戻す(back が空なら余白もなし)。
    /// </summary>
    public static void SetValue(Label label, string value, Color back = default, Color fore = default)
    {
        label.Text = value ?? "";
        // The padding follows the background, so clearing the colour also drops the 4px sides that
        // AddPair added; the font, and so any bold, is left as it is.
        label.Padding = back.IsEmpty ? Padding.Empty : new Padding(4, 0, 4, 0);
        // Resetting lets the label inherit its parent's colour again instead of fixing a colour.
        if (back.IsEmpty) label.ResetBackColor();
        else label.BackColor = back;
        if (fore.IsEmpty) label.ResetForeColor();
        else label.ForeColor = fore;
    }

    /// <summary>見出し付きの行(値は既定色)。長文(冒頭メモ等)向け。</summary>
    public static Label AddWrappedPair(FlowLayoutPanel flow, string key, string value)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = ItemMargin,
            Padding = Padding.Empty,
        };
        row.Controls.Add(new TightLabel
        {
            Text = key + ": ",
            AutoSize = true,
            Margin = Padding.Empty,
            Font = FontCache.Of(flow.Font, FontStyle.Bold),
        });
        var v = Value(flow, value, default, default, false);
        row.Controls.Add(v);
        flow.Controls.Add(row);
        return v;
    }

    /// <summary><see cref="AddWrappedPair"/> の値ラベルを、行が width に収まる幅で折り返す(キー見出しと行の余白を除く)。</summary>
    public static void FitWrapped(Label value, int width)
    {
        // The first control counts as the key only when the row holds more than one control;
        // otherwise nothing is subtracted. For example, width 300 with a 60px key gives
        // MaximumSize.Width 300 − 60 − 10 = 230, and the zero height leaves the height unlimited.
        var key = value.Parent is { } row && row.Controls.Count > 1 ? row.Controls[0].Width : 0;
        value.MaximumSize = new Size(Math.Max(1, width - key - ItemMargin.Horizontal), 0);
    }

    /// <summary>値を開く操作にする(開けないときはただの文)。</summary>
    public static void AddLinkPair(FlowLayoutPanel flow, string key, string value,
        Action? open, bool boldValue = false)
    {
        // Without a handler or text, the row is an ordinary pair; in both cases the caller gets no
        // label back.
        if (open == null || string.IsNullOrEmpty(value))
        {
            AddPair(flow, key, value, boldValue: boldValue);
            return;
        }
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = ItemMargin,
            Padding = Padding.Empty,
        };
        row.Controls.Add(new TightLabel
        {
            Text = key + ": ",
            AutoSize = true,
            Margin = Padding.Empty,
            Font = FontCache.Of(flow.Font, FontStyle.Bold),
        });
        var font = boldValue ? FontCache.Of(flow.Font, FontStyle.Bold) : flow.Font;
        // The hover font keeps the base style, so a bold link becomes bold and underlined.
        var underline = FontCache.Of(font, font.Style | FontStyle.Underline);
        var link = new TightLabel
        {
            Text = value,
            AutoSize = true,
            Margin = Padding.Empty,
            Font = font,
            Cursor = Cursors.Hand,
        };
        // Both fonts are resolved once and captured, so hovering only swaps them.
        link.MouseEnter += (_, _) => link.Font = underline;
        link.MouseLeave += (_, _) => link.Font = font;
        link.Click += (_, _) => open();
        row.Controls.Add(link);
        flow.Controls.Add(row);
    }

    /// <summary>
    /// 値だけの 1 項目(キー見出しなし)。色と太字を指定できる。
    /// </summary>
    public static Label AddText(FlowLayoutPanel flow, string text,
        Color fore = default, Color back = default, bool bold = false)
    {
        // The colour arguments come in fore-then-back order here but back-then-fore in Value.
        var label = Value(flow, text, back, fore, bold);
        label.Margin = ItemMargin;
        flow.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// owner is used only to derive the bold font; a non-bold value sets no font and inherits one
    /// from its container.
    /// </summary>
    private static Label Value(Control owner, string text, Color back, Color fore, bool bold)
    {
        // 値ラベルは常に TightLabel(AutoSize)にする。
        var label = new TightLabel
        {
            Text = string.IsNullOrEmpty(text) ? "" : text,
            AutoSize = true,
            Margin = Padding.Empty,
            Padding = back.IsEmpty ? Padding.Empty : new Padding(4, 0, 4, 0),
        };
        if (!back.IsEmpty) label.BackColor = back;
        if (!fore.IsEmpty) label.ForeColor = fore;
        if (bold) label.Font = FontCache.Of(owner.Font, FontStyle.Bold);
        return label;
    }
}
