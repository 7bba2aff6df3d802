/*
 * Modal dialog for editing a memo: a bold label with the horse name sits above a multi-line box
 * about 36 wide characters by 6 lines. Save closes with OK and Cancel or Escape closes with
 * Cancel, after which the caller reads `CommentText`.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 予想メモの編集欄。馬名つきの見出しと大きな欄を出し、保存で Ok を返す。
/// </summary>
public sealed class FormCommentEdit : Form
{
    /// <summary>
    /// `AcceptsReturn` lets Enter insert a new line instead of pressing a button.
    /// </summary>
    private readonly TextBox _text = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, AcceptsReturn = true };

    public string CommentText => _text.Text;

    public FormCommentEdit(string title, string umaName, string current)
    {
        Text = title;
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // 余白は文字の大きさに連ねる。
        var pad = TextRenderer.MeasureText("0", Font).Width;
        _text.Size = new Size(TextRenderer.MeasureText(new string('永', 36), Font).Width,
            Font.Height * 6);
        // A null memo becomes an empty box.
        _text.Text = current ?? "";

        var ok = new Button { Text = "保存", AutoSize = true, DialogResult = DialogResult.OK, Padding = new Padding(pad, 2, pad, 2) };
        var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(pad, 2, pad, 2) };
        AcceptButton = null; // Enter で抜けない。保存はボタンで。
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, WrapContents = false };
        buttons.Controls.AddRange([cancel, ok]);
        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(pad) };
        panel.Controls.Add(new Label { Text = umaName, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, pad / 2) });
        panel.Controls.Add(_text);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        // When shown, the box takes focus with the caret at the end, so typing adds to the
        // existing memo.
        Shown += (_, _) => { _text.Focus(); _text.SelectionStart = _text.TextLength; };
    }
}
