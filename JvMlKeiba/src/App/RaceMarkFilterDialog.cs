/*
 * Shows a modal checklist of race mark filter choices, with the choices in the given set already
 * checked, and returns the chosen keys when OK is pressed. Rows are added in the same order as
 * RaceMarkFilter.Choices, so a row's index is also its index into Choices. The select-all and
 * clear buttons share a local helper that checks or unchecks every row. Cancel or closing the
 * window returns null instead of an empty list, so a caller can tell "cancelled" apart from
 * "nothing chosen".
 */
namespace JvMlKeiba.App;

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using JvMlKeiba.Domain;

/// <summary>レースの「印」フィルター条件を選ぶダイアログ。</summary>
public static class RaceMarkFilterDialog
{
    /// <summary>選択チェック式のフィルター条件ダイアログ。確定すると選んだ印の一覧を返し、キャンセルなら <see langword="null"/>。</summary>
    public static List<string> Show(IWin32Window owner, ISet<string> selected)
    {
        using Form dlg = new()
        {
            Text = "フィルター条件",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10),
        };
        AppIcon.Apply(dlg);
        // The width is given in logical units and scaled to the form's DPI, so the list keeps the
        // same visual size on high-DPI displays.
        CheckedListBox list = new()
        {
            CheckOnClick = true,
            IntegralHeight = true,
            BorderStyle = BorderStyle.FixedSingle,
            Width = dlg.LogicalToDeviceUnits(180),
        };
        foreach (string choice in RaceMarkFilter.Choices)
        {
            // Each row shows the caption, but whether it starts checked is tested with the raw
            // choice key against the caller's set.
            list.Items.Add(RaceMarkFilter.Caption(choice), selected.Contains(choice));
        }
        // 全件を縦スクロールなく一望できる高さ（下に半行分の余白）。
        list.Height = list.ItemHeight * list.Items.Count + list.ItemHeight / 2;
        Button all = new() { Text = "すべて選択", AutoSize = true };
        // SetAll is a local function that captures list, so these buttons only affect this
        // dialog's rows.
        all.Click += (s, e) => SetAll(true);
        Button none = new() { Text = "選択解除", AutoSize = true };
        none.Click += (s, e) => SetAll(false);
        FlowLayoutPanel selectAllRow = new() { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
        selectAllRow.Controls.AddRange([all, none]);

        Button ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        FlowLayoutPanel buttonRow = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
        };
        buttonRow.Controls.Add(cancel);
        buttonRow.Controls.Add(ok);
        TableLayoutPanel panel = new()
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
        };
        panel.Controls.Add(new Label { Text = "表示するレースの印（どれかがあるレース）", AutoSize = true, UseMnemonic = false });
        panel.Controls.Add(list);
        panel.Controls.Add(selectAllRow);
        panel.Controls.Add(buttonRow);
        dlg.Controls.Add(panel);
        // Enter and Esc close the dialog through these buttons, and their DialogResult values
        // become the ShowDialog result.
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        if (dlg.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }
        // Checked row indices are turned back into choice keys by position. If nothing is checked,
        // the result is an empty list, not null.
        return list.CheckedIndices.Cast<int>().Select(i => RaceMarkFilter.Choices[i]).ToList();

        void SetAll(bool value)
        {
            for (int i = 0; i < list.Items.Count; i++)
            {
                // Rows are set one at a time, so any ItemCheck handling would run once per row.
                list.SetItemChecked(i, value);
            }
        }
    }
}
