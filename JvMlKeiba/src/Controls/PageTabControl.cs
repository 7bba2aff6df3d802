/*
 * Owner-draws a single row of page tabs, shading each tab by state and marking the selected one
 * with a top highlight strip and bold text, and can hide the tab strip entirely. The mouse
 * handlers track the hovered tab and the selection handler keeps the previous selection. Together
 * they decide which tab rectangles get invalidated, and OnDrawItem repaints a tab from the current
 * hot and selected indexes. When the theme is dark at construction, user painting is switched on,
 * so OnPaint fills the whole control with the surface color and calls OnDrawItem itself for each
 * tab in the clip area. Otherwise the native control paints and raises OnDrawItem.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JvMlKeiba.Domain;

namespace JvMlKeiba.Controls;

/// <summary>
/// 上部に一列で並ぶタブ。選択タブは上端のアクセント線と太字で示す。
/// ・ShowTabs = false のときは TCM_ADJUSTRECT で表示域をクライアント全面にしてタブを隠す。
/// ・ダークではタブ帯全域を面の色で塗ってからタブを描く。
/// </summary>
public sealed class PageTabControl : TabControl
{
    /// <summary>選択タブ上端のアクセント線の高さ(px)。</summary>
    private const int AccentHeight = 3;

    /// <summary>
    /// Tab control message identifiers: TCM_ADJUSTRECT is intercepted in WndProc, and
    /// TCM_SETMINTABWIDTH is sent once the handle exists.
    /// </summary>
    private const int TCM_ADJUSTRECT = 0x1328;
    private const int TCM_FIRST = 0x1300;
    private const int TCM_SETMINTABWIDTH = TCM_FIRST + 49;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>タブを表示するか(既定=表示)。表示しないときは表示域を全面にする。</summary>
    [DefaultValue(true)]
    public bool ShowTabs
    {
        get => _showTabs;
        set
        {
            // Returning on an unchanged value keeps Multiline from being reassigned needlessly.
            if (_showTabs == value)
            {
                return;
            }

            _showTabs = value;
            Multiline = !value;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // While tabs are hidden at run time, TCM_ADJUSTRECT is answered here without base
        // processing. The rectangle passed in is left as the full client area, so the pages cover
        // the tab strip. In the designer the native handling still runs.
        if (m.Msg == TCM_ADJUSTRECT && !ShowTabs && !DesignMode)
        {
            m.Result = (nint)1; // 表示域 = クライアント全面
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// ダーク時のみ、タブ帯全域を面の色で塗ってからタブを描く。
    /// ライト時は標準描画のまま。
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        if (!Theme.IsDark)
        {
            base.OnPaint(e);
            return;
        }

        // The whole client area, tab strip included, is filled with the surface color first, so no
        // native light background shows between or beside the tabs.
        var g = e.Graphics;
        using (var back = new SolidBrush(SystemColors.Control))
        {
            g.FillRectangle(back, ClientRectangle);
        }

        // With tabs hidden only the fill is painted; neither tabs nor the display frame are drawn.
        if (!ShowTabs)
        {
            return;
        }

        using var pen = new Pen(UiColors.DarkChromeLine);
        for (int i = 0; i < TabCount; i++)
        {
            // Tabs outside the clip rectangle are skipped, so a single-tab invalidation from
            // InvalidateTab redraws only that tab.
            var r = GetTabRect(i);
            if (!r.IntersectsWith(e.ClipRectangle))
            {
                continue;
            }

            var state = i == SelectedIndex ? DrawItemState.Selected : DrawItemState.None;
            // Item bounds are inset by one pixel so the border drawn next, around the full tab
            // rectangle, is not painted over.
            OnDrawItem(new DrawItemEventArgs(g, Font, Rectangle.Inflate(r, -1, -1), i, state));

            // タブの枠線
            g.DrawRectangle(pen, r.Left, r.Top, r.Width - 1, r.Height - 1);
        }

        // 表示域の外枠
        var dr = DisplayRectangle;
        // The frame sits one pixel outside DisplayRectangle so it encloses the page area without
        // covering it.
        g.DrawRectangle(pen, dr.Left - 1, dr.Top - 1, dr.Width + 1, dr.Height + 1);
    }

    /// <summary>
    /// _hotIndex is the tab under the mouse, or -1 when there is none; InvalidateTab ignores -1, so
    /// it can be passed unchecked.
    /// </summary>
    private int _hotIndex = -1;
    private bool _showTabs = true;

    public PageTabControl()
    {
        // OwnerDrawFixed routes tab drawing through OnDrawItem; the padding widens each tab around
        // its caption.
        DrawMode = TabDrawMode.OwnerDrawFixed;
        Padding = new Point(12, 4);

        // ダークでは自前で描く(OnPaint でタブ帯を面の色に塗る)
        if (Theme.IsDark)
        {
            // These styles make WinForms call OnPaint instead of letting the native control paint;
            // they are chosen once, from the theme at construction.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Sends TCM_SETMINTABWIDTH with an lParam of zero as the minimum tab width; this is done
        // here because the message needs the native window handle.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) SendMessage(Handle, TCM_SETMINTABWIDTH, nint.Zero, nint.Zero);
    }

    private Font _bold;

    /// <summary>
    /// Bold variant of Font, created on first use and cached until the font changes or the control
    /// is disposed.
    /// </summary>
    private Font BoldFont => _bold ??= new Font(Font, FontStyle.Bold);

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The cached bold font was derived from the old Font, so it is released here and rebuilt
        // lazily from the new one.
        _bold?.Dispose();
        _bold = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bold?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InvalidateTab(int index)
    {
        // Out-of-range indexes are ignored, including the -1 that stands for no hot or previous
        // tab.
        if (index < 0 || index >= TabPages.Count)
        {
            return;
        }

        // Only that tab's rectangle is invalidated; false leaves the child pages unpainted.
        Invalidate(GetTabRect(index), false);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Draw requests for indexes that have no page are ignored.
        if (e.Index < 0 || e.Index >= TabPages.Count)
        {
            return;
        }

        bool selected = SelectedIndex == e.Index;
        // Hover shading is suppressed on the selected tab, which keeps its own background.
        bool hot = _hotIndex == e.Index && !selected;
        var rect = e.Bounds;

        using (var back = new SolidBrush(selected ? SystemColors.Window
            : hot ? SystemColors.ControlLightLight
            : SystemColors.Control))
        {
            e.Graphics.FillRectangle(back, rect);
        }

        // 区切り線(右端)
        using var separator = new Pen(SystemColors.ControlDark);
        // The right-edge separator starts two pixels below the top.
        e.Graphics.DrawLine(separator, rect.Right - 1, rect.Top + 2, rect.Right - 1, rect.Bottom - 1);

        if (selected)
        {
            // タブ上端のアクセント線
            using var accent = new SolidBrush(SystemColors.Highlight);
            e.Graphics.FillRectangle(accent, rect.Left, rect.Top, rect.Width, AccentHeight);
        }

        // The selected caption uses the cached bold font; NoPrefix below shows an ampersand
        // literally instead of as a mnemonic marker.
        var font = selected ? BoldFont : Font;
        TextRenderer.DrawText(
            e.Graphics,
            TabPages[e.Index].Text,
            font,
            rect,
            selected ? SystemColors.WindowText : SystemColors.ControlText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // The first tab rectangle containing the pointer wins; -1 means the pointer is over no
        // tab.
        int hit = -1;
        for (int i = 0; i < TabPages.Count; i++)
        {
            if (GetTabRect(i).Contains(e.Location))
            {
                hit = i;
                break;
            }
        }

        // An unchanged hover state returns early, so moving within one tab causes no repaint.
        if (hit == _hotIndex)
        {
            return;
        }

        int previous = _hotIndex;
        _hotIndex = hit;
        // Both the tab losing and the tab gaining hover are repainted; moving from tab 1 to tab 2
        // invalidates exactly those two rectangles.
        InvalidateTab(previous);
        InvalidateTab(hit);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Nothing was hot, so there is nothing to clear.
        if (_hotIndex < 0)
        {
            return;
        }

        int previous = _hotIndex;
        _hotIndex = -1;
        InvalidateTab(previous);
    }

    private int _lastSelected = -1;

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);

        // 選択だけでなく「離れたとき」にも再描画が必要(アクセント線・下地を消す)
        InvalidateTab(_lastSelected);
        InvalidateTab(SelectedIndex);
        // _lastSelected starts at -1, so the first change repaints only the newly selected tab.
        // The value stored here is the tab to clear on the next change.
        _lastSelected = SelectedIndex;
    }
}
