namespace JvMlKeiba.Controls;

/// <summary>
/// MDI の親の上端に、開いている子画面を 1 つずつボタンで並べる帯。押すとその子を前に出す。
/// 作ると親の Controls に加わり、子が開く・閉じる・切り替わるたびに並べ直す。子が無ければ隠れる。
/// </summary>
public sealed class MdiWindowBar : ToolStrip
{
    private readonly Form _parent;

    public MdiWindowBar(Form mdiParent)
    {
        _parent = mdiParent;
        Dock = DockStyle.Top;
        GripStyle = ToolStripGripStyle.Hidden;
        CanOverflow = true;
        ShowItemToolTips = true;
        Visible = false;
        mdiParent.MdiChildActivate += (_, _) => Rebuild();
        mdiParent.Controls.Add(this);
    }

    private void Rebuild()
    {
        SuspendLayout();
        Items.Clear();
        var active = _parent.ActiveMdiChild;
        foreach (var child in _parent.MdiChildren.Where(c => !c.IsDisposed && c.Visible))
        {
            var button = new ToolStripButton(child.Text) { Checked = child == active, ToolTipText = child.Text, AutoToolTip = false };
            var target = child;
            button.Click += (_, _) =>
            {
                if (target.WindowState == FormWindowState.Minimized) target.WindowState = FormWindowState.Normal;
                target.Activate();
            };
            child.TextChanged -= OnChildTextChanged;
            child.TextChanged += OnChildTextChanged;
            child.FormClosed -= OnChildClosed;
            child.FormClosed += OnChildClosed;
            Items.Add(button);
        }
        Visible = Items.Count > 0;
        ResumeLayout(true);
    }

    private void OnChildTextChanged(object? sender, EventArgs e) => Rebuild();

    // 閉じた子は MdiChildren から外れてから並べ直す
    private void OnChildClosed(object? sender, FormClosedEventArgs e) => BeginInvoke(new Action(Rebuild));
}
