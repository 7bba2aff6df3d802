/*
 * Shows the odds for one race in a window of tabbed grids. The tabs are a win/place list,
 * number-by-number matrices, trio matrices built around a chosen axis horse, and lists sorted by
 * popularity. Each Add*Page method wires its grid's DrawCell to read the current OddsView on
 * demand. It also registers actions in _reloads, which refill row counts and info text, and in
 * _columnReloads, which rebuild column layouts. Reload fetches a fresh view, rebuilds the
 * expected-value model when a toggle needs it, then runs those actions in that order. Right-click
 * menus add bets through the Baken service, and export walks the pages to build tables.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Dto;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Services;
using static JvMlKeiba.Services.TableExport;
using JvMlKeiba.Store;
using BetType = JvMlKeiba.Domain.BetType;

namespace JvMlKeiba.App;

/// <summary>オッズ</summary>
/// <remarks>
/// 単複は出馬表の順に1頭1行、枠連・馬連・馬単・ワイドは番号どうしのマス目、三連複・三連単は軸を選んだマス目、連勝式は人気順の一覧も出す。
/// 表示中のレースのオッズかオッズ以外のデータが取り込まれたら <see cref="Reload"/> で作り直す。
/// 表は全タブ・このタブを Excel に、このタブを CSV に保存できる。
/// </remarks>
public sealed class FormOdds : Form
{
    /// <summary>
    /// Both toggle buttons are created in BuildToolbar, which runs after the constructor has built
    /// the pages. The page layouts already read ShowEvValue at that point, so every access uses ?.
    /// and treats a missing button as unchecked.
    /// </summary>
    private ToolStripButton? _evButton;
    private ToolStripButton? _evValueButton;
    private KumiExpectation? _expectation;               // null のときは色を付けない
    private string? _expectationUmas;                    // _expectation を作ったときの出走馬

    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    private const int WideCells = 3;

    private readonly FormMain _main;

    /// <summary>
    /// Hooks a per-grid right-click menu. kumiAt turns a (column, row) cell into a bet type and
    /// horse or frame numbers, or null for cells that are not a bet, such as headers and diagonals.
    /// A new ContextMenuStrip is built on every right-click, so the amount choices always reflect
    /// the current config.
    /// </summary>
    private void AttachBakenMenu(OddsGrid grid, Func<int, int, (BetType Type, int[] Kumi)?> kumiAt)
    {
        grid.CellRightClicked += (col, row, location) =>
        {
            // A null result means the clicked cell is not a bet, so no menu appears at all.
            if (kumiAt(col, row) is not { } k) return;
            // The code and label are computed once and captured by every item in the menu. The
            // label is the bet type name plus the combination text, which is used in the status
            // line.
            var code  = BakenPlan.CodeOf(k.Type, k.Kumi);
            var label = k.Type.Name + " " + BakenPlan.ComboText(k.Type, k.Kumi);
            var menu  = new ContextMenuStrip();
            var add = new ToolStripMenuItem("買い目に追加（" + label + "）");
            // The amounts come from config after normalization, and each one becomes one submenu
            // entry formatted with thousands separators, for example 1,000円.
            var amounts = BakenAmountChoices.Normalize(AppConfig.Instance.OddsBakenAmounts);
            for (var i = 0; i < amounts.Length; i++)
            {
                // The amount is copied into a local inside the loop so each click handler captures
                // its own value instead of reading amounts[i] later.
                var amount = amounts[i];
                add.DropDownItems.Add($"{amount:#,0}円", null, (s, e) => AddBaken(k.Type, code, label, amount));
            }
            add.DropDownItems.Add(new ToolStripSeparator());
            add.DropDownItems.Add("金額を指定...", null, (s, e) =>
            {
                // The validator returns null to accept and a message to reject. "300" passes
                // because it is a positive multiple of 100, while "250", "0" and "-100" are
                // rejected, and parsing uses the invariant culture.
                var v = TextPrompt.Show(this, "買い目に追加", label + " の金額（円。100円単位）", "100",
                    t => int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0 && n % 100 == 0 ? null : "100円単位の金額を入力してください");
                // TextPrompt.Show returns null on cancel; otherwise the text has already passed
                // the validator, so int.Parse here matches the TryParse check.
                if (v is not null) AddBaken(k.Type, code, label, int.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
            });
            menu.Items.Add(add);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("馬券の画面を開く", null, (s, e) => _main.ShowBaken(RaceCode));
            // Disposal is posted with BeginInvoke rather than run inside the Closed event itself.
            menu.Closed += (s, e) => BeginInvoke(menu.Dispose);
            menu.Show(grid, location);
        };
    }

    /// <summary>期待値を使うときだけ、出走馬が変わったら作り直す。取消は算出しない</summary>
    private void RebuildExpectationIfNeeded()
    {
        // When neither toggle is checked, the model and its key are dropped, so turning a toggle
        // on later always rebuilds from current data.
        if (!ExpectationWanted) { _expectation = null; _expectationUmas = null; return; }
        // The key is the comma-joined horse numbers of runners that are not scratched. For
        // example, horses 1 to 4 with 3 scratched give "1,2,4", and a new scratch changes the key
        // and forces a rebuild.
        var umas = string.Join(",", _view.RaceUmaList.Where(h => !h.IsScratched && h.Umaban.HasValue).Select(h => h.Umaban.ToI));
        if (_expectation is not null && umas == _expectationUmas) return;
        // Build can yield null when no prediction is available; ToggleExpectedValue reports that
        // case in the status bar.
        _expectation = _main.Services.KumiExpectation.Build(RaceCode);
        _expectationUmas = umas;
    }

    private bool ExpectationWanted => (_evButton?.Checked ?? false) || (_evValueButton?.Checked ?? false);
    /// <summary>
    /// Values are shown only when the value toggle is on and a model exists, so a race without
    /// predictions keeps showing plain odds.
    /// </summary>
    private bool ShowEvValue => (_evValueButton?.Checked ?? false) && _expectation is not null;

    private void ToggleExpectedValue()
    {
        // Toggle states are persisted to config only when no screenshot directory is configured.
        if (AppConfig.ScreenshotDir is null)
        {
            AppConfig.Instance.OddsExpectedValueHighlight = _evButton!.Checked;
            AppConfig.Instance.OddsShowExpectedValue = _evValueButton!.Checked;
            AppConfig.Instance.Save();
        }
        // The rebuild must come before the column reloads, because GridLayout reads ShowEvValue
        // and that depends on _expectation being present.
        RebuildExpectationIfNeeded();
        if (ExpectationWanted && _expectation is null)
            _main.SetStatus("このレースは予測できないので、期待値を算出できません（予測モデルが無い・出走馬の予測がそろわない）");
        // Column reloads show or hide the expected-value columns. Every grid on every tab is then
        // invalidated, because highlight colors can change on tabs that have no such column.
        foreach (var reload in _columnReloads) reload();
        foreach (var page in _tabs.TabPages.OfType<TabPage>())
            foreach (var grid in page.Controls.OfType<OddsGrid>())
                grid.Invalidate();
    }

    internal void ShowExpectedValueForShot(int tab, bool values = false)
    {
        // Setting Checked in code raises CheckedChanged, so each assignment runs
        // ToggleExpectedValue just as a click would.
        _evButton!.Checked = true;
        _evValueButton!.Checked = values;
        _tabs.SelectedIndex = tab;
    }

    internal bool SetExpectedValueForShot(bool values)
    {
        // The previous state is returned so the caller can put the toggle back afterwards.
        var previous = _evValueButton!.Checked;
        _evValueButton.Checked = values;
        return previous;
    }

    /// <summary>オッズのセルに出す期待値の文字。的中は太字</summary>
    private string EvValueCell(BetType type, Odds odds, bool hit, ref CellStyle style, params int[] combo)
    {
        if (hit) style.Bold = true;
        return _expectation?.ExpectedValue(type, combo, odds.ToF) is { } ev ? PyMath.Format(ev, 2) : "";
    }

    /// <summary>ワイド・複勝の3列のうち、期待値は下限の列だけに出す</summary>
    private string EvWideValueCell(int sub, BetType type, Odds low, bool hit, ref CellStyle style, params int[] combo)
    {
        // Only the lower-bound cell (sub 0) carries the number. The other two cells stay empty but
        // still turn bold for a hit, so the whole three-cell group reads as one.
        if (sub != 0) { if (hit) style.Bold = true; return ""; }
        return EvValueCell(type, low, hit, ref style, combo);
    }

    private string EvValueOf(BetType type, Kumi kumi, Odds odds, ref CellStyle style)
    {
        // Used by the popularity lists' expected-value column. It needs values turned on and a
        // valid combination and odds; the combination code is parsed back into numbers for the
        // model lookup.
        if (!ShowEvValue || !kumi.HasValue || !odds.HasValue) return "";
        var combo = BakenPlan.ParseCode(type, kumi.Code);
        PaintEv(ref style, type, odds, combo);
        return EvValueCell(type, odds, false, ref style, combo);
    }

    private void PaintEv(ref CellStyle style, BetType type, Odds odds, params int[] combo)
    {
        // Background color is applied only when the highlight toggle is on. With just the value
        // toggle, the numbers appear without banding.
        if (_evButton?.Checked != true || _expectation is null || !odds.HasValue) return;
        CellColors.PaintExpectedValue(ref style, _expectation.ExpectedValue(type, combo, odds.ToF));
    }

    private void PaintEv(CellStyleRef style, BetType type, Odds odds, params int[] combo)
    {
        // CellStyle is copied out of the holder, painted by ref, and written back, because the
        // matrix callbacks carry the style in a CellStyleRef.
        var s = style.Value; PaintEv(ref s, type, odds, combo); style.Value = s;
    }

    private string EvOddsCell(BetType type, Kumi kumi, Odds odds, ref CellStyle style)
    {
        // Odds cell of a popularity list: it paints the expected-value band when the combination
        // is known, then writes the odds with their text color, never in bold.
        if (kumi.HasValue) PaintEv(ref style, type, odds, BakenPlan.ParseCode(type, kumi.Code));
        return OddsCell(odds, false, ref style);
    }

    private string EvWideCell(int sub, WideEntry r, ref CellStyle style)
    {
        // All three wide cells are banded by the lower-bound odds, matching the value shown by
        // EvWideValueCell.
        if (r.Kumi.HasValue) PaintEv(ref style, BetType.Wide, r.OddsLow, BakenPlan.ParseCode(BetType.Wide, r.Kumi.Code));
        return WideCell(sub, r.OddsLow, r.OddsHigh, false, ref style, OddsScale.Standard);
    }

    private void AddBaken(BetType type, string code, string label, int amount)
    {
        // Adds exactly one combination at the chosen amount to this race's bet plan and reports it
        // with the race display and date.
        _main.Services.Baken.AddKumis(RaceCode, type, [(code, amount)]);
        _main.SetStatus($"{RaceCode.ToDisplayWithDate()} の買い目に {label} {amount:#,0}円を追加しました");
    }

    public RaceCode RaceCode { get; private set; }

    /// <summary>
    /// Actions that rebuild column layouts. They run on Reload and whenever a toggle changes, so
    /// expected-value columns appear or collapse to hidden width.
    /// </summary>
    private readonly List<Action> _columnReloads = [];

    private readonly RaceHeader _title = new();
    private readonly TabButtonStrip _strip = new() { Dock = DockStyle.Top };
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill, ShowTabs = false };
    private OddsView _view = new();
    /// <summary>
    /// Actions that refresh row counts, column widths, info labels and axis choices from _view.
    /// Reload runs them after the column reloads.
    /// </summary>
    private readonly List<Action> _reloads = [];

    /// <summary>三連複・三連単の軸を変えたときに書き直す処理（券種の名前ごと）</summary>
    private readonly Dictionary<string, List<Action>> _axisReloads = [];
    /// <summary>
    /// This field is static, so every odds window shares it, and a newly opened window starts on
    /// the tab last selected in any window. This works because every window builds its tabs in the
    /// same order.
    /// </summary>
    private static int _lastTab;

    /// <summary>表を出力する対象のタブ</summary>
    private sealed record OddsPage(string Title, OddsGrid Grid, Label Info);

    /// <summary>
    /// Entries are added by AddPage together with their TabPage, so a tab's index is also its index
    /// here; CurrentPage relies on that.
    /// </summary>
    private readonly List<OddsPage> _pages = [];

    /// <summary>軸を選ぶタブの表と、その軸の選択・見出し</summary>
    private readonly Dictionary<OddsGrid, (ComboBox Axis, string Label)> _axes = [];

    /// <summary>軸の選択肢</summary>
    private sealed record AxisItem(int Umaban, string Text)
    {
        /// <summary>
        /// The ComboBox shows items through ToString, so this supplies the "number name" text seen
        /// in the axis list.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>マス目のセルの文字を作る処理に、スタイルを書き換えさせる入れ物</summary>
    private sealed class CellStyleRef
    {
        /// <summary>
        /// A public field in a class lets the Func-based cell callbacks change the style, since
        /// Func delegates cannot take ref parameters. Callers copy Value out, paint it by ref, and
        /// assign it back.
        /// </summary>
        public CellStyle Value;

        public CellStyleRef(CellStyle value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Pages are added in a fixed order, with each popularity list right after its matrix. _lastTab
    /// and the export depend on that order staying the same.
    /// </summary>
    public FormOdds(FormMain main, RaceCode raceCode)
    {
        _main = main;
        RaceCode = raceCode;
        AppIcon.Apply(this);
        AddTanpukuPage();
        AddWakurenPage();
        AddRankPage("枠連人気順", BetType.Wakuren);
        AddUmarenPage();
        AddRankPage("馬連人気順", BetType.Umaren);
        AddUmatanPage();
        AddRankPage("馬単人気順", BetType.Umatan);
        AddWidePage();
        AddWideRankPage();
        AddSanrenPage(BetType.Sanrenpuku);
        AddRankPage("三連複人気順", BetType.Sanrenpuku);
        AddSanrenPage(BetType.Sanrentan);
        AddRankPage("三連単人気順", BetType.Sanrentan);
        // The filling tab control is added before the strip, header and toolbar.
        Controls.Add(_tabs);
        Controls.Add(_strip);
        Controls.Add(_title);
        Controls.Add(BuildToolbar());
        _strip.Bind(_tabs);
        // The guard keeps a stored index inside the tab count.
        if (_lastTab < _tabs.TabCount) _tabs.SelectedIndex = _lastTab;
        _tabs.SelectedIndexChanged += (s, e) => _lastTab = _tabs.SelectedIndex;
        // Subscribed for the window's lifetime and removed in OnFormClosed, so a closed window is
        // no longer reloaded.
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The child is fitted to 1400 by 900 logical units scaled to the monitor's DPI. Data is
        // first loaded here rather than in the constructor.
        _main.FitChild(this, LogicalToDeviceUnits(1400), LogicalToDeviceUnits(900));
        Reload();
        _raceNav.Reload(RaceCode);
    }

    /// <summary>レースの移動ボタンの行き先へ移る</summary>
    /// <remarks>
    /// 行き先のレースのオッズの窓がもうあるときは、そちらを前面に出す。
    /// </remarks>
    private void NavigateTo(RaceCode target)
    {
        // Navigating to the race already shown does nothing.
        if (target.Value == RaceCode.Value) return;
        // If another odds window already shows the target race, that window is brought forward and
        // this one keeps its race.
        if (_main.MdiChildren.OfType<FormOdds>().FirstOrDefault(f => !ReferenceEquals(f, this) && f.RaceCode.Value == target.Value) is { } open) { open.Activate(); return; }
        UseWaitCursor = true;
        try
        {
            RaceCode = target;
            // Clearing the model forces RebuildExpectationIfNeeded to build for the new race, even
            // if the new runner key happens to match the old one.
            _expectation = null;
            Reload();
            _raceNav.Reload(RaceCode);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Assigned in BuildToolbar, which the constructor calls before OnLoad or any navigation uses
    /// it.
    /// </summary>
    private RaceNavButtons _raceNav = null!;

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Detaching here pairs with the subscription in the constructor.
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    private ToolStrip BuildToolbar()
    {
        // The toolbar holds race navigation, sokuhou refresh, the entries shortcut, the two
        // expected-value toggles and the export menu, in that order.
        var tool = ToolBars.Create(this);
        var size = ToolBars.IconSize(tool);
        _raceNav = new RaceNavButtons(_main, tool, size, NavigateTo);
        tool.Items.AddRange(_raceNav.Items);
        tool.Items.Add(new ToolStripSeparator());
        var refresh = new ToolStripButton("速報取得", ToolIcons.Reload(size)) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "このレースの速報（オッズ・馬体重・開催情報・レース情報）を再取得します" };
        refresh.Click += (s, e) => _main.FetchSokuhouRace(RaceCode);
        var shutuba = new ToolStripButton("出馬表") { ToolTipText = "このレースの出馬表を前面に表示します" };
        shutuba.Click += (s, e) => _main.ShowEntries(RaceCode);
        _evButton = new ToolStripButton("期待値ハイライト", ToolIcons.Highlight(size))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            CheckOnClick = true,
            Checked = AppConfig.Instance.OddsExpectedValueHighlight,
            ToolTipText = "オッズのセルの地を、期待値（予測モデルの組の確率 × オッズ）の帯の色で塗ります（的中はオッズの太字）。帯と色は [設定] - [オプション] の「期待値の色」",
        };
        // Both toggles share one handler, which saves both states and recomputes what is needed
        // for either.
        _evButton.CheckedChanged += (s, e) => ToggleExpectedValue();
        _evValueButton = new ToolStripButton("期待値の値", ToolIcons.ExpectedValue(size))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            CheckOnClick = true,
            Checked = AppConfig.Instance.OddsShowExpectedValue,
            ToolTipText = "表のマスにオッズの代わりに期待値（予測モデルの組の確率 × オッズ。ワイド・複勝は低い方）の値を表示します。人気順のタブは「期待値」の列を追加します",
        };
        _evValueButton.CheckedChanged += (s, e) => ToggleExpectedValue();
        tool.Items.AddRange([refresh, new ToolStripSeparator(), shutuba, new ToolStripSeparator(), _evButton, _evValueButton, BuildExportMenu(tool)]);
        return tool;
    }

    private void OnDataChanged()
    {
        // LastChange describes the most recent store change; only this race's odds or non-odds
        // data trigger a rebuild.
        var change = _main.Services.DataStore.LastChange;
        // このレースのオッズか、オッズ以外のデータが変わったときだけ取り直す
        if (change.OtherChanged || change.OddsChanged(RaceCode.Value)) Reload();
    }

    private void Reload()
    {
        // Order matters here. The view must exist before the model key is computed, the model
        // before the column layouts, and the layouts before the data reloads that set row counts.
        _view = _main.Services.Odds.Build(RaceCode);
        RebuildExpectationIfNeeded();
        // Layouts are rebuilt on every reload, because ShowEvValue can flip when the model becomes
        // available or unavailable.
        foreach (var reload in _columnReloads) reload();
        var race = _view.Race;
        _title.SetRace(race, RaceCode);
        Text = WindowTitle.Race("オッズ", RaceCode, race);
        foreach (var reload in _reloads) reload();
    }

    private (OddsGrid Grid, Label Info, FlowLayoutPanel Options) AddPage(string title)
    {
        // Each page gets a filling grid plus a top options strip whose first child is the info
        // label. AddSanrenPage inserts its axis controls in that strip.
        var page = new TabPage(title);
        var grid = new OddsGrid { Dock = DockStyle.Fill };
        var info = new Label { AutoSize = true, Margin = new Padding(4, 6, 12, 4), UseMnemonic = false };
        var options = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4, 2, 4, 2) };
        options.Controls.Add(info);
        page.Controls.Add(grid);
        page.Controls.Add(options);
        _tabs.TabPages.Add(page);
        // Registered for export with the same title as the tab.
        _pages.Add(new OddsPage(title, grid, info));
        return (grid, info, options);
    }

    /// <summary>いつ時点のオッズかと、券種ごとの票数</summary>
    private static string VoteText(OddsDataKubun kubun, Mdhm happyo, params (string Kind, long Votes)[] votes)
    {
        // When the time label equals the kubun text, only that is shown; otherwise the kubun is
        // added in brackets after "時点". Vote counts of zero are dropped, so a snapshot without
        // votes shows just the time.
        var time = kubun.TimeLabel(happyo);
        var head = time == kubun.ToS() ? time : $"{time} 時点（{kubun.ToS()}）";
        return string.Join(" / ", new[] { head }.Concat(votes.Where(v => v.Votes > 0).Select(v => $"{v.Kind} {v.Votes:0}票")));
    }

    private static string NoData(string what) => what + "のデータがありません（速報取得・オッズ取得・差分取得で取得します）";

    /// <summary>売られていないときだけ状態を付ける</summary>
    private static string SaleText(HatsubaiFlag flag) => flag.HasValue && !flag.IsOnSale ? "  [" + flag.ToS() + "]" : "";

    /// <summary>オッズを文字にして、オッズの帯の文字色を付ける。的中は太字</summary>
    private static string OddsCell(Odds odds, bool hit, ref CellStyle style, OddsScale scale = OddsScale.Standard)
    {
        // A hit is made bold even when the odds are missing, and the text color follows the band
        // of the given scale.
        if (hit) style.Bold = true;
        if (!odds.HasValue) return "";
        style.Text = odds.ColorFor(scale);
        return odds.ToS();
    }

    // ---------- ワイド（マス目、人気順一覧） ----------

    /// <summary>ワイド・複勝の1組の3列（下限・〜・上限）のスタイル。3列目だけ右の罫線を引く</summary>
    private static CellStyle WideStyle(int sub)
    {
        // Sub 0 is right-aligned, 1 centered and 2 left-aligned, so "low 〜 high" reads as one
        // value. The right grid line is suppressed on the first two cells.
        var style = CellStyle.Aligned(sub == 0 ? HorizontalAlignment.Right : sub == 1 ? HorizontalAlignment.Center : HorizontalAlignment.Left);
        style.NoRightLine = sub != 2;
        return style;
    }

    private static string WideCell(int sub, Odds low, Odds high, bool hit, ref CellStyle style, OddsScale scale)
    {
        if (hit) style.Bold = true;
        // Color follows the value in that cell; the middle "〜" cell takes the lower bound's color.
        var shown = sub == 2 ? high : low; // 上限の列は上限、ほかの列は下限の色
        if (shown.HasValue) style.Text = shown.ColorFor(scale);
        // The tilde appears if either bound exists, while a missing bound leaves its own cell to
        // whatever ToS gives.
        return sub switch { 0 => low.ToS(), 1 => low.HasValue || high.HasValue ? "〜" : "", _ => high.ToS() };
    }

    /// <summary>払戻で的中している組か。組は番号から作る</summary>
    private bool IsHit(BetType type, params int[] items) => _view.Haraimodoshi?.Hits(type, KumiCode(type, items)) == true;

    /// <summary>払戻と照合する組のコード。順序なしの券種は番号順に並べ、枠は1桁、馬番は2桁</summary>
    private static string KumiCode(BetType type, params int[] items)
    {
        // Unordered types are sorted first. Umaren (5,3) becomes "0305", Umatan (5,3) stays
        // "0503", and Wakuren (3,3) becomes "33".
        var nums = type is { Ordered: false } ? items.OrderBy(i => i).ToArray() : items;
        var width = type.Name == BetType.Wakuren.Name ? 1 : 2;
        return string.Concat(nums.Select(i => i.ToString("D" + width, System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>出馬表の最大の馬番（出馬表がないときは 0）</summary>
    private int MaxUmaban => _view.RaceUmaList.Count == 0 ? 0 : _view.RaceUmaList.Max(h => h.Umaban.ToI);

    /// <summary>馬番の見出し。出走取消の馬は薄くする</summary>
    private string UmabanHeader(int umaban, ref CellStyle style)
    {
        // A number not found in the entries is not dimmed.
        var head = _view.FindByUmaban(umaban);
        CellColors.PaintDim(ref style, head is not null && head.IsScratched);
        return umaban.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>単複の表の列</summary>
    private enum TanpukuCol { Waku, Umaban, UmaName, Kinryo, Kishu, Chokyoshi, Tansho, TanshoEv, FukuLow, FukuMid, FukuHigh, FukushoEv, Ninki, Chakujun }

    /// <summary>
    /// Builds the win/place tab. Its TanpukuCol order must match GridLayout's column order, because
    /// both the double-click handler and the span array use these indexes.
    /// </summary>
    private void AddTanpukuPage()
    {
        // 全頭（出走取消を含む）をそのまま並べる
        var fuku = (ColWidth)BetType.Fukusho.OddsWidth; // 複勝の下限・上限の列幅
        var (grid, info, _) = AddPage("単複");
        var columns = GridLayout();
        grid.FixedRows = 1;
        grid.FixedCols = 3; // 枠・番・馬名
        grid.FixedColsAsHeader = false;

        // GridLayout is re-evaluated by the column reload, so the Ex columns switch between width
        // 5 and hidden as ShowEvValue changes.
        GridColumn[] GridLayout() => [
            new("枠", (ColWidth)2, HorizontalAlignment.Center),
            new("番", (ColWidth)2, HorizontalAlignment.Center),
            new("馬名", ColWidth.Full(9), HorizontalAlignment.Left),
            new("斤量", (ColWidth)4, HorizontalAlignment.Right),
            new("騎手", ColWidth.Full(4), HorizontalAlignment.Left),
            new("調教師", ColWidth.Full(4), HorizontalAlignment.Left),
            new("単", (ColWidth)BetType.Tansho.OddsWidth, HorizontalAlignment.Right),
            new("単Ex", ShowEvValue ? (ColWidth)5 : ColWidth.Hidden, HorizontalAlignment.Right),
            new("複", fuku, HorizontalAlignment.Right),
            new("", (ColWidth)2, HorizontalAlignment.Center),
            new("", fuku, HorizontalAlignment.Left),
            new("複Ex", ShowEvValue ? (ColWidth)5 : ColWidth.Hidden, HorizontalAlignment.Right),
            new("人", (ColWidth)2, HorizontalAlignment.Center),
            new("着", (ColWidth)2, HorizontalAlignment.Center),
        ];

        // 列を当てはめ、見出しの「複」を下限・〜・上限の3列にまたがらせる
        void ApplyGridLayout()
        {
            GridColumns.Apply(grid, columns);
            // Every column spans one except the "複" header. Index 8 (FukuLow) spans 3 and indexes
            // 9 and 10 get 0, so they are covered by it.
            var spans = new int[columns.Length];
            for (var i = 0; i < spans.Length; i++) spans[i] = 1;
            spans[8] = 3; spans[9] = spans[10] = 0;
            grid.SetHeaderSpans(spans, 0);
        }
        ApplyGridLayout();
        // The captured columns variable is reassigned so DrawCell reads the fresh captions and
        // styles.
        _columnReloads.Add(() => { columns = GridLayout(); ApplyGridLayout(); grid.Invalidate(); });

        void OnCellDoubleClicked(int c, int r)
        {
            // Row 0 is the header, so grid row r maps to entry r-1, and out-of-range rows are
            // ignored.
            var i = r - 1;
            if (i < 0 || i >= _view.RaceUmaList.Count) return;
            var head = _view.RaceUmaList[i];
            // Columns 4 and 5 are Kishu and Chokyoshi; they open those records only when a code
            // exists. Any other column opens the horse.
            if (c == 4 && head.KishuCode != "") { _main.ShowKishu(head.KishuCode); return; }
            if (c == 5 && head.ChokyoshiCode != "") { _main.ShowChokyoshi(head.ChokyoshiCode); return; }
            OpenUma(i);
        }
        grid.CellDoubleClicked += OnCellDoubleClicked;
        // Enter on the current cell behaves like a double-click, and Handled stops further key
        // processing.
        grid.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Return) return;
            OnCellDoubleClicked(grid.CurrentCol, grid.CurrentRow);
            e.Handled = true;
        };
        // Check marks apply only to the horse name, jockey and trainer columns of a real row.
        Checks.Attach(grid, (c, r) => r - 1 is >= 0 and var i && i < _view.RaceUmaList.Count ? _view.RaceUmaList[i] is { } head
            ? c switch { (int)TanpukuCol.UmaName => Checks.UmaOf(head), (int)TanpukuCol.Kishu => (CheckKind.Kishu, head.KishuCode, head.Kishu), (int)TanpukuCol.Chokyoshi => (CheckKind.Chokyoshi, head.ChokyoshiCode, head.Chokyoshi), _ => null }
            : null : null);
        // Bets are offered only for horses that are not scratched and have a number. The win
        // columns map to Tansho, and all four place columns map to Fukusho.
        AttachBakenMenu(grid, (c, r) => r - 1 is >= 0 and var i && i < _view.RaceUmaList.Count ? _view.RaceUmaList[i] is { IsScratched: false, Umaban: { HasValue: true } banba }
            ? c switch { (int)TanpukuCol.Tansho or (int)TanpukuCol.TanshoEv => (BetType.Tansho, new[] { banba.ToI }), (int)TanpukuCol.FukuLow or (int)TanpukuCol.FukuMid or (int)TanpukuCol.FukuHigh or (int)TanpukuCol.FukushoEv => (BetType.Fukusho, new[] { banba.ToI }), _ => null }
            : null : null);
        grid.DrawCell += e =>
        {
            // The spanned "複" header is drawn centered by hand instead of with the column's right
            // alignment.
            if (e.Row == 0 && e.Col == (int)TanpukuCol.FukuLow) { grid.PaintCell(e, columns[e.Col].Caption, CellStyle.Aligned(HorizontalAlignment.Center)); return; } // 「複」は3列にまたがる見出しなので中寄せ
            if (e.Row == 0) { GridColumns.PaintHeader(grid, e, columns); return; }
            var col = (TanpukuCol)e.Col;
            // The three place columns use the low/tilde/high styles; every other column takes its
            // configured alignment.
            var style = col is >= TanpukuCol.FukuLow and <= TanpukuCol.FukuHigh ? WideStyle((int)col - (int)TanpukuCol.FukuLow) : GridColumns.CellStyleOf(columns, e.Col);
            var r = e.Row - 1;
            grid.PaintCell(e, r < _view.RaceUmaList.Count ? TanpukuText(col, _view.RaceUmaList[r], ref style) : "", style);
        };
        // O1 carries win, place and frame pairs together, so the info label lists all three vote
        // totals. The sale state comes from the win flag.
        _reloads.Add(() =>
        {
            var snap = _view.TanpukuWakuren; // O1 は単勝・複勝・枠連で1つの記録
            info.Text = snap is null ? NoData("単勝・複勝") : VoteText(snap.DataKubun, snap.HappyoTime, ("単勝", snap.TotalHyosuTansho), ("複勝", snap.TotalHyosuFukusho), ("枠連", snap.TotalHyosuWakuren)) + SaleText(snap.TanshoFlag);
            grid.RowCount = _view.RaceUmaList.Count + 1;
            grid.Invalidate();
        });
    }

    /// <summary>単複の表の1頭の行の1つのセル</summary>
    private string TanpukuText(TanpukuCol col, RaceUma head, ref CellStyle style)
    {
        // Scratched horses are dimmed in every column before the column-specific text is chosen.
        var snap = _view.TanpukuWakuren;
        CellColors.PaintDim(ref style, head.IsScratched);
        var umaban = head.Umaban.ToI;
        switch (col)
        {
            case TanpukuCol.Waku: CellColors.PaintWakuban(ref style, head.Wakuban); style.Bold = head.Wakuban.HasValue; return head.Wakuban.ToS();
            case TanpukuCol.Umaban: return head.Umaban.ToS();
            case TanpukuCol.UmaName: return CellColors.PaintUmaName(ref style, head);
            case TanpukuCol.Kinryo: return head.Kinryo.ToS();
            case TanpukuCol.Kishu: return CellColors.PaintKishu(ref style, head);
            case TanpukuCol.Chokyoshi: return CellColors.PaintChokyoshi(ref style, head);
            case TanpukuCol.Tansho:
            {
                // IndexOfUmaban gives -1 when the horse is absent or there is no snapshot, and
                // that leaves the cell blank.
                var i = snap?.IndexOfUmaban(umaban) ?? -1;
                if (i < 0) return "";
                PaintEv(ref style, BetType.Tansho, snap!.Tansho[i].Odds, umaban);
                return OddsCell(snap.Tansho[i].Odds, IsHit(BetType.Tansho, umaban), ref style);
            }
            case TanpukuCol.FukuLow or TanpukuCol.FukuMid or TanpukuCol.FukuHigh:
            {
                // FindFukusho fails when place bets were not sold for this horse, and then all
                // three cells stay empty.
                if (snap is null || !snap.FindFukusho(umaban, out var fuku)) return ""; // 複勝は発売されたときだけ
                PaintEv(ref style, BetType.Fukusho, fuku.OddsLow, umaban);
                return WideCell((int)col - (int)TanpukuCol.FukuLow, fuku.OddsLow, fuku.OddsHigh, IsHit(BetType.Fukusho, umaban), ref style, OddsScale.Fukusho);
            }
            case TanpukuCol.TanshoEv:
            {
                var i = snap?.IndexOfUmaban(umaban) ?? -1;
                // The value column needs values turned on, a snapshot entry and actual odds;
                // otherwise it is blank.
                if (!ShowEvValue || i < 0 || !snap!.Tansho[i].Odds.HasValue) return "";
                PaintEv(ref style, BetType.Tansho, snap.Tansho[i].Odds, umaban);
                return EvValueCell(BetType.Tansho, snap.Tansho[i].Odds, IsHit(BetType.Tansho, umaban), ref style, umaban);
            }
            case TanpukuCol.FukushoEv:
            {
                if (!ShowEvValue || snap is null || !snap.FindFukusho(umaban, out var f) || !f.OddsLow.HasValue) return "";
                PaintEv(ref style, BetType.Fukusho, f.OddsLow, umaban);
                return EvValueCell(BetType.Fukusho, f.OddsLow, IsHit(BetType.Fukusho, umaban), ref style, umaban);
            }
            case TanpukuCol.Ninki:
            {
                var i = snap?.IndexOfUmaban(umaban) ?? -1;
                if (i < 0) return "";
                // Popularity is read from the win entry, so it is blank whenever the win odds row
                // is missing.
                var ninki = snap!.Tansho[i].Ninki;
                CellColors.PaintNinki(ref style, ninki);
                return ninki.ToS();
            }
            case TanpukuCol.Chakujun: CellColors.PaintChakujun(ref style, head.Chakujun); return head.Chakujun.ToShort();
            default: return "";
        }
    }

    /// <summary>出馬表の i 番目の馬を開く</summary>
    private void OpenUma(int i)
    {
        // The index is range-checked here too, so callers may pass any row.
        if (i >= 0 && i < _view.RaceUmaList.Count) _main.ShowUma(_view.RaceUmaList[i].UmaCode, RaceCode);
    }

    // ---------- マス目（枠連・馬連・馬単・三連複・三連単） ----------

    /// <summary>行と列に同じ番号を並べるマス目。セルの文字・見出し・買い目は券種ごとに渡す</summary>
    private void SetUpMatrix(OddsGrid grid, string corner, int cornerWidth, int cellWidth, Func<List<int>> keys,
        Func<int, int, CellStyleRef, string> cell, Func<int, CellStyleRef, string> header, Func<int, int, (BetType Type, int[] Kumi)?> kumi)
    {
        // Shared setup for square matrices. Column c and row r map to keys()[c-1] and keys()[r-1],
        // and cell receives (column key, row key). keys() is called on every draw and click, so a
        // changed axis or horse count takes effect immediately.
        grid.FixedRows = 1;
        grid.FixedCols = 1;
        AttachBakenMenu(grid, (c, r) =>
        {
            var list = keys();
            // Headers and cells beyond the key list, which can happen before a reload shrinks the
            // grid, produce no menu.
            if (c < 1 || r < 1 || c - 1 >= list.Count || r - 1 >= list.Count) return null;
            return kumi(list[c - 1], list[r - 1]);
        });
        grid.DrawCell += e =>
        {
            var list = keys();
            // Headers are centered and odds right-aligned; the holder lets the callbacks change
            // the style.
            var style = new CellStyleRef(CellStyle.Aligned(e.Row == 0 || e.Col == 0 ? HorizontalAlignment.Center : HorizontalAlignment.Right));
            string text;
            if (e.Row == 0 && e.Col == 0) text = corner;
            else if (e.Row == 0) text = e.Col - 1 < list.Count ? header(list[e.Col - 1], style) : "";
            else if (e.Col == 0) text = e.Row - 1 < list.Count ? header(list[e.Row - 1], style) : "";
            else text = e.Col - 1 < list.Count && e.Row - 1 < list.Count ? cell(list[e.Col - 1], list[e.Row - 1], style) : "";
            grid.PaintCell(e, text, style.Value);
        };
        _reloads.Add(() =>
        {
            // Width and row count follow the key count. For example, 16 keys give 17 columns: the
            // corner at cornerWidth plus 16 cells at cellWidth.
            var count = keys().Count;
            var widths = new ColWidth[count + 1];
            widths[0] = (ColWidth)cornerWidth;
            for (var i = 1; i <= count; i++) widths[i] = (ColWidth)cellWidth;
            grid.SetColumnCharWidths(widths);
            grid.RowCount = count + 1;
            grid.Invalidate();
        });
    }

    /// <summary>マス目のオッズのセル。組がないときは薄くする</summary>
    private string MatrixOdds(bool found, Odds odds, bool hit, CellStyleRef style, BetType? type = null, params int[] combo)
    {
        // Banding applies only to a found combination when a bet type is given. The sanren matrix
        // passes no type when no axis is chosen.
        var s = style.Value;
        if (found && type is { } paint) PaintEv(ref s, paint, odds, combo);
        string text;
        if (!found || !odds.HasValue) text = "";
        else if (type is { } t && ShowEvValue) text = EvValueCell(t, odds, hit, ref s, combo);
        else text = OddsCell(odds, hit, ref s);
        // Missing combinations or odds are dimmed after the text is chosen, so an empty cell still
        // looks inactive.
        CellColors.PaintDim(ref s, !found || !odds.HasValue);
        style.Value = s;
        return text;
    }

    /// <summary>組にならないマス</summary>
    private static string SelfCell(CellStyleRef style)
    {
        // Marks a cell that cannot form a combination, such as the same horse twice, with a dimmed
        // dash.
        var s = style.Value;
        CellColors.PaintDim(ref s, true);
        style.Value = s;
        return "-";
    }

    /// <summary>
    /// For example, MaxUmaban 16 gives 1..16, and 0 entries give an empty list and a header-only
    /// grid.
    /// </summary>
    private List<int> Umabans() => Enumerable.Range(1, MaxUmaban).ToList();

    private string UmabanHeaderCell(int umaban, CellStyleRef style)
    {
        var s = style.Value;
        var text = UmabanHeader(umaban, ref s);
        style.Value = s;
        return text;
    }

    /// <summary>枠連。枠番どうしのマス目（同枠を含む）</summary>
    private void AddWakurenPage()
    {
        var (grid, info, _) = AddPage("枠連");
        // Frames are always 1 to 8. Same-frame pairs (a == b) are real bets here, so no cell is
        // treated as a self cell.
        SetUpMatrix(grid, "枠", 4, BetType.Wakuren.OddsWidth, () => Enumerable.Range(1, 8).ToList(), (a, b, style) =>
        {
            var snap = _view.TanpukuWakuren;
            JvMlKeiba.Jv.KumiEntry wakuren = default;
            var found = snap is not null && snap.FindWakuren(a, b, out wakuren);
            // The frame pair is matched as given, and KumiCode sorts it for the payout check.
            return MatrixOdds(found, wakuren.Odds, IsHit(BetType.Wakuren, a, b), style, BetType.Wakuren, a, b);
        },
            (waku, style) =>
            {
                // The frame header is built from the number's text so it gets the frame color and
                // is drawn bold.
                var wakuban = new Wakuban(waku.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var s = style.Value;
                CellColors.PaintWakuban(ref s, wakuban);
                s.Bold = true;
                style.Value = s;
                return wakuban.ToS();
            },
            (a, b) => (BetType.Wakuren, new[] { a, b }));
        _reloads.Add(() =>
        {
            var snap = _view.TanpukuWakuren;
            info.Text = snap is null ? NoData("枠連") : VoteText(snap.DataKubun, snap.HappyoTime, ("枠連", snap.TotalHyosuWakuren)) + SaleText(snap.WakurenFlag);
        });
    }

    /// <summary>馬連。馬番どうしのマス目</summary>
    private void AddUmarenPage()
    {
        var (grid, info, _) = AddPage("馬連");
        // Cells are one character wider than the odds width.
        SetUpMatrix(grid, "馬", 4, BetType.Umaren.OddsWidth + 1, Umabans, (a, b, style) =>
        {
            // The diagonal is the same horse twice, so it is a dimmed dash with no menu.
            if (a == b) return SelfCell(style);
            JvMlKeiba.Jv.KumiEntry umaren = default;
            var found = _view.Umaren is not null && _view.Umaren.FindUmaren(a, b, out umaren);
            return MatrixOdds(found, umaren.Odds, IsHit(BetType.Umaren, a, b), style, BetType.Umaren, a, b);
        },
            UmabanHeaderCell, (a, b) => a != b ? (BetType.Umaren, new[] { a, b }) : null);
        _reloads.Add(() =>
        {
            var snap = _view.Umaren;
            info.Text = snap is null ? NoData("馬連") : VoteText(snap.DataKubun, snap.HappyoTime, ("馬連", snap.TotalHyosuUmaren)) + SaleText(snap.UmarenFlag);
        });
    }

    /// <summary>馬単。列（上）が1着、行（左）が2着の馬番</summary>
    private void AddUmatanPage()
    {
        var (grid, info, _) = AddPage("馬単");
        // The column key is the first-place horse and the row key the second-place horse. A cell
        // at column 3, row 7 is the 3→7 exacta.
        SetUpMatrix(grid, "2着＼1着", 9, BetType.Umatan.OddsWidth + 1, Umabans, (first, second, style) =>
        {
            if (first == second) return SelfCell(style);
            JvMlKeiba.Jv.KumiEntry umatan = default;
            var found = _view.Umatan is not null && _view.Umatan.FindUmatan(first, second, out umatan);
            return MatrixOdds(found, umatan.Odds, IsHit(BetType.Umatan, first, second), style, BetType.Umatan, first, second);
        },
            UmabanHeaderCell, (first, second) => first != second ? (BetType.Umatan, new[] { first, second }) : null);
        _reloads.Add(() =>
        {
            var snap = _view.Umatan;
            info.Text = snap is null ? NoData("馬単") : VoteText(snap.DataKubun, snap.HappyoTime, ("馬単", snap.TotalHyosuUmatan)) + SaleText(snap.UmatanFlag);
        });
    }

    /// <summary>ワイド。行と列は馬番で、1組を下限・〜・上限の3列に出す</summary>
    private void AddWidePage()
    {
        // Each horse gets three columns: low, tilde and high. The top header spans them from
        // column 1, so the grid is 1 + 3·n columns wide.
        var (grid, info, _) = AddPage("ワイド");
        grid.FixedRows = 1;
        grid.FixedCols = 1;
        grid.HeaderSpanStart = 1; // 上の見出しは2列目から3列ずつまたがる
        grid.HeaderSpan = 3;
        // Column c maps to horse (c-1)/3+1 and row r is horse r. For example, c = 4, 5 or 6 on row
        // 7 is the pair 7–2. Rows beyond MaxUmaban and the diagonal give no menu.
        AttachBakenMenu(grid, (c, r) => { if (!(c >= 1 && r >= 1 && r <= MaxUmaban && (c - 1) / 3 + 1 is var a && a <= MaxUmaban && a != r)) return null; return (BetType.Wide, [r, a]); });
        grid.DrawCell += e =>
        {
            var umabans = MaxUmaban;
            if (e.Col == 0) { var s = CellStyle.Aligned(HorizontalAlignment.Center); grid.PaintCell(e, e.Row == 0 ? "馬" : e.Row <= umabans ? UmabanHeader(e.Row, ref s) : "", s); return; }
            // Column maps to horse and sub to the position inside its three cells. For example,
            // e.Col = 8 gives horse 3, sub 1 (the tilde).
            var column = (e.Col - 1) / 3 + 1;
            var sub = (e.Col - 1) % 3;
            if (e.Row == 0) { var s = CellStyle.Aligned(HorizontalAlignment.Center); grid.PaintCell(e, UmabanHeader(column, ref s), s); return; } // 見出しは3列にまたがって1つ
            var row = e.Row;
            var style = WideStyle(sub);
            string text;
            // The diagonal shows a single dash in the middle cell so it sits centered under the
            // spanning header.
            if (row == column) text = sub == 1 ? "-" : ""; // 対角線は真ん中の列に「-」
            else if (_view.Wide is { } wide && wide.FindWide(row, column, out var entry))
            {
                PaintEv(ref style, BetType.Wide, entry.OddsLow, row, column);
                text = ShowEvValue ? EvWideValueCell(sub, BetType.Wide, entry.OddsLow, IsHit(BetType.Wide, row, column), ref style, row, column) : WideCell(sub, entry.OddsLow, entry.OddsHigh, IsHit(BetType.Wide, row, column), ref style, OddsScale.Standard);
            }
            else text = "";
            grid.PaintCell(e, text, style);
        };
        _reloads.Add(() =>
        {
            var umabans = MaxUmaban;
            // For 18 horses this gives 55 widths. Tilde cells get width 2 and bound cells the wide
            // odds width.
            var widths = new ColWidth[1 + umabans * 3]; // 見出しの列と、1頭あたり下限・〜・上限の3列
            widths[0] = (ColWidth)4;
            for (var i = 1; i < widths.Length; i++) widths[i] = (i - 1) % 3 == 1 ? (ColWidth)2 : (ColWidth)BetType.Wide.OddsWidth;
            grid.SetColumnCharWidths(widths);
            grid.RowCount = umabans + 1;
            grid.Invalidate();
            var wide = _view.Wide;
            info.Text = wide is null ? NoData("ワイド") : VoteText(wide.DataKubun, wide.HappyoTime, ("ワイド", wide.TotalHyosuWide)) + SaleText(wide.WideFlag);
        });
    }

    // ---------- 三連複・三連単（軸の馬を選び、残りの2頭をマス目にする） ----------

    private void AddSanrenPage(BetType type)
    {
        // Trio and trifecta share this page code. Only trifecta is ordered, where the axis is
        // first place, the column second and the row third.
        var ordered = type.Name == BetType.Sanrentan.Name;
        var (grid, info, options) = AddPage(type.Name);
        var axis = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, Margin = new Padding(4, 2, 4, 2) };
        options.Controls.Add(new Label { Text = ordered ? "1着（軸）" : "軸", AutoSize = true, Margin = new Padding(4, 6, 2, 0) });
        options.Controls.Add(axis);
        // The info label is moved to the end so the axis label and box come first, from left to
        // right.
        options.Controls.SetChildIndex(info, options.Controls.Count - 1); // 軸は左、メッセージは一番右
        _axes[grid] = (axis, ordered ? "1着" : "軸");

        // Zero means nothing is selected, which the cell and menu callbacks treat as no axis.
        int AxisUmaban() => axis.SelectedItem is AxisItem item ? item.Umaban : 0;
        SanrenSnapshot? Snapshot() => ordered ? _view.Sanrentan : _view.Sanrenpuku;

        // Changing the axis reruns the stored matrix reload so widths and row count follow the new
        // key list, which leaves out the axis horse.
        axis.SelectedIndexChanged += (s, e) => { foreach (var reload in _axisReloads[type.Name]) reload(); }; // 軸が変わったので、マス目の列を作り直す
        SetUpMatrix(grid, ordered ? "3着＼2着" : "馬", 9, type.OddsWidth + 1,
            () => Umabans().Where(u => u != AxisUmaban()).ToList(),
            (col, row, style) =>
            {
                // For example, with axis 3 and 10 horses, the keys are 1,2,4..10. Cell (5,8) looks
                // up 3-5-8, which is 3→5→8 for trifecta.
                var band = AxisUmaban();
                // Without an axis every cell is blank and dimmed, with no banding.
                if (band == 0) return MatrixOdds(false, default, false, style); // 軸が選ばれていない
                // Same-horse pairs and pairs that include the axis are dashes, since a trio needs
                // three different horses.
                if (col == row || col == band || row == band) return SelfCell(style); // 同じ馬どうし・軸の馬の組
                JvMlKeiba.Jv.KumiEntry kumi = default;
                var found = Snapshot() is { } sanren && sanren.Find(band, col, row, out kumi);
                return MatrixOdds(found, kumi.Odds, IsHit(type, band, col, row), style, type, band, col, row);
            },
            UmabanHeaderCell,
            (col, row) => col != row && AxisUmaban() != 0 ? (type, new[] { AxisUmaban(), col, row }) : null);
        // _reloads[^1] is the matrix reload SetUpMatrix has just added, so this must stay right
        // after that call and before the axis reload below.
        _axisReloads[type.Name] = [_reloads[^1]];
        _reloads.Add(() =>
        {
            // 取り直すたびに軸の候補を作り直し、選んでいた馬を選び直す
            var keep = AxisUmaban();
            // Axis choices include every numbered horse, scratched ones too, and are rebuilt each
            // reload inside BeginUpdate/EndUpdate.
            axis.BeginUpdate();
            axis.Items.Clear();
            foreach (var h in _view.RaceUmaList.Where(h => h.Umaban.HasValue)) axis.Items.Add(new AxisItem(h.Umaban.ToI, h.Umaban.ToS() + " " + h.UmaName));
            axis.EndUpdate();
            // FindIndex gives -1 when the previous axis is gone or none was selected. Math.Max
            // then falls back to the first horse.
            var index = _view.RaceUmaList.Where(h => h.Umaban.HasValue).ToList().FindIndex(h => h.Umaban.ToI == keep);
            // Setting SelectedIndex raises SelectedIndexChanged when the index changes, which
            // reruns the matrix reload for the restored axis.
            if (axis.Items.Count > 0) axis.SelectedIndex = Math.Max(0, index);
            var snap = Snapshot();
            info.Text = snap is null ? NoData(type.Name) : VoteText(snap.DataKubun, snap.HappyoTime, (type.Name, snap.TotalHyosu)) + SaleText(snap.Flag);
        });
    }

    /// <summary>表の内容の書き出しの入口。Excel と CSV で分ける</summary>
    private ToolStripDropDownButton BuildExportMenu(ToolStrip tool) => ToolBars.ExportMenu(tool, "オッズの表をファイルに保存します",
        ("Excel（全タブ）", ToolIcons.Excel, () => Export(excel: true, all: true)),
        ("Excel（このタブ）", ToolIcons.Excel, () => Export(excel: true, all: false)),
        ("CSV（このタブ）", ToolIcons.Csv, () => Export(excel: false, all: false)));

    /// <summary>
    /// Returns null when no tab is selected or the index falls outside _pages.
    /// </summary>
    private OddsPage? CurrentPage => _tabs.SelectedIndex is >= 0 && _tabs.SelectedIndex < _pages.Count ? _pages[_tabs.SelectedIndex] : null;

    /// <summary>表を Excel か CSV に保存する（CSV は1つ目の表だけ）</summary>
    private void Export(bool excel, bool all)
    {
        // An empty table list stops before any save dialog appears.
        var (tables, condition, name) = BuildExport(all);
        if (tables.Count == 0) { _main.SetStatus("出力するオッズがありません"); return; }
        // CSV writes only tables[0]; the CSV menu entry always asks for the current tab, so that
        // is its single table.
        var done = excel
            ? ExcelSave.Run(this, "オッズを保存", name + ".xlsx", path => TableExport.SaveExcel(path, condition, tables))
            : OutputFileSave.Run(this, "オッズを保存", "CSV (*.csv)|*.csv", "Excel", name + ".csv", path => TableExport.SaveCsv(path, condition, tables[0]));
        // The save helpers give null when the user cancels, and then no status is shown.
        if (done is not null) _main.SetStatus(done + " に保存しました");
    }

    /// <summary>出力する表を組み立てる</summary>
    internal (List<Table> Tables, List<string> Condition, string Name) BuildExport(bool all)
    {
        // For the current tab, wrapping CurrentPage in an array and filtering with OfType drops a
        // null page.
        var pages = all ? _pages : new[] { CurrentPage }.OfType<OddsPage>().ToList();
        var tables = pages.Select(p => TableOf(p)).OfType<Table>().ToList();
        var current = all ? null : CurrentPage?.Title;
        // The condition lines are the word "odds", the formatted race date with the race display,
        // the race name when present, and a note when values replace the odds.
        var condition = new List<string> { "オッズ", RaceHistoryColumns.FormatDate(RaceCode.RaceDate) + " " + RaceCode.ToDisplay() };
        if (_view.Race?.RaceName is { Length: > 0 } name) condition.Add(name);
        if (ShowEvValue) condition.Add("期待値の値を表示中");
        // ファイル名は日付・レース・タブ
        var fileName = FileNames.Safe($"オッズ_{RaceCode.RaceDate}_{RaceCode.ToDisplay()}_{current ?? "全タブ"}");
        // The name ends with the current tab's title, or 全タブ when all tabs are exported, after
        // FileNames.Safe.
        return (tables, condition, fileName);
    }

    /// <summary>タブの表を出力用の表にする。軸を選ぶタブは、軸ごとの表を縦に並べる</summary>
    private Table? TableOf(OddsPage page)
    {
        // sectionRows records the index of each axis header row within rows, so the table can mark
        // where each section starts.
        var rows = new List<string[]>();
        var sectionRows = new List<int>(); // 各区切りの見出し行
        var title = page.Title + " / " + page.Info.Text;
        if (_axes.TryGetValue(page.Grid, out var axis))
        {
            var keep = axis.Axis.SelectedIndex; // 軸を順に選んで表を作るので、最後に選んでいた軸に戻す
            var sections = 0;
            try
            {
                for (var i = 0; i < axis.Axis.Items.Count; i++)
                {
                    // Selecting each axis in turn fires the axis reload, so GridRows reads the
                    // grid for that axis.
                    axis.Axis.SelectedIndex = i;
                    var body = GridRows(page.Grid);
                    // Axes whose grid has no data body are skipped, so no empty sections appear.
                    if (!OddsExportRows.HasBody(body, page.Grid.FixedRows)) continue;
                    sectionRows.Add(rows.Count);
                    // Each section is a header row of label and horse, then the grid rows, then an
                    // empty separator row.
                    rows.Add([axis.Label, axis.Axis.Items[i].ToString()!]);
                    rows.AddRange(body);
                    rows.Add([]);
                    sections++;
                }
            }
            finally { if (keep >= 0 && keep < axis.Axis.Items.Count) axis.Axis.SelectedIndex = keep; }
            // A sectioned table passes 0 fixed rows, since its header rows repeat inside each
            // section; with no sections the page is left out.
            return sections == 0 ? null : new Table(page.Title, rows, 0, sectionRows, title);
        }
        // Plain tabs export the grid as one block, keeping the grid's own fixed header rows.
        var body1 = GridRows(page.Grid);
        if (!OddsExportRows.HasBody(body1, page.Grid.FixedRows)) return null;
        rows.AddRange(body1);
        return new Table(page.Title, rows, page.Grid.FixedRows, sectionRows, title);
    }

    /// <summary>タブの表の行の文字</summary>
    private static string[][] GridRows(OddsGrid grid) => OddsExportRows.Clean(grid.ToRows(true), grid.FixedRows);

    /// <summary>人気順の「組」の列幅（三連複・三連単は3頭ぶん）</summary>
    private static int KumiWidth(BetType type) => type.Name == BetType.Sanrenpuku.Name ? 9 : type.Name == BetType.Sanrentan.Name ? 10 : 6;
    /// <summary>馬名の列がある連勝式（枠連は枠の番号だけで、馬名がない）</summary>
    private static bool HasNames(BetType type) => type.Name == BetType.Umaren.Name || type.Name == BetType.Umatan.Name || type.Name == BetType.Wide.Name;

    /// <summary>券種の組とオッズの一覧と、タブの説明</summary>
    private (JvMlKeiba.Jv.KumiEntry[] List, string Info) KumiEntries(BetType type)
    {
        // Wakuren, Umaren and Umatan read their own snapshots. Anything else is treated as a trio
        // type and picks trifecta or trio by name.
        if (type.Name == BetType.Wakuren.Name)
        {
            var snap = _view.TanpukuWakuren;
            return snap is null ? ([], NoData("枠連")) : (snap.Wakuren, VoteText(snap.DataKubun, snap.HappyoTime, ("枠連", snap.TotalHyosuWakuren)) + SaleText(snap.WakurenFlag));
        }
        if (type.Name == BetType.Umaren.Name)
        {
            var snap = _view.Umaren;
            return snap is null ? ([], NoData("馬連")) : (snap.Umaren, VoteText(snap.DataKubun, snap.HappyoTime, ("馬連", snap.TotalHyosuUmaren)) + SaleText(snap.UmarenFlag));
        }
        if (type.Name == BetType.Umatan.Name)
        {
            var snap = _view.Umatan;
            return snap is null ? ([], NoData("馬単")) : (snap.Umatan, VoteText(snap.DataKubun, snap.HappyoTime, ("馬単", snap.TotalHyosuUmatan)) + SaleText(snap.UmatanFlag));
        }
        // Each missing snapshot yields an empty list and the no-data message, so its popularity
        // tab shows only a header.
        var sanren = type.Name == BetType.Sanrentan.Name ? _view.Sanrentan : _view.Sanrenpuku;
        return sanren is null ? ([], NoData(type.Name)) : (sanren.Kumis, VoteText(sanren.DataKubun, sanren.HappyoTime, (type.Name, sanren.TotalHyosu)) + SaleText(sanren.Flag));
    }

    /// <summary>人気順の並び（人気のない組は後ろ）</summary>
    private static List<T> ByNinki<T>(IEnumerable<T> list, Func<T, Ninki> ninki, Func<T, Odds> odds, Func<T, Kumi> kumi)
        => list.Where(e => kumi(e).HasValue && odds(e).HasValue)
            .OrderBy(e => ninki(e).HasValue ? 0 : 1).ThenBy(e => ninki(e).HasValue ? ninki(e).ToI : 0)
            .ThenBy(e => odds(e).ToF).ThenBy(e => kumi(e).Code, StringComparer.Ordinal).ToList();

    /// <summary>組の表示。順序ありは矢印でつなぐ。的中は太字</summary>
    private string KumiText(BetType type, JvMlKeiba.Domain.Kumi kumi, ref CellStyle style)
    {
        // The payout check uses the combination code directly, and the text uses arrows only for
        // ordered types.
        if (_view.Haraimodoshi?.Hits(type, kumi.Code) == true) style.Bold = true;
        return type.Ordered ? kumi.ToArrowS() : kumi.ToS();
    }

    /// <summary>人気を色付きの数字で</summary>
    private static string NinkiText(Ninki ninki, ref CellStyle style) { CellColors.PaintNinki(ref style, ninki); return ninki.ToS(); }

    /// <summary>組の i 番目の馬番の出馬表</summary>
    private RaceUma? UmaOf(JvMlKeiba.Domain.Kumi kumi, int i) => kumi.Count > i ? _view.FindByUmaban(kumi.Item(i)) : null;

    /// <summary>組の i 番目の馬名。チェックの色を付ける</summary>
    private string NameOf(JvMlKeiba.Domain.Kumi kumi, int i, ref CellStyle style)
    {
        // An index beyond the combination's length or a number not in the entries gives an empty
        // name.
        var head = kumi.Count > i ? _view.FindByUmaban(kumi.Item(i)) : null;
        if (head is null) return "";
        CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Uma, head.UmaCode));
        return head.UmaName;
    }

    // ---------- 人気順一覧 ----------

    private void AddRankPage(string title, BetType type)
    {
        // Builds a popularity list for frame, quinella, exacta or trio types. The six columns are
        // fixed, and name and value columns collapse to hidden width when not used.
        var (grid, info, _) = AddPage(title);
        var names = HasNames(type);
        var umatan = type.Name == BetType.Umatan.Name;
        var columns = GridLayout();
        grid.FixedRows = 1;
        GridColumns.Apply(grid, columns);
        // The column reload re-evaluates GridLayout so the 期待値 column follows ShowEvValue.
        _columnReloads.Add(() => { columns = GridLayout(); GridColumns.Apply(grid, columns); grid.Invalidate(); });
        // Filled by the reload and indexed by DrawCell, clicks and menus, with grid row r mapping
        // to rows[r-1].
        var rows = new List<JvMlKeiba.Jv.KumiEntry>();

        GridColumn[] GridLayout() =>
        [
            new("人", (ColWidth)4, HorizontalAlignment.Center),
            new("組", (ColWidth)KumiWidth(type), HorizontalAlignment.Center),
            new(umatan ? "1着馬" : "馬名", names ? ColWidth.Full(9) : ColWidth.Hidden, HorizontalAlignment.Left),
            new(umatan ? "2着馬" : "馬名", names ? ColWidth.Full(9) : ColWidth.Hidden, HorizontalAlignment.Left),
            new("オッズ", (ColWidth)(type.OddsWidth + 1), HorizontalAlignment.Right),
            new("期待値", ShowEvValue ? (ColWidth)6 : ColWidth.Hidden, HorizontalAlignment.Right),
        ];
        // Columns 2 and 3 are the first and second horse of the combination, so c-2 picks the
        // index within it.
        Checks.Attach(grid, (c, r) => ((c is 2 or 3) && r - 1 is >= 0 and var i && i < rows.Count) ? Checks.UmaOf(UmaOf(rows[i].Kumi, c - 2)) : null);
        void OpenUmaAt(int c, int r) { if ((c is 2 or 3) && r - 1 is >= 0 and var i && i < rows.Count && UmaOf(rows[i].Kumi, c - 2) is { } head) _main.ShowUma(head.UmaCode, RaceCode); }
        grid.CellDoubleClicked += OpenUmaAt;
        grid.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Return) return;
            OpenUmaAt(grid.CurrentCol, grid.CurrentRow);
            e.Handled = true;
        };
        // With name columns, right-clicking a name gives no bet menu, so checks and double-click
        // keep those cells. Any other in-range row offers its whole combination.
        AttachBakenMenu(grid, (c, r) => names && (c is 2 or 3) || r - 1 is < 0 || r - 1 >= rows.Count ? null : (type, BakenPlan.ParseCode(type, rows[r - 1].Kumi.Code)));
        grid.DrawCell += e =>
        {
            // Column indexes here must match the order in GridLayout.
            if (e.Row == 0) { GridColumns.PaintHeader(grid, e, columns); return; }
            var style = GridColumns.CellStyleOf(columns, e.Col);
            var r = e.Row - 1;
            string text = "";
            if (r < rows.Count)
            {
                var row = rows[r];
                // Column 5 and anything beyond it falls to the expected-value text.
                text = e.Col switch
                {
                    0 => NinkiText(row.Ninki, ref style),
                    1 => KumiText(type, row.Kumi, ref style),
                    2 => NameOf(row.Kumi, 0, ref style),
                    3 => NameOf(row.Kumi, 1, ref style),
                    4 => EvOddsCell(type, row.Kumi, row.Odds, ref style),
                    _ => EvValueOf(type, row.Kumi, row.Odds, ref style),
                };
            }
            grid.PaintCell(e, text, style);
        };
        _reloads.Add(() =>
        {
            var (list, text) = KumiEntries(type);
            // ByNinki keeps entries with both a combination and odds. Ranked entries come first,
            // ordered by rank, then odds, then code. An entry with no rank at 2.0 odds lands after
            // every ranked one.
            rows.Clear(); rows.AddRange(ByNinki(list, e => e.Ninki, e => e.Odds, e => e.Kumi));
            info.Text = text;
            grid.RowCount = rows.Count + 1;
            grid.Invalidate();
        });
    }

    // ---------- ワイド人気順一覧 ----------

    /// <summary>ワイドの人気順一覧。オッズは下限・〜・上限の3列</summary>
    private void AddWideRankPage()
    {
        // Same as the popularity lists but for wide pairs, showing low/tilde/high odds in columns
        // 4 to 6 and the value in column 7.
        var (grid, info, _) = AddPage("ワイド人気順");
        var odds = (ColWidth)BetType.Wide.OddsWidth;
        var columns = GridLayout();
        grid.FixedRows = 1;
        GridColumns.Apply(grid, columns);
        grid.SetHeaderSpans([1, 1, 1, 1, 3, 0, 0, 1], 0); // 「オッズ」の見出しを下限・〜・上限の3列にまたがらせる
        _columnReloads.Add(() => { columns = GridLayout(); GridColumns.Apply(grid, columns); grid.Invalidate(); });
        var rows = new List<WideEntry>();

        GridColumn[] GridLayout() =>
        [
            new("人", (ColWidth)4, HorizontalAlignment.Center),
            new("組", (ColWidth)KumiWidth(BetType.Wide), HorizontalAlignment.Center),
            new("馬名", ColWidth.Full(9), HorizontalAlignment.Left),
            new("馬名", ColWidth.Full(9), HorizontalAlignment.Left),
            new("オッズ", odds, HorizontalAlignment.Right),
            new("", (ColWidth)2, HorizontalAlignment.Center),
            new("", odds, HorizontalAlignment.Left),
            new("期待値", ShowEvValue ? (ColWidth)6 : ColWidth.Hidden, HorizontalAlignment.Right),
        ];
        Checks.Attach(grid, (c, r) => ((c is 2 or 3) && r - 1 is >= 0 and var i && i < rows.Count) ? Checks.UmaOf(UmaOf(rows[i].Kumi, c - 2)) : null);
        void OpenUmaAt(int c, int r) { if ((c is 2 or 3) && r - 1 is >= 0 and var i && i < rows.Count && UmaOf(rows[i].Kumi, c - 2) is { } head) _main.ShowUma(head.UmaCode, RaceCode); }
        grid.CellDoubleClicked += OpenUmaAt;
        grid.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Return) return;
            OpenUmaAt(grid.CurrentCol, grid.CurrentRow);
            e.Handled = true;
        };
        // Name columns never get a bet menu here, because wide always has names.
        AttachBakenMenu(grid, (c, r) => (c is 2 or 3) || r - 1 is < 0 || r - 1 >= rows.Count ? null : (BetType.Wide, BakenPlan.ParseCode(BetType.Wide, rows[r - 1].Kumi.Code)));
        grid.DrawCell += e =>
        {
            if (e.Row == 0 && e.Col == 4) { grid.PaintCell(e, columns[e.Col].Caption, CellStyle.Aligned(HorizontalAlignment.Center)); return; } // 「オッズ」は3列にまたがる見出しなので中寄せ
            if (e.Row == 0) { GridColumns.PaintHeader(grid, e, columns); return; }
            // Columns 4 to 6 take the three-part styles so the range reads as one value.
            var style = e.Col is >= 4 and <= 6 ? WideStyle(e.Col - 4) : GridColumns.CellStyleOf(columns, e.Col);
            var r = e.Row - 1;
            string text = "";
            if (r < rows.Count)
            {
                var row = rows[r];
                // Columns 4 to 6 go to EvWideCell with subs 0 to 2, and column 7 shows the value
                // based on the lower bound.
                text = e.Col switch
                {
                    0 => NinkiText(row.Ninki, ref style),
                    1 => KumiText(BetType.Wide, row.Kumi, ref style),
                    2 => NameOf(row.Kumi, 0, ref style),
                    3 => NameOf(row.Kumi, 1, ref style),
                    7 => row.Kumi.HasValue ? EvValueOf(BetType.Wide, row.Kumi, row.OddsLow, ref style) : "",
                    _ => EvWideCell(e.Col - 4, row, ref style),
                };
            }
            grid.PaintCell(e, text, style);
        };
        _reloads.Add(() =>
        {
            var snap = _view.Wide;
            // Sorting uses the lower odds as the odds key, so ties in rank are broken by the lower
            // bound.
            rows.Clear(); if (snap is not null) rows.AddRange(ByNinki(snap.Wide, e => e.Ninki, e => e.OddsLow, e => e.Kumi));
            info.Text = snap is null ? NoData("ワイド") : VoteText(snap.DataKubun, snap.HappyoTime, ("ワイド", snap.TotalHyosuWide)) + SaleText(snap.WideFlag);
            grid.RowCount = rows.Count + 1;
            grid.Invalidate();
        });
    }
}
