/*
 * Shows the saved search conditions of one kind and lets the user rename, delete and reorder them.
 * The list box shows a filtered view of the shared list in AppConfig, and each edit changes that
 * shared list in place. After each edit the configuration is saved at once, and the list box is
 * rebuilt with the selection kept near where it was. The caller's describe callback supplies the
 * detail line shown under the list for the selected condition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>保存した検索条件の管理: 一覧・名前の変更・削除・上下移動。</summary>
internal sealed class FormSavedConditions : Form
{
    /// <summary>
    /// Only conditions of this kind are listed, moved or checked for duplicate names; conditions of
    /// other kinds stay in the shared list untouched.
    /// </summary>
    private readonly string _kind;
    private readonly Func<SavedSearchCondition, string> _describe;
    private readonly ListBox _list;
    private readonly Label _detail;

    public FormSavedConditions(string kind, Func<SavedSearchCondition, string> describe)
    {
        _kind = kind;
        _describe = describe;
        Text = "保存した条件の管理";
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Padding = new Padding(10);
        ClientSize = new Size(LogicalToDeviceUnits(560), LogicalToDeviceUnits(300));

        _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        _detail = new Label
        {
            Dock = DockStyle.Bottom, AutoSize = true, ForeColor = SystemColors.GrayText,
            UseMnemonic = false, Padding = new Padding(0, 6, 0, 0),
            MaximumSize = new Size(LogicalToDeviceUnits(540), 0),
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, AutoSize = true,
            Padding = new Padding(8, 0, 0, 0), WrapContents = false,
        };
        buttons.Controls.AddRange([
            Make("名前の変更...", Rename),
            Make("削除", Delete),
            Make("上へ", () => MoveSelected(-1)),
            Make("下へ", () => MoveSelected(1)),
        ]);
        var ok = new Button { Text = "閉じる", AutoSize = true, DialogResult = DialogResult.OK };
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Padding = new Padding(0, 8, 0, 0),
        };
        bottom.Controls.Add(ok);
        // One button serves as both Accept and Cancel, so Enter and Esc both close the dialog with
        // OK.
        CancelButton = AcceptButton = ok;
        // The fill-docked list is added first, so the right and bottom panels dock before it and
        // it takes the space that is left.
        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(_detail);
        Controls.Add(bottom);

        _list.SelectedIndexChanged += (_, _) => _detail.Text = Selected is { } c ? _describe(c) : "";
        _list.DoubleClick += (_, _) => Rename();
        // Runs after the SelectedIndexChanged handler is attached, so the first selection also
        // fills the detail line.
        Fill();

        Button Make(string text, Action click)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, 6),
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
            };
            b.Click += (_, _) => click();
            return b;
        }
    }

    /// <summary>
    /// This is the live shared list, not a copy, so changes here are changes to the configuration
    /// itself.
    /// </summary>
    private List<SavedSearchCondition> All => AppConfig.Instance.SavedSearchConditions;

    private SavedSearchCondition? Selected =>
        (_list.SelectedItem as Item)?.Condition;

    /// <summary>
    /// Wraps a condition so the list box shows its Name through ToString, while Selected can still
    /// reach the condition.
    /// </summary>
    private sealed record Item(SavedSearchCondition Condition)
    {
        public override string ToString() => Condition.Name;
    }

    /// <summary>
    /// The wanted index is clamped into range: after deleting the last of three items, Fill(2)
    /// finds two items and selects index 1. When the kind has no conditions, the detail line is
    /// cleared instead.
    /// </summary>
    private void Fill(int select = 0)
    {
        _list.Items.Clear();
        foreach (var c in SavedSearchCondition.OfKind(All, _kind))
            _list.Items.Add(new Item(c));
        if (_list.Items.Count > 0)
            _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
        else
            _detail.Text = "";
    }

    private void Rename()
    {
        if (Selected is not { } c) return;
        // The validator rejects a name that another condition of this kind already has, but
        // keeping the current name is allowed; a null result from the prompt leaves everything
        // unchanged.
        var entered = TextPrompt.Show(this, "名前の変更", "名前", c.Name,
            n => n != c.Name && SavedSearchCondition.OfKind(All, _kind).Any(s => s.Name == n)
                ? "同じ名前の条件があります" : null);
        if (entered is null) return;
        c.Name = entered;
        AppConfig.Instance.Save();
        Fill(_list.SelectedIndex);
    }

    private void Delete()
    {
        if (Selected is not { } c) return;
        if (!UiPrompt.Confirm(this, $"条件「{c.Name}」を削除しますか？", "保存した条件の削除")) return;
        // The index is taken before removal, so the same position is selected again and now holds
        // the next condition.
        int i = _list.SelectedIndex;
        All.Remove(c);
        AppConfig.Instance.Save();
        Fill(i);
    }

    private void MoveSelected(int delta)
    {
        if (Selected is not { } c) return;
        // Positions within the kind differ from positions in the shared list. With All = [A(x),
        // B(y), C(x)], kind x gives [A, C]; moving C up swaps All[0] and All[2], which gives [C,
        // B, A], and B does not move.
        var group = SavedSearchCondition.OfKind(All, _kind).ToList();
        int i = group.IndexOf(c);
        int j = i + delta;
        if (i < 0 || j < 0 || j >= group.Count) return;
        // グループ内の並び順に従い、2つを全体リスト内で入れ替える
        int a = All.IndexOf(c), b = All.IndexOf(group[j]);
        (All[a], All[b]) = (All[b], All[a]);
        AppConfig.Instance.Save();
        // Reselects j, so the moved condition stays selected and can be moved again.
        Fill(j);
    }
}
