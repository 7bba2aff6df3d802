/*
 * A modal dialog for editing one check mark: the user picks a pastel color or clears it, types a
 * comment, and closes with OK, Cancel, or Abort for deletion. The chosen color is kept in _color,
 * which the swatch buttons and the clear button set before RefreshSwatches redraws their borders.
 * The caller reads SelectedColor and CommentText after the dialog closes.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>チェックの色（任意）とコメント（任意）を入力するダイアログ。</summary>
internal sealed class FormCheckEdit : Form
{
    private readonly TextBox _comment;
    private readonly FlowLayoutPanel _swatches;
    /// <summary>
    /// Null means no color. After construction, only the swatch clicks and the clear button change
    /// it.
    /// </summary>
    private Color? _color;

    public Color? SelectedColor => _color;
    /// <summary>
    /// Trimmed, so a comment of only whitespace comes back as an empty string.
    /// </summary>
    public string CommentText => _comment.Text.Trim();

    public FormCheckEdit(CheckKind kind, string name, CheckMark? current)
    {
        Text = $"{CheckMark.KindName(kind)}（{name}）";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);
        AppIcon.Apply(this);

        // An existing mark keeps its color, even when that color is null; a new mark starts with
        // the first palette color.
        _color = current != null ? current.Color : KeitoColors.PastelPalette[0];
        int size = LogicalToDeviceUnits(26);
        _swatches = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true,
            MaximumSize = new Size((size + 6) * 8 + 2, 0),
            Margin = new Padding(0, 0, 0, 6)
        };
        foreach (Color c in KeitoColors.PastelPalette) _swatches.Controls.Add(Swatch(c, size));
        Button none = new()
            { Text = "色を削除", AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
        none.Click += (s, e) => { _color = null; RefreshSwatches(); };
        // Runs after the swatches are added, so the starting color's button is drawn with the
        // highlighted border.
        RefreshSwatches();

        _comment = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
            Text = current?.Comment ?? "",
            Width = LogicalToDeviceUnits(360), Height = LogicalToDeviceUnits(100)
        };

        Button ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        Button remove = new() { Text = "削除", AutoSize = true, Enabled = current != null };
        remove.Click += (s, e) =>
        {
            // Asks for confirmation only when the existing mark has a non-blank comment; otherwise
            // Remove closes at once.
            if (!string.IsNullOrWhiteSpace(current?.Comment)
                && MessageBox.Show(this, $"{name}のチェックを削除しますか？（コメントも削除します）",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            // Abort tells the caller to delete the mark; setting DialogResult closes the modal
            // form.
            DialogResult = DialogResult.Abort;
        };
        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        // With RightToLeft flow, the first button added sits rightmost, so the order reads Remove,
        // OK, Cancel from left to right.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        buttons.Controls.Add(remove);
        TableLayoutPanel panel = new() { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        panel.Controls.Add(new Label { Text = "色（設定すると、表の名前のセルの地を塗ります）", AutoSize = true, UseMnemonic = false });
        panel.Controls.Add(_swatches);
        panel.Controls.Add(none);
        panel.Controls.Add(new Label { Text = "コメント（名前のセルにマウスを載せると表示します）", AutoSize = true, UseMnemonic = false });
        panel.Controls.Add(_comment);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private Button Swatch(Color c, int size)
    {
        Button b = new() { Width = size, Height = size, BackColor = c, FlatStyle = FlatStyle.Flat, Tag = c, Margin = new Padding(0, 0, 6, 6) };
        b.AccessibleName = KeitoColors.ToHex(c);
        b.Click += (s, e) => { _color = c; RefreshSwatches(); };
        return b;
    }

    /// <summary>選択中の色を太い枠で囲って示す。</summary>
    private void RefreshSwatches()
    {
        foreach (Button b in _swatches.Controls.OfType<Button>())
        {
            // Compares ARGB values because Color equality also compares names and known-color
            // state. When _color is null, no swatch is shown as selected.
            bool selected = _color is { } sel && b.Tag is Color c && sel.ToArgb() == c.ToArgb();
            b.FlatAppearance.BorderSize = selected ? LogicalToDeviceUnits(3) : 1;
            b.FlatAppearance.BorderColor = selected ? SystemColors.Highlight : SystemColors.ControlDark;
        }
    }
}
