namespace JvMlKeiba.Controls;

/// <summary>
/// ツールバーの平らな描画。地は SystemColors.Control の一色、枠は下端の1本だけ。
/// ボタンは指した・押した・選択中のときだけ地を塗り、細い枠を引く。
/// </summary>
public sealed class FlatToolStripRenderer : ToolStripSystemRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown)
        {
            base.OnRenderToolStripBackground(e);
            return;
        }
        using var brush = new SolidBrush(e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown)
        {
            base.OnRenderToolStripBorder(e);
            return;
        }
        using var pen = new Pen(SystemColors.ControlDark);
        var y = e.ToolStrip.Height - 1;
        e.Graphics.DrawLine(pen, 0, y, e.ToolStrip.Width, y);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        var button = e.Item as ToolStripButton;
        PaintFlat(e.Graphics, e.Item, button is { Checked: true }, e.Item.Pressed);
    }

    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
        => PaintFlat(e.Graphics, e.Item, false, e.Item.Pressed);

    protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item is not ToolStripSplitButton split)
        {
            base.OnRenderSplitButtonBackground(e);
            return;
        }
        PaintFlat(e.Graphics, split, false, split.ButtonPressed || split.DropDownButtonPressed);
        if (split.Selected || split.Pressed)
        {
            using var pen = new Pen(SystemColors.ControlDark);
            var x = split.DropDownButtonBounds.Left;
            e.Graphics.DrawLine(pen, x, 2, x, split.Height - 3);
        }
        DrawArrow(new ToolStripArrowRenderEventArgs(e.Graphics, split, split.DropDownButtonBounds,
            split.Enabled ? SystemColors.ControlText : SystemColors.GrayText, ArrowDirection.Down));
    }

    /// <summary>指した・押した・選択中のボタンの地と枠。何もないときは塗らない。</summary>
    private static void PaintFlat(Graphics g, ToolStripItem item, bool on, bool pressed)
    {
        if (!item.Enabled || !(on || pressed || item.Selected))
            return;
        var bounds = new Rectangle(Point.Empty, item.Size);
        var back = pressed ? SystemColors.ControlDark : on ? SystemColors.ControlLight : SystemColors.ControlLightLight;
        using (var brush = new SolidBrush(back))
            g.FillRectangle(brush, bounds);
        using var pen = new Pen(SystemColors.ControlDark);
        g.DrawRectangle(pen, 0, 0, bounds.Width - 1, bounds.Height - 1);
    }
}
