/*
 * A GroupBox lays out labelled rows of filter inputs in an inner two-column table and shows the
 * number of filled inputs as a badge next to its title. Each AddRow, AddEach or AddBlock call adds
 * one counting closure over that row's inputs and hooks the inputs' change events to Recount.
 * Recount sums every closure and, only when the total changes, repaints and raises CountChanged.
 * OnPaint then draws the badge through CountBadge, which sizes it from the font.
 */
using System.Globalization;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 抽出条件を囲む枠。見出しの横に、値の入っている条件の数を丸で出す。
///
/// GroupBox は中身に合わせて AutoSize しないので、
/// GetPreferredSize と OnLayout で中の表に大きさと位置を合わせる。
///
/// ラベルを左に置き、行どうしを組み表にして揃える。
/// </summary>
internal sealed class ConditionGroupBox : GroupBox
{
    /// <summary>
    /// Last total from Recount. It starts at 0 and changes only when a watched input raises its
    /// event, so values set before any event are not counted.
    /// </summary>
    int _count;
    /// <summary>
    /// Raised only when the total actually differs from the previous one.
    /// </summary>
    public event EventHandler? CountChanged;
    public ConditionGroupBox(string title)
    {
        Text = title;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(6, 2, 8, 2);
        Margin = new Padding(0, 0, 8, 0);
        // Column 0 holds the labels and column 1 holds the controls; both size to their content.
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // _table is usable here because field initializers run before the constructor body.
        Controls.Add(_table);
    }
    public int Count => _count;
    readonly TableLayoutPanel _table = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 2,
        Margin = Padding.Empty,
    };
    readonly List<Func<int>> _counters = [];
    protected override void OnLayout(LayoutEventArgs levent)
    {
        // DisplayRectangle is the area inside the border and the title, so the table sits just
        // below the title.
        _table.Location = DisplayRectangle.Location;
        base.OnLayout(levent);
    }
    public override Size GetPreferredSize(Size proposedSize)
    {
        // proposedSize is ignored. Example: if the display area starts at (3,18) and ends 3 px
        // before the right and bottom edges, a 200x60 table gives 3+200+3 = 206 by 18+60+3 = 81.
        var inner = _table.GetPreferredSize(Size.Empty);
        var display = DisplayRectangle;
        return new Size(
            display.Left + inner.Width + (Width - display.Right),
            display.Top + inner.Height + (Height - display.Bottom));
    }
    /// <summary>ラベルと部品を 1 行に置く。値が一つでも入っていれば 1 と数える。</summary>
    public void AddRow(string label, params Control[] controls) => Add(label, controls, each: false);
    /// <summary>ラベルと部品を 1 行に置く。値の入っている部品をそれぞれ数える。</summary>
    public void AddEach(string label, params Control[] controls) => Add(label, controls, each: true);
    /// <summary>
    /// ラベルをもたず 2 列ぶん使う部品。値の入っている部品をそれぞれ数える。
    /// </summary>
    public void AddBlock(Control block)
    {
        // The post-increment returns the old count as the new row's index and grows the table by
        // one row.
        int row = _table.RowCount++;
        _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _table.Controls.Add(block, 0, row);
        _table.SetColumnSpan(block, 2);
        // Inputs are collected once, so controls added to the block later are neither counted nor
        // watched.
        var inputs = Inputs(block).ToList();
        _counters.Add(() => inputs.Count(HasValue));
        foreach (var c in inputs) Watch(c);
    }
    void Add(string label, Control[] controls, bool each)
    {
        int row = _table.RowCount++;
        _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _table.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 0, 6, 0),
            UseMnemonic = false,
        }, 0, row);
        var flow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
            Anchor = AnchorStyles.Left,
        };
        flow.Controls.AddRange(controls);
        _table.Controls.Add(flow, 1, row);
        // each なら値の入った部品ごとに、そうでなければ行として 1 つと数える。
        var inputs = controls.SelectMany(Inputs).ToList();
        // Example: with two text boxes of which one is filled, each counts 1 and the row counts 1;
        // with both filled, each counts 2 and the row still counts 1.
        _counters.Add(each
            ? (() => inputs.Count(HasValue))
            : (() => inputs.Any(HasValue) ? 1 : 0));
        foreach (var c in inputs) Watch(c);
    }
    // 値が入っているという考え方で数える部品の一覧。
    static IEnumerable<Control> Inputs(Control c) =>
        c is TextBox or CheckBox or SearchPeriodBox or DateTimePicker
            ? [c]
            : c.Controls.Cast<Control>().SelectMany(Inputs);
    /// <summary>
    /// Inputs stops at the four input types without descending into them, recurses into any other
    /// container, and yields nothing for other leaf controls.
    /// </summary>
    static bool HasValue(Control c) => c switch
    {
        TextBox t => t.Text.Trim() != "",
        CheckBox cb => cb.Checked,
        SearchPeriodBox p => p.HasValue,
        // チェックボックスを出していない日付は常に Checked なので数えない。
        DateTimePicker d => d.ShowCheckBox && d.Checked,
        _ => false,
    };
    void Watch(Control c)
    {
        switch (c)
        {
            // Inputs only yields these four types, so every collected input gets a handler.
            case TextBox t: t.TextChanged += (_, _) => Recount(); break;
            case CheckBox cb: cb.CheckedChanged += (_, _) => Recount(); break;
            case SearchPeriodBox p: p.Changed += (_, _) => Recount(); break;
            case DateTimePicker d: d.ValueChanged += (_, _) => Recount(); break;
        }
    }
    void Recount()
    {
        // Every counter is re-evaluated on each change, not just the one that fired.
        int n = _counters.Sum(f => f());
        if (n == _count) return;
        _count = n;
        Invalidate();
        CountChanged?.Invoke(this, EventArgs.Empty);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // With a total of 0, only the plain group box is drawn.
        if (_count == 0) return;
        int titleWidth = TextRenderer.MeasureText(e.Graphics, Text, Font,
            Size.Empty, TextFormatFlags.NoPadding).Width;
        // Example at 100% scale: an 8 px offset, a 60 px title and a 4 px gap give a badge at x =
        // 72, aligned with the top of the title.
        int left = LogicalToDeviceUnits(8) + titleWidth + LogicalToDeviceUnits(4);
        CountBadge.Draw(e.Graphics, Font, BackColor, _count, left, 0);
    }
    /// <summary>
    /// 同じ高さに揃える。
    /// </summary>
    public static void EqualizeHeights(params Control[] boxes)
    {
        // Minimums left by an earlier call are cleared so they do not feed into the measured
        // heights. An empty argument list makes Max throw.
        foreach (var b in boxes) b.MinimumSize = Size.Empty;
        var h = boxes.Max(b => b.GetPreferredSize(Size.Empty).Height);
        foreach (var b in boxes) b.MinimumSize = new Size(0, h);
    }
}

/// <summary>
/// 枠の見出しの横に出す件数の丸。大きさは文字に合わせる。
/// </summary>
internal static class CountBadge
{
    /// <summary>丸の地の色。</summary>
    public static Color Fill => UiColors.CountBadgeFill;
    /// <summary>数字の字（元の字の 0.85 倍）。</summary>
    static Font Small(Font font) => FontCache.Of(font.FontFamily.Name, font.Size * 0.85f, FontStyle.Regular, font.Unit);
    // 丸の幅の全体幅への足し方を 2 か所で別計算しない。
    public static int WidthOf(Graphics g, Font font, int count)
    {
        var s = TextRenderer.MeasureText(g, count.ToString(CultureInfo.InvariantCulture),
            Small(font), Size.Empty, TextFormatFlags.NoPadding);
        // The width is never less than the font height, so short numbers give a circle. Example:
        // with height 16 and text width 7, max(16, 7+8) = 16; with text width 20 it is 28, giving
        // a pill.
        return Math.Max(font.Height, s.Width + font.Height / 2);
    }
    public static void Draw(Graphics g, Font font, Color back, int count, int x, int y)
    {
        string text = count.ToString(CultureInfo.InvariantCulture);
        var small = Small(font);
        int h = font.Height;
        int w = WidthOf(g, font, count);
        // 枠の線が丸の後ろに見えないよう、先に地の色で塗る。
        using (var b = new SolidBrush(back))
            g.FillRectangle(b, x - 2, y, w + 4, h);
        // The caller's smoothing mode is saved and restored so only the badge shape is
        // antialiased.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var b = new SolidBrush(Fill))
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            int d = h;
            // The two half-circle arcs of diameter h are joined by CloseFigure into a pill; when w
            // equals h they form a circle.
            path.AddArc(x, y, d, d, 90, 180);
            path.AddArc(x + w - d, y, d, d, 270, 180);
            path.CloseFigure();
            g.FillPath(b, path);
        }
        g.SmoothingMode = smoothing;
        // The number is centred in the same w by h box as the shape.
        TextRenderer.DrawText(g, text, small, new Rectangle(x, y, w, h),
            UiColors.OnFill, TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
