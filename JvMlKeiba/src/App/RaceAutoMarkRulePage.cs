/*
 * Builds a WinForms panel that shows a YosouEligibilityRule as checkboxes and a head-count spinner
 * in framed groups; callers either embed View or call ShowDialog, which wraps the same panel in a
 * modal dialog. The constructor creates the controls and fills them from the given rule through
 * Load. Only after that does it hook the change events that raise Changed, so the initial fill
 * does not fire Changed. Rule reads the controls back into a new rule on every access. The joken
 * and shubetsu checkbox arrays are matched to JokenChoices and ShubetsuChoices by index, so each
 * array and its choice list must stay in the same order.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 「検討除外」の自動設定ルールを画面に並べる部品。
/// 条件の種類（大分類）ごとに GroupBox の枠で括る。
///
/// ダイアログで使うときは <see cref="ShowDialog"/> の1回の呼び出しにまとめる
/// （OK/キャンセルのボタンと Enter/Esc もここにある）。
/// 画面に組み込むときは <see cref="View"/> を並べる。
/// </summary>
internal sealed class RaceAutoMarkRulePage
{
    /// <summary>
    /// 自動除外の案内文。<see cref="ShowDialog"/> / コンストラクタの note 引き数の既定値でもある。
    /// </summary>
    public const string AutoMarkNote =
        "レース一覧の「検討除外を自動設定」で、チェックした条件に一致するレースに印「除外」と理由を設定します（印かコメントがもうあるレースは変更しません）。";

    private readonly CheckBox[] _joken;    // 競走条件。インデックスは YosouEligibilityRule.JokenChoices に対応する
    private readonly CheckBox[] _shubetsu; // 年齢。YosouEligibilityRule.ShubetsuChoices
    private readonly CheckBox _shiba;      // コース。
    private readonly CheckBox _dirt;
    private readonly CheckBox _shougai;    // 障害競走（YosouEligibilityRule.ExcludeShougai）
    private readonly CheckBox _chokusen;   // 直線（YosouEligibilityRule.ExcludeChokusen）
    /// <summary>
    /// When this box is unticked, Rule reports MinTosu as 0 and the spinner is disabled; when it is
    /// ticked, the spinner value is used.
    /// </summary>
    private readonly CheckBox _useMinTosu;
    private readonly NumericUpDown _minTosu;
    private readonly CheckBox _fewPast;    // 過去走の少ないレース（YosouEligibilityRule.ExcludeFewPastRaces）
    private readonly CheckBox _handicap;
    private readonly CheckBox _wakate;
    private readonly CheckBox _hinba;

    /// <summary>条件を並べた部品（画面に組み込む用）。条件が変わると <see cref="Changed"/> が呼ばれる。</summary>
    public Control View { get; }

    /// <summary>条件（チェック状態・出走頭数の下限）が変わったとき。</summary>
    public event Action? Changed;

    /// <summary>現在の条件。</summary>
    public YosouEligibilityRule Rule => new()
    {
        ExcludedJokenCodes = Checked(_joken, YosouEligibilityRule.JokenChoices),
        ExcludedShubetsu = Checked(_shubetsu, YosouEligibilityRule.ShubetsuChoices),
        ExcludeShiba = _shiba.Checked,
        ExcludeDirt = _dirt.Checked,
        ExcludeShougai = _shougai.Checked,
        ExcludeChokusen = _chokusen.Checked,
        MinTosu = _useMinTosu.Checked ? (int)_minTosu.Value : 0,
        ExcludeFewPastRaces = _fewPast.Checked,
        ExcludeHandicap = _handicap.Checked,
        ExcludeWakate = _wakate.Checked,
        ExcludeHinbaOnly = _hinba.Checked,
    };

    /// <summary>
    /// 条件を編集するダイアログを出す。OK でルールを返し、キャンセルは null。
    /// </summary>
    public static YosouEligibilityRule? ShowDialog(IWin32Window owner, string title, string note, YosouEligibilityRule current)
    {
        // The form is built outside the using statement so the object initializer can set its
        // properties; the using then disposes the form, and with it the child controls, once the
        // dialog has closed.
        var form = new Form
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
        using (form)
        {
            AppIcon.Apply(form);
            // The form is passed as owner only so the page can scale its widths with the form's
            // DPI through LogicalToDeviceUnits.
            var body = new RaceAutoMarkRulePage(form, current, note);

            var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
            // With a right-to-left flow and Cancel added first, Cancel sits at the right edge and
            // OK sits to its left.
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Controls = { cancel, ok },
            };
            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
            };
            layout.Controls.Add(body.View);
            layout.Controls.Add(buttons);
            form.Controls.Add(layout);
            // AcceptButton and CancelButton bind Enter and Esc to these buttons, and their
            // DialogResult values close the dialog without click handlers.
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // Rule is read inside the using block, before the controls are disposed; Cancel, Esc
            // or closing the window gives null.
            return form.ShowDialog(owner) == DialogResult.OK ? body.Rule : null;
        }
    }

    /// <summary>
    /// 条件を編集する部品（画面埋め込み用）。
    /// </summary>
    public RaceAutoMarkRulePage(Control owner, YosouEligibilityRule current, string note = AutoMarkNote)
    {
        // One checkbox is created per choice, in choice order, which Checked and Load rely on when
        // they map checkboxes to codes by index.
        _joken = YosouEligibilityRule.JokenChoices.Select(c => CreateCheckBox(c.Name)).ToArray();
        _shubetsu = YosouEligibilityRule.ShubetsuChoices.Select(c => CreateCheckBox(c.Name)).ToArray();
        _shiba = CreateCheckBox("芝");
        _dirt = CreateCheckBox("ダート");
        _shougai = CreateCheckBox("障害");
        _chokusen = CreateCheckBox("直線");
        _useMinTosu = CreateCheckBox("出走馬が");
        _useMinTosu.Margin = new Padding(3, 4, 0, 2);
        // Load clamps the stored value into this 2–18 range before assigning it.
        _minTosu = new NumericUpDown
        {
            Minimum = 2,
            Maximum = 18,
            Width = owner.LogicalToDeviceUnits(48),
            TextAlign = HorizontalAlignment.Right,
        };
        var minTosuSuffix = new Label
        {
            Text = "頭未満",
            AutoSize = true,
            Margin = new Padding(0, 6, 12, 0),
        };
        _fewPast = CreateCheckBox("過去走の少ないレース（各馬3走までの合計が頭数×2未満）");
        _fewPast.Margin = new Padding(3, 4, 12, 2);
        _handicap = CreateCheckBox("ハンデ戦");
        _wakate = CreateCheckBox("若手騎手競走");
        _hinba = CreateCheckBox("牝馬限定");

        // Load also sets Enabled directly, because this handler only runs when Checked actually
        // changes, and unticked is already the initial state.
        _useMinTosu.CheckedChanged += (_, _) => _minTosu.Enabled = _useMinTosu.Checked;

        Load(current);
        // The events are hooked after Load, so building the page does not raise Changed, but later
        // Load calls from the reset button do.
        foreach (var box in _joken.Concat(_shubetsu).Concat([_shiba, _dirt, _shougai, _chokusen, _useMinTosu, _fewPast, _handicap, _wakate, _hinba]))
            box.CheckedChanged += (_, _) => Changed?.Invoke();
        _minTosu.ValueChanged += (_, _) => Changed?.Invoke();

        var resetButton = new Button
        {
            Text = "デフォルトに戻す",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 8, 3, 3),
        };
        // Each control whose state differs from the default fires its own event, so a single reset
        // can raise Changed several times.
        resetButton.Click += (_, _) => Load(new YosouEligibilityRule());

        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
        };
        // A maximum height of 0 leaves the height free, so the note wraps at 600 logical pixels
        // and grows downward.
        layout.Controls.Add(new Label
        {
            Text = note,
            AutoSize = true,
            UseMnemonic = false,
            MaximumSize = new Size(owner.LogicalToDeviceUnits(600), 0),
            Margin = new Padding(3, 0, 3, 6),
        });
        layout.Controls.Add(CreateGroup("条件", _joken));
        layout.Controls.Add(CreateGroup("年齢", _shubetsu));
        layout.Controls.Add(CreateGroup("コース", _shiba, _dirt, _shougai, _chokusen));
        layout.Controls.Add(CreateGroup("頭数・過去走", _useMinTosu, _minTosu, minTosuSuffix, _fewPast));
        layout.Controls.Add(CreateGroup("そのほか", _handicap, _wakate, _hinba));
        layout.Controls.Add(resetButton);
        View = layout;
    }

    /// <summary>
    /// Writes a rule into the controls. A choice box is ticked when its Code appears in the rule's
    /// list; codes that match no choice have no box, so they are absent from the next Rule.
    /// </summary>
    private void Load(YosouEligibilityRule rule)
    {
        for (var i = 0; i < _joken.Length; i++)
            _joken[i].Checked = rule.ExcludedJokenCodes.Contains(YosouEligibilityRule.JokenChoices[i].Code);
        for (var i = 0; i < _shubetsu.Length; i++)
            _shubetsu[i].Checked = rule.ExcludedShubetsu.Contains(YosouEligibilityRule.ShubetsuChoices[i].Code);
        _shiba.Checked = rule.ExcludeShiba;
        _dirt.Checked = rule.ExcludeDirt;
        _shougai.Checked = rule.ExcludeShougai;
        _chokusen.Checked = rule.ExcludeChokusen;
        _useMinTosu.Checked = rule.MinTosu > 0;
        // Setting a NumericUpDown value outside Minimum–Maximum throws, hence the clamp. Example:
        // MinTosu 0 leaves the box unticked and shows the default rule's MinTosu, clamped, for
        // when the box is ticked again. MinTosu 25 ticks the box and shows 18, so Rule then
        // returns 18.
        _minTosu.Value = Math.Clamp(rule.MinTosu > 0 ? rule.MinTosu : new YosouEligibilityRule().MinTosu, (int)_minTosu.Minimum, (int)_minTosu.Maximum);
        _minTosu.Enabled = _useMinTosu.Checked;
        _fewPast.Checked = rule.ExcludeFewPastRaces;
        _handicap.Checked = rule.ExcludeHandicap;
        _wakate.Checked = rule.ExcludeWakate;
        _hinba.Checked = rule.ExcludeHinbaOnly;
    }

    /// <summary>
    /// Returns the codes of the ticked boxes in choice order. Example: with boxes 0 and 2 ticked,
    /// it returns choices[0].Code and choices[2].Code.
    /// </summary>
    private static string[] Checked(CheckBox[] boxes, IReadOnlyList<YosouEligibilityChoice> choices)
    {
        return Enumerable.Range(0, boxes.Length)
            .Where(i => boxes[i].Checked)
            .Select(i => choices[i].Code)
            .ToArray();
    }

    /// <summary>
    /// UseMnemonic is off, so an ampersand in the text is shown as written instead of marking an
    /// access key.
    /// </summary>
    internal static CheckBox CreateCheckBox(string text)
    {
        return new CheckBox
        {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(3, 2, 12, 2),
        };
    }

    /// <summary>
    /// Items appear in argument order on one unwrapped row, and the group box auto-sizes to fit
    /// them.
    /// </summary>
    internal static GroupBox CreateGroup(string title, params Control[] items)
    {
        var flow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            WrapContents = false,
        };
        flow.Controls.AddRange(items);
        return new GroupBox
        {
            Text = title,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 3, 6, 3),
            Controls = { flow },
        };
    }
}
