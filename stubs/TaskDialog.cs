// Stand-in: System.Windows.Forms.TaskDialog (.NET 5+) is absent from Mono's Windows Forms.
// A plain Form with the page's heading, text, expandable detail and buttons; only the members the app calls.
namespace System.Windows.Forms;

public enum TaskDialogIcon { None, Information, Warning, Error, Shield }

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public class TaskDialogButton
{
    /// <summary>
    /// Each access makes a new button, and buttons are compared by reference, so a returned button
    /// never equals a later TaskDialogButton.OK. In .NET, standard buttons of the same kind compare
    /// equal.
    /// </summary>
    public static TaskDialogButton OK => new("OK");
    public static TaskDialogButton Cancel => new("キャンセル") { IsCancel = true };

    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public string Text { get; set; }
    public bool Enabled { get; set; }
    public bool AllowCloseDialog { get; set; }
    internal bool IsCancel { get; private set; }
    public event EventHandler? Click;
    internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class TaskDialogExpander(string text)
{
    public string Text { get; set; } = text;
    public string CollapsedButtonText { get; set; } = "詳細";
    public string ExpandedButtonText { get; set; } = "詳細を隠す";
}

public class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// ShowDialog never reads Icon or AllowCancel in this stub, so no icon is drawn and the close
    /// box always works. .NET shows the icon, and when AllowCancel is false and there is no Cancel
    /// button, it blocks closing with Esc or the close box.
    /// </summary>
    public TaskDialogIcon Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = [];
    public TaskDialogButton? DefaultButton { get; set; }
    public TaskDialogExpander? Expander { get; set; }
    public bool AllowCancel { get; set; }
}

public static class TaskDialog
{
    public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        ShowDialog(null, page, startupLocation);

    /// <summary>押されたボタンを返す (閉じるボタン・Esc は Cancel に当たるボタン、無ければ新しい Cancel)。</summary>
    public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        var buttons = page.Buttons.Count > 0 ? page.Buttons : [TaskDialogButton.OK];
        var cancel = buttons.FirstOrDefault(b => b.IsCancel) ?? TaskDialogButton.Cancel;
        TaskDialogButton result = cancel;
        using var form = new Form
        {
            Text = page.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12),
            StartPosition = owner is null || startupLocation == TaskDialogStartupLocation.CenterScreen ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
        };
        var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        if (!string.IsNullOrEmpty(page.Heading))
            flow.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0), Font = new Font(form.Font.FontFamily, form.Font.Size * 1.3f, FontStyle.Bold) });
        if (!string.IsNullOrEmpty(page.Text))
            flow.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0), Margin = new Padding(3, 8, 3, 8) });
        if (page.Expander is { } expander)
        {
            var detail = new TextBox { Text = expander.Text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Size = new System.Drawing.Size(560, 200), Visible = false };
            var toggle = new Button { Text = expander.CollapsedButtonText, AutoSize = true };
            toggle.Click += (_, _) =>
            {
                detail.Visible = !detail.Visible;
                toggle.Text = detail.Visible ? expander.ExpandedButtonText : expander.CollapsedButtonText;
            };
            flow.Controls.Add(toggle);
            flow.Controls.Add(detail);
        }
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right };
        foreach (var b in buttons.AsEnumerable().Reverse())
        {
            var button = new Button { Text = b.Text, Enabled = b.Enabled, AutoSize = true, MinimumSize = new System.Drawing.Size(88, 0) };
            button.Click += (_, _) =>
            {
                b.PerformClick();
                if (!b.AllowCloseDialog) return;
                result = b;
                form.DialogResult = DialogResult.OK;
            };
            row.Controls.Add(button);
            if (b == page.DefaultButton) form.AcceptButton = button;
            if (b == cancel) form.CancelButton = button;
        }
        flow.Controls.Add(row);
        form.Controls.Add(flow);
        form.ShowDialog(owner);
        return form.DialogResult == DialogResult.OK ? result : cancel;
    }
}
