/*
 * Makes a set of text-only toolbar buttons act as one exclusive choice. Clicking a button selects
 * its index and keeps only that button checked. Changed is raised only when the selection actually
 * moves.
 */
namespace JvMlKeiba.App;

/// <summary>ツールバー上のボタンから 1 つを選ぶ選択肢.</summary>
internal sealed class ToolBarChoice
{
    private readonly ToolStripButton[] _buttons;

    public int SelectedIndex { get; private set; }

    public string SelectedText => _buttons[SelectedIndex].Text!;

    public event Action? Changed;

    public ToolStripItem[] Items => _buttons;

    public ToolBarChoice(int selected, params (string Text, string? ToolTip)[] items)
	{
        _buttons = items.Select((item, i) =>
        {
            var b = new ToolStripButton(item.Text) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            b.ToolTipText = item.ToolTip ?? "";
            // i comes from the index overload of Select, so each button reports its own position.
            b.Click += (_, _) => Select(i);
            return b;
        }).ToArray();
        // Setting the initial selection raises no Changed.
        SelectedIndex = selected;
        Paint();
    }

    public void Select(int index)
	{
        // The buttons are repainted before the equality test, so the check marks are reset even
        // when the same button is clicked again.
        Paint(index);
        if (index == SelectedIndex)
            return;
        SelectedIndex = index;
        Changed?.Invoke();
	}

    private void Paint(int? index = null)
	{
        for (var i = 0; i < _buttons.Length; i++)
            _buttons[i].Checked = i == (index ?? SelectedIndex);
	}
}
