/*
 * Shows a modal one-line input dialog and returns the trimmed text, or null when it is cancelled.
 * The OK button has no DialogResult, so its Click handler decides whether the dialog closes. An
 * empty value, unless allowed, or a message from validate is shown under the text box and keeps
 * the dialog open.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 1 行入力のダイアログ. 空欄や検証エラーのときは OK を押しても閉じない.
/// </summary>
public static class TextPrompt
{
    /// <returns>入力した文字列（前後の空白を除く）. キャンセルしたときは null</returns>
    public static string? Show(IWin32Window? owner, string title, string caption,
        string initial = "", Func<string, string?>? validate = null,
        bool allowEmpty = false, int width = 320)
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10),
        };
        AppIcon.Apply(form);
        // width is in logical pixels and is converted for the form's DPI.
        var text = new TextBox { Text = initial ?? "", Width = form.LogicalToDeviceUnits(width) };
        var error = new Label { AutoSize = true, ForeColor = IndexColor.Emphasis, UseMnemonic = false };

        var ok = new Button { Text = "OK", AutoSize = true };
        // Cancel, Escape through CancelButton and the title-bar close all end ShowDialog with a
        // result other than OK, which gives null.
        var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        // With RightToLeft flow the first button added is rightmost, so OK appears to the left of
        // Cancel.
        buttons.Controls.Add(ok);

        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        root.Controls.Add(new Label { Text = caption, AutoSize = true, UseMnemonic = false });
        root.Controls.Add(text);
        root.Controls.Add(error);
        root.Controls.Add(buttons);
        form.Controls.Add(root);
        // Enter goes through the same validating Click handler as the OK button.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        string? result = null;
        ok.Click += (_, _) =>
	        {
            var value = text.Text.Trim();
            // validate returns null for a valid value or else the message to show; with allowEmpty
            // it also receives the empty string.
            var message = value == "" && !allowEmpty ? "入力してください" : validate?.Invoke(value);
            if (message is not null)
			{
                error.Text = message;
                return;
			}
            // result is set only for a value that passed, and assigning DialogResult closes the
            // modal form.
            result = value;
            form.DialogResult = DialogResult.OK;
		};
        // Selecting the initial text lets typing replace it.
        form.Shown += (_, _) => { text.SelectAll(); text.Focus(); };

        return form.ShowDialog(owner) == DialogResult.OK ? result : null;
	}
}
