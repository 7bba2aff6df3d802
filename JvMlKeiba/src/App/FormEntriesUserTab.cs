/*
 * Lets the user edit a user-defined tab by moving entries from a left tree into a right tree of
 * groups and items. The left tree offers lendable groups and columns of the existing tabs, current
 * and past-run features, and rule-column templates. Each right node carries a mutable GroupDraft
 * or ItemDraft in its Tag. ShowProperties copies the selected draft into the settings controls,
 * and the Apply handlers write edits back and refresh the node text. Accept validates the drafts
 * and BuildTab turns them into an EntriesUserTab; export and import reuse BuildTab and FillRight
 * through JSON, and UpdateUsedMarks keeps the left tree's ✓ marks in step with the right tree.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using SysFile = System.IO.File;
using JvMlKeiba.Store;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.App;

/// <summary>
/// 「ユーザー定義タブ」の定義を編集する。
/// 左に「既存のタブ」が持つグループと列、右にこのユーザー定義タブで使うグループと項目を並べる。
/// 右のグループは過去走を表示するグループにでき、項目は列のほかに「1走前」から数えた過去走のセル
/// （＝表示する馬の近走）にもできる。
/// </summary>
sealed class FormEntriesUserTab : Form
{
	/// <summary>
	/// Highest past run that can be chosen. The run list holds "1走前" up to "10走前", and FillRight
	/// drops saved runs outside 1..MaxRuns.
	/// </summary>
	const int MaxRuns = 10;
	/// <summary>
	/// Cap on runs for a past-run group that contains a feature item; MaxRunsOf and ClampRuns apply
	/// it.
	/// </summary>
	const int FeatureRuns = 6;

	/// <summary>ルールで自動に作った列（テンプレート）の、左の「選択できる列・特徴量」での名前。</summary>
	const string RuleColumnText = "ルールの列";
	/// <summary>ルールを自分でゼロから作る、空の列のテンプレートの、左での名前。</summary>
	const string EmptyRuleColumnText = "空のルールの列（ルールを自分で作成）";

	/// <summary>編集対象のタブの ID（編集時だけ持つ）。</summary>
	readonly string? _id;

	/// <summary>
	/// Tabs whose groups and columns can be borrowed. ItemOfCore finds a saved column's tab by
	/// matching Id against this list.
	/// </summary>
	readonly IReadOnlyList<IEntriesColumnLender> _sources;
	/// <summary>
	/// Maps a feature key to a slash-separated group path for the left tree; when it is null, every
	/// feature falls under "（グループ外）".
	/// </summary>
	readonly FeatureGroups? _featureGroups;
	/// <summary>
	/// Rule-column templates built once per form and listed under the rule-column node on every
	/// refill.
	/// </summary>
	readonly List<EntriesUserItem> _ruleTemplates = EntriesUserTabFile.PresetRuleColumns(null);
	readonly TextBox _name;
	readonly CheckBox _scrollFrom;
	readonly CheckBox _leftLine;
	/// <summary>「ここからスクロール」を初期状態で1回だけ付けるか（タブの追加時だけ自動で付ける）。</summary>
	bool _autoScrollFrom;
	readonly TextBox _filter;
	/// <summary>
	/// Debounce timer: each keystroke in the filter box restarts it, so FillLeft runs once, 300 ms
	/// after typing stops.
	/// </summary>
	readonly System.Windows.Forms.Timer _filterTimer = new() { Interval = 300 };
	readonly TreeView _left;
	readonly TreeView _right;
	readonly Label _propertyCaption;
	readonly TextBox _propertyText;
	readonly CheckBox _pastRun;
	readonly ComboBox _digits;
	readonly ComboBox _color;
	readonly TextBox _threshold;
	readonly FlowLayoutPanel _digitsPanel;
	readonly FlowLayoutPanel _featureRow;
	readonly CheckedListBox _runs;
	readonly FlowLayoutPanel _rulesRow;
	readonly Label _rulesCount;
	readonly Label _leftCount;
	readonly FlowLayoutPanel _groupChecks;
	readonly Label _runsNote;
	readonly Label _descriptionTitle, _descriptionText, _descriptionKey;
	/// <summary>
	/// True while ShowProperties writes into the settings controls. The Apply handlers return early
	/// while it is set, so loading a selection never writes back into a draft.
	/// </summary>
	bool _filling;
	/// <summary>
	/// Node marked by Ctrl+X and drawn grey until it is pasted or Esc clears it.
	/// </summary>
	TreeNode? _cut;
	/// <summary>
	/// Insertion line currently drawn on the right tree, in client coordinates; it is kept so only
	/// that strip is repainted when the line moves.
	/// </summary>
	Rectangle _dropLine;

	/// <summary>左の「選択できる列・特徴量」で、すでに右に追加してあるものの後ろに付ける印。</summary>
	const string UsedMark = "　✓";

	/// <summary>左の「ルールの列」に並べるテンプレートの名前。ルールの内容も表示して、どれを選ぶか迷わないようにする。</summary>
	static string RuleTemplateCaption(EntriesUserItem template)
		=> template.Label + "（" + string.Join("・",
			template.Rules.Select(r => r.Text).Where(t => !string.IsNullOrEmpty(t)).Distinct()) + "）";

	/// <summary>OK で閉じたときの編集結果。</summary>
	public EntriesUserTab? Result { get; private set; }

	/// <summary>
	/// Builds the whole layout. With def it loads that tab for editing; without def it starts a new
	/// tab that contains the basic group.
	/// </summary>
	public FormEntriesUserTab(IReadOnlyList<IEntriesColumnLender> sources, FeatureGroups? featureGroups, EntriesUserTab? def)
	{
		// Null while adding. BuildTab then writes an empty Id, and CheckName receives null.
		_id = def?.Id;
		_sources = sources;
		_featureGroups = featureGroups;
		Text = def == null ? "ユーザー定義タブの追加" : "ユーザー定義タブの編集";
		FormBorderStyle = FormBorderStyle.Sizable;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		AppIcon.Apply(this);
		// Sizes go through LogicalToDeviceUnits so the layout scales with the display DPI.
		Padding = new Padding(LogicalToDeviceUnits(10));
		ClientSize = new Size(LogicalToDeviceUnits(1240), LogicalToDeviceUnits(700));
		MinimumSize = new Size(LogicalToDeviceUnits(1000), LogicalToDeviceUnits(500));

		_name = new TextBox { Text = def?.Name ?? "", Width = LogicalToDeviceUnits(240), Anchor = AnchorStyles.Left };
		_scrollFrom = new CheckBox { Text = "このグループの手前まで左に固定する（ここから右をスクロール）", AutoSize = true, Anchor = AnchorStyles.Left };
		_leftLine = new CheckBox { Text = "このグループの左端の線を濃くする", AutoSize = true, Anchor = AnchorStyles.Left };
		_filter = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "名前で絞り込み（日本語名・列の見出し・特徴量の名前）" };
		_left = new TreeView { HideSelection = false, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill };
		_right = new TreeView
		{
			HideSelection = false, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill,
			DrawMode = TreeViewDrawMode.OwnerDrawText, ItemHeight = LogicalToDeviceUnits(20),
		};
		// The right tree draws its own text so items can carry a kind chip and groups a bold
		// title.
		_right.DrawNode += (_, e) => DrawRightNode(e);
		_leftCount = new Label { AutoSize = true, UseMnemonic = false, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText,
			Margin = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(4), 0, 0) };
		_runsNote = new Label { AutoSize = true, UseMnemonic = false, ForeColor = SystemColors.GrayText,
			Margin = new Padding(0, LogicalToDeviceUnits(2), 0, 0) };
		_descriptionTitle = new Label { AutoSize = true, UseMnemonic = false, Dock = DockStyle.Top,
			Font = FontCache.Of(Font, FontStyle.Bold), Padding = new Padding(0, 0, 0, LogicalToDeviceUnits(4)) };
		_descriptionText = new Label { AutoSize = false, UseMnemonic = false, Dock = DockStyle.Fill };
		_descriptionKey = new Label { AutoSize = true, UseMnemonic = false, Dock = DockStyle.Top,
			ForeColor = SystemColors.GrayText, Padding = new Padding(0, 0, 0, LogicalToDeviceUnits(6)) };
		_propertyCaption = new Label { AutoSize = true, UseMnemonic = false, Anchor = AnchorStyles.Left,
			Margin = new Padding(0, LogicalToDeviceUnits(4), LogicalToDeviceUnits(6), 0) };
		_propertyText = new TextBox { Width = LogicalToDeviceUnits(124), Anchor = AnchorStyles.Left };
		_pastRun = new CheckBox { Text = "過去走（回を選択）", AutoSize = true, Anchor = AnchorStyles.Left };
		_runs = new CheckedListBox { CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle,
			Dock = DockStyle.Fill, MultiColumn = true, ColumnWidth = LogicalToDeviceUnits(72) };
		// Initial run list; ShowProperties rebuilds it with 6 or 10 entries to fit the selected
		// group.
		for (var n = 1; n <= MaxRuns; n++) _runs.Items.Add($"{n}走前");
		_digits = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(56), Anchor = AnchorStyles.Left };
		// Index 0 is "自動" (Digits null) and index n+1 means n digits, so index 3 selects 2 digits.
		_digits.Items.Add("自動");
		for (var n = 0; n <= 3; n++) _digits.Items.Add(n.ToString(CultureInfo.InvariantCulture));
		_color = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(160), Anchor = AnchorStyles.Left };
		// The items follow ColorNames order, so a SelectedIndex indexes ColorNames directly in
		// ApplyFeatureStyle.
		foreach (var (_, caption) in EntriesFeatureColumns.ColorNames) _color.Items.Add(caption);
		_threshold = new TextBox { Width = LogicalToDeviceUnits(64), Anchor = AnchorStyles.Left, PlaceholderText = "しきい値" };

		// The left tree is filled before the right so UpdateUsedMarks has leaves to mark.
		FillLeft("");
		if (def != null) FillRight(def);
		else
		{
			// A new tab starts with the basic group. Arming _autoScrollFrom makes the next group
			// inserted after it the scroll boundary.
			AddBasicPreset();
			_autoScrollFrom = true;
		}

		// 入力のたびに絞り込み直すと重いので、入力が止まってから少し待って絞り込む。
		_filter.TextChanged += (_, _) =>
		{
			// Restarting the timer pushes the refill back on every keystroke.
			_filterTimer.Stop();
			_filterTimer.Start();
		};
		_filterTimer.Tick += (_, _) =>
		{
			// Stopped first so one pause in typing triggers only one refill.
			_filterTimer.Stop();
			FillLeft(_filter.Text.Trim());
		};
		// Only leaf rows add on double-click; a double-click on a tab or group row just expands or
		// collapses it.
		_left.NodeMouseDoubleClick += (_, e) => { if (e.Node?.Tag is LeftColumn or LeftFeature or LeftRule) AddSelected(); };
		// Only items, not groups, are removed by double-click.
		_right.NodeMouseDoubleClick += (_, e) => { if (e.Node?.Parent != null) RemoveSelected(); };
		_right.AfterSelect += (_, _) => ShowProperties();
		// Shows a description for feature rows and resets the pane for any other row.
		_left.AfterSelect += (_, e) => ShowDescription(e.Node?.Tag is LeftFeature f ? (f.Feature, f.Label, f.PastRun) : null);
		_right.AllowDrop = true;
		_right.ItemDrag += (_, e) =>
		{
			// The dragged node is selected first so the settings pane follows it. The node itself
			// is the drag data, and RightDragOver rejects nodes from another tree.
			if (e.Item is TreeNode node) { Select(node); _right.DoDragDrop(node, DragDropEffects.Move); }
		};
		_right.DragOver += (_, e) => RightDragOver(e);
		_right.DragLeave += (_, _) => DrawDropLine(Rectangle.Empty);
		_right.DragDrop += (_, e) => RightDragDrop(e);
		_right.KeyDown += (_, e) => RightKeyDown(e);
		_right.NodeMouseClick += (_, e) =>
		{
			if (e.Button != MouseButtons.Right) return;
			// Right-click selects the row first so the menu commands act on it.
			_right.SelectedNode = e.Node;
			ShowRightMenu(e.Location);
		};
		_propertyText.TextChanged += (_, _) => ApplyPropertyText();
		_pastRun.CheckedChanged += (_, _) => ApplyPastRun();
		_scrollFrom.CheckedChanged += (_, _) => ApplyScrollFrom();
		_leftLine.CheckedChanged += (_, _) => ApplyLeftLine();
		_digits.SelectedIndexChanged += (_, _) => ApplyFeatureStyle();
		_color.SelectedIndexChanged += (_, _) => ApplyFeatureStyle();
		_threshold.TextChanged += (_, _) => ApplyFeatureStyle();
		// ItemCheck fires before the checked state changes, so ApplyRuns is posted with
		// BeginInvoke and reads the states after the change.
		_runs.ItemCheck += (_, _) => { if (!_filling) BeginInvoke(ApplyRuns); };

		// Button for the vertical stack beside the trees; it has a minimum width so the stack
		// stays even.
		Button Button(string text, Action click)
		{
			var b = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4)),
				MinimumSize = new Size(LogicalToDeviceUnits(96), 0) };
			b.Click += (_, _) => click();
			return b;
		}

		Label Caption(string text) => new() { Text = text, AutoSize = true, UseMnemonic = false };

		Label RowCaption(string text, int left) => new()
		{
			Text = text, AutoSize = true, UseMnemonic = false, Anchor = AnchorStyles.Left,
			Margin = new Padding(LogicalToDeviceUnits(left), LogicalToDeviceUnits(4), LogicalToDeviceUnits(6), 0),
		};

		// Compact button for the row above the right tree.
		Button Mini(string text, Action click)
		{
			var b = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 0, LogicalToDeviceUnits(4), LogicalToDeviceUnits(4)) };
			b.Click += (_, _) => click();
			return b;
		}

		var nameRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill,
			Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8)) };
		nameRow.Controls.Add(new Label { Text = "タブの名前", AutoSize = true, UseMnemonic = false, Anchor = AnchorStyles.Left,
			Margin = new Padding(0, LogicalToDeviceUnits(4), LogicalToDeviceUnits(6), 0) });
		nameRow.Controls.Add(_name);

		// Caption and text box shared by group names and item headings; ShowProperties changes the
		// caption.
		var propertyRow = Row(_propertyCaption, _propertyText);
		propertyRow.Margin = Padding.Empty;
		_digitsPanel = Row(RowCaption("小数の桁数", 12), _digits);
		_digitsPanel.Margin = Padding.Empty;
		// Colour, threshold and digits appear together, and only for feature items.
		_featureRow = Row(RowCaption("色", 0), _color, _threshold, _digitsPanel);
		_rulesCount = new Label { AutoSize = true, UseMnemonic = false, Anchor = AnchorStyles.Left,
			Margin = new Padding(0, LogicalToDeviceUnits(4), LogicalToDeviceUnits(6), 0) };
		var ruleEdit = new Button { Text = "編集...", AutoSize = true, Anchor = AnchorStyles.Left };
		ruleEdit.Click += (_, _) => EditRules();
		// Rule count with an edit button; ShowProperties shows it only for items outside past-run
		// groups.
		_rulesRow = Row(RowCaption("表示のルール", 0), _rulesCount, ruleEdit);
		new ToolTip().SetToolTip(ruleEdit, "条件に一致した馬のセルの文字と色を変更します（Excel の条件付き書式と同じ形。人気・オッズ・特徴量なども条件に使用できます）");
		new ToolTip().SetToolTip(_digits, "特徴量の小数の桁数（自動: 整数はそのまま、小数は1未満なら3桁・それ以外は2桁）");
		new ToolTip().SetToolTip(_color, "特徴量のセルの色（順位: 出走馬の中の1〜3位を順位の色で。しきい値: 当たった馬を、よいなら1位の色・注意なら注意の色で）");
		_groupChecks = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
			Margin = new Padding(0, LogicalToDeviceUnits(6), 0, 0) };
		// These checkboxes apply to groups, so the panel is hidden while an item is selected.
		_groupChecks.Controls.AddRange([_scrollFrom, _leftLine, _pastRun]);
		// 回の一覧は広げず、決まった大きさで置く。
		_runs.Dock = DockStyle.None;
		// Fixed size so the multi-column list shows the runs without stretching the settings pane.
		_runs.Size = new Size(LogicalToDeviceUnits(380), LogicalToDeviceUnits(64));
		var properties = new FlowLayoutPanel
		{
			AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill,
			Margin = new Padding(0),
		};
		// Settings controls stack top to bottom, and ShowProperties hides the ones that do not
		// apply.
		properties.Controls.AddRange([propertyRow, _featureRow, _rulesRow, _groupChecks, _runs, _runsNote]);

		var descriptionPane = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
			BackColor = SystemColors.Window, Padding = new Padding(LogicalToDeviceUnits(8)),
			Margin = new Padding(0, LogicalToDeviceUnits(10), 0, 0) };
		descriptionPane.Controls.Add(_descriptionText);
		descriptionPane.Controls.Add(_descriptionKey);
		descriptionPane.Controls.Add(_descriptionTitle);

		// The settings take their natural height and the description pane fills the rest.
		var rightColumn = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
			RowCount = 2, Margin = new Padding(LogicalToDeviceUnits(10), 0, 0, 0) };
		rightColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		rightColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		rightColumn.Controls.Add(properties, 0, 0);
		rightColumn.Controls.Add(descriptionPane, 0, 1);

		var leftHeader = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty,
			ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.AutoSize) } };
		leftHeader.Controls.Add(_filter, 0, 0);
		leftHeader.Controls.Add(_leftCount, 1, 0);
		var treeButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = Padding.Empty };
		treeButtons.Controls.AddRange(
		[
			Mini("グループを追加", AddEmptyGroup),
			Mini("上へ", () => MoveSelected(-1)),
			Mini("下へ", () => MoveSelected(1)),
			Mini("削除", RemoveSelected),
		]);
		// Four columns: left tree, add button, right tree, and a fixed-width settings column.
		var tree = new TableLayoutPanel
		{
			Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 3, Margin = Padding.Empty,
			ColumnStyles =
			{
				new ColumnStyle(SizeType.Percent, 50f),
				new ColumnStyle(SizeType.AutoSize),
				new ColumnStyle(SizeType.Percent, 50f),
				// 設定の欄は決まった幅にする。
				new ColumnStyle(SizeType.Absolute, LogicalToDeviceUnits(420)),
			},
			RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100) },
		};
		tree.Controls.Add(Caption("選択できる列・特徴量"), 0, 0);
		tree.Controls.Add(leftHeader, 0, 1);
		tree.Controls.Add(_left, 0, 2);
		tree.Controls.Add(Stack(Button("追加 >", AddSelected)), 1, 2);
		tree.Controls.Add(Caption("このタブのグループと項目（上から順に左へ並べます）"), 2, 0);
		tree.Controls.Add(treeButtons, 2, 1);
		tree.Controls.Add(_right, 2, 2);
		tree.Controls.Add(Caption("選択したものの設定"), 3, 0);
		tree.Controls.Add(rightColumn, 3, 1);
		// Spans two rows so the settings column begins level with the filter row rather than the
		// trees.
		tree.SetRowSpan(rightColumn, 2);

		var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(LogicalToDeviceUnits(80), 0) };
		ok.Click += (_, _) => Accept();
		// Cancel closes through DialogResult and leaves Result null.
		var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel, MinimumSize = new Size(LogicalToDeviceUnits(80), 0) };
		var okRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
			Anchor = AnchorStyles.Right, Margin = Padding.Empty };
		okRow.Controls.AddRange([ok, cancel]);
		var export = new Button { Text = "出力...", AutoSize = true, MinimumSize = new Size(LogicalToDeviceUnits(80), 0) };
		export.Click += (_, _) => ExportToFile();
		var import = new Button { Text = "読み込み...", AutoSize = true, MinimumSize = new Size(LogicalToDeviceUnits(80), 0) };
		import.Click += (_, _) => ImportFromFile();
		var fileRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
		fileRow.Controls.AddRange([export, import]);
		new ToolTip().SetToolTip(export, "いま編集している中身をファイルに保存します（ほかの PC やあとで読み込めます）");
		new ToolTip().SetToolTip(import, "出力したファイルの中身に置き換えます（OK をクリックするまで保存しません）");
		var buttons = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Margin = new Padding(0, LogicalToDeviceUnits(8), 0, 0),
			ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.AutoSize) } };
		buttons.Controls.Add(fileRow, 0, 0);
		buttons.Controls.Add(okRow, 1, 0);

		var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
		root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		root.Controls.Add(nameRow, 0, 0);
		root.Controls.Add(tree, 0, 1);
		root.Controls.Add(buttons, 0, 2);
		Controls.Add(root);
		// Enter triggers OK. The OK button sets no DialogResult, so the form closes only when
		// Accept passes validation.
		AcceptButton = ok;
		CancelButton = cancel;

		// Syncs the settings pane with the initial selection, since that selection was made before
		// the AfterSelect handler was attached.
		ShowProperties();
	}

	/// <summary>テスト用：ウィンドウを表示したときに呼ぶ。</summary>
	internal static Action<FormEntriesUserTab>? ShownForTest { get; set; }

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Lets tests act on the form once it is visible.
		ShownForTest?.Invoke(this);
	}

	internal TextBox NameBoxForTest => _name;
	internal TreeView LeftTreeForTest => _left;
	internal TreeView RightTreeForTest => _right;

	internal void AddSelectedForTest()
	{
		// The explicit ShowProperties refreshes the settings and marks even when AddSelected
		// causes no AfterSelect.
		AddSelected();
		ShowProperties();
	}

	internal bool DropForTest(TreeNode moving, TreeNode target, bool dropAfter)
	{
		// Follows the same target rules as a mouse drop, without needing a mouse.
		if (DropTarget(moving, target, dropAfter) is not { } to) return false;
		MoveNode(moving, to);
		return true;
	}

	internal void CutPasteForTest(TreeNode node, TreeNode target)
	{
		// Drives cut and paste through the selection, as the keyboard path does.
		_right.SelectedNode = node;
		CutSelected();
		_right.SelectedNode = target;
		PasteCut();
	}

	internal TextBox PropertyBoxForTest => _propertyText;
	internal CheckBox PastRunBoxForTest => _pastRun;
	internal CheckBox ScrollFromBoxForTest => _scrollFrom;
	internal CheckBox LeftLineBoxForTest => _leftLine;
	internal CheckedListBox RunsForTest => _runs;

	internal void FilterForTest(string text)
	{
		_filter.Text = text;
		// Skips the debounce so the left tree is refilled at once.
		_filterTimer.Stop();
		FillLeft(text.Trim());
	}

	internal bool ClickForTest(string text)
	{
		// Finds the first button with that text anywhere in the form, depth first.
		var button = FindButton(this, text);
		if (button == null) return false;
		button.PerformClick();
		return true;
	}

	internal static Button? FindButton(Control c, string text)
		=> (c as Button)?.Text == text ? (Button?)c : c.Controls.Cast<Control>().Select(x => FindButton(x, text)).FirstOrDefault(x => x != null);

	internal static TreeNode? FindNode(TreeNodeCollection nodes, Func<TreeNode, bool> match)
		=> nodes.Cast<TreeNode>().Select(n => match(n) ? n : FindNode(n.Nodes, match)).FirstOrDefault(n => n != null);

	internal bool SelectLeftForTest(Func<TreeNode, bool> match)
	{
		static TreeNode? First(TreeNodeCollection nodes, Func<TreeNode, bool> match)
			=> nodes.Cast<TreeNode>().Select(n => match(n) ? n : First(n.Nodes, match)).FirstOrDefault(n => n != null);
		// Same depth-first search over the left tree.
		var node = First(_left.Nodes, match);
		if (node == null) return false;
		_left.SelectedNode = node;
		return true;
	}

	/// <summary>
	/// Describes a left row's kind and source as plain text for test assertions.
	/// </summary>
	internal static string LeftTagForTest(TreeNode node) => node.Tag switch
	{
		LeftRule { Template: { } t } => "rule:" + t.Label,
		LeftRule => "rule",
		LeftPreset e => "preset:" + e.Source.Title + ":" + (e.PastRun ? "past" : GroupTitleOf(e.Source, e.Group)),
		LeftColumn c => "column:" + c.Preset.Source.Title + ":" + c.Caption,
		LeftFeature f => "feature:" + f.Feature,
		_ => "",
	};

	internal EntriesUserTab BuildForTest() => BuildTab();

	internal void ImportForTest(string path, bool confirm) => ImportFrom(path, confirm);

	protected override void Dispose(bool disposing)
	{
		// The timer is owned by the form and is not in Controls, so it is disposed here.
		if (disposing) _filterTimer.Dispose();
		base.Dispose(disposing);
	}

	static string GroupTitleOf(IEntriesColumnLender source, int group)
	{
		// An empty title falls back to a numbered name, for example group 0 becomes "まとまり1".
		var title = source.GroupTitle(group);
		return string.IsNullOrEmpty(title) ? $"まとまり{group + 1}" : title!;
	}

	/// <summary>過去走が表示されているグループ（＝「n走前」と表示したい回を持つグループ）。</summary>
	static List<(int Group, int Run)> PastGroupsOf(IEntriesColumnLender source)
		=> Enumerable.Range(0, source.GroupCount)
			.Where(source.IsLendable)
			.Select(g => (g, run: source.PastRunNumber(g)))
			.Where(x => x.run != null)
			.Select(x => (x.g, run: x.run!.Value))
			.OrderBy(x => x.run)
			.ToList();

	/// <summary>グループの列。見出しが空の列（見出しのない列）は省く。</summary>
	static IEnumerable<(int Item, string Caption)> ColumnsOf(IEntriesColumnLender source, int group)
		=> source.TabColumns(group)
			.Select((c, i) => (Item: i, c.Caption))
			.Where(x => x.Caption != "");

	/// <summary>選んだ回を「1走前・2走前・3走前」や「1走前〜3走前」の文字にして返す。</summary>
	static string RunsText(IReadOnlyCollection<int> runs)
	{
		// An empty selection shows a prompt instead of run names.
		if (runs.Count == 0) return "回を選択してください";
		// Sorting first makes the contiguity check order-free: {3,1,2} gives "1走前〜3走前", {1,3}
		// gives "1走前・3走前", and a single {2} gives "2走前".
		var sorted = runs.OrderBy(r => r).ToList();
		// 飛び飛びの回ではなく並びが続いているとき（1,2,3）だけ「1走前〜3走前」と続けて書く。
		return sorted.Last() - sorted.First() == sorted.Count - 1 && sorted.Count > 1
			? $"{sorted.First()}走前〜{sorted.Last()}走前"
			: string.Join("・", sorted.Select(r => $"{r}走前"));
	}

	/// <summary>
	/// An empty filter matches everything; otherwise this is a case-insensitive substring test.
	/// </summary>
	static bool Matches(string text, string filter) => filter == "" || text.Contains(filter, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Rebuilds the whole left tree from scratch for the given filter, then reapplies the used
	/// marks.
	/// </summary>
	void FillLeft(string filter)
	{
		_left.BeginUpdate();
		_left.Nodes.Clear();

		var preset = new TreeNode("既存のタブ");
		foreach (var source in _sources)
		{
			var node = new TreeNode(source.Title);
			// When the tab title matches the filter, every column of the tab is listed.
			var all = Matches(source.Title, filter);
			// Past-run groups sorted by run number; the first entry is the 1-run-back group when
			// one exists.
			var groups = PastGroupsOf(source);
			var pastDone = false;
			// 過去走は回の違いだけなので、1組だけを選べるようにして重複を省く。
			for (var g = 0; g < source.GroupCount; g++)
			{
				if (!source.IsLendable(g)) continue;
				var past = source.PastRunNumber(g) != null;
				// Only the first past-run group gets a row; the others differ only in which run
				// they show.
				if (past && pastDone) continue;
				pastDone |= past;

				// A past-run row borrows its columns from the lowest-run group, so its items refer
				// to columns of that group.
				var preview = new LeftPreset(source, past ? groups[0].Group : g, past);
				// The past-run row's title lists every available run, for example "過去走（1走前〜3走前）"
				// for runs 1 to 3.
				var title = past ? $"過去走（{RunsText(groups.Select(p => p.Run).ToList())}）" : GroupTitleOf(source, g);
				var groupNode = new TreeNode(title) { Tag = preview };
				// A group whose title matches shows all its columns; otherwise only columns whose
				// captions match are kept.
				var match = all || Matches(title, filter);
				foreach (var (item, caption) in ColumnsOf(source, preview.Group))
				{
					if (!match && !Matches(caption, filter)) continue;
					groupNode.Nodes.Add(new TreeNode(caption) { Tag = new LeftColumn(preview, item, caption) });
				}
				// Groups with no remaining columns are dropped, and tabs with no groups are
				// dropped below.
				if (groupNode.Nodes.Count > 0) node.Nodes.Add(groupNode);
			}
			if (node.Nodes.Count > 0) preset.Nodes.Add(node);
		}

		var features = new TreeNode("特徴量");
		// The key combines the root's hash with the path, so the same path under "特徴量" and under
		// "過去走" becomes two separate nodes.
		var groupNodes = new Dictionary<string, TreeNode>(StringComparer.Ordinal);
		TreeNode GroupNode(TreeNode root, string path)
		{
			// 特徴量のグループは階層になっているので、下の階層だけを出さず上の階層もたどって作る。
			var groupKey = root.GetHashCode() + "|" + path;
			if (groupNodes.TryGetValue(groupKey, out var existing)) return existing;
			// Parents are created first: the path "a/b/c" creates "a", then "b" under it, then "c"
			// under "b".
			var slash = path.LastIndexOf('/');
			var parent = slash < 0 ? root : GroupNode(root, path[..slash]);
			var node = new TreeNode(slash < 0 ? path : path[(slash + 1)..]);
			parent.Nodes.Add(node);
			// Cached so later features with the same path join the existing node.
			return groupNodes[groupKey] = node;
		}
		foreach (var (column, label) in EntriesFeatureColumns.CurrentFeatures())
		{
			// A feature is kept when either its display label or its key matches.
			if (!Matches(label, filter) && !Matches(column, filter)) continue;
			// Features without a group mapping, or when there is no mapping at all, go under
			// "（グループ外）".
			GroupNode(features, _featureGroups?.GroupOf(column) ?? "（グループ外）")
				.Nodes.Add(new TreeNode(label) { Tag = new LeftFeature(column, label, false), ToolTipText = column });
		}
		// Past-run features get their own subtree, added after all current-feature groups.
		var pastNode = new TreeNode("過去走");
		foreach (var (column, label) in EntriesFeatureColumns.PastFeatures())
		{
			if (!Matches(label, filter) && !Matches(column, filter)) continue;
			// 過去走の特徴量は、1走前のキーが入っているグループに並べる。
			GroupNode(pastNode, _featureGroups?.GroupOf(EntriesUserTabLayout.PastFeatureKey(1, column)) ?? "（グループ外）")
				.Nodes.Add(new TreeNode(label) { Tag = new LeftFeature(column, label, true), ToolTipText = column });
		}
		if (pastNode.Nodes.Count > 0) features.Nodes.Add(pastNode);

		// ルールを書いて表示する列。空のひな形（ルールを自分でゼロから作る）と、よくあるルールを
		// 入れてあるテンプレートを並べる。どちらも、ここに置いて「追加 >」で持ってくる。
		var ruleColumns = new TreeNode(RuleColumnText);
		// When the "ルールの列" heading itself matches, every template is shown.
		var rule = Matches(RuleColumnText, filter);
		if (rule || Matches(EmptyRuleColumnText, filter)) ruleColumns.Nodes.Add(new TreeNode(EmptyRuleColumnText)
		{
			Tag = new LeftRule(null), ToolTipText = "ルールの無い列を追加し、ルールは「表示のルール」の「編集...」で設定します",
		});
		foreach (var template in _ruleTemplates)
		{
			var caption = RuleTemplateCaption(template);
			if (!rule && !Matches(caption, filter)) continue;
			ruleColumns.Nodes.Add(new TreeNode(caption)
				{ Tag = new LeftRule(template), ToolTipText = string.Join("\n", template.Rules.Select(EntriesDisplayRules.Describe)) });
		}
		// Null means the rule-column heading is left out entirely.
		if (ruleColumns.Nodes.Count == 0) ruleColumns = null;

		// Empty roots are left out, so a filter that matches nothing leaves the tree empty.
		if (preset.Nodes.Count > 0) _left.Nodes.Add(preset);
		if (features.Nodes.Count > 0) _left.Nodes.Add(features);
		if (ruleColumns != null) _left.Nodes.Add(ruleColumns);
		// 名前で絞り込んでいるときは、該当する列を手で開かなくても見えるように、先に開いておく。
		if (filter != "") _left.ExpandAll();
		else foreach (TreeNode n in _left.Nodes) n.Expand();
		// Scrolls back to the top after the refill.
		if (_left.Nodes.Count > 0) _left.Nodes[0].EnsureVisible();
		// The tooltip of a feature row shows its raw key.
		_left.ShowNodeToolTips = true;
		_left.EndUpdate();
		// New leaves start without marks, so marks and the count are recomputed.
		UpdateUsedMarks();
	}

	void FillRight(EntriesUserTab def)
	{
		// Turns each saved group into a draft plus item nodes.
		foreach (var g in def.Groups)
		{
			var draft = new GroupDraft
			{
				Name = g.Name ?? "",
				ScrollFrom = g.ScrollFrom,
				LeftLine = g.LeftLine,
				// 範囲外の回は捨て、重複を除いて並べ替える。
				PastRuns = g.PastRuns == null ? null : g.PastRuns.Where(r => r >= 1 && r <= MaxRuns).Distinct().OrderBy(r => r).ToList(),
			};
			// Items that no longer resolve to a known column or feature are dropped; ImportFrom
			// counts the shortfall to report it.
			var items = g.Items.Select(i => ItemOf(i, draft.IsPastRun)).Where(i => i != null).Select(i => i!).ToList();
			// A group with no resolvable items is skipped entirely, so empty groups never appear
			// after loading.
			if (items.Count == 0) continue;
			// Always appended at the end. ImportFrom disarms _autoScrollFrom first, and the
			// constructor arms it only after FillRight, so loading keeps the saved ScrollFrom
			// flags.
			var node = AddGroupNode(draft, _right.Nodes.Count);
			foreach (var item in items) AddItemNode(node, item);
		}
		_right.ExpandAll();
		// Selecting the first group gives the settings pane something to show.
		if (_right.Nodes.Count > 0) _right.SelectedNode = _right.Nodes[0];
	}

	/// <summary>保存した項目から編集用の項目を作る。見つからない列・特徴量は作らない。</summary>
	ItemDraft? ItemOf(EntriesUserItem item, bool pastRun)
	{
		// The kind-specific part comes first; rules and HideUnmatched are then taken from the
		// saved item for every kind.
		var draft = ItemOfCore(item, pastRun);
		if (draft == null) return null;
		draft.Rules = EntriesDisplayRules.Clone(item.Rules);
		draft.HideUnmatched = item.HideUnmatched;
		return draft;
	}

	ItemDraft? ItemOfCore(EntriesUserItem item, bool pastRun)
	{
		// A rule column inside a past-run group is dropped, because past-run groups keep no rules.
		if (item.RuleColumn)
			return pastRun ? null : new ItemDraft { RuleColumn = true, Label = item.Label ?? "", DefaultLabel = "ルール" };
		if (item.Feature != null)
		{
			// No label means the feature key is unknown in this form (current or past), so the
			// item is dropped.
			var label = EntriesFeatureColumns.LabelOf(item.Feature, pastRun);
			if (label == null) return null;
			// Digits outside 0..3 are clamped (5 becomes 3, -1 becomes 0), and an undefined colour
			// value becomes None.
			return new ItemDraft
			{
				Feature = item.Feature, Label = item.Label ?? "", DefaultLabel = label,
				Digits = item.Digits is int d ? Math.Clamp(d, 0, 3) : null,
				Color = Enum.IsDefined(item.Color) ? item.Color : EntriesFeatureColor.None,
				Threshold = item.Threshold,
			};
		}
		// A column item resolves through its tab Id; an unknown tab drops it.
		var source = _sources.FirstOrDefault(s => s.Id == item.TabId);
		if (source == null) return null;
		int group;
		// Past-run items always refer to the lowest-run group, matching what the left tree offers
		// for past runs.
		if (pastRun)
		{
			var groups = PastGroupsOf(source);
			if (groups.Count == 0) return null;
			group = groups[0].Group;
		}
		else group = EntriesUserTabLayout.FindGroup(source, item.GroupId, null);
		if (group < 0) return null;
		// The column is found by id, so it survives reordering of the tab's columns; -1 means the
		// id is gone.
		var id = source.ColumnIds(group).ToList().IndexOf(item.ColumnId);
		var columns = source.TabColumns(group);
		// Columns with empty captions are hidden from the left tree and are dropped here as well.
		if (id < 0 || columns[id].Caption == "") return null;
		var caption = columns[id].Caption;
		return new ItemDraft { Source = source, Group = group, Item = id, Caption = caption, Label = item.Label ?? "", DefaultLabel = caption };
	}

	/// <summary>グループの見出しに出す文字（未入力なら元のタブからわかる名前）。</summary>
	static string GroupText(TreeNode node)
	{
		// Builds a group's heading text from its draft flags, which the right tree does not
		// otherwise show.
		var draft = (GroupDraft)node.Tag!;
		var text = GroupName(node);
		// 過去走のグループは、何回分を表示するかを見出しに出す。
		if (draft.IsPastRun) text += $" 過去走（{RunsText(draft.PastRuns!)}）";
		// 線やスクロールの有無は見えないので、上下で並べ替えるときに見失わないよう見出しに出す。
		if (draft.LeftLine) text = "┃" + text;
		return draft.ScrollFrom ? "▶ " + text + "　［ここからスクロール］" : text;
	}

	static string GroupName(TreeNode node)
	{
		// Uses the typed name trimmed; otherwise derives a name from the first column item.
		var draft = (GroupDraft)node.Tag!;
		var name = draft.Name.Trim();
		if (name != "") return name;
		var first = node.Nodes.Cast<TreeNode>().Select(n => (ItemDraft?)n.Tag).FirstOrDefault(i => i?.Source != null);
		if (first != null)
			return !draft.IsPastRun && GroupTitleOf(first.Source!, first.Group) != first.Source!.Title ? $"（{first.Source!.Title} {GroupTitleOf(first.Source!, first.Group)}）" : $"（{first.Source!.Title}）";
		// Reached for groups that hold only features or rule columns; Accept rejects such a group
		// without a name.
		return "（名前なし）";
	}

	/// <summary>項目の見出しに出す文字。選んだ列・特徴量と、表示のルールがいくつあるかを一行に出す。</summary>
	static string ItemText(ItemDraft item)
	{
		// Only enabled rules are counted: three rules with one disabled show "［表示のルール 2］".
		var rules = item.Rules.Count(r => r.Enabled);
		return rules <= 0 ? ItemName(item) : $"{ItemName(item)}　［表示のルール {rules}］";
	}

	static string ItemName(ItemDraft item)
	{
		// The source part is "ルールの列" for rule columns, the default label for features, and "tab
		// title・caption" for columns.
		var source = item.RuleColumn ? RuleColumnText : item.Source == null ? item.DefaultLabel : item.Source.Title + "・" + item.DefaultLabel;
		var name = item.Label.Trim();
		// A custom heading comes first, with the source in brackets, for example "RA偏（label）".
		return name is { Length: > 0 } ? $"{name}（{source}）" : source!;
	}

	/// <summary>項目の見出しに付けるマーク。ルールの列・特徴量・列の種類が分かるようにする。</summary>
	static (string Text, Color Back) KindOf(ItemDraft item)
		=> item.RuleColumn ? ("ル", UiColors.ItemKindRule)
			: item.Feature != null ? ("特", UiColors.ItemKindFeature)
			: ("列", UiColors.ItemKindColumn);

	/// <summary>右の項目の見出しを種類のマーク付きで、グループの見出しを太字で描く。</summary>
	void DrawRightNode(DrawTreeNodeEventArgs e)
	{
		// Nodes without a draft, or with no area to draw, fall back to default drawing.
		if (e.Node?.Tag == null || e.Bounds.Width == 0 || e.Bounds.Height == 0)
		{
			e.DrawDefault = true;
			return;
		}
		const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
		var g = e.Graphics;
		var selected = (e.State & TreeNodeStates.Selected) != 0;
		// Selected rows use the highlight colour only while the tree has focus, and a lighter
		// colour otherwise.
		var fill = selected ? (_right.Focused ? SystemColors.Highlight : SystemColors.ControlLight) : _right.BackColor;
		var fore = selected && _right.Focused ? SystemColors.HighlightText : e.Node.ForeColor.IsEmpty ? _right.ForeColor : e.Node.ForeColor;
		// The row runs to the right edge and is cleared first, so text left over from an earlier
		// paint, such as the scroll label, is erased.
		var row = new Rectangle(e.Bounds.Left, e.Bounds.Top, _right.ClientSize.Width - e.Bounds.Left, e.Bounds.Height);
		using (var back = new SolidBrush(_right.BackColor)) g.FillRectangle(back, row);

		// x is the drawing cursor; each helper draws at x and returns its width so the caller can
		// advance.
		var x = e.Bounds.Left + LogicalToDeviceUnits(2);

		int Text(string text, Font font, Color color)
		{
			// Draws one run of text at the cursor and returns its measured width.
			var w = TextRenderer.MeasureText(g, text, font, Size.Empty, flags).Width;
			TextRenderer.DrawText(g, text, font, new Rectangle(x, row.Top, w + 2, row.Height),
				color, flags);
			return w;
		}

		int Chip(string text, Color fill, Color color, bool outline)
		{
			// Chip text uses a font at 85% of the tree's size and is padded by 8 units across.
			var font = FontCache.Of(_right.Font.FontFamily.Name, _right.Font.Size * 0.85f, FontStyle.Regular, _right.Font.Unit);
			var w = TextRenderer.MeasureText(g, text, font, Size.Empty, flags).Width + LogicalToDeviceUnits(8);
			// The chip box is inset 3 units from the top and bottom of the row.
			var box = new Rectangle(x, row.Top + LogicalToDeviceUnits(3), w, row.Height - LogicalToDeviceUnits(6));
			using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, box);
			if (outline) g.DrawRectangle(SystemPens.ControlDark, box);
			TextRenderer.DrawText(g, text, font, box, color, flags | TextFormatFlags.HorizontalCenter);
			return w;
		}

		var indent = LogicalToDeviceUnits(6);
		var contentLeft = x;
		// Items draw a kind chip, then the name, with the selection fill only behind the name.
		if (e.Node.Tag is ItemDraft it)
		{
			var (kind, kindColor) = KindOf(it);
			x += Chip(kind, kindColor, UiColors.OnFill, false) + indent;
			var itemName = ItemName(it);
			var itemWidth = TextRenderer.MeasureText(g, itemName, _right.Font, Size.Empty, flags).Width;
			using (var brush = new SolidBrush(fill))
				g.FillRectangle(brush, new Rectangle(x - 2, row.Top + 1, itemWidth + 4, row.Height - 2));
			x += Text(itemName, _right.Font, fore) + indent;
		}
		else if (e.Node.Tag is GroupDraft grp)
		{
			// The ScrollFrom group draws a dashed line across the row top and a label at the right
			// edge.
			if (grp.ScrollFrom)
			{
				// このグループから右をスクロールする位置を、行の上の破線と右端の文字で示す。
				var thick = new Pen(SystemColors.Highlight, 1) { DashStyle = DashStyle.Dash };
				using (thick)
				{
					g.DrawLine(thick, 0, row.Top, _right.ClientSize.Width, row.Top);
					var font = FontCache.Of(_right.Font.FontFamily.Name, _right.Font.Size * 0.85f, FontStyle.Regular, _right.Font.Unit);
					var w = TextRenderer.MeasureText(g, "ここから右をスクロール", font, Size.Empty, flags).Width;
					TextRenderer.DrawText(g, "ここから右をスクロール", font,
						new Rectangle(_right.ClientSize.Width - w - LogicalToDeviceUnits(6), row.Top, w + 2, row.Height),
						SystemColors.Highlight, flags);
				}
			}
			// Group titles are bold and include the left-line mark; run numbers go in a separate
			// outlined chip instead of the title text.
			var bold = FontCache.Of(_right.Font, FontStyle.Bold);
			var title = (grp.LeftLine ? "┃" : "") + GroupName(e.Node);
			var titleWidth = TextRenderer.MeasureText(g, title, bold, Size.Empty, flags).Width;
			using (var brush = new SolidBrush(fill))
				g.FillRectangle(brush, new Rectangle(x - 2, row.Top + 1, titleWidth + 4, row.Height - 2));
			x += Text(title, bold, fore) + indent;
			if (grp.IsPastRun)
				Chip("過去走 " + RunsText(grp.PastRuns!), SystemColors.Control, SystemColors.ControlText, true);
		}

		// The focus rectangle covers everything drawn, from the chip or title to the current
		// cursor.
		if (selected && _right.Focused && (e.State & TreeNodeStates.Focused) != 0)
			ControlPaint.DrawFocusRectangle(g, new Rectangle(contentLeft - 2, row.Top + 1, Math.Max(1, x - contentLeft), row.Height - 2));
	}

	/// <summary>
	/// Inserts a group node at a given top-level index and sets its text from the draft.
	/// </summary>
	TreeNode AddGroupNode(GroupDraft draft, int at)
	{
		// Fires only once, and only while adding a new tab: the first group inserted below the
		// single starting group becomes the scroll boundary. An insert at index 0 does not trigger
		// it.
		if (_autoScrollFrom && _right.Nodes.Count == 1 && at >= 1)
		{
			draft.ScrollFrom = true;
			_autoScrollFrom = false;
		}
		// The Tag is set before the text because GroupText reads the draft from it.
		var node = new TreeNode { Tag = draft };
		_right.Nodes.Insert(at, node);
		node.Text = GroupText(node);
		return node;
	}

	static TreeNode AddItemNode(TreeNode groupNode, ItemDraft item)
	{
		// The group text is refreshed because an unnamed group takes its name from its first
		// column item.
		var node = groupNode.Nodes.Add(ItemText(item));
		node.Tag = item;
		groupNode.Text = GroupText(groupNode);
		return node;
	}

	/// <summary>
	/// With an item selected this is its group; with a group selected it is that group.
	/// </summary>
	TreeNode? SelectedGroupNode => _right.SelectedNode?.Parent ?? _right.SelectedNode;
	/// <summary>
	/// New groups go right after the selected group, or at the end when nothing is selected.
	/// </summary>
	int NewGroupIndex => SelectedGroupNode is { } g ? g.Index + 1 : _right.Nodes.Count;

	void AddSelected()
	{
		switch (_left.SelectedNode?.Tag)
		{
			case LeftPreset preset:
			{
				// A group row always creates a new group; a past-run group starts with runs 1, 2
				// and 3.
				var draft = new GroupDraft { PastRuns = preset.PastRun ? [1, 2, 3] : null };
				var node = AddGroupNode(draft, NewGroupIndex);
				foreach (var (item, caption) in ColumnsOf(preset.Source, preset.Group))
					AddItemNode(node, new ItemDraft { Source = preset.Source, Group = preset.Group, Item = item, Caption = caption, DefaultLabel = caption });
				node.Expand();
				Select(node);
				break;
			}
			// A column joins the selected group when the past-run kind matches; otherwise AddItem
			// makes a new group.
			case LeftColumn column:
				AddItem(new ItemDraft { Source = column.Preset.Source, Group = column.Preset.Group, Item = column.Item, Caption = column.Caption, DefaultLabel = column.Caption },
					column.Preset.PastRun);
				break;
			case LeftFeature feature:
				// A current feature that needs a new group gets a group named "特徴量"; a past-run
				// feature gets an unnamed group.
				AddItem(new ItemDraft { Feature = feature.Feature, DefaultLabel = feature.Label }, feature.PastRun, feature.PastRun ? "" : "特徴量");
				break;
			// Rule columns always go to a non-past group, and a new group made for them is named
			// "ルール".
			case LeftRule ruleColumn:
				// 空のテンプレートは中身が空なので、名前・ルールを空のまま項目にする（後でルールを編集できる）。
				AddItem(new ItemDraft
				{
					RuleColumn = true, DefaultLabel = "ルール",
					Label = ruleColumn.Template?.Label ?? "", Rules = EntriesDisplayRules.Clone(ruleColumn.Template?.Rules),
				}, false, "ルール");
				break;
		}
	}

	/// <summary>項目を選択しているグループへ入れる（無いか、過去走かどうかが合わなければグループを新しく作る）。</summary>
	void AddItem(ItemDraft item, bool pastRun, string newName = "")
	{
		// A new group is made when nothing is selected or when the selected group's past-run kind
		// differs from the item's.
		var node = SelectedGroupNode;
		if (node == null || ((GroupDraft)node.Tag!).IsPastRun != pastRun)
			node = AddGroupNode(new GroupDraft { Name = newName, PastRuns = pastRun ? [1, 2, 3] : null }, NewGroupIndex);
		// The item is appended at the end of the chosen group and then selected.
		var item2 = AddItemNode(node, item);
		node.Expand();
		Select(item2);
	}

	void AddBasicPreset()
	{
		// The starting group takes every captioned column of group 0 of the fixed basic source.
		var source = EntriesTab.FixedSource.Instance;
		var node = AddGroupNode(new GroupDraft(), _right.Nodes.Count);
		foreach (var (item, caption) in ColumnsOf(source, 0))
			AddItemNode(node, new ItemDraft { Source = source, Group = 0, Item = item, Caption = caption, DefaultLabel = caption });
		node.Expand();
		// Only selected, not focused, because the form is not yet shown.
		_right.SelectedNode = node;
	}

	void AddEmptyGroup()
	{
		// Picks the smallest unused number: with "グループ1" and "グループ3" present, this gives "グループ2".
		var n = 1;
		while (_right.Nodes.Cast<TreeNode>().Any(x => ((GroupDraft)x.Tag!).Name == $"グループ{n}")) n++;
		var node = AddGroupNode(new GroupDraft { Name = $"グループ{n}" }, NewGroupIndex);
		Select(node);
		// Focusing the name box with its text selected lets typing replace the default name at
		// once.
		_propertyText.Focus();
		_propertyText.SelectAll();
	}

	/// <summary>右のツリーで選択し、フォーカスを移す。</summary>
	void Select(TreeNode node)
	{
		// Setting the selection raises AfterSelect, which refreshes the settings pane.
		_right.SelectedNode = node;
		_right.Focus();
	}

	void RemoveSelected()
	{
		var node = _right.SelectedNode;
		if (node == null) return;
		// The sibling list and parent are taken before Remove, which detaches the node from both.
		var siblings = node.Parent?.Nodes ?? _right.Nodes;
		var parent = node.Parent;
		var at = node.Index;
		node.Remove();
		// The parent's text may have derived from the removed item.
		if (parent != null) parent.Text = GroupText(parent);
		// The row at the same position is selected next, clamped to the new end; with no siblings
		// left, the parent is selected (null for a top-level node).
		_right.SelectedNode = siblings.Count > 0 ? siblings[Math.Min(at, siblings.Count - 1)] : parent;
		// Called directly because AfterSelect may not fire when the selection did not change.
		ShowProperties();
	}

	void MoveSelected(int step)
	{
		var node = _right.SelectedNode;
		if (node == null) return;
		var siblings = node.Parent?.Nodes ?? _right.Nodes;
		// step is -1 or +1; a move past either end does nothing.
		var at = node.Index + step;
		if (at < 0 || at >= siblings.Count) return;
		// Removing and reinserting collapses the node, so its expansion is restored afterwards.
		var expanded = node.IsExpanded;
		siblings.Remove(node);
		siblings.Insert(at, node);
		if (expanded) node.Expand();
		var parent = node.Parent;
		if (parent != null) parent.Text = GroupText(parent);
		Select(node);
	}

	/// <summary>ドラッグの行き先。グループは最上位に、項目は過去走かどうかが同じグループにだけ置ける。</summary>
	static (TreeNode? Group, int At)? DropTarget(TreeNode? moving, TreeNode? target, bool after)
	{
		// Returns the destination list (null for top level) and an index measured before the
		// moving node is removed.
		if (moving == null || target == null || moving == target) return null;
		// A group dropped on an item lands beside that item's group; dropping a group onto itself
		// or its own items is refused.
		if (moving.Parent == null)
		{
			var t = target.Parent ?? target;
			return t == moving ? null : (null, t.Index + (after ? 1 : 0));
		}
		// Items always land inside a group, and moves between past-run and normal groups are
		// refused.
		var group = target.Parent ?? target;
		if (((GroupDraft)group.Tag!).IsPastRun != ((GroupDraft)moving.Parent!.Tag!).IsPastRun) return null;
		// グループの見出しの上に落としたときは、開いていて下半分なら先頭、それ以外は末尾に入れる。
		var at = target.Parent == null
			? after && group.IsExpanded && group.Nodes.Count > 0 ? 0 : group.Nodes.Count
			: target.Index + (after ? 1 : 0);
		return (group, at);
	}

	/// <summary>行き先へ動かす。同じ並びの後ろへ動かすときは、抜いた分だけ位置を詰める。</summary>
	void MoveNode(TreeNode node, (TreeNode? Group, int At) to)
	{
		// Performs the move and refreshes both the old and the new group headings.
		var from = node.Parent;
		var siblings = to.Group?.Nodes ?? _right.Nodes;
		var at = to.At;
		// Moving down within the same list shifts later indexes by one once the node is removed:
		// in A,B,C, moving A to index 3 becomes index 2, giving B,C,A. Top-level nodes compare
		// equal here because both sides are null.
		if (node.Parent == to.Group && node.Index < at) at--;
		var expanded = node.IsExpanded;
		node.Remove();
		// Clamped so a stale index can never fall outside the list.
		siblings.Insert(Math.Clamp(at, 0, siblings.Count), node);
		if (expanded) node.Expand();
		if (from != null) from.Text = GroupText(from);
		if (to.Group != null)
		{
			to.Group.Text = GroupText(to.Group);
			// The destination group is expanded so the moved item stays visible.
			to.Group.Expand();
		}
		Select(node);
		ShowProperties();
	}

	/// <summary>マウスのある位置の行（無ければ最後のグループの後ろ）と、その行の下半分かどうか。</summary>
	(TreeNode? Node, bool After) NodeAt(Point client)
	{
		// The lower half of a row counts as after it.
		if (_right.GetNodeAt(client) is { } node)
			return (node, client.Y >= node.Bounds.Top + node.Bounds.Height / 2);
		// Below the last row the target is the last group, treated as after it.
		var last = _right.Nodes.Count > 0 ? _right.Nodes[^1] : (TreeNode?)null;
		return (last, true);
	}

	void RightDragOver(DragEventArgs e)
	{
		// Only a TreeNode from this same tree is accepted; anything else shows no drop effect.
		var moving = e.Data?.GetData(typeof(TreeNode)) as TreeNode;
		var (target, after) = NodeAt(_right.PointToClient(new Point(e.X, e.Y)));
		var to = moving?.TreeView == _right ? DropTarget(moving, target, after) : null;
		e.Effect = to == null ? DragDropEffects.None : DragDropEffects.Move;
		// Shows or hides the insertion line to match whether a drop is allowed.
		DrawDropLine(to == null ? Rectangle.Empty : DropLineOf(to.Value));
	}

	void RightDragDrop(DragEventArgs e)
	{
		// The line is erased before the move repaints the tree.
		DrawDropLine(Rectangle.Empty);
		// Drops from anywhere but this tree are ignored.
		if (e.Data?.GetData(typeof(TreeNode)) is not TreeNode moving || moving.TreeView != _right) return;
		var (target, after) = NodeAt(_right.PointToClient(new Point(e.X, e.Y)));
		if (DropTarget(moving, target, after) is { } to) MoveNode(moving, to);
	}

	/// <summary>指を離したらそこに入る位置を、横線で見せる。</summary>
	Rectangle DropLineOf((TreeNode? Group, int At) to)
	{
		// Converts a destination into a 2-pixel line at the top of the node that will follow the
		// drop, or below the last visible row when appending.
		var siblings = to.Group?.Nodes ?? _right.Nodes;
		int top, left;
		if (to.At < siblings.Count)
		{
			// When inserting before an existing node, the line sits at that node's top.
			top = siblings[to.At].Bounds.Top;
			left = siblings[to.At].Bounds.Left;
		}
		else
		{
			// When appending, the line follows the last sibling, or for an empty group it sits one
			// indent in from the group row.
			var last = to.At > 0 ? siblings[to.At - 1] : to.Group!;
			left = to.At > 0 ? last.Bounds.Left : to.Group!.Bounds.Left + _right.Indent;
			while (last.IsExpanded && last.Nodes.Count > 0) last = last.Nodes[^1];
			top = last.Bounds.Bottom;
		}
		// The line starts one pixel above the computed top and runs to the right edge.
		return new Rectangle(left, top - 1, Math.Max(0, _right.ClientSize.Width - left), 2);
	}

	void DrawDropLine(Rectangle line)
	{
		// Unchanged positions are skipped so dragging does not flicker.
		if (line == _dropLine) return;
		// 消えた線のところだけ描き直す（全体を描き直すとちらつく）。
		if (!_dropLine.IsEmpty) _right.Invalidate(Rectangle.Inflate(_dropLine, 0, 2));
		_dropLine = line;
		// Update repaints the invalidated strip now; otherwise that pending paint would erase the
		// line drawn below.
		_right.Update();
		if (line.IsEmpty) return;
		// Drawn straight onto the control, so any later repaint of that area removes the line.
		using var g = _right.CreateGraphics();
		g.FillRectangle(SystemBrushes.Highlight, line);
	}

	/// <summary>Ctrl+X / Ctrl+V で、右のツリーの項目を切り取って動かす。Esc で切り取りをやめる。</summary>
	void RightKeyDown(KeyEventArgs e)
	{
		// Marks the keys handled so the tree does not also act on them.
		if (e.Control && e.KeyCode == Keys.X) { CutSelected(); e.Handled = true; }
		else if (e.Control && e.KeyCode == Keys.V) { PasteCut(); e.Handled = true; }
		else if (e.KeyCode == Keys.Escape && _cut != null) { SetCut(null); e.Handled = true; }
	}

	void ShowRightMenu(Point location)
	{
		// A new menu is built on each right-click so the enabled states match the current
		// selection and cut.
		var menu = new ContextMenuStrip();
		var node = _right.SelectedNode;
		menu.Items.Add(new ToolStripMenuItem("切り取り", null, (_, _) => CutSelected(), Keys.Control | Keys.X) { Enabled = node != null });
		// Paste is enabled only when the cut node can legally go to the selected row.
		menu.Items.Add(new ToolStripMenuItem("貼り付け", null, (_, _) => PasteCut(), Keys.Control | Keys.V) { Enabled = PasteTarget() != null });
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add(new ToolStripMenuItem("削除", null, (_, _) => RemoveSelected()) { Enabled = node != null });
		ContextMenuDisposal.DisposeWhenClosed(menu);
		menu.Show(_right, location);
	}

	/// <summary>選んでいる項目を切り取る。切り取った項目の見出しは薄く描く。</summary>
	void CutSelected() => SetCut(_right.SelectedNode);

	void SetCut(TreeNode? node)
	{
		// The previous node's colour is reset only while it is still in the tree.
		if (_cut != null && _cut.TreeView == _right) _cut.ForeColor = Color.Empty;
		_cut = node;
		if (node != null) node.ForeColor = SystemColors.GrayText;
	}

	/// <summary>切り取った項目を貼り付けられる場所（選んでいる行の後ろ。項目をグループの見出しに貼るときは先頭か末尾）。</summary>
	(TreeNode? Group, int At)? PasteTarget()
	{
		// Nothing can be pasted when there is no cut, the cut node has been removed, or nothing is
		// selected.
		if (_cut == null || _cut.TreeView != _right || _right.SelectedNode is not { } target) return null;
		// An item pasted onto a group header goes to the end of that group; in every other case
		// the node goes after the selected row.
		return _cut.Parent != null && target.Parent == null ? DropTarget(_cut, target, false) : DropTarget(_cut, target, true);
	}

	void PasteCut()
	{
		if (PasteTarget() is not { } to) return;
		var node = _cut!;
		// Cleared before moving so the node's grey colour is restored.
		SetCut(null);
		MoveNode(node, to);
	}

	void ShowProperties()
	{
		// Sets _filling for the whole method so the control changes below do not trigger the Apply
		// handlers.
		_filling = true;
		var node = _right.SelectedNode;
		var isGroup = node?.Tag is GroupDraft;
		var group = SelectedGroupNode?.Tag as GroupDraft;
		_propertyCaption.Text = isGroup ? "グループの名前" : "見出し";
		_propertyText.Enabled = node != null;
		// Groups edit their name and items edit their heading; with nothing selected the box is
		// empty and disabled.
		_propertyText.Text = node?.Tag switch { GroupDraft g => g.Name, ItemDraft i => i.Label, _ => "" };
		// An item's placeholder shows the heading it uses when left blank.
		_propertyText.PlaceholderText = node?.Tag switch { GroupDraft => "空なら元のまとまりの名前", ItemDraft i => i.DefaultLabel, _ => "" };
		_groupChecks.Visible = isGroup;
		_scrollFrom.Enabled = isGroup;
		_scrollFrom.Checked = isGroup && ((GroupDraft)node!.Tag!).ScrollFrom;
		_leftLine.Enabled = isGroup;
		_leftLine.Checked = isGroup && ((GroupDraft)node!.Tag!).LeftLine;
		// Reflects the group of the selection, so it stays correct while an item is selected.
		_pastRun.Checked = group?.IsPastRun ?? false;
		// 項目の入ったグループは、過去走かどうかを切り替えない。
		_pastRun.Enabled = isGroup && node!.Nodes.Count == 0;
		var groupNode = SelectedGroupNode;
		// Runs a group can no longer show are removed before the list is rebuilt.
		if (groupNode != null) ClampRuns(groupNode);
		var max = groupNode == null ? MaxRuns : MaxRunsOf(groupNode);
		// The run list is rebuilt only when its length changes, for example from 10 to 6 once a
		// feature joins the group.
		if (_runs.Items.Count != max)
		{
			_runs.Items.Clear();
			for (var n = 1; n <= max; n++) _runs.Items.Add($"{n}走前");
		}
		// Entry i stands for run i+1.
		for (var i = 0; i < _runs.Items.Count; i++) _runs.SetItemChecked(i, group?.IsPastRun == true && group.PastRuns!.Contains(i + 1));
		_runs.Enabled = group?.IsPastRun ?? false;
		// The run list is shown only while a past-run group itself is selected.
		_runs.Visible = isGroup && (group?.IsPastRun ?? false);
		_runsNote.Text = max < MaxRuns ? "特徴量が含まれているので6走前まで（過去走の特徴量は6走前までしかありません）" : "";
		_runsNote.Visible = _runs.Visible && _runsNote.Text != "";
		var item = node?.Tag as ItemDraft;
		// Only feature items use colour, threshold and digits.
		var feature = item is { Feature: not null } ? item : null;
		_featureRow.Enabled = feature != null;
		_featureRow.Visible = feature != null;
		// Null digits map to "自動" at index 0; otherwise index d+1.
		_digits.SelectedIndex = feature?.Digits is int d ? d + 1 : 0;
		// A colour missing from ColorNames gives -1, which is clamped to the first entry.
		_color.SelectedIndex = Math.Max(0, EntriesFeatureColumns.ColorNames.Select(c => c.Color).ToList().IndexOf(feature?.Color ?? EntriesFeatureColor.None));
		_threshold.Text = feature?.Threshold is double v ? v.ToString(CultureInfo.InvariantCulture) : "";
		// The threshold box is enabled only for colours that need a threshold.
		_threshold.Enabled = feature != null && EntriesFeatureColumns.NeedsThreshold(feature.Color);
		// Rules apply only to items outside past-run groups, matching WithRules, which drops rules
		// there.
		var ruleColumn = item != null && group?.IsPastRun != true ? item : null;
		_rulesRow.Enabled = ruleColumn != null;
		_rulesRow.Visible = ruleColumn != null;
		// This count includes disabled rules, while the item heading counts only enabled ones.
		_rulesCount.Text = ruleColumn == null ? "" : $"{ruleColumn.Rules.Count}件";
		if (feature != null) ShowDescription((feature.Feature!, feature.DefaultLabel!, group?.IsPastRun ?? false));
		else if (node != null) ShowDescription(null);
		UpdateUsedMarks();
		_filling = false;
	}

	void ShowDescription((string Feature, string Label, bool PastRun)? feature)
	{
		// Null resets the pane to the placeholder text.
		if (feature is not var (key, label, pastRun))
		{
			_descriptionTitle.Text = "説明";
			_descriptionKey.Text = "";
			_descriptionKey.Visible = false;
			_descriptionText.Text = "特徴量を選択すると、何をどのように計算・集計した値かを表示します。";
			_descriptionText.ForeColor = SystemColors.GrayText;
			return;
		}
		_descriptionTitle.Text = label;
		// Past-run features show their key with a prefix saying it covers runs 1 to 6.
		_descriptionKey.Text = pastRun ? "過去走（1〜6走前）の " + key : key;
		_descriptionKey.Visible = true;
		_descriptionText.Text = DescriptionOf(key, pastRun);
		_descriptionText.ForeColor = SystemColors.ControlText;
	}

	/// <summary>テスト用：説明の見出しと本文。</summary>
	internal (string Title, string Text) DescriptionForTest
		=> (_descriptionTitle.Text, _descriptionText.Text);

	/// <summary>右で使っている特徴量・列に、左の一覧で印（"✓"）を付け、左に並ぶ件数を出す。</summary>
	void UpdateUsedMarks()
	{
		// Collects a key for each feature and column used on the right; rule columns add none.
		var used = new HashSet<string>(StringComparer.Ordinal);
		foreach (TreeNode group in _right.Nodes)
		{
			// The past-run flag is part of the key, so a feature used in a normal group does not
			// mark its past-run row.
			var pastRun = ((GroupDraft)group.Tag!).IsPastRun;
			foreach (TreeNode node in group.Nodes)
				if (node.Tag is ItemDraft item && UsedKey(item, pastRun) is { } key) used.Add(key);
		}
		var shown = 0;
		_left.BeginUpdate();
		// Every selectable leaf left after the filter is counted, rule rows included.
		foreach (var leaf in LeafNodes(_left.Nodes))
		{
			shown++;
			// These keys must match UsedKey exactly: columns by tab id, group index and column
			// index, features by past-run flag and key.
			var key = leaf.Tag switch
			{
				LeftColumn column => $"c:{column.Preset.Source.Id}:{column.Preset.Group}:{column.Item}",
				LeftFeature feature => $"f:{feature.PastRun}:{feature.Feature}",
				_ => null,
			};
			// The plain text is rebuilt from the Tag, so the mark is never appended twice.
			var plain = leaf.Tag switch
			{
				LeftColumn column => column.Caption,
				LeftFeature feature => feature.Label,
				_ => leaf.Text,
			};
			var text = key != null && used.Contains(key) ? plain + UsedMark : plain;
			// Text is assigned only when it changes, to avoid needless redraws.
			if (leaf.Text != text) leaf.Text = text;
		}
		_left.EndUpdate();
		_leftCount.Text = $"{shown}件";
	}

	internal string LeftCountForTest => _leftCount.Text;

	/// <summary>右の項目（過去走を表示するグループ所属か）が使っている特徴量・列のキー。どちらでもなければ null。</summary>
	static string? UsedKey(ItemDraft item, bool pastRun)
		=> item.Feature != null ? $"f:{pastRun}:{item.Feature}"
			: item.Source == null ? null
			: $"c:{item.Source.Id}:{item.Group}:{item.Item}";

	/// <summary>左の一覧で選べる行（列・特徴量・ルールの列）。</summary>
	static IEnumerable<TreeNode> LeafNodes(TreeNodeCollection nodes)
	{
		foreach (TreeNode n in nodes)
		{
			if (n.Tag is LeftColumn or LeftFeature or LeftRule) yield return n;
			foreach (var child in LeafNodes(n.Nodes)) yield return child;
		}
	}

	/// <summary>
	/// Past-run features use their own description lookup.
	/// </summary>
	static string DescriptionOf(string feature, bool pastRun)
		=> pastRun ? FeatureDescriptions.OfPast(feature) : FeatureDescriptions.Of(feature);

	/// <summary>テスト用：過去走を表示するグループに回を並べて選ばせる。</summary>
	internal void SetRunsForTest(TreeNode group, List<int> runs)
	{
		((GroupDraft)group.Tag!).PastRuns = runs;
		// Selecting the group refreshes the run checkboxes from the new list.
		_right.SelectedNode = group;
		ShowProperties();
	}

	internal int[] RunsOfForTest(TreeNode group) => ((GroupDraft)group.Tag!).PastRuns!.ToArray();

	void ApplyFeatureStyle()
	{
		// Only feature items take style changes, and never while ShowProperties is loading.
		if (_filling || _right.SelectedNode is not { Tag: ItemDraft { Feature: not null } item }) return;
		// Index 0 means automatic (null); index n means n-1 digits.
		item.Digits = _digits.SelectedIndex > 0 ? _digits.SelectedIndex - 1 : null;
		item.Color = EntriesFeatureColumns.ColorNames[Math.Max(0, _color.SelectedIndex)].Color;
		// Parsed with the invariant culture, so "0.5" gives 0.5; empty or unparsable text gives
		// null, which Accept rejects when the colour needs a threshold.
		item.Threshold = double.TryParse(_threshold.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
		// Enables the threshold box again for the new colour.
		_threshold.Enabled = EntriesFeatureColumns.NeedsThreshold(item.Color);
	}

	void ApplyPropertyText()
	{
		if (_filling || _right.SelectedNode is not { } node) return;
		switch (node.Tag)
		{
			case GroupDraft group:
				// Stored untrimmed so typing is not disturbed; BuildTab trims on save.
				group.Name = _propertyText.Text;
				node.Text = GroupText(node);
				break;
			case ItemDraft item:
				item.Label = _propertyText.Text;
				node.Text = ItemText(item);
				break;
		}
	}

	void ApplyScrollFrom()
	{
		// Works only with a group selected and outside loading.
		if (_filling || _right.SelectedNode is not { Tag: GroupDraft } node) return;
		// A manual change stops the automatic scroll boundary from being applied later.
		_autoScrollFrom = false;
		// Checking one group clears ScrollFrom on all others, and unchecking clears it everywhere,
		// so the checkbox leaves at most one boundary.
		foreach (TreeNode group in _right.Nodes)
		{
			var draft = (GroupDraft)group.Tag!;
			var on = group == node && _scrollFrom.Checked;
			if (draft.ScrollFrom == on) continue;
			draft.ScrollFrom = on;
			group.Text = GroupText(group);
		}
	}

	void ApplyLeftLine()
	{
		if (_filling || _right.SelectedNode is not { Tag: GroupDraft } node) return;
		var draft = (GroupDraft)node.Tag!;
		draft.LeftLine = _leftLine.Checked;
		node.Text = GroupText(node);
	}

	void ApplyPastRun()
	{
		// Only empty groups can change kind, because their items depend on whether the group shows
		// past runs.
		if (_filling || _right.SelectedNode is not { Tag: GroupDraft } node || node.Nodes.Count > 0) return;
		var draft = (GroupDraft)node.Tag!;
		// Becoming past-run starts with runs 1 to 3; turning it off drops the run list.
		draft.PastRuns = _pastRun.Checked ? [1, 2, 3] : null;
		node.Text = GroupText(node);
		// Reloads the pane so the run list appears or disappears.
		ShowProperties();
	}

	/// <summary>特徴量を入れているグループは、過去走の特徴量がある6走前までしか表示しない。</summary>
	static int MaxRunsOf(TreeNode groupNode)
		=> groupNode.Nodes.Cast<TreeNode>().Any(n => n.Tag is ItemDraft { Feature: not null }) ? FeatureRuns : MaxRuns;

	/// <summary>グループに特徴量を入れたとき、選んでいた回のうち置けない分を外し、
	/// 外したことは見出しで見えるようにする。</summary>
	static void ClampRuns(TreeNode groupNode)
	{
		// Does nothing for normal groups.
		if (groupNode.Tag is not GroupDraft { IsPastRun: true } draft) return;
		var max = MaxRunsOf(groupNode);
		// Only when something is removed does the heading change: runs [1,5,8] in a group with
		// features become [1,5].
		if (draft.PastRuns!.RemoveAll(r => r > max) > 0) groupNode.Text = GroupText(groupNode);
	}

	void ApplyRuns()
	{
		// Works through SelectedGroupNode, so it applies to the group even when the selection has
		// moved to one of its items.
		if (_filling || SelectedGroupNode is not { Tag: GroupDraft { IsPastRun: true } draft } node) return;
		// Rebuilt from the checked entries: checked indexes 0 and 2 give runs [1,3].
		draft.PastRuns = Enumerable.Range(0, _runs.Items.Count).Where(_runs.GetItemChecked).Select(i => i + 1).ToList();
		node.Text = GroupText(node);
	}

	/// <summary>
	/// Converts the right tree into the saved model in tree order; names and headings are trimmed
	/// here.
	/// </summary>
	EntriesUserTab BuildTab() => new()
	{
		Id = _id ?? "",
		Name = _name.Text.Trim(),
		Groups = _right.Nodes.Cast<TreeNode>().Where(n => n.Nodes.Count > 0).Select(n =>
		{
			// Clamped first so a group with features never saves runs beyond 6.
			ClampRuns(n);
			return new EntriesUserGroup
			{
				Name = ((GroupDraft)n.Tag!).Name.Trim(),
				ScrollFrom = ((GroupDraft)n.Tag!).ScrollFrom,
				LeftLine = ((GroupDraft)n.Tag!).LeftLine,
				PastRuns = ((GroupDraft)n.Tag!).IsPastRun ? ((GroupDraft)n.Tag!).PastRuns!.OrderBy(r => r).ToArray() : null,
				Items = n.Nodes.Cast<TreeNode>().Select(x => (ItemDraft)x.Tag!).Select(i =>
				{
					var pastRun = ((GroupDraft)n.Tag!).IsPastRun;
					// Rule columns save only their heading. Features save their style, keeping the
					// threshold only when the colour uses one. Columns save tab, group and column
					// ids; past-run groups store no group id.
					var item = !i.RuleColumn
						? i.Feature == null
							? new EntriesUserItem
							{
								TabId = i.Source!.Id,
								GroupId = ((GroupDraft)n.Tag!).IsPastRun ? null : i.Source.GroupId(i.Group),
								ColumnId = i.Source.ColumnIds(i.Group)[i.Item],
								Label = i.Label.Trim(),
							}
							: new EntriesUserItem
							{
								Feature = i.Feature,
								Label = i.Label.Trim(),
								Digits = i.Digits,
								Color = i.Color,
								Threshold = EntriesFeatureColumns.NeedsThreshold(i.Color) ? i.Threshold : null,
							}
						: new EntriesUserItem { RuleColumn = true, Label = i.Label.Trim() };
					// Rules are attached last, under the same past-run rule as the rules row.
					return WithRules(i, pastRun, item);
				}).ToList(),
			};
		}).ToList(),
	};

	static EntriesUserItem WithRules(ItemDraft draft, bool pastRun, EntriesUserItem item)
	{
		// Past-run groups keep no rules, and items without rules keep the defaults.
		if (pastRun || draft.Rules.Count == 0) return item;
		item.Rules = EntriesDisplayRules.Clone(draft.Rules);
		// 一致しないときに空にする設定は、ルールの列以外の列だけが持つ。
		item.HideUnmatched = !draft.RuleColumn && draft.HideUnmatched;
		return item;
	}

	/// <summary>選んでいる項目の表示のルールを編集する（見出しが空ならルールの列の名前か元の見出しを出す）。</summary>
	void EditRules()
	{
		// Needs an item selected; the rules row is hidden otherwise.
		if (_right.SelectedNode is not { Tag: ItemDraft item } node) return;
		var name = item.Label.Trim();
		// The dialog title falls back to the rule-column name or the item's default heading when
		// no heading is typed.
		using var dialog = new FormEntriesDisplayRules(name is { Length: > 0 } ? name : item.RuleColumn ? RuleColumnText : item.DefaultLabel,
			item.Rules, item.RuleColumn, item.HideUnmatched, null);
		// Cancelling leaves the draft unchanged.
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		item.Rules = dialog.Result;
		item.HideUnmatched = dialog.HideUnmatched;
		node.Text = ItemText(item);
		// Reloads the settings so the rule count updates.
		ShowProperties();
	}

	/// <summary>ユーザー定義タブを書いたJSONファイルを出力する。</summary>
	void ExportToFile()
	{
		// Exports the current state as is, without the checks Accept makes.
		var tab = BuildTab();
		// The suggested file name includes the tab name when one is set.
		var name = tab.Name == "" ? "ユーザー定義タブ" : $"ユーザー定義タブ_{tab.Name}";
		// Written as UTF-8 without a byte-order mark, as a list holding this one tab.
		OutputFileSave.Run(this, "ユーザー定義タブの出力", "ユーザー定義タブ (*.json)|*.json", "エディター",
			FileNames.Safe(name + ".json"),
			file => SysFile.WriteAllText(file, EntriesUserTabFile.ToJson([tab]), new UTF8Encoding(false)));
	}

	/// <summary>出力したユーザー定義タブのJSONファイルを読み込む。OK するまで保存はしない。</summary>
	void ImportFromFile()
	{
		// Starts in the preset folder when there is one, otherwise in the output folder.
		using var dialog = new OpenFileDialog
		{
			Title = "ユーザー定義タブの読み込み",
			Filter = "ユーザー定義タブ (*.json)|*.json|すべてのファイル (*.*)|*.*",
			InitialDirectory = EntriesUserTabFile.PresetDir ?? AppConfig.Instance.EnsureOutputRoot() ?? "",
		};
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		ImportFrom(dialog.FileName, true);
	}

	/// <summary>ファイルから中身を編集中のツリーへ置く（confirm ならすでに入っているものを置き換えてよいか聞く）。</summary>
	void ImportFrom(string path, bool confirm)
	{
		List<EntriesUserTab> tabs;
		// Only format, I/O and access errors are reported here; any other exception propagates.
		try { tabs = EntriesUserTabFile.FromJson(SysFile.ReadAllText(path)); }
		catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
		{
			UiPrompt.Warn(this, "読み込めませんでした。\n" + path + "\n\n" + e.Message, Text);
			return;
		}
		if (tabs.Count == 0)
		{
			UiPrompt.Inform(this, "ファイルにユーザー定義タブがありませんでした。", Text);
			return;
		}
		// Only the first tab in the file is used.
		var def = tabs[0];
		// Asks before replacing only when some group already has items.
		if (confirm && _right.Nodes.Cast<TreeNode>().Any(n => n.Nodes.Count > 0) &&
			!UiPrompt.Confirm(this, "いま編集している中身をファイルの中身に置き換えますか？", Text)) return;
		// Disarmed so FillRight keeps the ScrollFrom flags exactly as loaded.
		_autoScrollFrom = false;
		_right.BeginUpdate();
		_right.Nodes.Clear();
		FillRight(def);
		_right.EndUpdate();
		// A blank saved name keeps the name already typed.
		if (def.Name != "") _name.Text = def.Name;
		ShowProperties();
		// Items dropped by FillRight are reported by count: 12 saved and 10 shown gives "2個".
		var expected = def.Groups.Sum(g => g.Items.Count);
		var shown = _right.Nodes.Cast<TreeNode>().Sum(n => n.Nodes.Count);
		if (shown < expected) UiPrompt.Inform(this, $"{expected - shown}個の項目は、このアプリの列・特徴量に見つからなかったため読み込みませんでした。", Text);
	}

	void Accept()
	{
		// 入力の誤りはまとめて確かめ、最初に見つけたものだけを知らせる。
		var error = EntriesUserTabs.CheckName(_name.Text.Trim(), _id);
		var groups = _right.Nodes.Cast<TreeNode>().ToList();
		var all = groups.SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => (ItemDraft)n.Tag!).ToList();
		// True when some item is a column of the fixed basic source that the predicate accepts.
		bool Has(Func<int, int, bool> column) => all.Any(i => i.Source == EntriesTab.FixedSource.Instance && column(i.Group, i.Item));
		// A tab must contain both the horse number and the horse name columns.
		if (error == null && (!Has(EntriesTab.FixedSource.IsUmaban) || !Has(EntriesTab.FixedSource.IsUmaName))) error = "馬番と馬名は必ず追加してください（「既存のタブ」の「基本情報」か「結果」にあります）。";
		// Empty groups are skipped because BuildTab does not save them.
		foreach (var node in groups.Where(n => n.Nodes.Count > 0))
		{
			if (error != null) break;
			var draft = (GroupDraft)node.Tag!;
			var items = node.Nodes.Cast<TreeNode>().Select(n => (ItemDraft)n.Tag!).ToList();
			// Per group, in order: past-run groups need runs, feature-only or rule-only groups
			// need a name, rule columns need an enabled rule, and threshold colours need a number.
			if (draft.IsPastRun && draft.PastRuns!.Count == 0)
				error = "過去走のグループ「" + GroupText(node) + "」に、表示する回を選択してください。";
			else if (draft.Name.Trim() == "" && items.All(i => i.Source == null))
				error = "特徴量・ルールの列のみのグループには名前を設定してください。";
			else if (items.FirstOrDefault(i => i.RuleColumn && !i.Rules.Any(r => r.Enabled)) is { } ruleMissing)
				error = "ルールの列「" + ItemText(ruleMissing) + "」に表示のルールを追加してください（「表示のルール」の「編集...」）。";
			else if (items.FirstOrDefault(i => i.Feature != null && EntriesFeatureColumns.NeedsThreshold(i.Color) && i.Threshold == null) is { } missing)
				error = "特徴量「" + ItemText(missing) + "」のしきい値を数で入力してください。";
		}
		if (error != null)
		{
			UiPrompt.Warn(this, error, Text);
			return;
		}
		// Result is set before DialogResult, which closes the modal form.
		Result = BuildTab();
		DialogResult = DialogResult.OK;
	}

	/// <summary>画面の見本用：過去走・特徴量・空のグループを入れた状態を作る。</summary>
	internal void BuildForShot()
	{
		// Scripted sequence that builds a sample layout through the same actions a user would
		// take.
		_name.Text = "見本";
		_left.SelectedNode = FindNode(_left.Nodes, n => n.Tag is LeftPreset { PastRun: true } p && p.Source.Title == "通過順");
		AddSelected();
		FillLeft("偏差値");
		_left.SelectedNode = FindNode(_left.Nodes, n => n.Tag is LeftFeature f && f.Feature == "current_pre_race_rating_hensachi");
		AddSelected();
		// Selects the group that now holds the new feature so it can be renamed.
		Select(_right.SelectedNode!.Parent);
		_propertyText.Text = "能力";
		// Another current feature joins the same group, because a non-past group is selected.
		_left.SelectedNode = FindNode(_left.Nodes, n => n.Tag is LeftFeature f && !f.PastRun && f.Feature != "current_pre_race_rating_hensachi");
		AddSelected();
		Select(_right.Nodes[2].Nodes[0]);
		_propertyText.Text = "RA偏";
		// An empty group is added and moved up one place, then the first group is moved down.
		AddEmptyGroup();
		MoveSelected(-1);
		Select(_right.Nodes[0]);
		MoveSelected(1);
		Select(_right.Nodes.Cast<TreeNode>().First(n => ((GroupDraft)n.Tag!).IsPastRun));
		// Unchecks the third run and applies it now instead of waiting for the deferred call.
		_runs.SetItemChecked(2, false);
		ApplyRuns();
		_filter.Text = "偏差値";
		Select(_right.Nodes.Cast<TreeNode>().First(n => ((GroupDraft)n.Tag!).IsPastRun));
	}

	/// <summary>画面の見本用：いまの中身をファイルに出力し、読み込み直す。</summary>
	internal void RoundTripForShot(string path)
	{
		// Saves, clears the tree and name, then loads the file back without asking.
		SysFile.WriteAllText(path, EntriesUserTabFile.ToJson([BuildTab()]), new UTF8Encoding(false));
		_right.Nodes.Clear();
		_name.Text = "";
		ImportFrom(path, false);
	}

	/// <summary>画面の見本用：ルールの列を選ぶ（dialog ならルールの編集も開く）。</summary>
	internal void SelectRuleColumnForShot(bool dialog)
	{
		// Filters the left tree to the rule-column rows at once.
		FilterForTest(RuleColumnText);
		var node = _right.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>())
			.FirstOrDefault(n => n.Tag is ItemDraft { RuleColumn: true });
		if (node == null) return;
		Select(node);
		// Posted so the rules dialog opens after the current message has finished.
		if (dialog) BeginInvoke(EditRules);
	}

	/// <summary>画面の見本用：指定した特徴量の項目を選ぶ。</summary>
	internal void SelectFeatureForShot(string feature)
	{
		// Selects the first item using the given feature key, if there is one.
		var node = _right.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>())
			.FirstOrDefault(n => n.Tag is ItemDraft i && i.Feature == feature);
		if (node != null) Select(node);
	}

	/// <summary>画面の見本用：左を絞り込み、右のグループを選ぶ。</summary>
	internal void SelectForShot(string filter, int index)
	{
		// Setting the text starts the debounce timer, so the tree is also refilled right away.
		_filter.Text = filter;
		FillLeft(filter);
		// Selects the group only when the index exists.
		if (index < _right.Nodes.Count) Select(_right.Nodes[index]);
	}

	/// <summary>画面の見本用：左を指定の特徴量で絞り込んでその特徴量を選び、右に入っていればその項目も選ぶ。</summary>
	internal void ShowFeaturePickerForShot(string feature)
	{
		_filter.Text = feature;
		FillLeft(feature);
		// Selects the feature's left row first, then any matching item on the right.
		_left.SelectedNode = FindNode(_left.Nodes, n => n.Tag is LeftFeature f && f.Feature == feature);
		SelectFeatureForShot(feature);
	}

	/// <summary>画面の見本用：ルールの列を選び、ルールの編集（別の窓）を開く。</summary>
	internal void ShowFloatingPages() => SelectRuleColumnForShot(true);

	/// <summary>部品を縦に並べるパネル。</summary>
	FlowLayoutPanel Stack(params Control[] controls)
	{
		var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
			Margin = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(22), LogicalToDeviceUnits(6), 0) };
		panel.Controls.AddRange(controls);
		return panel;
	}

	/// <summary>部品を横に並べるパネル。</summary>
	FlowLayoutPanel Row(params Control[] controls)
	{
		var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
			Margin = new Padding(0, LogicalToDeviceUnits(4), 0, 0) };
		panel.Controls.AddRange(controls);
		return panel;
	}

	sealed class GroupDraft
	{
		/// <summary>
		/// Null marks a normal group; any list, even an empty one, marks a past-run group, and
		/// Accept rejects an empty list.
		/// </summary>
		public List<int>? PastRuns;
		/// <summary>
		/// ApplyScrollFrom keeps this set on at most one group when changed through the checkbox.
		/// </summary>
		public bool ScrollFrom;
		public bool LeftLine;
		public bool IsPastRun => PastRuns != null;
		/// <summary>
		/// Kept untrimmed while editing; GroupName and BuildTab trim it.
		/// </summary>
		public string Name = "";
	}

	sealed class ItemDraft
	{
		/// <summary>
		/// The kind is decided in order: RuleColumn, then a non-null Feature, then a Source column.
		/// </summary>
		public string? Feature;
		public IEntriesColumnLender? Source;
		/// <summary>
		/// Group index and column index within TabColumns of Source.
		/// </summary>
		public int Group;
		public int Item;
		public string? Caption;
		/// <summary>
		/// Heading used when Label is blank, also shown as the placeholder.
		/// </summary>
		public string? DefaultLabel;
		/// <summary>
		/// Null means automatic; otherwise 0 to 3.
		/// </summary>
		public int? Digits;
		public EntriesFeatureColor Color;
		/// <summary>
		/// Used only when the colour needs a threshold.
		/// </summary>
		public double? Threshold;
		public bool RuleColumn;
		/// <summary>
		/// Saved only for non-rule columns that have rules.
		/// </summary>
		public bool HideUnmatched;
		public string Label = "";
		public List<EntriesDisplayRule> Rules = new();
	}

	/// <summary>
	/// For a past-run row, Group is the lowest-run group.
	/// </summary>
	sealed record LeftPreset(IEntriesColumnLender Source, int Group, bool PastRun);

	/// <summary>
	/// Item is the column index within the preset's group.
	/// </summary>
	sealed record LeftColumn(LeftPreset Preset, int Item, string Caption);

	sealed record LeftFeature(string Feature, string Label, bool PastRun);

	/// <summary>
	/// A null Template stands for the empty rule column.
	/// </summary>
	sealed record LeftRule(EntriesUserItem? Template = null);
}
