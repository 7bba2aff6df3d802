/*
 * Draws the pages of a bound TabControl as a row of flat, wrapping buttons and keeps the selection
 * in step both ways: a button click sets SelectedIndex, and the control's SelectedIndexChanged
 * re-marks the checked button. Bind, or Refresh with a control, hooks that control's events and
 * registers the strip in a weak table, so Of and the keyboard filter can find it. Rebuild then
 * recreates every button from Hidden, Order and the accent callback, so it must run again after
 * the pages change. TabRenderer paints each button from its Checked state and its accent colours.
 * TabShortcut is a message filter that turns Ctrl+PageDown and Ctrl+PageUp into SelectNext on the
 * strip nearest the focus.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JvMlKeiba.Controls;

/// <summary>
/// TabControl と並べて使う ToolStrip。Bind した TabControl のタブを
/// ボタンとして描画し、クリックでそのタブを選択する。
/// Hidden で非表示、Order で順序を制御し、タブの載せ替え後は Refresh() で反映する。
/// TabButtonStrip.Of で Bind 済みの strip を引ける。
/// </summary>
public sealed class TabButtonStrip : ToolStrip
{
    /// <summary>
    /// Keys are held weakly, so registering a strip does not keep a discarded TabControl alive, and
    /// the entry goes away with its key.
    /// </summary>
    private static readonly ConditionalWeakTable<TabControl, TabButtonStrip> Strips = new();
    /// <summary>
    /// Returns null when no strip has been bound or refreshed onto this control.
    /// </summary>
    public static TabButtonStrip Of(TabControl pages) => Strips.TryGetValue(pages, out var s) ? s : null;
    public bool IsBound => _pages != null;

    /// <summary>
    /// ボタンの右クリック。押されたボタンのタブのインデックスを渡す。
    /// </summary>
    public event EventHandler<int> ItemRightClicked;

    /// <summary>
    /// These sizes are pixels at 96 DPI; Scaled converts them for the current DeviceDpi.
    /// </summary>
    private const int AccentHeight = 3;
    private const int PadX = 10;
    private const int PadY = 4;

    private TabControl _pages;
    private Func<TabPage, Color[]> _accentsOf;
    private Font _bold;

    /// <summary>
    /// 非表示にするタブのページを判定する。
    /// </summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Func<TabPage, bool> Hidden { get; set; }

    /// <summary>
    /// ボタンの並び順。同順位のときはタブのインデックス順。
    /// </summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Comparison<TabPage> Order { get; set; }

    public TabButtonStrip()
    {
        LayoutStyle = ToolStripLayoutStyle.Flow;
        GripStyle = ToolStripGripStyle.Hidden;
        CanOverflow = false;
        AutoSize = true;
        BackColor = SystemColors.Control;
        Padding = new Padding(2, 2, 2, 0);
        Renderer = new TabRenderer(this);
    }

    /// <summary>
    /// Created lazily from the current Font and cached; OnFontChanged discards it so that it
    /// follows font changes.
    /// </summary>
    internal Font BoldFont => _bold ??= new Font(Font, FontStyle.Bold);

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        _bold?.Dispose();
        _bold = null;
        // Button sizes were measured with the old bold font, so a strip that is already bound
        // rebuilds its buttons.
        if (_pages != null) Rebuild();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bold?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// TabControl に対応づける。accentsOf は各ボタン上端の色帯を TabPage ごとに返す。
    /// </summary>
    public void Bind(TabControl pages, Func<TabPage, Color[]> accentsOf = null)
    {
        _pages = pages ?? throw new ArgumentNullException(nameof(pages));
        // AddOrUpdate replaces any strip registered earlier for the same control, so Of returns
        // the one bound last.
        Strips.AddOrUpdate(_pages, this);
        _accentsOf = accentsOf;
        _pages.SelectedIndexChanged += Pages_SelectedIndexChanged;
        _pages.HandleCreated += Pages_HandleCreated;
        Rebuild();
    }

    private void Pages_SelectedIndexChanged(object sender, EventArgs e) => UpdateChecked();

    /// <summary>
    /// Posted with BeginInvoke so that UpdateChecked runs after the handle-creation handling has
    /// returned, rather than during it.
    /// </summary>
    private void Pages_HandleCreated(object sender, EventArgs e) => _pages.BeginInvoke(new Action(UpdateChecked));

    /// <summary>
    /// Example: at 144 DPI, PadX 10 becomes Math.Round(10 * 144 / 96.0) = 15.
    /// </summary>
    private int Scaled(int px96) => (int)Math.Round(px96 * DeviceDpi / 96.0);

    /// <summary>
    /// TabControl のページを挿入・差し替えした後に呼ぶと、ボタン一覧を組み直す。
    /// </summary>
    public void Refresh(TabControl pages = null)
    {
        // Without an argument, only the buttons are rebuilt; with one, the strip is attached to
        // that control first, whether it is the same control or a new one.
        if (pages != null)
        {
            if (pages != _pages)
            {
                // When switching controls, the old control is unhooked, and its registry entry is
                // dropped only if it still maps to this strip, so a later binding by another strip
                // stays intact.
                if (_pages != null)
                {
                    _pages.SelectedIndexChanged -= Pages_SelectedIndexChanged;
                    _pages.HandleCreated -= Pages_HandleCreated;
                    if (Strips.TryGetValue(_pages, out var old) && old == this) Strips.Remove(_pages);
                }
                pages.SelectedIndexChanged += Pages_SelectedIndexChanged;
                pages.HandleCreated += Pages_HandleCreated;
            }
            _pages = pages;
            Strips.AddOrUpdate(_pages, this);
        }
        Rebuild();
    }

    /// <summary>
    /// 選択タブを並び順（表示されているボタン）の上でずらす。
    /// </summary>
    public bool SelectNext(int step)
    {
        // Works on the buttons in display order, so hidden pages are skipped and Order decides
        // which tab counts as next.
        var buttons = Items.OfType<TabButton>().ToList();
        if (_pages == null || buttons.Count == 0) return false;
        var current = buttons.FindIndex(b => b.Index == _pages.SelectedIndex);
        // The double modulo keeps negative steps in range: with 4 buttons, current 0 and step -1,
        // ((0 - 1) % 4 + 4) % 4 = 3, the last button. If the selected page has no button, a
        // forward step goes to the first button and a backward step to the last.
        int idx = current < 0 ? (step > 0 ? 0 : buttons.Count - 1) : ((current + step) % buttons.Count + buttons.Count) % buttons.Count;
        _pages.SelectedIndex = buttons[idx].Index;
        return true;
    }

    private void Rebuild()
    {
        // Every call drops all buttons and creates new ones, so a button's only state is its Index
        // and Accents.
        Items.Clear();
        if (_pages == null) return;
        // All buttons share one height, taken from a sample with tall and descending letters in
        // the bold font, plus vertical padding.
        var height = TextRenderer.MeasureText("Wg", BoldFont).Height + Scaled(PadY) * 2;
        var order = Enumerable.Range(0, _pages.TabCount).ToList();
        // Sorts the page indexes, and when Order returns 0 the indexes themselves are compared, so
        // ties keep TabControl order. Example: if Order puts page 1 first and ties pages 0 and 2,
        // the result is 1, 0, 2.
        if (Order != null) order.Sort((a, b) => Order(_pages.TabPages[a], _pages.TabPages[b]) is var c and not 0 ? c : a.CompareTo(b));
        foreach (var index in order)
        {
            // A hidden page gets no button but keeps its TabPages index, so the Index values on
            // the buttons can have gaps.
            if (Hidden?.Invoke(_pages.TabPages[index]) == true) continue;
            var text = _pages.TabPages[index].Text;
            // Width is measured in bold so that the text still fits when the button is selected
            // and drawn bold.
            var width = TextRenderer.MeasureText(text, BoldFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width + Scaled(PadX) * 2;
            var button = new TabButton(text)
            {
                Index = index,
                Accents = AccentsFor(_pages.TabPages[index]),
                AutoSize = false,
                Size = new Size(width, height),
                Margin = new Padding(0, 0, 2, 2),
                Padding = Padding.Empty,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ImageScaling = ToolStripItemImageScaling.None,
            };
            button.Click += Button_Click;
            button.MouseUp += Button_MouseUp;
            Items.Add(button);
        }
        // The new buttons start unchecked, so the selected page's button is marked again here.
        UpdateChecked();
    }

    /// <summary>
    /// A null callback or a null result gives an empty array, which PaintAccents skips.
    /// </summary>
    private Color[] AccentsFor(TabPage page) => _accentsOf?.Invoke(page) ?? [];

    private void Button_Click(object sender, EventArgs e)
    {
        // Index is the TabPages index, not the button's position in the strip.
        if (sender is TabButton b) _pages.SelectedIndex = b.Index;
    }

    private void Button_MouseUp(object sender, MouseEventArgs e)
    {
        // Raised only on a right-button mouse-up; handlers receive the page index.
        if (e.Button == MouseButtons.Right && sender is TabButton b)
            ItemRightClicked?.Invoke(this, b.Index);
    }

    private void UpdateChecked()
    {
        // Exactly one button ends up checked when the selected page is visible; none is checked
        // when that page is hidden or SelectedIndex is -1.
        foreach (ToolStripItem item in Items)
            if (item is TabButton button) button.Checked = button.Index == _pages.SelectedIndex;
    }

    private sealed class TabButton(string text) : ToolStripButton(text)
    {
        /// <summary>
        /// Index into the bound control's TabPages.
        /// </summary>
        public int Index;
        public Color[] Accents = [];
    }

    /// <summary>
    /// 標準の描画を置き換える。
    /// </summary>
    private sealed class TabRenderer(TabButtonStrip owner) : ToolStripSystemRenderer
    {
        /// <summary>
        /// A plain fill replaces the system-themed background.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(SystemColors.Control);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        /// <summary>
        /// Only one line, along the bottom edge under the buttons, is drawn as the border.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(SystemColors.ControlDark);
            var y = e.ToolStrip.Height - 1;
            e.Graphics.DrawLine(pen, 0, y, e.ToolStrip.Width, y);
        }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            var button = e.Item as ToolStripButton;
            // A checked button, which belongs to the selected page, gets the Window colour; a
            // hovered one gets a lighter colour; all others get the plain control colour.
            var selected = button is { Checked: true };
            var hot = e.Item.Selected && !selected;
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            using (var brush = new SolidBrush(selected ? SystemColors.Window : hot ? SystemColors.ControlLightLight : SystemColors.Control))
                e.Graphics.FillRectangle(brush, bounds);
            using (var pen = new Pen(SystemColors.ControlDark))
                e.Graphics.DrawRectangle(pen, bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
            PaintAccents(e.Graphics, bounds, (button as TabButton)?.Accents);
        }

        private void PaintAccents(Graphics g, Rectangle r, Color[] colors)
        {
            if (colors == null || colors.Length == 0) return;
            // The bar height scales with DPI like the other sizes.
            var barHeight = owner.Scaled(AccentHeight);
            var x = r.Left + 1;
            // Splits the inner width, one pixel inside each border, evenly, and the last segment
            // takes the remainder. Example: width 52 with 3 colours gives segment 16, so bars are
            // drawn at x 1, 17 and 33 with widths 16, 16 and 52 - 1 - 33 = 18.
            var segment = (r.Width - 2) / colors.Length;
            for (var i = 0; i < colors.Length; i++)
            {
                var width = i == colors.Length - 1 ? r.Right - 1 - x : segment;
                using var brush = new SolidBrush(colors[i]);
                g.FillRectangle(brush, x, r.Top + 1, width, barHeight);
                x += width;
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var selected = e.Item is ToolStripButton { Checked: true };
            // Selected text is bold, which matches the width that Rebuild reserved.
            e.TextFont = selected ? owner.BoldFont : owner.Font;
            e.TextColor = selected ? SystemColors.WindowText : SystemColors.ControlText;
            base.OnRenderItemText(e);
        }
    }
}

/// <summary>
/// タブのキー操作。Ctrl+PageDown/PageUp で、フォーカスのある Bind 済み TabButtonStrip
/// （またはその TabControl）の表示順の次／前のタブへ移る。
/// </summary>
public sealed class TabShortcut : IMessageFilter
{
    /// <summary>
    /// Adds one filter to the calling thread's message loop, so every message there passes through
    /// PreFilterMessage.
    /// </summary>
    public static void Install() => Application.AddMessageFilter(new TabShortcut());

    /// <summary>
    /// フォーカスのあるコントロールを起点に、step だけタブを送る。
    /// </summary>
    internal static bool PressForShot(int step)
    {
        // Uses the same routing as the key handler, but for a step given by the caller instead of
        // a key.
        var focused = Control.FromChildHandle(GetFocus());
        return focused != null && Switch(focused, step);
    }

    [DllImport("user32.dll")]
    private static extern nint GetFocus();

    private const int WmKeyDown = 0x0100;

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WmKeyDown) return false;
        // Requires an exact match of Ctrl alone; if Shift or Alt is also held, the key is passed
        // on.
        if (Control.ModifierKeys != Keys.Control) return false;
        // The low 16 bits of WParam hold the virtual-key code.
        var key = (Keys)((int)m.WParam & 0xFFFF);
        var step = key == Keys.PageDown ? 1 : key == Keys.PageUp ? -1 : 0;
        if (step == 0) return false;

        var focused = Control.FromChildHandle(GetFocus());
        // Returning true consumes the key so the focused control never receives it; returning
        // false lets it through unchanged.
        return focused != null && Switch(focused, step);
    }

    private static bool Switch(Control focused, int step)
    {
        // Walks up from the focused control toward the form without including it, and the nearest
        // strip or TabControl ancestor settles the result. A TabControl with no bound strip
        // returns false here, so the key is passed on to it.
        for (var c = focused; c != null && c is not Form; c = c.Parent)
        {
            if (c is TabButtonStrip strip) return strip.SelectNext(step);
            if (c is TabControl tc) return TabButtonStrip.Of(tc) is { } strip2 && strip2.SelectNext(step);
        }

        // フォーカスがタブの外にあるときは、フォーム内で見えている Bind 済み strip、
        // なければ strip のない TabControl を送る
        var form = focused.FindForm();
        if (form == null) return false;
        // Controls are taken in depth-first order and filtered by Visible, so the first visible
        // match in the control tree wins.
        var all = Descendants(form).Where(c => c.Visible).ToList();
        if (all.OfType<TabButtonStrip>().FirstOrDefault(s => s.IsBound) is { } bound)
            return bound.SelectNext(step);
        // This fallback is used only when the form has no visible bound strip, and it cycles by
        // raw index. Example: with 3 tabs at index 0 and step -1, (0 - 1 + 3) % 3 = 2.
        if (all.OfType<TabControl>().FirstOrDefault(t => TabButtonStrip.Of(t) == null && t.TabCount > 0) is { } shortcutFree)
        {
            shortcutFree.SelectedIndex = (shortcutFree.SelectedIndex + step + shortcutFree.TabCount) % shortcutFree.TabCount;
            return true;
        }
        return false;
    }

    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            // A nested form and everything inside it are skipped, matching the upward walk that
            // stops at a Form.
            if (c is Form) continue;
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }
}
