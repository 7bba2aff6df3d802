/*
 * Builds and manages the bets for one race: the user picks a bet type and a method, marks horses
 * or frames in pick columns, and sees the resulting combinations with odds and amounts before
 * adding them to the race's saved bets. The pick state lives in _plan and the per-combination
 * overrides in _manual. Recalc turns these into _combos and _amounts, which the combination grid
 * and AddBaken read. Reload rebuilds _view from the bet service whenever data, bets or marks
 * change, then redraws both the plan and the saved-bet grid. Purchase and Deposit drive the Ipat
 * service, and the _purchasing flag blocks closing, navigating and a second run while either is in
 * flight.
 */
using System.ComponentModel;
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Jv;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>馬券画面。1レースの買い目を券種と方式から組み立てて登録し、IPATで購入する。</summary>
public sealed class FormBaken : Form
{
    /// <summary>
    /// Short aliases for the alignments used in the column tables below.
    /// </summary>
    const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>印から選択のコンボボックスで列が2つ以上のときだけ出す値。すべての列へその馬を追加する。</summary>
    const string AllColumns = "すべての列";

    /// <summary>印ごとに馬を置く列（列名）。印から選択で変えられる。</summary>
    static readonly Dictionary<string, string> MarkRule = new()
    {
        { "◎", "軸" },
        { "○", "相手" },
        { "▲", "相手" },
        { "△", "相手" },
    };

    /// <summary>印から選択で選べる印（消は除く）。</summary>
    static readonly string[] RuleMarks = YosouMark.UmaMarks.Where(m => m != "消").ToArray();

    /// <summary>
    /// Columns of the middle grid, which lists the expanded combinations. ComboGrid_DrawCell reads
    /// them by position: 0 is the combination, 1 the odds, 2 the amount and 3 the payout.
    /// </summary>
    static readonly GridColumn[] ComboColumns =
    [
        new("組", ColWidth.Half(14), AlignCenter),
        new("オッズ", ColWidth.Half(9), AlignRight),
        new("金額", ColWidth.Half(9), AlignRight),
        new("払戻", ColWidth.Half(10), AlignRight),
    ];

    /// <summary>
    /// Saved-bet grid columns used when purchasing is not relevant. BakenGrid_DrawCell selects each
    /// value by caption, so the grid works with either column set.
    /// </summary>
    static readonly GridColumn[] BakenColumnsBase =
    [
        new("券種", ColWidth.Full(3), AlignCenter),
        new("組", ColWidth.Half(14), AlignCenter),
        new("オッズ", ColWidth.Half(9), AlignRight),
        new("金額", ColWidth.Half(9), AlignRight),
        new("払戻", ColWidth.Half(10), AlignRight),
        new("結果", ColWidth.Full(3), AlignCenter),
    ];

    /// <summary>
    /// Same as the base set but with the 購入 column inserted after 金額, at index 4, ahead of 払戻 and
    /// 結果.
    /// </summary>
    static readonly GridColumn[] BakenColumnsIpat =
    [
        .. BakenColumnsBase.Take(4),
        new("購入", ColWidth.Half(10), AlignRight),
        .. BakenColumnsBase.Skip(4),
    ];

    /// <summary>券種の並び順（券種バーと購入確認の並び）。</summary>
    static readonly string[] TypeOrder = ["単勝", "複勝", "枠連", "馬連", "ワイド", "馬単", "三連複", "三連単"];

    /// <summary>
    /// Tooltip restored on the deposit button whenever nothing blocks depositing.
    /// </summary>
    const string DepositTip = "即 PAT の口座へ入金します（口座と金額を選択します）";
    /// <summary>
    /// Owner window. It gives access to the services, the status bar, window sizing and the
    /// horse-mark change event.
    /// </summary>
    readonly FormMain _main;

    /// <summary>
    /// Snapshot of the race (odds, marks, saved bets) rebuilt by Reload. It is null until the first
    /// Reload, which is why Recalc, RefreshBakens and the selection helpers check it.
    /// </summary>
    BakenRaceView _view;
    /// <summary>
    /// Current bet type, method and per-column picks. Its pick lists are cleared in place rather
    /// than replaced, except by the example selectors, which assign a new plan.
    /// </summary>
    BakenPlan _plan = new();
    /// <summary>
    /// Chosen amount method, set only by ChangeAllocation from the three radio buttons.
    /// </summary>
    BakenAllocation _allocation;

    /// <summary>
    /// Amounts typed by hand, keyed by the combination code from CodeOf. Because of the key, an
    /// override follows its combination when the pick set changes, and it is dropped only by
    /// ResetPicks or NavigateTo.
    /// </summary>
    readonly Dictionary<string, int> _manual = new(StringComparer.Ordinal);
    /// <summary>
    /// Combinations expanded from the current picks. The entries line up index by index with
    /// _amounts.
    /// </summary>
    List<int[]> _combos = [];
    /// <summary>
    /// Amount for each entry in _combos, in yen, from BakenAmounts.Allocate.
    /// </summary>
    int[] _amounts = [];

    /// <summary>上のツールバー（出馬表・レース移動・速報取得・入金）。</summary>
    readonly ToolStrip _topBar;
    /// <summary>
    /// Bet-type bar. It holds one toggle button per BetType, ordered by TypeOrder.
    /// </summary>
    readonly ToolStrip _typeBar;
    readonly ToolStrip _modeBar;
    /// <summary>
    /// Pairs each type button with its type so that RebuildPlanUi can set the checked state.
    /// </summary>
    readonly List<(ToolStripButton Button, BetType Type)> _typeButtons = [];
    /// <summary>
    /// Pairs each method button with its mode. RebuildPlanUi hides the modes the current type does
    /// not allow.
    /// </summary>
    readonly List<(ToolStripButton Button, BakenMode Mode)> _modeButtons = [];
    /// <summary>
    /// Shows the odds timestamp text from the view.
    /// </summary>
    readonly ToolStripLabel _oddsTime = ToolBars.Status();
    readonly ToolStripButton _markButton = new("印から選択...") { DisplayStyle = ToolStripItemDisplayStyle.Text, ToolTipText = "印ごとに設定する列を選択して、印のある馬を列に設定します" };
    readonly ToolStripSeparator _markSeparator = new();

    /// <summary>出走馬（枠）の一覧。右側の列で買い目に使う馬を選ぶ。</summary>
    readonly OddsGrid _umaGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    /// <summary>選択から展開した組の一覧。</summary>
    readonly OddsGrid _comboGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };

    /// <summary>
    /// Saved bets for this race. Its rows are _view.Bakens, and the selected row drives edit and
    /// delete.
    /// </summary>
    readonly OddsGrid _bakenGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };

    /// <summary>
    /// Payout bar docked at the bottom. Reload shows it only when the view's payout data has a
    /// value.
    /// </summary>
    readonly HaraimodoshiBar _haraimodoshi = new() { Dock = DockStyle.Bottom, Visible = false };

    /// <summary>
    /// The three amount-method radios. The constructor routes each one's CheckedChanged to
    /// ChangeAllocation.
    /// </summary>
    readonly RadioButton _flat = NewRadio("一律");
    readonly RadioButton _even = NewRadio("払戻をそろえる");
    readonly RadioButton _manualRadio = NewRadio("手で");
    readonly Label _amountLabel = NewLabel("1点");
    /// <summary>
    /// Per-combination or total amount, depending on the method. It ranges from 100 to 10,000,000
    /// yen in steps of 100, and every change triggers Recalc.
    /// </summary>
    readonly NumericUpDown _amount = new() { Minimum = 100, Maximum = 10_000_000, Increment = 100, Value = 100, ThousandsSeparator = true, TextAlign = HorizontalAlignment.Right };
    readonly Label _sum = new() { AutoSize = true, Margin = new Padding(4, 6, 4, 2), UseMnemonic = false };
    readonly Label _comboTitle = NewLabel("組");
    readonly Label _bakenTitle = NewLabel("このレースの買い目");

    readonly Button _add = new() { Text = "このレースの買い目に追加", AutoSize = true };
    readonly Button _edit = new() { Text = "金額を編集", AutoSize = true };
    readonly Button _delete = new() { Text = "削除", AutoSize = true };

    readonly Button _purchase = new() { Text = "購入", AutoSize = true, Visible = false };
    readonly ToolStripButton _deposit = new("入金") { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, Alignment = ToolStripItemAlignment.Right, Visible = false, ToolTipText = DepositTip };
    readonly ComboBox _account = new() { DropDownStyle = ComboBoxStyle.DropDownList, Visible = false, Margin = new Padding(4, 4, 4, 2) };
    /// <summary>
    /// Signature of the last account list FillAccounts loaded. A repeated signature lets it skip
    /// rebuilding the dropdown.
    /// </summary>
    string? _accountList;
    /// <summary>
    /// True while FillAccounts repopulates the account box, so the selection handler does not write
    /// the programmatic selection back to the service.
    /// </summary>
    bool _fillingAccounts;
    /// <summary>
    /// Shows the reason purchasing is blocked, or the unpurchased total.
    /// </summary>
    readonly Label _purchaseNote = new() { AutoSize = true, Margin = new Padding(4, 8, 4, 2), UseMnemonic = false, ForeColor = SystemColors.GrayText, Visible = false };
    /// <summary>
    /// Ticks once a second while purchasing is available, re-running UpdatePurchaseButton so that
    /// the block reasons and account list stay current.
    /// </summary>
    readonly System.Windows.Forms.Timer _purchaseTimer = new() { Interval = 1000 };
    /// <summary>
    /// Set during both purchase and deposit. It disables both buttons, blocks closing and race
    /// navigation, and makes Purchase and Deposit return early.
    /// </summary>
    bool _purchasing;
    /// <summary>
    /// Text shown as the block reason while _purchasing is set, such as "購入しています…".
    /// </summary>
    string _busyText = "";
    /// <summary>
    /// Current columns of the horse grid from UmaColumnsOf. The last entries are the pick columns.
    /// </summary>
    GridColumn[] _umaColumns = [];

    /// <summary>
    /// The race this window shows. NavigateTo replaces it, and other FormBaken windows compare it
    /// to find an existing window for a race.
    /// </summary>
    public RaceCode RaceCode { get; private set; }

    /// <summary>
    /// Wires the grids, buttons and service events, then lays out a 3×3 table. The top row holds
    /// the method bar, the amount controls and the saved-bet title; the middle row holds the three
    /// grids; the bottom row holds the totals, add and clear buttons and the purchase tools. No
    /// data is loaded here; OnLoad does that after the column widths are known.
    /// </summary>
    public FormBaken(FormMain main, RaceCode raceCode)
    {
        _main = main;
        RaceCode = raceCode;
        AppIcon.Apply(this);
        Text = "馬券";
        Width = 1200;
        Height = 840;

        _topBar = BuildTopBar();
        _typeBar = BuildTypeBar();
        _markButton.Click += (_, _) => ChooseByMarks();
        _modeBar = BuildModeBar();

        _umaGrid.DrawCell += UmaGrid_DrawCell;
        // A click on any cell is passed on. TogglePick ignores cells outside the pick columns and
        // the horse rows.
        _umaGrid.CellClicked += (c, r, _) => TogglePick(c, r);
        // Supplies the horse for a cell only in column 3, which is the horse name in the per-horse
        // layout. Frame layouts and other columns return null. Row indexes are offset by the
        // header row and bounded by _umaRows, which also excludes the totals row.
        Checks.Attach(_umaGrid, (c, r) =>
        {
            if (c != 3 || _plan.IsWaku)
            {
                return null;
            }
            var i = r - _umaGrid.FixedRows;
            return i >= 0 && i < _umaRows.Count ? Checks.UmaOf(_umaRows[i].Uma) : null;
        });
        // Double-clicking a horse name opens that horse's window for this race, with the same
        // column and row checks as above.
        _umaGrid.CellDoubleClicked += (c, r) =>
        {
            if (c != 3 || _plan.IsWaku)
            {
                return;
            }
            var i = r - _umaGrid.FixedRows;
            if (i >= 0 && i < _umaRows.Count && _umaRows[i].Uma is { } h)
            {
                _main.ShowUma(h.UmaCode, RaceCode);
            }
        };
        // Space toggles the pick under the keyboard cursor, like a click.
        _umaGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Space)
            {
                TogglePick(_umaGrid.CurrentCol, _umaGrid.CurrentRow);
                e.Handled = true;
            }
        };

        GridColumns.Apply(_comboGrid, ComboColumns);
        _comboGrid.DrawCell += ComboGrid_DrawCell;
        // Double-clicking a combination edits its amount, which works only in the manual method.
        _comboGrid.CellDoubleClicked += (_, r) => EditAmount(r);

        GridColumns.Apply(_bakenGrid, _bakenColumns);
        _bakenGrid.DrawCell += BakenGrid_DrawCell;
        _bakenGrid.CellDoubleClicked += (_, _) => EditBakenAmount();
        // Keeps the edit and delete buttons in step with whether a saved bet is selected.
        _bakenGrid.SelectCell += (_, _) => UpdateBakenButtons();
        // The Delete key removes the selected saved bet, with the same purchased-bet guard as the
        // delete button.
        _bakenGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                DeleteBaken();
                e.Handled = true;
            }
        };

        // CheckedChanged fires on the radio being cleared as well as the one being set. Acting
        // only on the checked one makes ChangeAllocation run once per switch.
        foreach (var radio in new[] { _flat, _even, _manualRadio })
        {
            radio.CheckedChanged += (s, _) =>
            {
                if (((RadioButton)s).Checked)
                {
                    ChangeAllocation();
                }
            };
        }
        // This triggers ChangeAllocation, but its Recalc returns at once because _view is still
        // null before the first Reload.
        _flat.Checked = true;
        _amount.Width = LogicalToDeviceUnits(90);
        _amount.ValueChanged += (_, _) => Recalc();

        _add.Click += (_, _) => AddBaken();
        _edit.Click += (_, _) => EditBakenAmount();
        _delete.Click += (_, _) => DeleteBaken();
        // The async handlers are awaited inside the lambda so that the UI thread stays responsive
        // while the Ipat call runs.
        _purchase.Click += async (_, _) => await Purchase();
        _deposit.Click += async (_, _) => await Deposit();
        // A user choice in the account box selects that account in the Ipat service. Programmatic
        // fills are skipped through _fillingAccounts.
        _account.SelectedIndexChanged += (_, _) =>
        {
            if (!_fillingAccounts && _account.SelectedItem is IpatAccountItem item)
            {
                _main.Services.Ipat.SelectAccount(item.Account.Id);
            }
        };
        _purchaseTimer.Tick += (_, _) => UpdatePurchaseButton();

        var clear = new Button { Text = "選択解除", AutoSize = true };
        clear.Click += (_, _) => ResetPicks();

        var allocation = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        allocation.Controls.AddRange([NewLabel("金額の決定方法"), _flat, _even, _manualRadio, _amountLabel, _amount, NewLabel("円")]);
        // The amount controls sit above the combination title in the centre column. The stack is
        // anchored bottom-left so the title lines up with the bottom of the top row.
        var center = Stack(allocation, _comboTitle);
        center.Dock = DockStyle.None;
        center.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0) };
        buttons.Controls.AddRange([_add, clear]);
        var foot = Stack(_sum, buttons);

        var ticketTools = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0) };
        ticketTools.Controls.AddRange([_delete, _edit, _purchase, _account, _purchaseNote]);

        _bakenTitle.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        _modeBar.Dock = DockStyle.Fill;
        _modeBar.Margin = new Padding(0);
        var left = Stack(_modeBar, NewLabel("出走馬"));
        // Three columns hold the horse grid, the combinations and the saved bets. The left and
        // centre widths come from _leftColumn and _centerColumn, which FixColumnWidths resizes,
        // and the right column takes the rest.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
        layout.ColumnStyles.Add(_leftColumn);
        layout.ColumnStyles.Add(_centerColumn);
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(left, 0, 0);
        layout.Controls.Add(center, 1, 0);
        layout.Controls.Add(_bakenTitle, 2, 0);
        layout.Controls.Add(_umaGrid, 0, 1);
        layout.Controls.Add(_comboGrid, 1, 1);
        layout.Controls.Add(_bakenGrid, 2, 1);
        layout.Controls.Add(foot, 1, 2);
        layout.Controls.Add(ticketTools, 2, 2);

        // Docked controls are laid out in reverse order of addition, so the top bar ends up
        // topmost, then the type bar, with the payout bar at the bottom and the table filling the
        // rest.
        Controls.Add(layout);
        Controls.Add(_haraimodoshi);
        Controls.Add(_typeBar);
        Controls.Add(_topBar);

        // Kept so that FixColumnWidths can measure the panels above and below the combination
        // grid.
        _centerHead = center;
        _centerFoot = foot;

        // Every subscription made here is removed in OnFormClosed. Mark changes reuse
        // OnBakenChanged, so a mark change for this race also triggers a full Reload.
        _main.Services.DataStore.Changed += OnDataChanged;
        _main.Services.Baken.Changed += OnBakenChanged;
        _main.Services.Ipat.SettingsChanged += OnIpatSettingsChanged;
        _main.UmaMarkChanged += OnBakenChanged;
    }

    /// <summary>
    /// Initial widths only. FixColumnWidths replaces both before the first Reload.
    /// </summary>
    private readonly ColumnStyle _leftColumn = new(SizeType.Absolute, 500);
    private readonly ColumnStyle _centerColumn = new(SizeType.Absolute, 500);
    /// <summary>中央列の幅を決めるときに測る上下の部品（<see cref="FixColumnWidths"/>）。</summary>
    Control _centerHead;
    /// <summary>
    /// Bottom panel of the centre column, with the totals and the add and clear buttons.
    /// </summary>
    Control _centerFoot;

    /// <summary>枠のときの馬名列の幅（文字数）の上限。</summary>
    const int WakuNameChars = 22;

    /// <summary>
    /// Column set currently applied to the saved-bet grid. RefreshBakens switches it by reference
    /// between the two static arrays.
    /// </summary>
    GridColumn[] _bakenColumns = BakenColumnsBase;

    /// <summary>
    /// Created in BuildTopBar, which runs from the constructor, so it is set before OnLoad uses it.
    /// </summary>
    private RaceNavButtons _raceNav;
    /// <summary>
    /// One entry per frame or horse. It is rebuilt by BuildUmaColumns whenever the plan or view
    /// changes.
    /// </summary>
    private List<UmaRow> _umaRows = [];

    /// <summary>
    /// Widths are fixed before Reload so that BuildUmaColumns can shrink frame names against the
    /// final left column. The window width is then fitted to the sum of the left and centre
    /// columns, the saved-bet grid width plus a scrollbar and 8 pixels, the non-client border, and
    /// 12 pixels, with a minimum height of 760 logical units.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FixColumnWidths();
        Reload();
        _raceNav.Reload(RaceCode);
        var bakenColumns = _bakenGrid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + 8;
        _main.FitChild(this, (int)_leftColumn.Width + (int)_centerColumn.Width + bakenColumns + (Width - ClientSize.Width) + 12, LogicalToDeviceUnits(760), true);
    }

    /// <summary>保存してきたウインドウサイズがあるときはそれを優先して調整しません。</summary>
    protected override void OnShown(EventArgs e)
    {
        // A remembered window size is left as it is.
        base.OnShown(e);
        if (_main.HasRememberedSize(this))
        {
            return;
        }
        // 出馬表が18行ぶんより高いときは、その分だけ縮める
        var uma = (18 + _umaGrid.FixedRows + 1) * _umaGrid.RowHeight + 4;
        if (_umaGrid.Height > uma)
        {
            _main.FitChildHeight(this, Height - (_umaGrid.Height - uma));
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribes the same handlers added in the constructor, and stops the one-second timer.
        _main.Services.DataStore.Changed -= OnDataChanged;
        _main.Services.Baken.Changed -= OnBakenChanged;
        _main.Services.Ipat.SettingsChanged -= OnIpatSettingsChanged;
        _main.UmaMarkChanged -= OnBakenChanged;
        _purchaseTimer.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>購入・入金の最中は閉じない（Windowsの終了を除く）。</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Because _purchasing also covers deposits, this guard holds for both operations.
        if (_purchasing && e.CloseReason != CloseReason.WindowsShutDown)
        {
            e.Cancel = true;
            _main.SetStatus("購入の最中は閉じられません。終わるまでお待ちください");
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Ipat settings affect the column set and the purchase controls, which RefreshBakens updates.
    /// </summary>
    private void OnIpatSettingsChanged() => RefreshBakens();

    /// <summary>
    /// Switches this window to another race in a fixed order. The same race is ignored, a running
    /// purchase blocks the move, and an existing window for the target is brought forward instead
    /// of opening a second one. Unadded combinations need confirmation. Only then are the picks and
    /// manual amounts cleared, while the bet type and method carry over.
    /// </summary>
    private void NavigateTo(RaceCode target)
    {
        if (target.Value == RaceCode.Value)
        {
            return;
        }
        // 購入の最中に買い目のレースを入れ替えない
        if (_purchasing)
        {
            _main.SetStatus("購入の最中は移れません。終わるまでお待ちください");
            return;
        }
        if (_main.MdiChildren.OfType<FormBaken>().FirstOrDefault(f => !ReferenceEquals(f, this) && f.RaceCode.Value == target.Value) is { } existing)
        {
            existing.Activate();
            return;
        }
        // 買い目に追加していない組があるときは確かめてから移る
        if (_combos.Count > 0 && MessageBox.Show(this, $"選択中の組（{_combos.Count} 点）は買い目に追加していません。破棄して移りますか？", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }
        RaceCode = target;
        // 選択はレースをまたいで引き継がない
        foreach (var list in _plan.Picks)
        {
            list.Clear();
        }
        _manual.Clear();
        Reload();
        _raceNav.Reload(RaceCode);
    }

    private void OnDataChanged()
    {
        // Reloads only on a change that is not odds-only, or an odds change for this race, so odds
        // updates for other races do not redraw this window.
        var change = _main.Services.DataStore.LastChange;
        if (change.OtherChanged || change.OddsChanged(RaceCode.Value))
        {
            Reload();
        }
    }

    /// <summary>
    /// Called for saved-bet and mark changes. Only changes for this window's race cause a reload.
    /// </summary>
    private void OnBakenChanged(RaceCode raceCode)
    {
        if (raceCode.Value == RaceCode.Value)
        {
            Reload();
        }
    }

    /// <summary>
    /// The plan UI is rebuilt before the saved bets are refreshed. Both read the new _view, and the
    /// plan's picks are kept, so the combinations are re-expanded against the fresh odds.
    /// </summary>
    private void Reload()
    {
        _view = _main.Services.Baken.BuildRace(RaceCode);
        Text = WindowTitle.Race("馬券", RaceCode, _view.Race);
        _oddsTime.Text = _view.OddsTimeText;
        _haraimodoshi.SetData(_view.Odds.Haraimodoshi);
        _haraimodoshi.Visible = _haraimodoshi.HasValue;
        RebuildPlanUi();
        RefreshBakens();
    }

    /// <summary>
    /// Builds the top bar: the entries button, the race navigation buttons that call NavigateTo,
    /// the quick-update fetch, the odds time, and the right-aligned deposit button, whose
    /// visibility UpdatePurchaseButton controls.
    /// </summary>
    private ToolStrip BuildTopBar()
    {
        var bar = ToolBars.Create(this);
        var size = ToolBars.IconSize(bar);
        var entries = new ToolStripButton("出馬表") { ToolTipText = "このレースの出馬表を前面に表示します" };
        entries.Click += (_, _) => _main.ShowEntries(RaceCode);
        bar.Items.Add(entries);
        bar.Items.Add(new ToolStripSeparator());
        _raceNav = new RaceNavButtons(_main, bar, size, NavigateTo);
        bar.Items.AddRange(_raceNav.Items);
        bar.Items.Add(new ToolStripSeparator());
        bar.Items.Add(ToolBars.Button("速報取得", ToolIcons.Reload(size), "このレースの速報（オッズ・馬体重・開催情報・レース情報）を再取得します", () => _main.FetchSokuhouRace(RaceCode)));
        bar.Items.Add(_oddsTime);
        _deposit.Image = ToolIcons.Deposit(size);
        bar.Items.Add(_deposit);
        return bar;
    }
    /// <summary>
    /// One toggle button per bet type, sorted by position in TypeOrder. A name missing from
    /// TypeOrder gets index -1 and sorts first.
    /// </summary>
    private ToolStrip BuildTypeBar()
    {
        var bar = ToolBars.Create(this);
        bar.Items.Add(ToolBars.Label("券種"));
        foreach (var type in BetType.All.OrderBy(t => Array.IndexOf(TypeOrder, t.Name)))
        {
            var button = new ToolStripButton(type.Name) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            button.Click += (_, _) => ChangeType(type);
            _typeButtons.Add((button, type));
            bar.Items.Add(button);
        }
        return bar;
    }

    /// <summary>
    /// One button per BakenMode value. Modes that do not apply to the current type are hidden later
    /// by RebuildPlanUi, and the mark-selection button follows a separator.
    /// </summary>
    private ToolStrip BuildModeBar()
    {
        var bar = ToolBars.Create(this);
        bar.Items.Add(ToolBars.Label("方式"));
        foreach (var mode in Enum.GetValues<BakenMode>())
        {
            var button = new ToolStripButton(BakenPlan.ModeName(mode)) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            button.Click += (_, _) => ChangeMode(mode);
            _modeButtons.Add((button, mode));
            bar.Items.Add(button);
        }
        bar.Items.Add(_markSeparator);
        bar.Items.Add(_markButton);
        return bar;
    }

    /// <summary>
    /// If the new type does not support the current method, the type's first allowed method is
    /// used. Picks are always cleared, because the column layout can change with the type.
    /// </summary>
    private void ChangeType(BetType type)
    {
        _plan.Type = type;
        if (!BakenPlan.ModesOf(type).Contains(_plan.Mode))
        {
            _plan.Mode = BakenPlan.ModesOf(type)[0];
        }
        ResetPicks();
    }

    /// <summary>
    /// Clicks on a mode the current type does not allow are ignored, although such buttons are
    /// normally hidden.
    /// </summary>
    private void ChangeMode(BakenMode mode)
    {
        if (!BakenPlan.ModesOf(_plan.Type).Contains(mode))
        {
            return;
        }
        _plan.Mode = mode;
        ResetPicks();
    }

    /// <summary>
    /// Clears each pick list in place and all manual overrides, then rebuilds the plan UI, which
    /// re-expands the now-empty plan.
    /// </summary>
    private void ResetPicks()
    {
        foreach (var list in _plan.Picks)
        {
            list.Clear();
        }
        _manual.Clear();
        RebuildPlanUi();
    }

    /// <summary>
    /// Syncs the type and method buttons with _plan and hides the mark button for frame bets,
    /// because marks are keyed by horse number. It then rebuilds the horse grid and recomputes the
    /// combinations.
    /// </summary>
    private void RebuildPlanUi()
    {
        foreach (var (button, type) in _typeButtons)
        {
            button.Checked = type.Name == _plan.Type.Name;
        }
        var modes = BakenPlan.ModesOf(_plan.Type);
        foreach (var (button, mode) in _modeButtons)
        {
            button.Checked = mode == _plan.Mode;
            button.Visible = modes.Contains(mode);
        }
        _markButton.Visible = _markSeparator.Visible = !_plan.IsWaku;
        BuildUmaColumns();
        Recalc();
    }

    /// <summary>印から選択。印（◎○▲△）ごとに、その印のある馬を置く列を選ぶ。</summary>
    private void ChooseByMarks()
    {
        // Marks belong to horses, so frame bets have nothing to map.
        if (_plan.IsWaku)
        {
            return;
        }
        // The dialog has one row per mark in RuleMarks. Combo item 0 means "none", items 1 to n
        // are the plan's columns, and item n+1 is AllColumns when there are two or more columns.
        var columns = _plan.Columns();
        using var dialog = new Form
        {
            Text = "印から選択",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10),
        };
        AppIcon.Apply(dialog);
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = "印ごとに設定する列を選択します（今の選択は解除します）", AutoSize = true, UseMnemonic = false, Margin = new Padding(3, 3, 3, 8) }, 0, 0);
        layout.SetColumnSpan(layout.Controls[0], 3);

        var combos = new List<(string Mark, ComboBox Box)>();
        foreach (var mark in RuleMarks)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = dialog.LogicalToDeviceUnits(90) };
            combo.Items.Add("選択しない");
            foreach (var column in columns)
            {
                combo.Items.Add(column.Name);
            }
            if (columns.Count > 1)
            {
                combo.Items.Add(AllColumns);
            }
            // The stored rule is mapped onto this plan's columns. Adding 1 turns -1 into item 0
            // ("none"), column i into item i+1, and the all-columns value (equal to the column
            // count) into the AllColumns item.
            var resolved = ResolveMarkColumn(MarkRule.GetValueOrDefault(mark, ""), columns);
            combo.SelectedIndex = resolved < 0 ? 0 : resolved + 1;
            combos.Add((mark, combo));

            // Lists the horse numbers that carry this mark, in ascending order, beside the combo
            // as a preview.
            var marked = _view.MarkByUmaban.Where(x => x.Value == mark).Select(x => x.Key).OrderBy(n => n).ToList();
            layout.Controls.Add(new Label { Text = mark, AutoSize = true, ForeColor = IndexColor.Emphasis, Margin = new Padding(3, 7, 3, 3) });
            layout.Controls.Add(combo);
            layout.Controls.Add(new Label { Text = marked.Count == 0 ? "設定した馬なし" : string.Join("・", marked) + " 番", AutoSize = true, UseMnemonic = false, ForeColor = marked.Count == 0 ? SystemColors.GrayText : SystemColors.ControlText, Margin = new Padding(6, 7, 3, 3) });
        }

        var ok = new Button { Text = "適用", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons);
        layout.SetColumnSpan(buttons, 3);

        dialog.Controls.Add(layout);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // MarkRule is static, so the choice is stored by column name (or AllColumns, or "" for
        // none) and shared by every FormBaken window for the rest of the process. A name the next
        // plan lacks is resolved again by ResolveMarkColumn.
        foreach (var (mark, box) in combos)
        {
            MarkRule[mark] = box.SelectedIndex == 0 ? "" : (string)box.SelectedItem!;
        }
        ApplyMarks();
    }

    /// <summary>印の設定（列名）を列の番号へ直す。-1は選択しない、列数と同じ値はすべての列。
    /// 列名が今の方式にないときは、軸なら最初の列、それ以外は相手の列（なければ2列目）へ置く。</summary>
    private static int ResolveMarkColumn(string name, IReadOnlyList<BakenColumn> columns)
    {
        // An empty rule means the mark is not placed.
        if (name == "")
        {
            return -1;
        }
        // With a single column, "all columns" is that column, 0. Otherwise it returns the column
        // count, which ApplyMarks treats as every column.
        if (name == AllColumns)
        {
            return columns.Count <= 1 ? 0 : columns.Count;
        }
        var index = columns.Select(c => c.Name).ToList().IndexOf(name);
        if (index >= 0)
        {
            return index;
        }
        // A name the plan lacks, when it is "軸" or when there is only one column, falls back to
        // the first column. For example, with columns named A, B and C, "相手" resolves to 1 because
        // none is named 相手.
        if (name == "軸" || columns.Count == 1)
        {
            return 0;
        }
        var opponent = columns.Select(c => c.Name).ToList().IndexOf("相手");
        return opponent < 0 ? 1 : opponent;
    }

    /// <summary>
    /// Replaces every pick with the marked horses according to MarkRule. All pick lists are
    /// cleared, including any beyond the current column count. Horses are walked by ascending
    /// number, so in a single-select column the highest-numbered horse with that mark is the one
    /// that stays. Horses that are scratched or not in the grid are skipped.
    /// </summary>
    private void ApplyMarks()
    {
        var columns = _plan.Columns();
        var picks = _plan.Picks;
        for (var i = 0; i < picks.Length; i++)
        {
            picks[i].Clear();
        }
        foreach (var (number, mark) in _view.MarkByUmaban.OrderBy(x => x.Key))
        {
            var target = ResolveMarkColumn(MarkRule.GetValueOrDefault(mark, ""), columns);
            if (target < 0 || !IsSelectable(number))
            {
                continue;
            }
            // A target equal to the column count places the horse in every column.
            IEnumerable<int> targets = target < columns.Count ? [target] : Enumerable.Range(0, columns.Count);
            foreach (var c in targets)
            {
                if (!columns[c].Multi)
                {
                    _plan.Picks[c].Clear();
                }
                _plan.Picks[c].Add(number);
            }
        }
        // Marks can overfill the axis positions, so the same limits TogglePick applies to clicks
        // are enforced afterwards.
        LimitAxis();
        Recalc();
    }

    /// <summary>出走馬グリッドの列。馬（枠）の情報の列のあとに、買い目の列を置きます。</summary>
    static GridColumn[] UmaColumnsOf(BakenPlan plan, int wakuNameChars = WakuNameChars) =>
    [
        .. (plan.IsWaku
            ? new GridColumn[]
            {
                new("枠", ColWidth.Half(2), HorizontalAlignment.Center),
                new("馬名", ColWidth.Full(wakuNameChars), AlignLeft),
                new("頭数", ColWidth.Half(4), AlignRight),
            }
            : new GridColumn[]
            {
                new("枠", ColWidth.Half(2), HorizontalAlignment.Center),
                new("番", ColWidth.Half(2), HorizontalAlignment.Center),
                new("印", ColWidth.Full(1), HorizontalAlignment.Center),
                new("馬名", ColWidth.Full(9), AlignLeft),
                new("単", ColWidth.Half(5), AlignRight),
                new("人", ColWidth.Half(2), HorizontalAlignment.Center),
            }),
        .. plan.Columns().Select(c => new GridColumn(c.Name, ColWidth.Full(3), HorizontalAlignment.Center)),
    ];

    /// <summary>左列と中央列の幅を内容に合わせて決める。左列は列が最も多い三連単フォーメーションで測る。</summary>
    private void FixColumnWidths()
    {
        var barrier = SystemInformation.VerticalScrollBarWidth;
        _centerColumn.Width = Math.Max(_comboGrid.GetGridWidth() + barrier, Math.Max(_centerHead.GetPreferredSize(Size.Empty).Width, _centerFoot.GetPreferredSize(Size.Empty).Width)) + 8;
        GridColumns.Apply(_umaGrid, UmaColumnsOf(new BakenPlan { Type = BetType.Sanrentan, Mode = BakenMode.Formation }));
        _leftColumn.Width = Math.Max(_umaGrid.GetGridWidth() + barrier, _modeBar.GetPreferredSize(Size.Empty).Width) + 8;
    }

    /// <summary>出走馬グリッドの列と行を作り直す。枠のときは左列に収まるまで馬名の幅を縮める（6文字まで）。</summary>
    private void BuildUmaColumns()
    {
        _umaColumns = UmaColumnsOf(_plan);
        GridColumns.Apply(_umaGrid, _umaColumns);
        var barrier = SystemInformation.VerticalScrollBarWidth;
        var nameChars = WakuNameChars;
        while (_plan.IsWaku && nameChars > 6 && _umaGrid.GetGridWidth() > _leftColumn.Width - 8 - barrier)
        {
            _umaColumns = UmaColumnsOf(_plan, --nameChars);
            GridColumns.Apply(_umaGrid, _umaColumns);
        }
        // Frame rows cover frames 1 to 8, dropping frames with no horses. A frame counts as
        // scratched when every horse in it is. Horse rows include only horses with a number, and
        // take win odds and popularity from the win snapshot at that number's index. If there is
        // no snapshot or no index, the pattern does not match and the row uses default values.
        _umaRows = _plan.IsWaku
            ? Enumerable.Range(1, 8).Select(w =>
            {
                var uma = _view.Odds.RaceUmaList.Where(h => h.Wakuban.ToI == w).ToList();
                return new UmaRow(w, w, string.Join("・", uma.Select(h => h.UmaName)), "", "", "", uma.Count == 0 || uma.All(h => h.IsScratched), _view.CountInWaku(w));
            }).Where(r => r.Name != "").ToList()
            : _view.Odds.RaceUmaList.Where(h => h.Umaban.HasValue).Select(h =>
            {
                var number = h.Umaban.ToI;
                var snapshot = _view.Odds.TanpukuWakuren;
                var row = snapshot?.IndexOfUmaban(number) is >= 0 and var index ? snapshot.Tansho[index] : default;
                return new UmaRow(number, h.Wakuban.ToI, h.UmaName, _view.MarkByUmaban.GetValueOrDefault(number, ""), row.Odds.ToS(), row.Ninki.ToS(), h.IsScratched, 1, h);
            }).ToList();
        // One extra row past the horses holds the per-column pick counts that UmaGrid_DrawCell
        // paints.
        _umaGrid.RowCount = _umaRows.Count + _umaGrid.FixedRows + 1;
        _umaGrid.Invalidate();
    }

    /// <summary>買い目の列が始まる場所（_umaColumnsの添え字）。列の並びは<see cref="UmaColumnsOf"/>。</summary>
    int PickColumnStart => _umaColumns.Length - _plan.Columns().Count;

    /// <summary>
    /// Used by ApplyMarks to skip horses that are scratched or absent from the grid.
    /// </summary>
    private bool IsSelectable(int number)
    {
        var row = _umaRows.FirstOrDefault(r => r.Number == number);
        return row != null && !row.Scratched;
    }

    /// <summary>
    /// Maps a grid cell to pick column p and row r, and ignores anything outside the pick area or
    /// on scratched rows. A single-select column keeps at most one pick: clicking the picked horse
    /// clears it, and clicking another replaces it. A multi-select column toggles the horse.
    /// </summary>
    private void TogglePick(int col, int row)
    {
        var p = col - PickColumnStart;
        var r = row - _umaGrid.FixedRows;
        var columns = _plan.Columns();
        if (p < 0 || p >= columns.Count || r < 0 || r >= _umaRows.Count)
        {
            return;
        }
        var pickRow = _umaRows[r];
        // 取消の馬（全頭取消の枠）は選べない
        if (pickRow.Scratched)
        {
            return;
        }
        var list = _plan.Picks[p];
        if (!columns[p].Multi)
        {
            var was = list.Contains(pickRow.Number);
            list.Clear();
            if (!was)
            {
                list.Add(pickRow.Number);
            }
        }
        else if (!list.Remove(pickRow.Number))
        {
            list.Add(pickRow.Number);
        }

        // 着順のある流しで全部の着に軸を置くと相手の着がなくなるので、今選んだ着を空ける
        if (_plan.IsOrderedNagashi && p < _plan.Size && _plan.Picks.Take(_plan.Size).Count(l => l.Count > 0) == _plan.Size)
        {
            list.Clear();
            _main.SetStatus($"軸を置ける着は{_plan.Size - 1}つまでです（1つは相手の着にします）");
        }
        else if ((_plan.Mode is BakenMode.Nagashi or BakenMode.Multi) && !_plan.IsOrderedNagashi && p == 0 && list.Count > _plan.AxisLimit)
        {
            list.Remove(pickRow.Number);
            _main.SetStatus($"軸は{_plan.AxisLimit}頭までです");
        }
        Recalc();
    }

    /// <summary>印から選択のあと、置けない軸を落とす。</summary>
    private void LimitAxis()
    {
        if (_plan.IsOrderedNagashi)
        {
            if (_plan.Picks.Take(_plan.Size).All(l => l.Count > 0))
            {
                _plan.Picks[_plan.Size - 1].Clear();  // 全部の着に軸があると相手を置けないので、最後の着を空ける
            }
        }
        if ((_plan.Mode is BakenMode.Nagashi or BakenMode.Multi) && !_plan.IsOrderedNagashi)
        {
            while (_plan.Picks[0].Count > _plan.AxisLimit)
            {
                _plan.Picks[0].RemoveAt(_plan.Picks[0].Count - 1);
            }
        }
    }

    /// <summary>
    /// Row 0 is the header, the row just past _umaRows is the totals row, and the rows between are
    /// frames or horses. A row is highlighted if its number is picked in any current column, and
    /// dimmed when scratched.
    /// </summary>
    private void UmaGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            _umaGrid.PaintCell(e, _umaColumns[e.Col].Caption, CellStyle.Aligned(_umaColumns[e.Col].HeaderAlign));
            return;
        }
        var style = GridColumns.CellStyleOf(_umaColumns, e.Col);
        var row = e.Row - _umaGrid.FixedRows;
        var p = e.Col - PickColumnStart;
        if (row == _umaRows.Count)
        {
            CellColors.PaintDim(ref style, true);
            var frameOrNumber = _plan.IsWaku ? 1 : 3;
            // The totals row shows each pick column's count and a caption in the name column,
            // which is column 1 for frames and column 3 for horses.
            var text = p < 0 ? (e.Col == frameOrNumber ? (_plan.IsWaku ? "選択した枠の数" : "選択した頭数") : "") : _plan.Picks[p].Count.ToString(CultureInfo.InvariantCulture);
            _umaGrid.PaintCell(e, text, style);
            return;
        }
        if (row < 0 || row >= _umaRows.Count)
        {
            _umaGrid.PaintCell(e, "", style);
            return;
        }
        var h = _umaRows[row];
        if (_plan.Picks.Take(_plan.Columns().Count).Any(l => l.Contains(h.Number)))
        {
            CellColors.PaintBakenPicked(ref style);
        }
        CellColors.PaintDim(ref style, h.Scratched);
        string value;
        if (p >= 0)
        {
            var picked = _plan.Picks[p].Contains(h.Number);
            // 取消の馬には●を付けない
            value = h.Scratched ? "" : (picked ? "●" : "・");
            if (picked)
            {
                style = style with { Bold = true };
            }
        }
        else if (e.Col == 0)
        {
            CellColors.PaintWakuban(ref style, new Wakuban(h.Waku.ToString(CultureInfo.InvariantCulture)));
            value = h.Waku.ToString(CultureInfo.InvariantCulture);
        }
        else if (_plan.IsWaku)
        {
            value = e.Col == 1 ? h.Name : h.Count.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            // Per-horse info columns are 1 number, 2 mark, 3 name, 4 win odds and 5 popularity.
            // Columns from 6 on have p ≥ 0 and are handled above, so the default branch is column
            // 5.
            value = e.Col switch
            {
                1 => h.Number.ToString(CultureInfo.InvariantCulture),
                2 => h.Mark,
                3 => (h.Uma != null ? CellColors.PaintUmaName(ref style, h.Uma) : h.Name) + (h.Scratched ? "（取消）" : ""),
                4 => h.Odds,
                _ => h.Ninki,
            };
            if (e.Col == 5 && !h.Scratched)
            {
                CellColors.PaintNinki(ref style, new Ninki(h.Ninki));
            }
        }
        _umaGrid.PaintCell(e, value, style);
    }

    /// <summary>金額の決定方法を切り替える。</summary>
    private void ChangeAllocation()
    {
        // Under the even method the amount box is the total for all combinations, so its label
        // reads 合計; under the other two methods it is the amount per combination.
        _allocation = _even.Checked ? BakenAllocation.Even : _manualRadio.Checked ? BakenAllocation.Manual : BakenAllocation.Flat;
        _amountLabel.Text = _allocation == BakenAllocation.Even ? "合計" : "1点";
        Recalc();
    }

    /// <summary>
    /// Expands _plan into combinations, passing a predicate that is true for frames with at least
    /// two horses. It looks up each combination's odds, which may be null, and allocates amounts
    /// from the method, the amount box and any manual override for that combination's code. Returns
    /// use Math.Round(odds × amount), which rounds a half to even. The payout range appears only
    /// when every combination has odds, and 取りガミ when any return is below the total. For example,
    /// three combinations at 100 yen make 300; odds of 2.5 return 250 &lt; 300.
    /// </summary>
    private void Recalc()
    {
        if (_view == null)
        {
            return;
        }
        _combos = _plan.Expand(w => _view.CountInWaku(w) >= 2);
        var odds = _combos.Select(c => _view.OddsOf(_plan.Type, c)).ToList();
        var unit = (int)_amount.Value;
        _amounts = BakenAmounts.Allocate(_allocation, odds, unit, unit,
            _combos.Select(c => _manual.TryGetValue(_plan.CodeOf(c), out var v) ? v : (int?)null).ToList());

        var total = _amounts.Sum();
        _comboTitle.Text = $"組（{_combos.Count} 点）\u3000馬番順。オッズは最新";
        if (_combos.Count == 0)
        {
            _sum.Text = "点数 0";
        }
        else
        {
            var returns = _combos.Select((c, i) => odds[i] is { } o ? (long?)Math.Round(o * _amounts[i]) : null).ToList();
            var range = returns.All(p => p != null) ? $"\u3000払戻 {returns.Min():#,0}〜{returns.Max():#,0} 円" : "";
            var combined = BakenAmounts.CombinedOdds(odds) is { } c ? "\u3000合成オッズ " + PyMath.Format(c, 1) : "";
            var gami = returns.Any(p => p < total) ? "\u3000取りガミの組あり" : "";
            _sum.Text = $"{_combos.Count} 点\u3000合計 {total:#,0} 円{combined}{range}{gami}";
        }
        // Adding requires at least one combination and a positive total, so an all-zero manual
        // allocation cannot be added.
        _add.Enabled = _combos.Count > 0 && total > 0;
        _comboGrid.RowCount = _combos.Count + _comboGrid.FixedRows;
        _comboGrid.Invalidate();
        _umaGrid.Invalidate();
    }

    /// <summary>
    /// Draws one combination per row. The payout is recomputed from the current odds and amount,
    /// and amounts are bold in the manual method to show they can be edited.
    /// </summary>
    private void ComboGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            _comboGrid.PaintCell(e, ComboColumns[e.Col].Caption, CellStyle.Aligned(ComboColumns[e.Col].HeaderAlign));
            return;
        }
        var style = GridColumns.CellStyleOf(ComboColumns, e.Col);
        var i = e.Row - _comboGrid.FixedRows;
        if (i < 0 || i >= _combos.Count)
        {
            _comboGrid.PaintCell(e, "", style);
            return;
        }
        var c = _combos[i];
        var odds = _view.OddsOf(_plan.Type, c);
        var value = e.Col switch
        {
            0 => BakenPlan.ComboText(_plan.Type, c),
            1 => _view.OddsText(_plan.Type, c),
            2 => _amounts[i].ToString("#,0", CultureInfo.InvariantCulture),
            _ => (odds is { } r ? Math.Round(r * _amounts[i]).ToString("#,0", CultureInfo.InvariantCulture) : ""),
        };
        if (e.Col == 2 && _allocation == BakenAllocation.Manual)
        {
            style = style with { Bold = true };
        }
        _comboGrid.PaintCell(e, value, style);
    }

    /// <summary>
    /// Accepts a non-negative multiple of 100, and commas are allowed: "1,200" is stored as 1200,
    /// while "150" is rejected. The value is stored under the combination's code, so it survives
    /// re-expansion while that combination stays.
    /// </summary>
    private void EditAmount(int row)
    {
        var i = row - _comboGrid.FixedRows;
        // 組ごとの金額を直すのは手で（ほかのモードでは金額が自動で決まるため）
        if (_allocation != BakenAllocation.Manual)
        {
            if (i >= 0 && i < _combos.Count)
            {
                _main.SetStatus("組ごとに金額を編集するときは、金額の決定方法を「手で」にしてください");
            }
            return;
        }
        if (i < 0 || i >= _combos.Count)
        {
            return;
        }
        var value = TextPrompt.Show(this, "金額", $"{BakenPlan.ComboText(_plan.Type, _combos[i])} の金額（円。100円単位。0 なら買わない）",
            _amounts[i].ToString(CultureInfo.InvariantCulture),
            v => int.TryParse(v.Replace(",", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0 && n % 100 == 0 ? null : "100円単位の金額を入力してください");
        if (value == null)
        {
            return;
        }
        _manual[_plan.CodeOf(_combos[i])] = int.Parse(value.Replace(",", ""), CultureInfo.InvariantCulture);
        Recalc();
    }

    /// <summary>
    /// Sends each combination's code with its amount, in combination order, to the bet service,
    /// then clears the picks so the same selection is not added twice.
    /// </summary>
    private void AddBaken()
    {
        if (_combos.Count == 0)
        {
            return;
        }
        _main.Services.Baken.AddKumis(RaceCode, _plan.Type, _combos.Select((c, i) => (_plan.CodeOf(c), _amounts[i])).ToList());
        ResetPicks();
    }

    /// <summary>買い目グリッドで選択中の行。</summary>
    private (Baken Baken, BakenResult Result)? SelectedBaken
    {
        get
        {
            var row = _bakenGrid.CurrentRow - _bakenGrid.FixedRows;
            return _view == null || row < 0 || row >= _view.Bakens.Count ? null : _view.Bakens[row];
        }
    }

    /// <summary>選んだ買い目の金額を直す（購入した金額より下にはできない）。</summary>
    private void EditBakenAmount()
    {
        if (SelectedBaken is not { } row)
        {
            return;
        }
        var (baken, result) = row;
        var detail = baken.PurchasedAmount > 0 ? $"{baken.Type.Name} {baken.ComboText} の金額（円。100円単位。購入した {baken.PurchasedAmount:#,0}円より下にはできません。増やした分は「購入」で購入します）"
            : baken.Type.Name + " " + baken.ComboText + " の金額（円。100円単位。0 なら削除）";
        var value = TextPrompt.Show(this, "金額", detail, baken.Amount.ToString(CultureInfo.InvariantCulture),
            v => int.TryParse(v.Replace(",", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0 && n % 100 == 0
                ? (n >= baken.PurchasedAmount ? null : $"購入した金額（{baken.PurchasedAmount:#,0}円）より下にはできません")
                : "100円単位の金額を入力してください");
        if (value == null)
        {
            return;
        }
        _main.Services.Baken.ChangeAmount(baken, int.Parse(value.Replace(",", ""), CultureInfo.InvariantCulture));
    }

    /// <summary>選んだ買い目を削除する（購入した組は削除できない）。</summary>
    private void DeleteBaken()
    {
        if (SelectedBaken is not { } row)
        {
            return;
        }
        var (baken, result) = row;
        // Purchased bets cannot be removed; only their amount can be raised.
        if (baken.PurchasedAmount > 0)
        {
            _main.SetStatus("購入した組は削除できません");
            return;
        }
        _main.Services.Baken.Delete(baken);
    }

    /// <summary>
    /// Builds the saved-bet summary. The payout and profit (total return minus total staked) appear
    /// only when there is at least one bet and every bet is settled. Comparing by reference works
    /// because both candidate sets are static arrays, and the grid columns are re-applied only on
    /// an actual switch.
    /// </summary>
    private void RefreshBakens()
    {
        if (_view == null)
        {
            return;
        }
        var rows = _view.Bakens;
        var total = rows.Sum(b => b.Item1.Amount);
        var totalReturn = rows.Sum(b => b.Item2.Return);
        var purchased = rows.Sum(b => b.Item1.PurchasedAmount);
        var settled = rows.Count > 0 && rows.All(b => b.Item2.IsSettled);
        _bakenTitle.Text = $"このレースの買い目（{rows.Count} 点\u3000計 {total:#,0} 円"
            + (purchased > 0 ? $"\u3000購入 {purchased:#,0} 円" : "")
            + (settled ? $"\u3000払戻 {totalReturn:#,0} 円\u3000収支 {NumberText.SignedYen(totalReturn - total)} 円" : "") + "）";
        // 購入の列は、IPATが使えるときか購入した組があるときだけ出す
        var columns = _main.Services.Ipat.IsAvailable || purchased > 0 ? BakenColumnsIpat : BakenColumnsBase;
        if (columns != _bakenColumns)
        {
            _bakenColumns = columns;
            GridColumns.Apply(_bakenGrid, _bakenColumns);
        }
        _bakenGrid.RowCount = rows.Count + _bakenGrid.FixedRows;
        _bakenGrid.Invalidate();
        UpdateBakenButtons();
        UpdatePurchaseButton();
    }

    /// <summary>買い目を選んでいるときだけ編集・削除を押せるようにする。</summary>
    private void UpdateBakenButtons()
    {
        // Both buttons depend on the same condition: a saved bet row is selected.
        _delete.Enabled = _edit.Enabled = SelectedBaken.HasValue;
    }

    private void BakenGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            _bakenGrid.PaintCell(e, _bakenColumns[e.Col].Caption, CellStyle.Aligned(_bakenColumns[e.Col].HeaderAlign));
            return;
        }
        var style = GridColumns.CellStyleOf(_bakenColumns, e.Col);
        var row = e.Row - _bakenGrid.FixedRows;
        if (_view == null || row < 0 || row >= _view.Bakens.Count)
        {
            _bakenGrid.PaintCell(e, "", style);
            return;
        }
        // Each value is chosen by caption, because the 購入 column shifts the later columns by one
        // when shown.
        var (baken, result) = _view.Bakens[row];
        var caption = _bakenColumns[e.Col].Caption;
        if (e.Col == 0)
        {
            CellColors.PaintBetType(ref style, baken.Type);
        }
        else
        {
            // A winning bet colours every cell in its row except the type column, while the 結果
            // column always gets its status colour.
            CellColors.PaintBakenStatus(ref style, result.StatusName == "的中" || caption == "結果" ? result.StatusName : "");
        }
        var value = caption switch
        {
            "券種" => baken.Type.Name,
            "組" => baken.ComboText,
            "オッズ" => _view.OddsText(baken.Type, baken.Combo),
            "金額" => baken.Amount.ToString("#,0", CultureInfo.InvariantCulture),
            "購入" => baken.PurchasedAmount > 0 ? (baken.Unpurchased == 0 ? "済" : baken.PurchasedAmount.ToString("#,0", CultureInfo.InvariantCulture)) : "",
            "払戻" => result.IsSettled ? result.Return.ToString("#,0", CultureInfo.InvariantCulture) : "",
            _ => result.StatusName,
        };
        _bakenGrid.PaintCell(e, value, style);
    }

    /// <summary>購入・入金のボタンと口座の表示、押せるかどうかを今の状態に合わせる。</summary>
    private void UpdatePurchaseButton()
    {
        var ipat = _main.Services.Ipat;
        // Every Ipat control depends on having a view and the service reporting itself as shown;
        // without both they are hidden and the timer stops.
        var available = _view != null && ipat.IsShown;
        _deposit.Visible = _purchaseNote.Visible = _purchase.Visible = available;
        _purchaseTimer.Enabled = available;
        FillAccounts(available);
        if (!available)
        {
            return;
        }
        // While an operation runs, both buttons report _busyText as the reason, which disables
        // them even when the service would allow the action.
        var depositBlock = _purchasing ? _busyText : ipat.DepositBlockReason();
        _deposit.Enabled = depositBlock == null;
        _deposit.ToolTipText = depositBlock ?? DepositTip;
        var block = _purchasing ? _busyText : ipat.BlockReason(_view.Race, RaceCode, _view.Bakens.Select(b => b.Baken).ToList());
        _purchase.Enabled = block == null;
        var remaining = _view.Bakens.Sum(b => b.Baken.Unpurchased);
        // The note shows why purchasing is blocked, or otherwise the yen still to buy.
        _purchaseNote.Text = block ?? $"購入していない {remaining:#,0} 円";
    }

    /// <summary>入金する。口座と金額は<see cref="FormIpatDeposit"/>で選び、<see cref="TaskDialog"/>で確かめてから送る。</summary>
    private async Task Deposit()
    {
        var ipat = _main.Services.Ipat;
        if (_purchasing)
        {
            return;
        }
        var blocked = ipat.DepositBlockReason();
        if (blocked != null)
        {
            _main.SetStatus(blocked);
            return;
        }
        using var form = new FormIpatDeposit(ipat.Accounts, ipat.CurrentAccount);
        if (form.ShowDialog(this) != DialogResult.OK || form.SelectedAccount == null)
        {
            return;
        }
        var account = form.SelectedAccount;
        var amount = form.Amount;
        var deposit = new TaskDialogButton("入金", true, true);
        var page = new TaskDialogPage
        {
            Caption = "入金",
            Heading = $"{amount:#,0} 円を入金します",
            Text = "口座\u3000" + account.Name + "\n\n即 PAT の口座へ入金を指示します。",
            Icon = TaskDialogIcon.Warning,
            Buttons = { deposit, TaskDialogButton.Cancel },
            DefaultButton = null,
        };
        if (TaskDialog.ShowDialog(this, page) != deposit)
        {
            return;
        }
        _busyText = "入金しています…";
        _purchasing = true;
        UpdatePurchaseButton();
        UseWaitCursor = true;
        _main.SetStatus($"IPAT（{account.Name}）へ入金しています…");
        IpatDepositResult result;
        try
        {
            result = await ipat.DepositAsync(account, amount);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException)
        {
            result = new IpatDepositResult { Message = "ipatgo.exe を起動できませんでした。\n" + ex.Message };
        }
        finally
        {
            // Runs on success or failure so the buttons and cursor are always restored.
            _purchasing = false;
            UseWaitCursor = false;
            UpdatePurchaseButton();
        }
        if (result.Ok)
        {
            _main.SetStatus($"IPAT（{account.Name}）へ {amount:#,0} 円を入金しました");
            MessageBox.Show(this, $"口座「{account.Name}」へ {amount:#,0} 円を入金しました。", "入金", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            _main.SetStatus("IPAT へ入金できませんでした");
            // The log tail is appended only when the result carries one.
            var detail = result.LogTail == "" ? "" : "\n\nIPATGO のログ（末尾）:\n" + result.LogTail;
            MessageBox.Show(this, $"口座「{account.Name}」\n\n{result.Message}{detail}", "入金", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>IPATGOへ送って未購入の分を購入する。確認は<see cref="TaskDialog"/>で出す。</summary>
    private async Task Purchase()
    {
        var ipat = _main.Services.Ipat;
        if (_view == null || _purchasing)
        {
            return;
        }
        var rows = _view.Bakens.Select(b => b.Baken).ToList();
        var blocked = ipat.BlockReason(_view.Race, RaceCode, rows);
        if (blocked != null)
        {
            _main.SetStatus(blocked);
            return;
        }
        var targets = rows.Where(b => b.Unpurchased > 0).ToList();
        var race = _view.Race;
        // One line per bet type, giving the count and unpurchased yen, ordered as on the type bar.
        var plan = string.Join("\n", targets.GroupBy(b => b.Type.Name).OrderBy(g => Array.IndexOf(TypeOrder, g.Key)).Select(g => $"{g.Key}\u3000{g.Count()} 点\u3000{g.Sum(bk => bk.Unpurchased):#,0} 円"));
        var happyou = $"口座\u3000{ipat.CurrentAccount?.Name}\n{race?.HeaderName() ?? RaceCode.ToDisplayWithDate()}\u3000発走 {race?.HassoTime.ToS()}";
        var total = targets.Sum(b => b.Unpurchased);
        var buy = new TaskDialogButton("購入", true, true);
        var page = new TaskDialogPage
        {
            Caption = "購入",
            Heading = $"IPAT で {targets.Count} 点 {total:#,0} 円を購入します",
            Text = happyou + "\n\n" + plan + "\n\n購入すると取り消せません。",
            Icon = TaskDialogIcon.Warning,
            Buttons = { buy, TaskDialogButton.Cancel },
            DefaultButton = null,  // 誤って購入しないように既定のボタンを置かない
        };
        if (TaskDialog.ShowDialog(this, page) != buy)
        {
            return;
        }

        // 確認を出しているあいだに買い目が変わっていないか、もう一度確かめてから送る
        var again = _main.Services.Baken.BuildRace(RaceCode);
        var now = again.Bakens.Select(b => b.Baken).ToList();
        blocked = ipat.BlockReason(_view.Race, RaceCode, now);
        if (blocked != null)
        {
            MessageBox.Show(this, "購入しませんでした。\n" + blocked, "購入", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The account name is taken before the await, so the result messages name the account the
        // order was sent with.
        var accountName = ipat.CurrentAccount?.Name ?? "";
        _busyText = "購入しています…";
        _purchasing = true;
        UpdatePurchaseButton();
        UseWaitCursor = true;
        _main.SetStatus("IPAT で購入しています…");
        IpatPurchaseResult result;
        try
        {
            result = await ipat.PurchaseAsync(RaceCode, now);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException)
        {
            result = new IpatPurchaseResult { Message = "ipatgo.exe を起動できませんでした。\n" + ex.Message };
        }
        finally
        {
            _purchasing = false;
            UseWaitCursor = false;
            UpdatePurchaseButton();
        }
        if (result.Ok)
        {
            // The reported count and total come from what the service says it bought, not from the
            // list that was sent.
            var purchased = result.Purchased.Sum(p => p.Amount);
            _main.SetStatus($"IPAT（{accountName}）で {result.Purchased.Count} 点 {purchased:#,0} 円を購入しました");
            MessageBox.Show(this, $"口座「{accountName}」で {result.Purchased.Count} 点 {purchased:#,0} 円を購入しました。", "購入", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            _main.SetStatus("IPAT で購入できませんでした");
            var detail = result.LogTail == "" ? "" : "\n\nIPATGO のログ（末尾）:\n" + result.LogTail;
            MessageBox.Show(this, $"口座「{accountName}」\n\n{result.Message}{detail}", "購入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>口座のコンボボックスの項目。表示は口座名。</summary>
    private sealed record IpatAccountItem(IpatAccount Account)
    {
        public override string ToString() => Account.Name;
    }

    /// <summary>口座のコンボボックスをIPATの口座で埋める。口座の一覧と今の口座が変わらないときは作り直さない。</summary>
    private void FillAccounts(bool available)
    {
        var ipat = _main.Services.Ipat;
        // Disabled while busy so the account cannot change during a purchase or deposit.
        _account.Visible = available && ipat.Accounts.Count >= 2;  // 口座が1つだけなら選ばせない
        _account.Enabled = !_purchasing;
        // Joins each account's id and name with the current account id. The timer calls this every
        // second, and rebuilding only on change keeps an open dropdown from being reset.
        var signature = string.Join("\n", ipat.Accounts.Select(a => a.Id + a.Name)) + "\n" + ipat.CurrentAccount?.Id;
        if (signature == _accountList)
        {
            return;
        }
        _accountList = signature;
        // The flag must be set before the items change, because clearing and selecting raise
        // SelectedIndexChanged.
        _fillingAccounts = true;
        _account.Items.Clear();
        foreach (var account in ipat.Accounts)
        {
            _account.Items.Add(new IpatAccountItem(account));
        }
        // If the current account is not in the list, nothing is selected.
        var index = ipat.Accounts.ToList().FindIndex(a => a.Id == ipat.CurrentAccount?.Id);
        if (index >= 0)
        {
            _account.SelectedIndex = index;
        }
        // Width fits the longest account name plus a scrollbar and a 12-unit margin, with at least
        // 100 logical units.
        _account.Width = Math.Max(LogicalToDeviceUnits(100), ipat.Accounts.Select(a => TextRenderer.MeasureText(a.Name, _account.Font).Width).DefaultIfEmpty(0).Max() + SystemInformation.VerticalScrollBarWidth + LogicalToDeviceUnits(12));
        _fillingAccounts = false;
    }

    /// <summary>テスト用: 登録済みの買い目に共通の軸が1頭あればその流しを、なければ人気順の馬連流しを選ぶ。</summary>
    internal void SelectExample()
    {
        var bakens = _view?.Bakens.Select(b => b.Item1).ToList() ?? [];
        var common = bakens.Count > 1 && bakens.All(b => b.Type.Name == bakens[0].Type.Name) && BakenPlan.ModesOf(bakens[0].Type).Contains(BakenMode.Nagashi) && !bakens[0].Type.Ordered
            ? bakens.Select(b => b.Combo.AsEnumerable()).Aggregate((x, y) => x.Intersect(y)).ToList()
            : [];
        if (common.Count == 1)
        {
            _plan = new BakenPlan { Type = bakens[0].Type, Mode = BakenMode.Nagashi };
            _plan.Picks[0].Add(common[0]);
            _plan.Picks[1].AddRange(bakens.SelectMany(b => b.Combo).Distinct().Where(n => n != common[0]).OrderBy(n => n));
        }
        else
        {
            var ninki = _umaRows.Where(r => !r.Scratched && int.TryParse(r.Ninki, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                .OrderBy(r => int.Parse(r.Ninki, CultureInfo.InvariantCulture)).Select(r => r.Number).ToList();
            if (ninki.Count < 5)
            {
                return;
            }
            _plan = new BakenPlan { Type = BetType.Umaren, Mode = BakenMode.Nagashi };
            _plan.Picks[0].Add(ninki[1]);
            _plan.Picks[1].AddRange(ninki.Take(5).Where((_, i) => i != 1));
        }
        // The amount is set to 500 in the flat method, and then the plan UI is rebuilt from the
        // new plan.
        _amount.Value = 500;
        _flat.Checked = true;
        RebuildPlanUi();
    }

    /// <summary>テスト用: 人気上位2頭の枠で枠連を選ぶ。</summary>
    internal void SelectWakurenExample()
    {
        var ninki = _view?.Odds.RaceUmaList
            .Where(h => !h.IsScratched && h.Ninki.HasValue)
            .OrderBy(h => h.Ninki.ToI).Select(h => h.Wakuban.ToI).ToList()
            ?? [];
        _plan = new BakenPlan { Type = BetType.Wakuren, Mode = BakenMode.Normal };
        if (ninki.Count >= 2)
        {
            _plan.Picks[0].Add(ninki[0]);
            _plan.Picks[1].Add(ninki[1]);
        }
        RebuildPlanUi();
    }

    /// <summary>部品を縦1列に並べるパネルを作る。</summary>
    private static TableLayoutPanel Stack(params Control[] controls)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = controls.Length, Margin = new Padding(0) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var control in controls)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(control);
        }
        return panel;
    }

    /// <summary>
    /// UseMnemonic is off so that an ampersand in a label is shown as written.
    /// </summary>
    private static Label NewLabel(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(4, 6, 4, 2), UseMnemonic = false };

    private static RadioButton NewRadio(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(4, 4, 4, 2) };

    /// <summary>出走馬グリッドの1行。馬の行にはレースの馬、枠の行には枠の情報を入れます。</summary>
    private sealed record UmaRow(int Number, int Waku, string Name, string Mark, string Odds, string Ninki, bool Scratched, int Count, RaceUma? Uma = null);
}
