/*
 * Shows a modal dialog for choosing one of the given IPAT accounts and a deposit amount. The
 * caller reads SelectedAccount and Amount after the dialog closes with OK. The OK button sets
 * DialogResult.OK only when IpatDeposit.Validate returns null for the amount; otherwise it shows
 * the message and the dialog stays open.
 */
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Store;
using System.Windows.Forms;

namespace JvMlKeiba.App;

/// <summary>入金の口座と金額を決める小さなダイアログ</summary>
internal sealed class FormIpatDeposit : Form
{
    private const int InitialAmount = 1000;

    private readonly ComboBox _account;
    private readonly NumericUpDown _amount;

    /// <summary>
    /// Null when the account list is empty, because the combo box then has no selected item.
    /// </summary>
    public IpatAccount? SelectedAccount => (_account.SelectedItem as Item)?.Account;
    /// <summary>
    /// The spinner is capped at 10,000,000, so this cast to int cannot overflow.
    /// </summary>
    public int Amount => (int)_amount.Value;

    public FormIpatDeposit(IReadOnlyList<IpatAccount> accounts, IpatAccount? current)
    {
        Text = "入金";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _account = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (IpatAccount a in accounts)
        {
            Item item = new(a);
            _account.Items.Add(item);
            // Accounts are matched by Id. If several accounts share the current Id, the last one
            // added stays selected.
            if (a.Id == current?.Id) _account.SelectedItem = item;
        }
        // Falls back to the first account when there is no current account or it is not in the
        // list. An empty list leaves nothing selected.
        if (_account.SelectedIndex < 0 && _account.Items.Count > 0) _account.SelectedIndex = 0;

        // Increment only steps the arrows by 100, so typed values such as 150 can still reach
        // Validate.
        _amount = new NumericUpDown
        {
            Minimum = 100, Maximum = 10_000_000, Increment = 100,
            Value = InitialAmount, ThousandsSeparator = true, TextAlign = HorizontalAlignment.Right,
        };

        TableLayoutPanel table = new() { AutoSize = true, ColumnCount = 2, Padding = new Padding(LogicalToDeviceUnits(12)) };
        Add("口座", _account);
        Add("金額", _amount, new Label { Text = "円（100円単位）", AutoSize = true, Margin = new Padding(3, 6, 3, 0) });

        Button ok = new() { Text = "入金", AutoSize = true };
        Button cancel = new() { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        // The OK button gets no DialogResult of its own, so a failed validation can keep the
        // dialog open.
        ok.Click += (_, _) =>
        {
            string? err = IpatDeposit.Validate(Amount);
            if (err != null)
            {
                MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
        };
        CancelButton = cancel;
        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right };
        buttons.Controls.AddRange([cancel, ok]);
        // An empty label fills the first column, so the buttons land under the inputs in the
        // second column.
        table.Controls.Add(new Label { AutoSize = true });
        table.Controls.Add(buttons);
        Controls.Add(table);

        _account.Width = LogicalToDeviceUnits(220);
        _amount.Width = LogicalToDeviceUnits(120);
        return;

        // With ColumnCount set to 2, each call fills one row: the caption goes left and the
        // control goes right. When a unit label is given, it is wrapped with the control in a
        // non-wrapping flow row.
        void Add(string caption, Control control, Control? unit = null)
        {
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            if (unit == null) table.Controls.Add(control);
            else
            {
                FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                row.Controls.AddRange([control, unit]);
                table.Controls.Add(row);
            }
        }
    }

    /// <summary>
    /// Wraps an account so the drop-down list shows its Name through ToString.
    /// </summary>
    private sealed record Item(IpatAccount Account)
    {
        public override string ToString() => Account.Name;
    }
}
