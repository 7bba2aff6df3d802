/*
 * Edits the ordered display rules of one entry-table column, working on the list returned by
 * EntriesDisplayRules.Clone. Every list action (add, add from sample, duplicate, remove, move)
 * changes _rules first and then rebuilds the ListView through FillList. FillList reselects the
 * affected rule, and ShowRule loads it into the text box, color radios and condition editor. Edits
 * flow back through EditRule and the condition editor's Changed event, each of which refreshes
 * only the selected row. The _filling flag blocks those write-backs while controls are being set
 * from code. Accept refuses enabled rules that have no condition, then publishes Result and
 * HideUnmatched.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 出馬表・個人列の「表示」のルールを並び順に評価して編集する（上から判定し、最初に一致したものを採用。
/// 予想ロジックと違い点は積み上げない）。条件の書き方は予想ロジックと同じくそのまま使う。
/// </summary>
internal sealed class FormEntriesDisplayRules : Form
{
	/// <summary>画面確認用に、Shown で見本メニューを開く（既定false）。</summary>
	internal static bool SamplesOnShownForShot { get; set; }
	/// <summary>
	/// True for a column with no original value: unmatched cells are then forced blank, and new
	/// rules start with "●" instead of empty text.
	/// </summary>
	private readonly bool _ruleColumn;
	private readonly List<EntriesDisplayRule> _rules;
	/// <summary>
	/// Preset rules flattened in preset order and paired with their group name; SampleMenu starts a
	/// new section whenever the group name changes between neighbours.
	/// </summary>
	private readonly List<(string Group, EntriesDisplayRule Rule)> _samples;
	private Button? _sampleButton;
	/// <summary>
	/// Assigned only by Accept, and it is the same list instance that was edited here.
	/// </summary>
	public List<EntriesDisplayRule> Result { get; private set; }
	public bool HideUnmatched { get; private set; }
	internal const string ValueSampleText = "元の値";
	/// <summary>
	/// OwnerDraw lets DrawSubItem paint the sample column itself; the header and the other columns
	/// fall back to default drawing.
	/// </summary>
	private readonly ListView _list = new()
	{
		Dock = DockStyle.Fill,
		View = View.Details,
		CheckBoxes = true,
		FullRowSelect = true,
		HideSelection = false,
		MultiSelect = false,
		OwnerDraw = true
	};

	private readonly TextBox _text = new() { Anchor = AnchorStyles.Left };
	private readonly RadioButton[] _colors;
	private readonly ConditionGroupEditor _when = new() { Dock = DockStyle.Fill };
	private readonly Panel _editor = new() { Dock = DockStyle.Fill, Enabled = false };
	private readonly RadioButton _showValue = new() { Text = ValueSampleText, AutoSize = true, Anchor = AnchorStyles.Left };
	private readonly RadioButton _hide = new() { Text = "空", AutoSize = true, Anchor = AnchorStyles.Left };
	/// <summary>
	/// True while FillList or ShowRule set controls from code. Without it, setting _text.Text or a
	/// radio's Checked would fire EditRule, and setting item.Checked would fire ItemChecked,
	/// writing values back into the rules.
	/// </summary>
	private bool _filling;

	public FormEntriesDisplayRules(string columnName, IEnumerable<EntriesDisplayRule> rules,
		bool ruleColumn, bool hideUnmatched, string? presetDir = null)
	{
		_ruleColumn = ruleColumn;
		// Item1 is the preset's group name and Item2 holds its rules; each rule becomes one
		// (group, rule) pair.
		_samples = EntriesUserTabFile.PresetItemsWithRules(presetDir)
			.SelectMany(x => x.Item2.Rules.Select(r => (x.Item1, r))).ToList();
		_rules = EntriesDisplayRules.Clone(rules);

		Text = "表示のルール ― " + columnName;
		FormBorderStyle = FormBorderStyle.Sizable;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		AppIcon.Apply(this);
		// Sizes are given in logical units and scaled to the current DPI.
		Padding = new(LogicalToDeviceUnits(10));
		ClientSize = new(LogicalToDeviceUnits(900), LogicalToDeviceUnits(680));
		MinimumSize = new(LogicalToDeviceUnits(640), LogicalToDeviceUnits(480));

		_list.Columns.Add("", LogicalToDeviceUnits(26));          // チェック。表示のオン/オフだけ（選択とは別）
		_list.Columns.Add("見本", LogicalToDeviceUnits(76), HorizontalAlignment.Center);
		_list.Columns.Add("条件", LogicalToDeviceUnits(700));
		_list.DrawColumnHeader += (_, e) => e.DrawDefault = true;
		_list.DrawSubItem += DrawSubItem;
		_list.SelectedIndexChanged += (_, _) => ShowRule();
		_list.ItemChecked += (_, e) =>
		{
			// Only a user click changes Enabled; the Checked values set while FillList builds
			// items are ignored.
			if (!_filling && e.Item.Tag is EntriesDisplayRule rule) rule.Enabled = e.Item.Checked;
		};

		_text.Width = LogicalToDeviceUnits(100);
		_text.TextChanged += (_, _) => EditRule();
		_colors = EntriesDisplayRules.ColorNames.Select(c => new RadioButton
		{
			Text = c.Name,
			AutoSize = true,
			Tag = c.Color,
			Anchor = AnchorStyles.Left,
		}).ToArray();
		// CheckedChanged fires on both the radio being cleared and the one being set, so only the
		// newly checked one calls EditRule.
		foreach (var color in _colors) color.CheckedChanged += (s, _) => { if (((RadioButton)s!).Checked) EditRule(); };
		_when.Changed += () =>
		{
			// Redraws the selected row's sample and condition text after any change reported by
			// the condition editor.
			if (SelectedItem() is { } item) RowText(item);
		};
		var note = new Label
		{
			Text = "上から順に判定し、最初に一致したルールで表示します（予想ロジックと違い、点は積み上げません）。"
			+ "表示する文字を空にすると、元の値のまま色のみ変更します。条件の無いルールは一致しません",
			AutoSize = true,
			UseMnemonic = false,
			ForeColor = SystemColors.GrayText,
			Dock = DockStyle.Fill,
			MaximumSize = new(LogicalToDeviceUnits(860), 0),
			Margin = new(0, 0, 0, LogicalToDeviceUnits(6)),
		};

		var buttons = new FlowLayoutPanel
		{
			AutoSize = true,
			WrapContents = false,
			Dock = DockStyle.Fill,
			Margin = new(0, LogicalToDeviceUnits(4), 0, 0),
		};
		buttons.Controls.AddRange(
		[
			Button("追加", Add),
			SampleButton(),
			Button("複製", Duplicate),
			Button("削除", Remove),
			Button("上へ", () => MoveRule(-1)),
			Button("下へ", () => MoveRule(1)),
		]);

		var look = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Top };
		look.Controls.Add(InlineLabel("文字"));
		look.Controls.Add(_text);
		look.Controls.Add(InlineLabel("色", 16));
		look.Controls.AddRange(_colors);
		new ToolTip().SetToolTip(_text, "セルに表示する文字（▼・▽・休 など）。空なら元の値のまま色のみ変更します");
		new ToolTip().SetToolTip(look, "色そのものは選択できません（よい: 1位の色・注意: 注意の色）");

		var when = new Label { Text = "条件", AutoSize = true, UseMnemonic = false, Dock = DockStyle.Top, Padding = new(0, LogicalToDeviceUnits(6), 0, LogicalToDeviceUnits(2)) };
		_editor.Controls.Add(_when);
		_editor.Controls.Add(when);
		_editor.Controls.Add(look);
		var detail = new GroupBox { Text = "選択したルール", Dock = DockStyle.Fill, Padding = new(LogicalToDeviceUnits(8)) };
		detail.Controls.Add(_editor);

		// 上段はルールの一覧と操作ボタン、下段は選択したルールの中身
		var table = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 2,
			Margin = Padding.Empty,
		};
		table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		table.RowStyles.Add(new RowStyle());

		table.Controls.Add(_list, 0, 0);
		table.Controls.Add(buttons, 0, 1);
		var split = new SplitContainer
		{
			Dock = DockStyle.Fill,
			Orientation = Orientation.Horizontal,
		};
		split.Panel1.Controls.Add(table);
		split.Panel2.Controls.Add(detail);
		// Sets the splitter once the real height is known, giving the list two fifths of the
		// height with a floor of 120 logical units. For example, a 600-pixel container gives 240.
		Load += (_, _) => split.SplitterDistance = Math.Max(LogicalToDeviceUnits(120), split.Height * 2 / 5);

		// 一致しなかった時の表示
		var unmatched = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
		unmatched.Controls.Add(InlineLabel(""));
		unmatched.Controls.Add(_showValue);
		unmatched.Controls.Add(_hide);
		// A rule column has no original value to show, so "空" is fixed and the choice is disabled.
		if (ruleColumn)
		{
			_hide.Checked = true;
			unmatched.Enabled = false;
			new ToolTip().SetToolTip(unmatched, "ルールの列は元の値が無いため、常に空です");
		}
		else
		{
			(hideUnmatched ? _hide : _showValue).Checked = true;
		}

		var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new(LogicalToDeviceUnits(80), 0) };
		// OK has no DialogResult, so Accept can keep the dialog open when validation fails.
		ok.Click += (_, _) => Accept();
		var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel, MinimumSize = new(LogicalToDeviceUnits(80), 0) };
		var okCancel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
		okCancel.Controls.AddRange([ok, cancel]);
		var bottom = new TableLayoutPanel
		{
			AutoSize = true,
			ColumnCount = 2,
			Dock = DockStyle.Fill,
			Margin = new(0, LogicalToDeviceUnits(8), 0, 0),
		};
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		bottom.ColumnStyles.Add(new ColumnStyle());
		bottom.Controls.Add(unmatched, 0, 0);
		bottom.Controls.Add(okCancel, 1, 0);

		var all = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 3,
		};
		all.RowStyles.Add(new RowStyle());      // 注記は要る分だけ
		all.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		all.RowStyles.Add(new RowStyle());      // OK/キャンセルは要る分だけ

		all.Controls.Add(note, 0, 0);
		all.Controls.Add(split, 0, 1);
		all.Controls.Add(bottom, 0, 2);
		Controls.Add(all);

		AcceptButton = ok;
		CancelButton = cancel;
		// Selects the first rule, or nothing when the list is empty, which leaves the editor
		// disabled.
		FillList(_rules.FirstOrDefault());
		Shown += (_, _) =>
		{
			// One-shot: the flag is cleared so only the next dialog shown opens the menu.
			if (!SamplesOnShownForShot) return;
			SamplesOnShownForShot = false;
			// レイアウトが済んでから開く
			BeginInvoke(ShowSampleMenu);
		};

		// Local helper that makes an auto-sized button of at least 72 logical units, bound to the
		// given action.
		Button Button(string text, Action click)
		{
			var b = new Button { Text = text, AutoSize = true, MinimumSize = new(LogicalToDeviceUnits(72), 0) };
			b.Click += (_, _) => click();
			return b;
		}
	}

	private ListViewItem? SelectedItem() => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;
	private EntriesDisplayRule? SelectedRule() => SelectedItem()?.Tag as EntriesDisplayRule;

	/// <summary>
	/// Rebuilds every row from _rules and selects the row whose Tag is the same instance as select.
	/// A null select, or one that is not found, leaves nothing selected.
	/// </summary>
	private void FillList(EntriesDisplayRule? select)
	{
		_filling = true;
		try
		{
			_list.BeginUpdate();
			_list.Items.Clear();
			foreach (var rule in _rules)
			{
				var item = new ListViewItem(["", "", ""]) { Tag = rule, Checked = rule.Enabled };
				RowText(item);
				_list.Items.Add(item);
			}
			_list.EndUpdate();
			var match = _list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag == select);
			if (match is not null) match.Selected = true;
		}
		finally { _filling = false; }
		// Called after _filling is reset; ShowRule sets the flag again for its own control
		// updates.
		ShowRule();
	}

	// 「見本」列は書かれた文字を色つきで見本として描く（条件は実際に当てない）
	private static void RowText(ListViewItem item)
	{
		var rule = (EntriesDisplayRule)item.Tag!;
		item.SubItems[1].Text = SampleText(rule);
		item.SubItems[2].Text = YosouLogicText.Describe(rule.When);
		// Needed because the sample column is owner-drawn and would not repaint from a text change
		// alone.
		item.ListView?.Invalidate(item.Bounds);
	}

	/// <summary>見本として見せる文字。空なら「元の値」と見せる</summary>
	internal static string SampleText(EntriesDisplayRule r) => string.IsNullOrEmpty(r.Text) ? ValueSampleText : r.Text;
	/// <summary>
	/// Longest condition text shown in a sample menu item, ellipsis included.
	/// </summary>
	private const int SampleMenuTextMax = 60;
	internal static CellStyle SampleStyle(EntriesDisplayRule r)
	{
		// Starts from normal window colors so that EntriesDisplayRules.Paint only overrides what
		// the rule's color changes.
		var paint = new CellStyle { Back = SystemColors.Window, Text = SystemColors.WindowText };
		EntriesDisplayRules.Paint(ref paint, r.Color);
		return paint;
	}

	private static void DrawSample(Graphics g, Rectangle box, Font font, EntriesDisplayRule r)
	{
		var paint = SampleStyle(r);
		using (var back = new SolidBrush(paint.Back)) g.FillRectangle(back, box);
		// Width and height are reduced by one so the right and bottom edges of the border fall
		// inside the box.
		g.DrawRectangle(SystemPens.ControlDark, box.X, box.Y, box.Width - 1, box.Height - 1);
		// 空の文字は見本だけ文字を足すので、灰色で書き分ける
		var fore = string.IsNullOrEmpty(r.Text) ? SystemColors.GrayText : paint.Text;
		TextRenderer.DrawText(g, SampleText(r), font, box, fore,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
			| TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
	}

	// 見本列だけ自前で描き、ほかの列は既定の描画に任せる
	private void DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
	{
		if (e.ColumnIndex != 1 || e.Item?.Tag is not EntriesDisplayRule r) { e.DrawDefault = true; return; }
		e.Graphics.FillRectangle(e.Item.Selected ? SystemBrushes.Highlight : SystemBrushes.Window, e.Bounds);
		// Fills the whole cell with the row's selection color, then draws the sample inset by 6
		// and 2 logical units.
		DrawSample(e.Graphics, Rectangle.Inflate(e.Bounds, -LogicalToDeviceUnits(6), -LogicalToDeviceUnits(2)), _list.Font, r);
	}

	private Button SampleButton()
	{
		// Disabled when no preset has rules, so the menu cannot open empty from a click.
		_sampleButton = new Button { Text = "見本から追加 ▼", AutoSize = true, MinimumSize = new(LogicalToDeviceUnits(72), 0), Enabled = _samples.Count > 0 };
		_sampleButton.Click += (_, _) => ShowSampleMenu();
		return _sampleButton;
	}

	private void ShowSampleMenu()
	{
		if (_samples.Count == 0) return;  // 無効なボタンからメニューは出ないが、Shown経由の保険
		var menu = SampleMenu();
		// The menu and its bitmaps are created on every open, so they are handed off to be
		// disposed on close.
		ContextMenuDisposal.DisposeWhenClosed(menu);
		menu.Show(_sampleButton!, new Point(0, _sampleButton!.Height));
	}

	/// <summary>
	/// プリセットの見本メニュー。グループごとに区切り、長い条件は先頭だけ表示して全文はツールチップに出す。
	/// </summary>
	internal ContextMenuStrip SampleMenu()
	{
		// Each menu image is a 44×18 logical-unit preview drawn with the same DrawSample used by
		// the list.
		var size = new Size(LogicalToDeviceUnits(44), LogicalToDeviceUnits(18));
		var menu = new ContextMenuStrip { ImageScalingSize = size, ShowItemToolTips = true };
		string? group = null;
		foreach (var (g, sample) in _samples)
		{
			if (g != group)
			{
				// A separator goes before every group header except the first; the header itself
				// is a disabled item.
				if (group is not null) menu.Items.Add(new ToolStripSeparator());
				menu.Items.Add(new ToolStripMenuItem(g) { Enabled = false });
				group = g;
			}
			var text = YosouLogicText.Describe(sample.When);
			var long_ = text.Length > SampleMenuTextMax;
			// 見本の画像を描く
			var image = new Bitmap(size.Width, size.Height);
			using (var g_ = Graphics.FromImage(image))
				DrawSample(g_, new Rectangle(Point.Empty, size), _list.Font, sample);
			var picked = sample;
			// With a limit of 60, a 75-character description shows its first 59 characters plus
			// "…", making 60, and the full text goes into the tooltip.
			var item = new ToolStripMenuItem(long_ ? text[..(SampleMenuTextMax - 1)] + "…" : text, image,
				(_, _) => AddSample(picked))
			{
				ToolTipText = long_ ? text : null,
				Tag = sample,
			};
			// Each bitmap lives as long as its menu item.
			item.Disposed += (_, _) => image.Dispose();
			menu.Items.Add(item);
		}
		return menu;
	}

	/// <summary>見本を複製して選択行の次に足す 見本は手本（何度でも使える）</summary>
	internal void AddSample(EntriesDisplayRule sample)
	{
		// Cloned so the preset stays unchanged and can be added again; the copy is always enabled,
		// whatever the preset's flag.
		var rule = EntriesDisplayRules.Clone([sample])[0];
		rule.Enabled = true;
		int pos;
		// The new rule goes just below the selected rule, or at the end when nothing is selected.
		if (SelectedRule() is { } selected) pos = _rules.IndexOf(selected) + 1;
		else pos = _rules.Count;
		_rules.Insert(pos, rule);
		FillList(rule);
	}

	private void Add()
	{
		// A new rule has no condition, so Accept rejects it while it is enabled until a condition
		// is added.
		var rule = new EntriesDisplayRule { Text = _ruleColumn ? "●" : "", Color = EntriesRuleColor.Warning };
		int pos;
		if (SelectedRule() is { } selected) pos = _rules.IndexOf(selected) + 1;
		else pos = _rules.Count;
		_rules.Insert(pos, rule);
		FillList(rule);
	}

	private void Duplicate()
	{
		if (SelectedRule() is not { } selected) return;
		var copy = EntriesDisplayRules.Clone([selected])[0];
		_rules.Insert(_rules.IndexOf(selected) + 1, copy);
		FillList(copy);
	}

	private void Remove()
	{
		if (SelectedRule() is not { } selected) return;
		var at = _rules.IndexOf(selected);
		_rules.RemoveAt(at);
		// Selects the rule that moved into the removed slot, or the new last rule. For example,
		// removing index 2 of 3 selects index 1.
		FillList(_rules.Count == 0 ? null : _rules[Math.Min(at, _rules.Count - 1)]);
	}

	private void MoveRule(int step)
	{
		if (SelectedRule() is not { } selected) return;
		var at = _rules.IndexOf(selected);
		var to = at + step;
		// Moving past either end does nothing.
		if (to < 0 || to >= _rules.Count) return;
		_rules.RemoveAt(at);
		_rules.Insert(to, selected);
		FillList(selected);
	}

	private void ShowRule()
	{
		_filling = true;
		try
		{
			var rule = SelectedRule();
			var has = rule is not null;
			_editor.Enabled = has;
			_text.Text = rule?.Text ?? "";
			// With no rule selected, every color radio is cleared.
			foreach (var color in _colors) color.Checked = rule is not null && (EntriesRuleColor)color.Tag! == rule.Color;
			// Without a selected rule the editor gets a fresh empty group, which is not stored
			// anywhere.
			_when.SetGroup(rule?.When ?? new(), LogicItemKind.Uma);
		}
		finally { _filling = false; }
	}

	private void EditRule()
	{
		if (_filling || SelectedItem() is not { } item || item.Tag is not EntriesDisplayRule rule) return;
		// Trimming makes whitespace-only text empty, which keeps the original value and changes
		// only the color.
		rule.Text = _text.Text.Trim();
		// When no radio is checked, the rule keeps its current color.
		if (_colors.FirstOrDefault(c => c.Checked) is { } color) rule.Color = (EntriesRuleColor)color.Tag!;
		RowText(item);
	}

	private void Accept()
	{
		// 条件の無いルールは一致しないので、有効なものは先に直してもらう
		var broken = _rules.FindIndex(r => r.Enabled && (r.When is null || r.When.IsEmpty));
		if (broken >= 0)
		{
			// The index is shown 1-based, matching the row's position in the list.
			UiPrompt.Warn(this, $"{broken + 1}つ目のルールに条件を追加してください（条件の無いルールは一致しません）。", Text);
			return;
		}
		Result = _rules;
		// Always false for a rule column, whatever radio is checked.
		HideUnmatched = !_ruleColumn && _hide.Checked;
		DialogResult = DialogResult.OK;
	}

	// --- 画面確認用の口 ---
	internal ListView ListForTest => _list;
	internal TextBox TextBoxForTest => _text;
	internal List<EntriesDisplayRule> RulesForTest => _rules;

	/// <summary>確認用：一覧の最初の行を選択する</summary>
	internal void SelectFirstForShot()
	{
		// Selecting fires SelectedIndexChanged, which loads that rule into the editor.
		if (_list.Items.Count > 0) _list.Items[0].Selected = true;
	}

	/// <summary>
	/// The left margin is given in logical units; a label with empty text serves only as spacing.
	/// </summary>
	private Label InlineLabel(string text, int left = 0) => new()
	{
		Text = text,
		AutoSize = true,
		UseMnemonic = false,
		Anchor = AnchorStyles.Left,
		Margin = new(LogicalToDeviceUnits(left), LogicalToDeviceUnits(4), LogicalToDeviceUnits(6), 0),
	};
}
