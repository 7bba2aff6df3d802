/*
 * Edits one prediction logic at a time in a three-column window: an owner-drawn list of the
 * logic's parts on the left (baseline and marks, eligibility, miokuri, then the ordered rules), a
 * panel in the center for the selected part, and a panel on the right for the selected condition.
 * Every control writes straight into the _logic object through EditLogic, EditRule or the
 * condition editors' Changed events. The _filling flag silences those handlers while code is
 * filling controls itself. Unsaved state is found by comparing _logic.ToJson() with the _savedJson
 * snapshot taken at each load, save or discard. Actions that replace the loaded logic go through
 * Switch and ConfirmDiscard, and each load runs through LoadLogic, which refills the controls, the
 * list and the toolbar selector.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Yosou;

namespace JvMlKeiba.App;

/// <summary>
/// 予想ロジックの画面。ロジックを選び、その中身（名前・ベースライン・印、対象外の条件、見送りの条件、
/// ルールの一覧）をここで編集して保存・削除する。
///
/// 左に中身の一覧を、中央に選んだ行の設定を、右に選んだ条件の設定を置く。
/// 中央の土台と右の設定は最初に一度だけ作り、選択に応じて表示を切り替える。
/// </summary>
public sealed class FormYosouLogic : Form
{
    /// <summary>
    /// Owner window: its Services give access to stored logics, and it also opens the backtest
    /// screen and sizes this form.
    /// </summary>
    private readonly FormMain _main;
    /// <summary>
    /// Toolbar selector listing stored logic names; FillSelect rebuilds it and points it at
    /// _savedName.
    /// </summary>
    private readonly ToolStripComboBox _select = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ToolStripLabel _status = ToolBars.Status();

    /// <summary>
    /// The four center panels, one per list-row kind; all sit in _center and ShowSelected shows the
    /// one matching the selected row's kind.
    /// </summary>
    private readonly Panel _basePanel, _eligibilityPanel, _miokuriPanel, _rulePanel;
    private readonly TextBox _name = new() { Width = 260 };
    private readonly TextBox _description = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Index 0 stands for BaseKind.Flat and index 1 for BaseKind.Model; LoadLogic, EditLogic,
    /// UpdateBaseEnabled and BaseSummary all rely on this order.
    /// </summary>
    private readonly ComboBox _base = Combo("0 から", "モデルの値 × 倍率");
    private readonly Label _miokuriNote = new()
    {
        Dock = DockStyle.Top,
        AutoSize = false,
        Height = 66,
        Padding = new Padding(0, 0, 0, 6),
        UseMnemonic = false,
        Text = "点を算出して印を決定したあとの結果で見送ります（例: 1位と2位の点の差 < 3、切ったあとの残り頭数 ≤ 4、軸の単勝オッズ < 1.5）。"
             + "クラス・芝ダート・頭数などレースの性質で見送るのは、左の「対象外の条件」です。",
    };
    /// <summary>
    /// Items follow YosouLogicItems.Models order, so a combo index maps back to Models[index].Key.
    /// </summary>
    private readonly ComboBox _baseModel = Combo(YosouLogicItems.Models.Select(m => m.Label).ToArray());
    /// <summary>
    /// Index 1 stands for the "raw" metric and index 0 for "hensachi".
    /// </summary>
    private readonly ComboBox _baseMetric = Combo("偏差値", "予測");
    /// <summary>
    /// Range is 0 to 10000; LoadLogic clamps BaseScale into it because NumericUpDown throws when
    /// Value is set outside Minimum and Maximum.
    /// </summary>
    private readonly NumericUpDown _baseScale = new() { Minimum = 0, Maximum = 10000, DecimalPlaces = 2, Width = 80 };
    private readonly TextBox _marks = new() { Width = 120 };
    private readonly TextBox _restMark = new() { Width = 40 };

    private readonly CheckBox _eligibility = new()
    {
        Text = "予想の対象外のレースは見送り",
        AutoSize = true,
        Dock = DockStyle.Top,
    };
    private readonly Panel _eligibilityHost = new() { Dock = DockStyle.Fill, AutoScroll = true };

    /// <summary>
    /// Owner-drawn with variable row heights so section headings can be shorter than the two-line
    /// entries (see MeasureItem and DrawEntry).
    /// </summary>
    private readonly ListBox _list = new()
    {
        Dock = DockStyle.Fill,
        DrawMode = DrawMode.OwnerDrawVariable,
        IntegralHeight = false,
    };
    private readonly TextBox _ruleName = new() { Width = 260 };
    /// <summary>
    /// Items follow YosouLogicText.Actions order, so index i maps to Actions[i].Action in EditRule
    /// and back again in ShowRule.
    /// </summary>
    private readonly ComboBox _ruleAction = Combo(YosouLogicText.Actions.Select(a => a.Label).ToArray());
    private readonly NumericUpDown _rulePoints = new() { Minimum = 0, Maximum = 1000, DecimalPlaces = 2, Width = 80 };
    /// <summary>
    /// Three condition editors: the selected rule's horse conditions and race scope, and the
    /// logic's miokuri group; each one's property view is detached and hosted in the right column.
    /// </summary>
    private readonly ConditionGroupEditor _when = new() { Dock = DockStyle.Fill };
    private readonly ConditionGroupEditor _scope = new() { Dock = DockStyle.Fill };
    private readonly ConditionGroupEditor _miokuri = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Rebuilt on every load by BuildEligibilityPage, so it is null only before the first load.
    /// </summary>
    private RaceAutoMarkRulePage? _eligibilityPage;
    private readonly TabControl _ruleTabs = new() { Dock = DockStyle.Fill };
    private readonly Label _centerCaption = Caption("");
    private readonly Panel _center = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Property views detached from the three editors in the constructor; ShowProperties shows at
    /// most one of them.
    /// </summary>
    private readonly Control _whenProps, _scopeProps, _miokuriProps;
    private readonly Panel _propsHost = new() { Dock = DockStyle.Fill };
    private readonly Label _propsHint = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        UseMnemonic = false,
        ForeColor = SystemColors.GrayText,
        Padding = new Padding(4, 6, 4, 4),
        Text = "ルールか見送りの条件を選択し、条件を選択すると、条件の設定を表示します。",
    };
    /// <summary>
    /// Buttons made by Mini without always; ShowSelected enables them only while a rule row is
    /// selected.
    /// </summary>
    private readonly List<Button> _ruleButtons = [];

    /// <summary>
    /// Set by LoadLogic, which first runs at the end of the constructor; Dirty and EditLogic guard
    /// against the null before that.
    /// </summary>
    private YosouLogic _logic;
    /// <summary>
    /// Name under which the edited logic is stored, or null while it has never been saved; Save
    /// uses it to tell saving in place from a clash with another logic.
    /// </summary>
    private string? _savedName;
    /// <summary>
    /// JSON of _logic at the last load, save or discard; the duplicate action sets it to null so
    /// the copy counts as unsaved.
    /// </summary>
    private string _savedJson;
    /// <summary>
    /// True while code is setting control values; change handlers return early so these fills
    /// neither write back into _logic nor touch the unsaved status.
    /// </summary>
    private bool _filling;

    /// <summary>変えていて、まだ保存していない変更があるか。</summary>
    private bool Dirty => _logic != null && _logic.ToJson() != _savedJson;

    /// <summary>
    /// Builds all controls and the layout once, then loads whatever GetLogic returns for name; a
    /// null result becomes a new unsaved logic in LoadLogic.
    /// </summary>
    public FormYosouLogic(FormMain main, string? name = null)
    {
        _main = main;
        Text = "予想ロジック";
        AppIcon.Apply(this);

        var toolbar = ToolBars.Create(this);
        var size = ToolBars.IconSize(toolbar);
        // Each toolbar action that replaces the loaded logic is wrapped in Switch, so unsaved
        // edits are offered for saving first.
        toolbar.Items.AddRange(
        [
            new ToolStripLabel("ロジック"),
            _select,
            new ToolStripSeparator(),
            ToolBars.Button("新規", ToolIcons.Add(size), "空のロジックを作成します",
                () => Switch(() => LoadLogic(new YosouLogic { Name = "新しいロジック" }, null))),
            ToolBars.Button("複製", null, "このロジックを複製します", () => Switch(() =>
            {
                // The duplicate gets no saved name, and clearing _savedJson right after LoadLogic
                // makes Dirty true, so switching away or closing prompts before the copy is lost.
                var copied = YosouLogicText.Clone(_logic);
                copied.Name = _logic.Name + " のコピー";
                LoadLogic(copied, null);
                _savedJson = null;
                MarkDirty();
            })),
            ToolBars.Button("削除", ToolIcons.Delete(size), "このロジックを削除します", Delete),
            ToolBars.Button("保存", ToolIcons.Save(size), "このロジックを保存します", () => Save()),
            ToolBars.Button("名前を付けて保存", null,
                "今の中身を別の名前のロジックとして保存します（元のロジックは変更しません）", () => SaveAs()),
            ToolBars.Button("成績", ToolIcons.YosouSeiseki(size), "このロジックの過去のレースでの成績（予想ロジックの成績の画面）を開きます",
                () => _main.ShowYosouBacktest(_savedName)),

            new ToolStripSeparator(),
            _status,
        ]);

        _select.ComboBox.Width = LogicalToDeviceUnits(200);
        _base.Width = LogicalToDeviceUnits(170);
        // Picking a different name loads it; with revert set, a cancelled prompt refills the
        // selector so it goes back to showing _savedName.
        _select.SelectedIndexChanged += (_, _) =>
        {
            if (_filling) return;
            var (picked, pickedSavedName) = (_select.SelectedItem, _savedName);
            // Re-picking the logic already loaded does nothing.
            if (picked is not string p || p == pickedSavedName) return;
            Switch(
                () => LoadLogic(_main.Services.YosouLogic.GetLogic(p), p),
                revert: true);
        };

        // Each base-panel field change rewrites every base field of _logic through EditLogic.
        foreach (var c in new Control[] { _name, _description, _marks, _restMark })
            c.TextChanged += (_, _) => EditLogic();
        foreach (var c in new ComboBox[] { _base, _baseModel, _baseMetric })
            c.SelectedIndexChanged += (_, _) => EditLogic();
        _baseScale.ValueChanged += (_, _) => EditLogic();

        var baseTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        baseTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        baseTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Adds a label to the first column and a wrapping row of controls to the second column of
        // baseTable.
        void AddRow(string label, params Control[] controls)
        {
            baseTable.Controls.Add(Label(label));
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
            row.Controls.AddRange(controls);
            baseTable.Controls.Add(row);
        }

        AddRow("名前", _name);
        baseTable.Controls.Add(Label("説明"));
        baseTable.Controls.Add(_description);
        AddRow("ベースライン", _base, Label("モデル"), _baseModel, _baseMetric, Label("倍率"), _baseScale);
        AddRow("印", _marks, Hint(", で区切る。先頭が軸"));
        AddRow("残りの印", _restMark);
        _basePanel = new Panel { Dock = DockStyle.Fill };
        _basePanel.Controls.Add(baseTable);

        _eligibilityPanel = new Panel { Dock = DockStyle.Fill };
        _eligibilityHost.Resize += (_, _) => FitEligibilityWidth();
        _eligibilityPanel.Controls.Add(_eligibilityHost);
        // Added after the Fill host, the Top-docked checkbox is laid out first and the host takes
        // the remaining space, since WinForms docks later-added controls first.
        _eligibilityPanel.Controls.Add(_eligibility);
        _eligibility.CheckedChanged += (_, _) => EditLogic();

        _miokuriPanel = new Panel { Dock = DockStyle.Fill };
        // Rescales the 66-pixel height from the initializer for the current DPI.
        _miokuriNote.Height = LogicalToDeviceUnits(66);
        _miokuriPanel.Controls.Add(_miokuri);
        _miokuriPanel.Controls.Add(_miokuriNote);

        var ruleHead = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 0, 0, 6),
        };
        ruleHead.Controls.AddRange(
        [
            Row(Label("名前"), _ruleName),
            Row(Label("動作"), _ruleAction, Label("点"), _rulePoints),
        ]);
        // Tab index 0 holds the horse conditions and index 1 the race scope; ShowProperties picks
        // the property view by that index.
        _ruleTabs.TabPages.Add(Page("馬の条件", _when));
        _ruleTabs.TabPages.Add(Page("適用するレース（空ならすべて）", _scope));
        _ruleTabs.SelectedIndexChanged += (_, _) => ShowProperties();
        _rulePanel = new Panel { Dock = DockStyle.Fill };
        _rulePanel.Controls.Add(_ruleTabs);
        _rulePanel.Controls.Add(ruleHead);

        _ruleName.TextChanged += (_, _) => EditRule();
        _ruleAction.SelectedIndexChanged += (_, _) => EditRule();
        _rulePoints.ValueChanged += (_, _) => EditRule();
        // These handlers copy nothing into _logic; they repaint the list so row summaries redraw
        // and refresh the unsaved status.
        _when.Changed += () => { _list.Invalidate(); MarkDirty(); };
        _scope.Changed += () => { _list.Invalidate(); MarkDirty(); };
        _miokuri.Changed += () => { _list.Invalidate(); MarkDirty(); };

        // All center panels start hidden and share _center; ShowSelected toggles their visibility.
        foreach (var p in new Panel[] { _basePanel, _eligibilityPanel, _miokuriPanel, _rulePanel })
        {
            p.Visible = false;
            _center.Controls.Add(p);
        }
        // Each editor's property view is taken out of the editor and placed in the right-hand
        // host.
        _whenProps = _when.DetachProperties();
        _scopeProps = _scope.DetachProperties();
        _miokuriProps = _miokuri.DetachProperties();
        foreach (var c in new Control[] { _whenProps, _scopeProps, _miokuriProps })
        {
            c.Visible = false;
            _propsHost.Controls.Add(c);
        }
        // The hint is added last, so as a Top-docked control it is laid out above the property
        // views.
        _propsHost.Controls.Add(_propsHint);

        _list.MeasureItem += (_, e) =>
        {
            // Section headings are 24 logical units high, other rows 42 to fit two text lines.
            e.ItemHeight = _list.Items[e.Index] is Entry { Kind: EntryKind.Section }
                ? LogicalToDeviceUnits(24) : LogicalToDeviceUnits(42);
        };
        _list.DrawItem += (_, e) => DrawEntry(e);
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        // MouseDown only toggles when the click lands on a rule's check box area; the ListBox
        // still handles selection itself.
        _list.MouseDown += (_, e) => ToggleAt(e.Location);
        _list.KeyDown += (_, e) =>
        {
            // Space toggles the selected rule as a keyboard alternative to clicking its check box;
            // Handled stops further processing of the key.
            if (e.KeyCode == Keys.Space && SelectedRule() is { } r)
            {
                ToggleRule(r);
                e.Handled = true;
            }
        };
        var ruleButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        // Only the add button is always enabled, so a rule can be added even with no rule
        // selected.
        ruleButtons.Controls.AddRange(
        [
            Mini("ルールを追加", AddRule, always: true),
            Mini("複製", CopyRule),
            Mini("上へ", () => MoveRule(-1)),
            Mini("下へ", () => MoveRule(1)),
            Mini("削除", DeleteRule),
        ]);

        var leftBody = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        leftBody.Controls.Add(_list);
        leftBody.Controls.Add(ruleButtons);

        var editorGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            Padding = new Padding(8, 6, 8, 8),
        };
        // Left column is fixed at 360 logical units and center and right share the rest 60:40; row
        // 0 holds content-sized captions, row 1 the bodies.
        editorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LogicalToDeviceUnits(360)));
        editorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        editorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        editorGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editorGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        editorGrid.Controls.Add(Caption("ロジックの中身"), 0, 0);
        editorGrid.Controls.Add(leftBody, 0, 1);
        editorGrid.Controls.Add(_centerCaption, 1, 0);
        editorGrid.Controls.Add(_center, 1, 1);
        editorGrid.Controls.Add(Caption("選択した条件の設定"), 2, 0);
        editorGrid.Controls.Add(_propsHost, 2, 1);
        Controls.Add(editorGrid);

        // Added after editorGrid so the toolbar docks first and the grid fills what is left.
        Controls.Add(toolbar);
        var target = _main.Services.YosouLogic.GetLogic(name);
        LoadLogic(target, target?.Name);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Requests a 1340 × 760 logical-unit size from the main window.
        _main.FitChild(this, LogicalToDeviceUnits(1340), LogicalToDeviceUnits(760));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Scrolls the list back to the top once the form is visible.
        _list.TopIndex = 0;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling the save prompt, or a failed save, keeps the form open.
        if (!ConfirmDiscard())
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Runs next only after unsaved changes are saved or discarded; on cancel next is skipped and,
    /// if revert is set, the selector is rebuilt so it no longer shows the rejected choice.
    /// </summary>
    private void Switch(Action next, bool revert = false)
    {
        if (ConfirmDiscard())
        {
            next();
            return;
        }
        if (revert) FillSelect();
    }

    private bool ConfirmDiscard()
    {
        // A clean logic is replaced without any prompt.
        if (!Dirty) return true;
        var answer = MessageBox.Show(
            this, $"「{_logic.Name}」を保存していません。保存しますか？", Text,
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel) return false;
        // A failed save (empty or duplicate name) returns false, so the caller drops its switch or
        // close.
        if (answer == DialogResult.Yes) return Save();
        // 保存しないで捨てる。画面はそのままにして、未保存は解消する
        _savedJson = _logic.ToJson();
        return true;
    }

    private void LoadLogic(YosouLogic? logic, string? savedName)
    {
        // The form edits the object Clone returns, not logic itself, and a null logic becomes a
        // fresh unsaved one named 新しいロジック.
        _logic = YosouLogicText.Clone(logic ?? new YosouLogic { Name = "新しいロジック" });
        _savedName = savedName;

        // Controls are filled with _filling set so their change events don't run EditLogic on a
        // half-filled form; finally clears the flag even if a setter throws.
        _filling = true;
        try
        {
            _name.Text = _logic.Name;
            _description.Text = _logic.Description;
            // Index 1 for BaseKind.Model, index 0 for any other kind.
            _base.SelectedIndex = _logic.Base == BaseKind.Model ? 1 : 0;
            // 見つからないときは先頭
            _baseModel.SelectedIndex = Math.Max(0,
                YosouLogicItems.Models.Select(m => m.Key).ToList().IndexOf(_logic.BaseModel));
            _baseMetric.SelectedIndex = _logic.BaseMetric == "raw" ? 1 : 0;
            // Clamped to the NumericUpDown range because setting Value outside it throws; a stored
            // 12000, for instance, shows as 10000.
            _baseScale.Value = (decimal)Math.Clamp(_logic.BaseScale, 0, 10000);
            _marks.Text = string.Join(",", _logic.Marks);
            _restMark.Text = _logic.RestMark ?? "";
            // The checkbox reflects only whether an eligibility rule exists at all.
            _eligibility.Checked = _logic.Eligibility != null;
            UpdateBaseEnabled();
            BuildEligibilityPage();
        }
        finally
        {
            _filling = false;
        }
        // The miokuri editor gets the Result item kind, while ShowRule gives the rule editors Uma
        // and Race.
        _miokuri.SetGroup(_logic.Miokuri, LogicItemKind.Result);

        var first = _logic.Rules.FirstOrDefault();
        // Opens on the first rule when there is one, otherwise on the baseline row.
        FillList(first != null ? new Entry(EntryKind.Rule, first) : new Entry(EntryKind.Base));
        _list.TopIndex = 0;
        FillSelect();
        // The snapshot is taken after everything is filled, so the freshly loaded state counts as
        // clean; ShowStatus then clears any leftover message.
        _savedJson = _logic.ToJson();
        ShowStatus();
    }

    /// <summary>
    /// Replaces the eligibility view with a new page for the current logic, passing a default
    /// YosouEligibilityRule when the logic has none so the page has a rule to edit before the
    /// checkbox is ticked.
    /// </summary>
    private void BuildEligibilityPage()
    {
        _eligibilityHost.Controls.Clear();
        _eligibilityPage = new RaceAutoMarkRulePage(this, _logic.Eligibility ?? new YosouEligibilityRule(),
            "チェックした条件に一致するレースは、このロジックでは点を算出せずに見送ります。");
        _eligibilityPage.View.Margin = new Padding(0, 6, 0, 0);
        // Flow rows are set to wrap so long rows break onto more lines within the width
        // FitEligibilityWidth sets.
        foreach (var row in Descendants(_eligibilityPage.View).OfType<FlowLayoutPanel>())
            row.WrapContents = true;
        FitEligibilityWidth();
        _eligibilityPage.View.Enabled = _eligibility.Checked;
        _eligibilityPage.Changed += () =>
        {
            // Page edits reach _logic only while the checkbox is ticked; unticked, Eligibility
            // stays null.
            if (_filling || !_eligibility.Checked) return;
            _logic.Eligibility = _eligibilityPage.Rule;
            _list.Invalidate();
            MarkDirty();
        };
        _eligibilityHost.Controls.Add(_eligibilityPage.View);
    }

    /// <summary>
    /// Caps each flow row of the eligibility view at the host width minus 40 logical units, with a
    /// floor of 200: a 500-pixel host at 100% scaling gives 460, a 220-pixel host gives 200. Height
    /// 0 in MaximumSize leaves height unlimited.
    /// </summary>
    private void FitEligibilityWidth()
    {
        if (_eligibilityPage == null) return;
        int width = Math.Max(
            LogicalToDeviceUnits(200),
            _eligibilityHost.ClientSize.Width - LogicalToDeviceUnits(40));
        foreach (var row in Descendants(_eligibilityPage.View).OfType<FlowLayoutPanel>())
            row.MaximumSize = new Size(width, 0);
    }

    /// <summary>
    /// Rebuilds the selector from the stored logics and selects _savedName, with _filling set so
    /// SelectedIndexChanged does not start a switch.
    /// </summary>
    private void FillSelect()
    {
        _filling = true;
        try
        {
            _select.Items.Clear();
            foreach (var l in _main.Services.YosouLogic.GetLogics())
                _select.Items.Add(l.Name);
            _select.SelectedItem = _savedName;
        }
        finally
        {
            _filling = false;
        }
    }

    /// <summary>保存する。保存したら true。</summary>
    private bool Save()
    {
        var name = _name.Text.Trim();
        if (name == "")
        {
            MessageBox.Show(this, "名前を入力してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // A stored name is rejected unless it is this logic's own saved name, so saving in place
        // and saving under an unused name both pass.
        if (_main.Services.YosouLogic.GetLogics().Any(l => l.Name == name) && name != _savedName)
        {
            MessageBox.Show(this, $"「{name}」はもうあります。別の名前にしてください。", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        _logic.Name = name;
        // Passes the previous saved name (null when never saved) along with the logic.
        _main.Services.YosouLogic.Save(_logic, _savedName);
        _savedName = name;
        _savedJson = _logic.ToJson();
        // Refreshes the selector so a new or renamed entry appears and is selected.
        FillSelect();
        ShowStatus("保存しました");
        return true;
    }

    /// <summary>いま選んでいるロジックの中身を、打ち込んだ名前の<b>新しいロジック</b>として保存する（元のロジックは変更しない）。</summary>
    private bool SaveAs()
    {
        // 既定の名前は「<いまの名前> のコピー」。もう使った名前なら末尾に2、3…を足して空いた名前にする
        var taken = _main.Services.YosouLogic.GetLogics().Select(l => l.Name).ToHashSet();
        var suggestion = _logic.Name + " のコピー";
        // Trace: for name A with "A のコピー" and "A のコピー2" taken, i = 2 gives a taken name, so i = 3
        // yields "A のコピー3".
        for (var i = 2; taken.Contains(suggestion); i++)
            suggestion = $"{_logic.Name} のコピー{i}";

        string? name;
        while (true)
        {
            // Asks until the user cancels (AskText returns null) or gives a non-empty name no
            // stored logic uses; the current logic's own name is in taken too, so this never
            // overwrites it.
            name = UiPrompt.AskText(this,
                "今の中身を、この名前の新しいロジックとして保存します（元のロジックは変更しません）。",
                "名前を付けて保存", suggestion)?.Trim();
            if (name == null) return false;
            if (name == "")
            {
                UiPrompt.Warn(this, "名前を入力してください。", Text);
                // After an empty entry the prompt restarts from the plain "<name> のコピー"
                // suggestion, even when that one is taken.
                suggestion = _logic.Name + " のコピー";
                continue;
            }
            if (!taken.Contains(name)) break;
            UiPrompt.Warn(this, $"「{name}」はもうあります。別の名前にしてください。", Text);
            // A taken name is offered back so the user can edit it.
            suggestion = name;
        }
        _logic.Name = name;
        // Saved with no previous name, so it goes in as a new logic.
        _main.Services.YosouLogic.Save(_logic, null);
        _savedName = name;
        _savedJson = _logic.ToJson();
        // The name box is updated under _filling so EditLogic does not run for this change.
        _filling = true;
        try
        {
            _name.Text = name;
        }
        finally
        {
            _filling = false;
        }
        _list.Invalidate(); // 一覧の「名前・ベースライン・印」の行を描き直す
        FillSelect();
        ShowStatus($"「{name}」として保存しました");
        return true;
    }

    /// <summary>
    /// When nothing has been saved, drops the edits without a prompt and loads what GetLogic(null)
    /// returns; otherwise deletes the stored logic after confirmation and loads that fallback the
    /// same way.
    /// </summary>
    private void Delete()
    {
        if (_savedName == null) // 保存していないロジックを捨てる
        {
            var saved = _main.Services.YosouLogic.GetLogic(null);
            LoadLogic(saved, saved?.Name);
            return;
        }
        if (MessageBox.Show(this, $"「{_savedName}」を削除しますか？", Text,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        _main.Services.YosouLogic.Delete(_savedName);
        var fallback = _main.Services.YosouLogic.GetLogic(null);
        LoadLogic(fallback, fallback?.Name);
    }

    private void MarkDirty()
    {
        // Ignored during fills so loading or selecting does not touch the status text.
        if (_filling) return;
        ShowStatus();
    }

    /// <summary>
    /// An explicit message wins; otherwise the text tells whether Dirty is true and is empty when
    /// it is not.
    /// </summary>
    private void ShowStatus(string? message = null)
    {
        _status.Text = message ?? (Dirty ? "保存していない変更があります" : "");
    }

    /// <summary>
    /// Rewrites every base field of _logic from the controls on any change, then keeps the enabled
    /// states, the list summary and the status in step.
    /// </summary>
    private void EditLogic()
    {
        if (_filling || _logic == null) return;
        _logic.Name = _name.Text.Trim();
        _logic.Description = _description.Text;
        _logic.Base = _base.SelectedIndex == 1 ? BaseKind.Model : BaseKind.Flat;
        // Index -1 (nothing selected) leaves BaseModel unchanged.
        if (_baseModel.SelectedIndex >= 0) _logic.BaseModel = YosouLogicItems.Models[_baseModel.SelectedIndex].Key;
        // 選択肢は「偏差値/予測」だけなので、それ以外（"偏差値"）に丸めてよい
        _logic.BaseMetric = _baseMetric.SelectedIndex == 1 ? "raw" : "hensachi";
        _logic.BaseScale = (double)_baseScale.Value;
        // Splits on both ASCII and Japanese commas, trims, and drops blanks: "A, B、C,," becomes A,
        // B, C.
        _logic.Marks = _marks.Text.Split([',', '、'], StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).Where(m => m != "").ToList();
        _logic.RestMark = _restMark.Text.Trim();
        // Unticked clears the rule; ticked takes the page's rule, or a new default one if there is
        // no page.
        _logic.Eligibility = _eligibility.Checked
            ? _eligibilityPage?.Rule ?? new YosouEligibilityRule()
            : null;
        if (_eligibilityPage != null)
            _eligibilityPage.View.Enabled = _eligibility.Checked;
        // Model, metric and scale are only editable when the baseline is the model value.
        UpdateBaseEnabled();
        _list.Invalidate();
        MarkDirty();
    }

    private void UpdateBaseEnabled()
    {
        var modelOn = _base.SelectedIndex == 1;
        _baseModel.Enabled = _baseMetric.Enabled = _baseScale.Enabled = modelOn;
    }

    private string BaseSummary()
    {
        // Text for the baseline row, such as "<model label>の偏差値 × <scale>" for a model baseline or
        // "0 から" for a flat one.
        var baseText = _logic.Base == BaseKind.Model
            ? $"{YosouLogicItems.Models.FirstOrDefault(m => m.Key == _logic.BaseModel).Label}の{(_logic.BaseMetric == "raw" ? "予測" : "偏差値")} × {NumberText.Setting(_logic.BaseScale)}"
            : "0 から";
        return $"ベースライン: {baseText}　印: {string.Join(",", _logic.Marks)} 残り {_logic.RestMark}";
    }

    /// <summary>
    /// Null when nothing, or a non-Entry item, is selected; SelectedRule is non-null only on rule
    /// rows.
    /// </summary>
    private Entry? SelectedEntry() => _list.SelectedItem as Entry;
    private LogicRule? SelectedRule() => SelectedEntry()?.Rule;

    /// <summary>左の一覧を作り直し、<paramref name="select"/> に合う行を選ぶ。</summary>
    private void FillList(Entry? select)
    {
        // Fills with _filling set so SelectedIndex changes don't run ShowSelected midway; it runs
        // once at the end instead.
        _filling = true;
        try
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            // Row order is fixed: heading, Base, Eligibility, Miokuri, heading, then one row per
            // rule in _logic.Rules order, so index 1 is always the Base row.
            _list.Items.Add(new Entry(EntryKind.Section, Title: "全体"));
            _list.Items.Add(new Entry(EntryKind.Base));
            _list.Items.Add(new Entry(EntryKind.Eligibility));
            _list.Items.Add(new Entry(EntryKind.Miokuri));
            _list.Items.Add(new Entry(EntryKind.Section, Title: "ルール"));
            foreach (var r in _logic.Rules)
                _list.Items.Add(new Entry(EntryKind.Rule, r));
            _list.EndUpdate();

            // Finds the first row of the requested kind; for a rule request the row must hold the
            // same LogicRule instance, so Entry(Rule, r) matches only the row built from r.
            var index = _list.Items.Cast<Entry>().ToList().FindIndex(e =>
                select != null && e.Kind == select.Kind && e.Kind != EntryKind.Section
                && (select.Rule == null || ReferenceEquals(e.Rule, select.Rule)));
            _list.SelectedIndex = index >= 0 ? index : 1; // 何もなければ「ベースライン・印」
        }
        finally
        {
            _filling = false;
        }
        ShowSelected();
    }

    /// <summary>選んだ行に合う設定を中央に出す。</summary>
    private void ShowSelected()
    {
        if (_filling) return;
        if (SelectedEntry() is { Kind: EntryKind.Section })
        {
            // 見出しを選んでも設定は開かず、下の行へ送る
            var below = _list.SelectedIndex + 1;
            // Setting the index raises SelectedIndexChanged, which re-enters ShowSelected for the
            // row below; the rules heading with no rules is the last item, so the display stays as
            // it was.
            if (below < _list.Items.Count) _list.SelectedIndex = below;
            return;
        }

        var entry = SelectedEntry();
        // With nothing selected it behaves as if the Base row were selected.
        var kind = entry?.Kind ?? EntryKind.Base;
        _centerCaption.Text = kind switch
        {
            EntryKind.Rule => "選択したルール",
            EntryKind.Eligibility => "対象外の条件（一致するレースは予想せずに見送り）",
            EntryKind.Miokuri => "見送りの条件（点を算出して印を決定したあとの結果。一致すれば見送り）",
            _ => "全体の設定",
        };
        _basePanel.Visible = kind == EntryKind.Base;
        _eligibilityPanel.Visible = kind == EntryKind.Eligibility;
        _miokuriPanel.Visible = kind == EntryKind.Miokuri;
        _rulePanel.Visible = kind == EntryKind.Rule;
        foreach (var b in _ruleButtons)
            b.Enabled = kind == EntryKind.Rule;
        // The rule panel is filled from the selected rule before the right column is updated.
        if (kind == EntryKind.Rule) ShowRule(entry!.Rule!);
        ShowProperties();
    }

    /// <summary>選んでいる条件（または入れ物）に合う設定を右に出す。</summary>
    private void ShowProperties()
    {
        // Rule rows show the scope or horse-condition view by the selected tab, miokuri rows their
        // own view; other rows show the hint instead.
        Control? page = SelectedEntry()?.Kind switch
        {
            EntryKind.Rule => _ruleTabs.SelectedIndex == 1 ? _scopeProps : _whenProps,
            EntryKind.Miokuri => _miokuriProps,
            _ => null,
        };
        foreach (var p in new Control[] { _whenProps, _scopeProps, _miokuriProps })
            p.Visible = p == page;
        _propsHint.Visible = page == null;
    }

    /// <summary>ルールを1行描く。先頭の四角と文字で動作を示す（行全体に色は塗らない）。</summary>
    private void DrawEntry(DrawItemEventArgs e)
    {
        // Index -1 and non-Entry items are not drawn.
        if (e.Index < 0 || _list.Items[e.Index] is not Entry entry) return;
        var g = e.Graphics;
        var bounds = e.Bounds;
        // Headings never draw as selected, even while the selection passes over them.
        var selected = (e.State & DrawItemState.Selected) != 0 && entry.Kind != EntryKind.Section;

        using (var back = new SolidBrush(entry.Kind == EntryKind.Section ? SystemColors.Control
               : selected ? SystemColors.Highlight : _list.BackColor))
            g.FillRectangle(back, bounds);

        // Secondary text uses a font at 90% of the list font size.
        var small = FontCache.Of(_list.Font.FontFamily.Name, _list.Font.Size * 0.9f, FontStyle.Regular, _list.Font.Unit);
        if (entry.Kind == EntryKind.Section)
        {
            var text = entry.Title == "ルール" ? $"ルール（上から順に判定）　{_logic.Rules.Count}件" : entry.Title!;
            TextRenderer.DrawText(g, text, small,
                Rectangle.Inflate(bounds, -LogicalToDeviceUnits(6), 0), SystemColors.GrayText, EntryFlags);
            return;
        }

        var titleColor = selected ? SystemColors.HighlightText : _list.ForeColor;
        var detailColor = selected ? SystemColors.HighlightText : SystemColors.GrayText;
        var pad = LogicalToDeviceUnits(6);
        var left = bounds.Left + pad;
        // Each non-heading row is split into two equal lines: title on top, summary below.
        var lineHeight = bounds.Height / 2;
        var line1 = new Rectangle(left, bounds.Top + LogicalToDeviceUnits(2), bounds.Width - pad * 2, lineHeight - LogicalToDeviceUnits(2));
        var line2 = new Rectangle(left, bounds.Top + lineHeight, bounds.Width - pad * 2, lineHeight - LogicalToDeviceUnits(2));

        string head;
        string detail;
        switch (entry.Kind)
        {
            case EntryKind.Base:
                head = "名前・ベースライン・印";
                detail = BaseSummary();
                break;
            case EntryKind.Eligibility:
                head = "対象外の条件";
                detail = _logic.Eligibility == null ? "使用しない" : _logic.Eligibility.Describe();
                break;
            case EntryKind.Miokuri:
                head = "見送りの条件（点を算出したあと）";
                detail = _logic.Miokuri.IsEmpty ? "なし" : YosouLogicText.Describe(_logic.Miokuri);
                break;
            default:
                var r = entry.Rule!;
                // Rule rows draw an enabled/disabled check box first; both text lines then shift
                // right by its width plus padding.
                var mark = LogicalToDeviceUnits(14);
                CheckBoxRenderer.DrawCheckBox(g,
                    new Point(left, line1.Top + (line1.Height - mark) / 2),
                    r.Enabled ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal);

                var gap = mark + pad;
                line1 = new Rectangle(line1.Left + gap, line1.Top, line1.Width - gap, line1.Height);
                line2 = new Rectangle(line2.Left + gap, line2.Top, line2.Width - gap, line2.Height);

                // The right-aligned tag is the action name plus its points text when PointsText
                // returns something; its width is the measured text plus 12 logical units.
                var label = YosouLogicText.NameOf(r.Action) + (YosouLogicText.PointsText(r.Action, r.Points) is { Length: > 0 } p ? " " + p : "");
                var labelWidth = TextRenderer.MeasureText(g, label, small, Size.Empty, TagFlags).Width + LogicalToDeviceUnits(12);
                var labelRect = new Rectangle(line1.Right - labelWidth, line1.Top + LogicalToDeviceUnits(1), labelWidth, line1.Height - LogicalToDeviceUnits(2));
                // Disabled rules get a grey tag instead of the action color.
                using (var tag = new SolidBrush(r.Enabled ? LogicActionColor.Of(r.Action) : SystemColors.ControlDark))
                    g.FillRectangle(tag, labelRect);
                TextRenderer.DrawText(g, label, small, labelRect, UiColors.OnFill, TagFlags);

                // The title line is narrowed so the name ends before the tag; disabled rule names
                // are struck out and greyed unless selected.
                line1 = new Rectangle(line1.Left, line1.Top, line1.Width - labelWidth - pad, line1.Height);
                var nameFont = r.Enabled ? _list.Font : FontCache.Of(_list.Font, FontStyle.Strikeout);
                if (!r.Enabled && !selected) titleColor = SystemColors.GrayText;
                TextRenderer.DrawText(g, r.Name, nameFont, line1, titleColor, EntryFlags);
                TextRenderer.DrawText(g, RuleSummary(r), small, line2, detailColor, EntryFlags);
                DrawSeparator(g, bounds);
                return;
        }
        TextRenderer.DrawText(g, head, _list.Font, line1, titleColor, EntryFlags);
        TextRenderer.DrawText(g, detail, small, line2, detailColor, EntryFlags);
        DrawSeparator(g, bounds);
    }

    /// <summary>
    /// Tag text is centered on its fill, and NoPrefix keeps &amp; in text from becoming a mnemonic.
    /// </summary>
    private const TextFormatFlags TagFlags
        = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
          | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    /// <summary>
    /// EndEllipsis cuts long single-line text with an ellipsis instead of wrapping.
    /// </summary>
    private static readonly TextFormatFlags EntryFlags
        = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

    private static void DrawSeparator(Graphics g, Rectangle r)
    {
        using var line = new Pen(UiColors.GridLine);
        // A one-pixel line on the item's bottom row separates entries.
        g.DrawLine(line, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
    }

    /// <summary>
    /// A rule with no horse conditions is summarised as not applied; the race scope is appended
    /// only when it has conditions.
    /// </summary>
    private static string RuleSummary(LogicRule r)
        => (r.When.IsEmpty ? "（馬の条件なし。適用しない）" : YosouLogicText.Describe(r.When))
           + (r.Scope.IsEmpty ? "" : $"　［レース: {YosouLogicText.Describe(r.Scope)}］");

    /// <summary>ルールの左の四角（有効・無効のスイッチ）を押したときだけ切り替える。</summary>
    private void ToggleAt(Point p)
    {
        var index = _list.IndexFromPoint(p);
        if (index < 0 || _list.Items[index] is not Entry { Kind: EntryKind.Rule } entry) return;
        // Only the first 22 logical units of a row count as the check box: 6 of padding plus the
        // 14-unit box DrawEntry draws, with 2 to spare; clicks further right just select the row.
        if (p.X > _list.GetItemRectangle(index).Left + LogicalToDeviceUnits(22)) return;
        ToggleRule(entry.Rule!);
    }

    private void ToggleRule(LogicRule rule)
    {
        // Flips the flag on the rule object in _logic, so the change is part of what Save stores.
        rule.Enabled = !rule.Enabled;
        _list.Invalidate();
        MarkDirty();
    }

    private void ShowRule(LogicRule r)
    {
        // 部品に値を入れるあいだの変更通知は無視する。終わったら元の状態に戻す
        var filling = _filling;
        // Restoring the earlier value rather than clearing it means a call made during another
        // fill does not end that fill early.
        _filling = true;
        try
        {
            _ruleName.Text = r.Name;
            // An action missing from Actions gives index -1, which leaves the combo empty.
            _ruleAction.SelectedIndex = YosouLogicText.Actions.Select(a => a.Action).ToList().IndexOf(r.Action);
            // Clamped into the 0 to 1000 range of the NumericUpDown, which throws on values
            // outside it.
            _rulePoints.Value = (decimal)Math.Clamp(r.Points, 0, 1000);
            // Points only apply to Multiply and Add, so the box is disabled for other actions.
            _rulePoints.Enabled = r.Action is LogicAction.Multiply or LogicAction.Add;
        }
        finally
        {
            _filling = filling;
        }
        // The editors are given their groups after the _filling block: Uma items for horse
        // conditions, Race items for the scope.
        _when.SetGroup(r.When, LogicItemKind.Uma);
        _scope.SetGroup(r.Scope, LogicItemKind.Race);
    }

    private void EditRule()
    {
        // Acts only when a rule row is selected, writing name, action and points straight into
        // that rule object.
        if (_filling || SelectedRule() is not { } r) return;
        r.Name = _ruleName.Text;
        if (_ruleAction.SelectedIndex >= 0) r.Action = YosouLogicText.Actions[_ruleAction.SelectedIndex].Action;
        r.Points = (double)_rulePoints.Value;
        _rulePoints.Enabled = r.Action is LogicAction.Multiply or LogicAction.Add;
        _list.Invalidate();
        MarkDirty();
    }

    private void AddRule()
    {
        var r = new LogicRule { Name = "新しいルール" };
        // 選んでいるルールのすぐ下に挿す。選んでいるのがルールでなければ末尾へ
        var at = SelectedRule() is { } sel ? _logic.Rules.IndexOf(sel) + 1 : _logic.Rules.Count;
        // With rules A, B, C and B selected, the new rule goes to index 2, between B and C.
        _logic.Rules.Insert(at, r);
        // FillList rebuilds the list and selects the new rule by reference.
        FillList(new Entry(EntryKind.Rule, r));
        MarkDirty();
    }

    private void CopyRule()
    {
        if (SelectedRule() is not { } r) return;
        // Wraps the rule in a throwaway YosouLogic so the logic-level Clone can be reused, then
        // takes its only rule.
        var copy = YosouLogicText.Clone(new YosouLogic { Rules = { r } }).Rules[0];
        copy.Name = r.Name + " のコピー";
        _logic.Rules.Insert(_logic.Rules.IndexOf(r) + 1, copy);
        FillList(new Entry(EntryKind.Rule, copy));
        MarkDirty();
    }

    private void DeleteRule()
    {
        if (SelectedRule() is not { } r) return;
        var index = _logic.Rules.IndexOf(r);
        _logic.Rules.Remove(r);
        // Selects the rule now at the removed index, or the last one: deleting C (index 2) from A,
        // B, C selects B; deleting the only rule selects the baseline row.
        var next = _logic.Rules.Count == 0 ? new Entry(EntryKind.Base)
            : new Entry(EntryKind.Rule, _logic.Rules[Math.Min(index, _logic.Rules.Count - 1)]);
        FillList(next);
        MarkDirty();
    }

    private void MoveRule(int delta)
    {
        if (SelectedRule() is not { } r) return;
        var i = _logic.Rules.IndexOf(r);
        var j = i + delta;
        // Moves past either end do nothing: moving the first rule up gives j = -1 and returns.
        if (j < 0 || j >= _logic.Rules.Count) return;
        // Removing then inserting at j swaps the rule with its neighbour; the list is rebuilt and
        // the moved rule reselected.
        _logic.Rules.RemoveAt(i);
        _logic.Rules.Insert(j, r);
        FillList(new Entry(EntryKind.Rule, r));
        MarkDirty();
    }

    /// <summary>画面確認用に、指定した種類の最初の行を選ぶ。</summary>
    internal void SelectEntryForShot(string kind)
    {
        // Unknown kinds fall back to Rule; when no row of that kind exists the selection is left
        // as it is.
        var want = kind switch
        {
            "base" => EntryKind.Base,
            "eligibility" => EntryKind.Eligibility,
            "miokuri" => EntryKind.Miokuri,
            _ => EntryKind.Rule,
        };
        var index = _list.Items.Cast<Entry>().ToList().FindIndex(e => e.Kind == want);
        if (index >= 0) _list.SelectedIndex = index;
        _list.TopIndex = 0;
    }

    /// <summary>画面確認用に、最初のルールの最初の条件を選ぶ。</summary>
    internal void SelectConditionForShot()
    {
        SelectEntryForShot("rule");
        // Selects the first horse condition of the first rule, if any, through the editor's test
        // hook.
        if (SelectedRule() is { } rule
            && rule.When.Conditions.FirstOrDefault() is { } condition)
            _when.SelectConditionForTest(condition);
    }

    /// <summary>画面確認用に、選択肢つきの条件を持つ最初のルールを選び、その条件を選ぶ。</summary>
    internal void SelectChoiceConditionForShot()
    {
        var entries = _list.Items.Cast<Entry>().ToList();
        // Finds the first rule whose horse conditions hold a choice condition anywhere, nested
        // groups included; returns silently when none does.
        var ruleIndex = entries.FindIndex(e => e.Rule != null && FirstChoiceCondition(e.Rule.When) != null);
        if (ruleIndex < 0) return;
        _list.SelectedIndex = ruleIndex;
        _when.SelectConditionForTest(FirstChoiceCondition(entries[ruleIndex].Rule!.When)!);
    }

    /// <summary>
    /// Yields every control below root depth-first, each parent before its children; root itself is
    /// not included.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in Descendants(c))
                yield return d;
        }
    }

    /// <summary>
    /// Drop-down-list combos accept only listed items; 140 is a default width some callers
    /// override.
    /// </summary>
    private static ComboBox Combo(params string[] items)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        combo.Items.AddRange(items);
        return combo;
    }

    /// <summary>
    /// UseMnemonic false keeps &amp; in label text literal; Hint and Caption do the same.
    /// </summary>
    private static Label Label(string text)
        => new() { Text = text, AutoSize = true, Margin = new Padding(8, 7, 2, 0), UseMnemonic = false };

    private static Label Hint(string text)
        => new()
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(6, 7, 2, 0),
            UseMnemonic = false,
            ForeColor = SystemColors.GrayText,
        };

    private static Label Caption(string text)
        => new() { Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, 4), UseMnemonic = false };

    /// <summary>一覧の上の小さなボタン。always でなければルールを選んでいるときだけ押せる。</summary>
    private Button Mini(string text, Action click, bool always = false)
    {
        var button = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 0, 4, 4) };
        button.Click += (_, _) => click();
        // Buttons without always join _ruleButtons, which ShowSelected enables only on rule rows.
        if (!always) _ruleButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Builds a tab page holding a single content control.
    /// </summary>
    private static TabPage Page(string title, Control content)
        => new(title) { Controls = { content } };

    /// <summary>コントロールを横に並べた行を作る。</summary>
    internal static FlowLayoutPanel Row(params Control[] controls)
    {
        // Non-wrapping row, used here for the two rule header lines.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>グループの中（入れ子のグループも含む）で、選択一覧が出る条件を先に見つける。</summary>
    internal static LogicCondition? FirstChoiceCondition(ConditionGroup group)
        => group.Conditions.FirstOrDefault(c => c.Op == CompareOp.In
                                                && YosouLogicItems.ChoicesOf(c.Item) != null)
           ?? group.Groups.Select(FirstChoiceCondition).FirstOrDefault(c => c != null);

    /// <summary>左の一覧の1行。</summary>
    private sealed record Entry(EntryKind Kind, LogicRule? Rule = null, string? Title = null);

    /// <summary>
    /// Kinds of rows in the left list; Section rows are headings with no settings of their own and
    /// are skipped when selected.
    /// </summary>
    private enum EntryKind
    {
        Section, // 見出し
        Base,
        Eligibility,
        Miokuri,
        Rule,
    }
}
