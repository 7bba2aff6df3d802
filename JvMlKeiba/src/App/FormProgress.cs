/*
 * A modeless progress dialog that callers get only through Open, which sets it up, shows it over
 * the owner, centers it and paints it at once. Callers then update it with SetCaption and the two
 * Report overloads. Each of these does nothing once the form is disposed, and each calls Refresh
 * so that changes are painted at once. Pressing the cancel button sets Cancelled and then runs the
 * callback given to Open.
 */
namespace JvMlKeiba.App;

public partial class FormProgress : Form
{
    private Action _onCancel;

    private FormProgress()
    {
        InitializeComponent();
        AppIcon.Apply(this);
    }

    public bool Cancelled { get; private set; }

    // 中止ボタンは onCancel を渡したときだけ出す。
    public static FormProgress Open(Form owner, string title, string caption, Action onCancel)
    {
        // Manual replaces the designer's CenterParent, because CenterOn sets the position itself
        // after Show.
        var form = new FormProgress
        {
            Text = title,
            StartPosition = FormStartPosition.Manual,
            _onCancel = onCancel,
        };
        form.lblCaption.Text = caption;
        form.btnCancel.Visible = onCancel != null;
        form.SetMarquee();
        form.Show(owner);
        // Runs after Show, so it centers the form using its size at that point.
        form.CenterOn(owner);
        form.Refresh();
        return form;
    }

    private void CenterOn(Form parent)
    {
        // A minimized owner's bounds cannot be used for centering, so the primary screen's working
        // area is used instead, as it is when there is no owner.
        var area = parent != null && parent.WindowState != FormWindowState.Minimized
            ? parent.Bounds
            : Screen.PrimaryScreen.WorkingArea;
        // Example: an owner at (100,100) sized 800x600 and a 440x150 form give a location of
        // (280,325).
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
    }

    public void SetCaption(string caption)
    {
        if (IsDisposed) return;
        lblCaption.Text = caption;
        SetMarquee();
        Refresh();
    }

    public void Report(string detail)
    {
        if (IsDisposed || detail == null) return;
        lblDetail.Text = detail;
        Refresh();
    }

    // total が 0 以下なら件数が決まらないので帯を流す。
    public void Report(int done, int total)
    {
        if (IsDisposed) return;
        if (total > 0)
        {
            bar.Style = ProgressBarStyle.Continuous;
            bar.Maximum = total;
            // Keeps Value within 0..Maximum, so done=12 with total=10 shows a full bar instead of
            // throwing.
            bar.Value = Math.Clamp(done, 0, total);
        }
        else
        {
            SetMarquee();
        }
        Refresh();
    }

    private void SetMarquee()
    {
        // Returns early when the bar is already a marquee, so repeated calls leave it unchanged.
        if (bar.Style == ProgressBarStyle.Marquee) return;
        bar.Style = ProgressBarStyle.Marquee;
        bar.MarqueeAnimationSpeed = 30;
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
        Cancelled = true;
        btnCancel.Enabled = false;
        lblDetail.Text = "中止しています…";
        Refresh();
        // Cancelled and the disabled button are set first, so the callback sees the form already
        // in its cancelling state.
        _onCancel?.Invoke();
    }
}
