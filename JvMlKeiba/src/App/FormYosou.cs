/*
 * An MDI child form that shows, for one race's entry table (Denma), the score and verdict each
 * horse gets from a selectable prediction logic, a one-line summary of the pivot horse or the skip
 * reason, and below it the rules behind the selected horse's score. The constructor builds the
 * toolbar, the two grids and the layout, subscribes to logic-list changes, fills the logic box and
 * then calls ShowRace. ShowRace ends in Recalculate, which stores the outcome in _result. Grid
 * painting, UmaAt, ShowHits and ApplyMarks all read that _result. Picking another logic saves its
 * name to the config and recalculates, and moving to another race replaces _denma on this same
 * form unless a form for that race is already open.
 */
using System.Drawing;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 予想の MDI 子画面。選択中のレースの各馬に、予想ロジックの点と判定を並べて表示する。ロジックは切り替え可能。
/// 見送りのときは原因を1行に伝える。
/// 選んだ馬の点の根拠（そのルールで何点か）を下の表に並べる。
/// </summary>
public sealed class FormYosou : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>
    /// Read from the current _denma, so it changes after NavigateTo; other forms compare it to find
    /// an open window for a race.
    /// </summary>
    public JvMlKeiba.Domain.RaceCode RaceCode => _denma.RaceCode;

    private readonly FormMain _main;
    /// <summary>
    /// Not readonly because NavigateTo swaps in a freshly built Denma.
    /// </summary>
    private Denma _denma;
    private RaceNavButtons _raceNav;
    private readonly ToolStripComboBox _logicBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _race = new() { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(8, 6, 8, 2) };
    private readonly Label _summary = new() { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(8, 2, 8, 6) };
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _hits = new() { Dock = DockStyle.Fill, FixedRows = 1, FillLastColumn = true };
    /// <summary>
    /// One string array per rule hit, in HitColumns order (action, points, rule); rebuilt by
    /// ShowHits and read by the lower grid's painter.
    /// </summary>
    private string[][] _hitRows = [];
    private readonly Label _hitsTitle = new() { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(4, 4, 4, 4) };
    private readonly HaraimodoshiBar _haraimodoshi = new() { Dock = DockStyle.Bottom, Visible = false };
    /// <summary>
    /// Last calculation for the shown race; null when no logic is selected or the named logic is
    /// not found.
    /// </summary>
    private JvMlKeiba.Domain.Yosou.RaceLogicResult? _result;
    /// <summary>
    /// True while FillLogicBox rewrites the combo items, so the selection handler neither saves the
    /// config nor recalculates during the fill.
    /// </summary>
    private bool _filling;

    public FormYosou(FormMain main, Denma denma)
    {
        _main = main;
        _denma = denma;
        AppIcon.Apply(this);

        _race.Font = new System.Drawing.Font(Font.FontFamily, 11, System.Drawing.FontStyle.Bold);
        _summary.Font = new System.Drawing.Font(Font.FontFamily, 10, System.Drawing.FontStyle.Bold);

        var tools = ToolBars.Create(this);
        _logicBox.ComboBox.Width = LogicalToDeviceUnits(180);
        _logicBox.SelectedIndexChanged += (_, _) =>
        {
            if (_filling || _logicBox.SelectedItem is not string name) return;
            AppConfig.Instance.YosouLogicName = name;
            AppConfig.Instance.Save();
            Recalculate();
        };
        var icon = ToolBars.IconSize(tools);
        var denmaBtn = new ToolStripButton("出馬表") { ToolTipText = "このレースの出馬表を前面に表示します" };
        denmaBtn.Click += (_, _) => _main.ShowEntries(RaceCode);
        tools.Items.AddRange(new ToolStripItem[]
        {
            denmaBtn,
            ToolBars.Button("馬券", ToolIcons.Baken(icon), "このレースの馬券（買い目）を入力する画面を開きます", () => _main.ShowBaken(RaceCode)),
            new ToolStripSeparator(),
            new ToolStripLabel("ロジック"), _logicBox,
            ToolBars.Button("編集", ToolIcons.Edit(icon), "予想ロジックの編集の画面を開きます", () => _main.ShowYosouLogic(_logicBox.SelectedItem as string)),
            ToolBars.Button("印に反映", null, "このロジックの印を、出馬表の各馬の予想印に設定します（馬券の画面の「印から選択」で使用できます）", ApplyMarks),
            new ToolStripSeparator()
        });
        // The navigation buttons call NavigateTo with the chosen race code.
        _raceNav = new RaceNavButtons(_main, tools, ToolBars.IconSize(tools), NavigateTo);
        tools.Items.AddRange(_raceNav.Items);

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;
        _grid.SelectCell += (_, _) => ShowHits();
        _grid.CellDoubleClicked += (_, row) =>
        {
            var r = UmaAt(row);
            if (r != null) _main.ShowUma(r.Uma.UmaCode, RaceCode);
        };
        // Check marks are offered only on the horse-name column, and only for rows that map to a
        // result.
        Checks.Attach(_grid, (col, row) => col == (int)Col.UmaName ? UmaAt(row) is { } r ? Checks.UmaOf(r.Uma) : null : null);

        GridColumns.Apply(_hits, HitColumns);
        // One row means the header only, until ShowHits sets the real count.
        _hits.RowCount = 1;
        _hits.DrawCell += e =>
        {
            if (e.Row == 0) GridColumns.PaintHeader(_hits, e, HitColumns);
            else _hits.PaintCell(e, e.Row - 1 < _hitRows.Length ? _hitRows[e.Row - 1][e.Col] : "", GridColumns.CellStyleOf(HitColumns, e.Col));
        };
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel1 };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_hits);
        split.Panel2.Controls.Add(_hitsTitle);

        Controls.Add(split);
        Controls.Add(_haraimodoshi);
        Controls.Add(_summary);
        Controls.Add(_race);
        Controls.Add(tools);
        // Set on Shown, after layout, from the grid's width plus the scrollbar width, never below
        // 100; FixedPanel keeps the top panel at that size when the form is resized.
        Shown += (_, _) => split.SplitterDistance = Math.Max(100, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + 4);

        // Removed again in OnFormClosed.
        _main.Services.YosouLogic.LogicsChanged += OnLogicsChanged;
        // Runs before ShowRace so Recalculate finds a selected logic; _filling keeps the change
        // handler quiet here, so the first calculation happens once, inside ShowRace.
        FillLogicBox();
        ShowRace();
    }

    /// <summary>このロジックの印を、各馬の予想印に設定する。予想印に無い印の馬と、印が同じ馬は変更しない。
    /// 今の予想印を上書きするときと、見送りの判定のときは確認する。</summary>
    private void ApplyMarks()
    {
        // Nothing to apply without a result or with no horses.
        if (_result == null || _result.Umas.Count == 0) return;
        if (_result.Umas.All(u => string.IsNullOrWhiteSpace(u.Mark)))
        {
            _main.SetStatus(_result.IsMiokuri ? $"見送り（{_result.MiokuriReason}）の判定で、このロジックの印はありません。予想印は変更していません" : "このロジックの印はありません。予想印は変更していません");
            return;
        }

        var current = _main.Services.UmaMark.GetByRaceCode(RaceCode);
        // Each horse paired with its logic mark mapped to a prediction mark (null when there is no
        // match) and its current mark ("" when unset).
        var candidates = _result.Umas
            .Where(u => u.Uma != null)
            .Select(u => (Uma: u.Uma!, Mark: YosouMark.FromLogicMark(u.Mark), Old: current.GetValueOrDefault(u.Uma!.UmaCode, "")))
            .ToList();
        // 予想印に無い印の馬は変更しないので、その印を集めて伝える。
        var unknown = _result.Umas.Where(u => u.Uma != null && YosouMark.FromLogicMark(u.Mark) == null)
            .Select(u => u.Mark.Trim()).Distinct().ToList();

        // Unmappable marks and unchanged marks drop out; for example, an old "◎" with a new "◎" is
        // skipped, while an empty old mark with a new "○" is kept.
        var changed = candidates.Where(x => x.Mark != null && x.Mark != x.Old).ToList();
        var skippedNote = unknown.Count == 0 ? "" : $"（予想印に無い印 {string.Join("・", unknown)} の馬は変更していません）";
        if (changed.Count == 0)
        {
            _main.SetStatus($"予想印はこのロジックの印と同じです{skippedNote}");
            return;
        }
        // 今の予想印を上書きするとき、または見送りの判定のときだけ確認する。
        if (changed.Any(x => x.Old != "") || _result.IsMiokuri)
        {
            var msg = (_result.IsMiokuri ? $"このロジックの判定は見送り（{_result.MiokuriReason}）です。\n" : "")
                + (changed.Any(x => x.Old != "") ? "今の予想印を、このロジックの印で上書きします。" : "このロジックの印を予想印に設定します。")
                + "\nよろしいですか？";
            if (!UiPrompt.Confirm(this, msg, "印に反映")) return;
        }
        // The mark is non-null here because changed excludes null marks.
        foreach (var (uma, mark, _) in changed)
            _main.Services.UmaMark.Save(RaceCode, uma.UmaCode, mark!);
        // Sent once after all saves, not per horse.
        _main.NotifyUmaMarksChanged(RaceCode);
        _main.SetStatus($"{RaceCode.ToDisplayWithDate()} の予想印に、ロジック「{_logicBox.SelectedItem}」の印を設定しました（{changed.Count} 頭）{skippedNote}");
    }

    private void ShowRace()
    {
        // Race can be null; the label then falls back to the race code's display text.
        var race = _denma.Race;
        Text = WindowTitle.Race("予想", _denma.RaceCode, race);
        _race.Text = race != null
            ? string.Join("  ", new[] {
                $"{race.RaceCode.Place.ToS()}{race.RaceCode.RaceNumber}R",
                (race.HeaderName().Split(' ', 2).ElementAtOrDefault(1) ?? ""),
                race.Joken.ToS(), race.CourseSummary, race.Tosu > 0 ? $"{race.Tosu}頭" : ""
            }.Where(s => !string.IsNullOrEmpty(s)))
            : _denma.RaceCode.ToDisplay();
        _raceNav.Reload(_denma.RaceCode);
        _haraimodoshi.SetData(_denma.Haraimodoshi);
        // The payout bar appears only when it has data.
        _haraimodoshi.Visible = _haraimodoshi.HasValue;
        Recalculate();
    }

    /// <summary>ほかのレースへ切り替える。そのレースの予想画面が開いていれば前面に出し、
    /// 無ければ出馬表を作り直して予想を計算し、この画面に表示する。</summary>
    private void NavigateTo(JvMlKeiba.Domain.RaceCode target)
    {
        // Same race: nothing to do.
        if (target.Value == _denma.RaceCode.Value) return;
        // Another open form already shows the target race, so it is brought forward and this form
        // keeps its race.
        var opened = _main.MdiChildren.OfType<FormYosou>().FirstOrDefault(f => !ReferenceEquals(f, this) && f.RaceCode.Value == target.Value);
        if (opened != null) { opened.Activate(); return; }

        UseWaitCursor = true;
        try
        {
            // Build and Predict run before _denma is replaced, so if either throws, the form still
            // shows the old race; the wait cursor is cleared in finally either way.
            var denma = _main.Services.Denma.Build(target);
            _main.Services.Prediction.Predict(denma);
            _denma = denma;
            ShowRace();
        }
        finally { UseWaitCursor = false; }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Outer size minus client size, added so FitChild receives outer dimensions.
        int frame = Width - ClientSize.Width, vFrame = Height - ClientSize.Height;
        // Width allows the grid, a scrollbar and 500 logical units for the rule table; height
        // allows one row per horse plus two, so 16 horses give 18 rows on top of 140 units.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + LogicalToDeviceUnits(500) + frame, LogicalToDeviceUnits(140) + _grid.RowHeight * (_denma.RaceUmaList.Count + 2) + vFrame, true);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Without this, the logic service would keep a reference to the closed form and keep
        // calling it.
        _main.Services.YosouLogic.LogicsChanged -= OnLogicsChanged;
        base.OnFormClosed(e);
    }

    /// <summary>ロジック一覧が変わった（登録・削除・改名）。一覧を更新し、表示している予想を計算し直す。
    /// 設定のロジックが無くなったときは先頭のものを選ぶ。</summary>
    private void OnLogicsChanged()
    {
        // The event can arrive after the form is disposed.
        if (IsDisposed) return;
        FillLogicBox();
        Recalculate();
    }

    private void FillLogicBox()
    {
        _filling = true;
        try
        {
            var names = _main.Services.YosouLogic.GetLogics().Select(l => l.Name).ToList();
            _logicBox.Items.Clear();
            foreach (var n in names) _logicBox.Items.Add(n);
            // IndexOf gives -1 when the saved name has been deleted or renamed, which selects the
            // first logic; with an empty list nothing is selected and Recalculate passes a null
            // name.
            var idx = names.IndexOf(AppConfig.Instance.YosouLogicName);
            if (names.Count > 0) _logicBox.SelectedIndex = idx >= 0 ? idx : 0;
        }
        finally { _filling = false; }
    }

    private void Recalculate()
    {
        var logic = _main.Services.YosouLogic.GetLogic(_logicBox.SelectedItem as string);
        _result = logic == null ? null : _main.Services.YosouLogic.Calculate(logic, _denma);

        // Three cases: the skip reason, the pivot horse with its score, or no pivot when every
        // horse is cut or excluded from pivot.
        _summary.Text = _result == null ? "" : _result.IsMiokuri ? $"見送り: {_result.MiokuriReason}"
            : _result.Jiku is { } j ? $"軸: {j.Mark} {j.Uma.Umaban.ToS()} {j.Uma.UmaName}（{PyMath.Format(j.Score, 1)} 点）"
            : "軸なし（すべての馬が切りか軸にしない）";
        _summary.ForeColor = _result?.IsMiokuri == true ? Theme.Warn : SystemColors.ControlText;

        // Plus one for the header row.
        _grid.RowCount = (_result?.Umas.Count ?? 0) + 1;
        _grid.Invalidate();
        // Moves the cursor to the first horse row; ShowHits is then called directly, so the lower
        // table matches the new result.
        _grid.SelectAt(0, 1);
        ShowHits();
    }

    /// <summary>行 → その馬の計算結果。見出し行や範囲外の行は null。</summary>
    private JvMlKeiba.Domain.Yosou.UmaLogicResult? UmaAt(int row) =>
        _result != null && row >= 1 && row <= _result.Umas.Count ? _result.Umas[row - 1] : null;

    /// <summary>カーソルの行の馬に効いたルールを、下の表に並べる。</summary>
    private void ShowHits()
    {
        var u = UmaAt(_grid.CurrentRow);
        _hitsTitle.Text = u == null ? "適用ルール"
            : $"適用ルール: {u.Uma.Umaban.ToS()} {u.Uma.UmaName}（ベースライン {PyMath.Format(u.BaseScore, 1)} → 点 {PyMath.Format(u.Score, 1)}）";
        // Action name, points text and rule text, matching HitColumns.
        _hitRows = u == null ? [] : u.Hits.Select(h => new[]
        {
            JvMlKeiba.Domain.Yosou.YosouLogicText.NameOf(h.Action), JvMlKeiba.Domain.Yosou.YosouLogicText.PointsText(h.Action, h.Points), h.Rule
        }).ToArray();
        _hits.RowCount = _hitRows.Length + 1;
        _hits.Invalidate();
    }

    /// <summary>
    /// The order must match the Columns array, because Grid_DrawCell casts the column index to this
    /// enum.
    /// </summary>
    private enum Col { Mark, Umaban, UmaName, Score, Base, Rules, State, Odds, Ninki, Chakujun }

    private static readonly GridColumn[] Columns =
    [
        new("印", ColWidth.Full(1), AlignCenter),
        new("番", 2, AlignCenter),
        new("馬名", ColWidth.Full(9), AlignLeft),
        new("点", 6, AlignRight),
        new("ベースライン", 6, AlignRight),
        new("ルール点", 6, AlignRight),
        new("判定", ColWidth.Full(3), AlignCenter),
        new("単", 5, AlignRight),
        new("人", 2, AlignCenter),
        new("着", 2, AlignCenter),
    ];

    /// <summary>
    /// A separate method, since a switch arm cannot both paint the style by ref and return the
    /// text.
    /// </summary>
    static string ChakujunText(RaceUma h, ref CellStyle style) { CellColors.PaintChakujun(ref style, h.Chakujun); return h.Chakujun.ToShort(); }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintHeader(_grid, e, Columns); return; }
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        var result = UmaAt(e.Row);
        if (result == null) { _grid.PaintCell(e, "", style); return; }
        // Coloring from the logic result is applied first; the column helpers below can then
        // adjust the same style.
        CellColors.PaintLogic(ref style, result);

        var h = result.Uma;
        string text = (Col)e.Col switch
        {
            Col.Mark => result.Mark,
            Col.Umaban => h.Umaban.ToS(),
            Col.UmaName => CellColors.PaintUmaName(ref style, h),
            Col.Score => PyMath.Format(result.Score, 1),
            Col.Base => PyMath.Format(result.BaseScore, 1),
            Col.Rules => PyMath.FormatSigned(result.Score - result.BaseScore, 1),
            Col.State => result.IsKiri ? "切り" : result.NotJiku ? "軸外" : "",
            Col.Ninki => CellColors.PaintNinki(ref style, h),
            Col.Odds => CellColors.PaintOdds(ref style, h),
            Col.Chakujun => ChakujunText(h, ref style),
            _ => "",
        };
        _grid.PaintCell(e, text, style);
    }

    /// <summary>
    /// The column order matches the arrays built in ShowHits.
    /// </summary>
    private static readonly GridColumn[] HitColumns =
    [
        new("動作", ColWidth.Full(5), AlignCenter),
        new("点", 5, AlignRight),
        new("ルール", ColWidth.Full(20), AlignLeft),
    ];
}
