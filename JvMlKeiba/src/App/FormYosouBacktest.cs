/*
 * Runs a prediction logic over races in a chosen date range and compares the results in two grids,
 * one per mark and one per rule. RunBacktest is the heavy step: it asks the backtest service for
 * races, fetching every item key any logic uses into the shared cache, and keeps them in _races.
 * Rebuild then builds a report for the selected logic from those races without fetching again, so
 * switching or editing logics only re-aggregates. If the logic needs keys the cache lacks, it asks
 * the user to run again. Both grids are virtual: their DrawCell handlers read _report cell by
 * cell, with row 0 as the header.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>予想ロジックの成績窓。成績のある期間で、定義済みのロジックを集計して印ごと・ルールごとに比べる</summary>
public sealed class FormYosouBacktest : Form
{
  private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
  private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
  private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

  private readonly FormMain _main;
  private readonly ToolStripComboBox _logicBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
  private readonly DateTimePicker _from = DatePickers.Create(false, false);
  private readonly DateTimePicker _to = DatePickers.Create(false, false);
  private ToolStripButton _run = null!;
  private ToolStripButton _stop = null!;
  private readonly ToolStripLabel _status = ToolBars.Status();
  private readonly Label _summary = new()
  { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(8, 6, 8, 6) };

  private readonly OddsGrid _markGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
  private readonly OddsGrid _ruleGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };

  /// <summary>
  /// Stays null until the first successful Rebuild; until then the grids paint empty cells.
  /// </summary>
  private YosouBacktestReport? _report;
  /// <summary>
  /// Races from the last run, kept so Rebuild can re-aggregate any logic without refetching.
  /// </summary>
  private List<YosouBacktestRace> _races = [];
  /// <summary>
  /// Set while RunBacktest is working; DoEvents in the progress callback lets clicks and keys run,
  /// so this blocks a second run or a tune from starting.
  /// </summary>
  private bool _running;
  /// <summary>
  /// Polled by the service through the cancel callback; set by the Stop button and on closing.
  /// </summary>
  private bool _cancel;
  /// <summary>
  /// True while FillLogicBox repopulates the combo box, so SelectedIndexChanged doesn't rebuild
  /// halfway; callers rebuild themselves afterwards.
  /// </summary>
  private bool _filling;
  /// <summary>
  /// Shared with the tune dialog; its Keys are the item keys already fetched, checked in Rebuild.
  /// </summary>
  private readonly YosouBacktestCache _cache = new();

  public FormYosouBacktest(FormMain main, string? logicName = null)
  {
    _main = main;
    Text = "予想ロジックの成績";
    AppIcon.Apply(this);

    // Default period is from January 1 of the current year to today.
    _from.Value = new DateTime(DateTime.Today.Year, 1, 1);
    _to.Value = DateTime.Today;

    var bar = ToolBars.Create(this);
    var iconSize = ToolBars.IconSize(bar);
    _logicBox.ComboBox!.Width = LogicalToDeviceUnits(180);

    _run = ToolBars.Button("集計", ToolIcons.Run(iconSize), "この期間のレースにロジックを適用して集計します（Enter）", RunBacktest);
    // Stop only raises the flag; the running loop sees it on its next cancel check.
    _stop = ToolBars.Button("中止", ToolIcons.Stop(iconSize), "集計を中止します", () => _cancel = true);
    _stop.Enabled = false;

    bar.Items.AddRange([
      new ToolStripLabel("ロジック"), _logicBox,
      new ToolStripSeparator(),
      new ToolStripLabel("期間"), ToolBars.Host(_from), new ToolStripLabel("〜"), ToolBars.Host(_to),
      new ToolStripSeparator(),
      _run, _stop,
      new ToolStripSeparator(),
      ToolBars.Button("自動調整", null, "選択中のロジックの点としきい値を、過去のレースで自動で調整します", Tune),
      _status,
    ]);
    bar.Items.Add(ToolBars.ExportMenu(bar, "成績をファイルに保存します（先頭にロジックと期間）", [
      ("Excel", true, () => Export(true, 0)),
      ("CSV（印ごと）", false, () => Export(false, 0)),
      ("CSV（ルールごと）", false, () => Export(false, 1)),
    ]));

    _logicBox.SelectedIndexChanged += (_, _) =>
    {
      if (!_filling) Rebuild();
    };

    GridColumns.Apply(_markGrid, MarkColumns);
    GridColumns.Apply(_ruleGrid, RuleColumns);
    _markGrid.DrawCell += MarkGrid_DrawCell;
    _ruleGrid.DrawCell += RuleGrid_DrawCell;

    // ダブルクリックかEnterで、該当した馬の窓を開く
    _markGrid.CellDoubleClicked += (_, r) => OpenMarkUmas(r);
    _ruleGrid.CellDoubleClicked += (_, r) => OpenRuleUmas(r);
    _markGrid.KeyDown += (_, e) =>
    {
      if (e.KeyCode != Keys.Enter) return;
      OpenMarkUmas(_markGrid.CurrentRow);
      e.Handled = true;
    };
    _ruleGrid.KeyDown += (_, e) =>
    {
      if (e.KeyCode != Keys.Enter) return;
      OpenRuleUmas(_ruleGrid.CurrentRow);
      e.Handled = true;
    };

    // Only the header row until a report exists.
    _markGrid.RowCount = _ruleGrid.RowCount = 1;
    var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    split.Panel1.Controls.Add(_markGrid);
    split.Panel1.Controls.Add(Caption("印ごとの成績（見送ったレースは含めない）"));
    split.Panel2.Controls.Add(_ruleGrid);
    split.Panel2.Controls.Add(Caption("ルールごとの成績（そのルールを適用した馬）"));

    Controls.Add(split);
    Controls.Add(_summary);
    Controls.Add(bar);

    // Set once the form is shown: ten grid rows, but no less than 80 pixels.
    Shown += (_, _) => split.SplitterDistance = Math.Max(80, _markGrid.RowHeight * 10);
    // Unsubscribed in OnFormClosed so a closed window no longer reacts.
    _main.Services.YosouLogic.LogicsChanged += OnLogicsChanged;
    FillLogicBox(logicName ?? AppConfig.Instance.YosouLogicName);
  }

  /// <summary>成績を保存する。index は 0＝印ごと、1＝ルールごと</summary>
  private void Export(bool excel, int index)
  {
    // Excel gets both tables; CSV gets only the one picked by index, and the file name ends with
    // that table's label, e.g. Text_logic_20240101-20240630_印ごと.
    var tables = new[] { ("印ごと", _markGrid), ("ルールごと", _ruleGrid) };
    var logic = _logicBox.SelectedItem as string ?? "";
    var period = Period;
    GridExport.Save(this, _main, excel, Text, [Text, logic, period],
      $"{Text}_{logic}_{_from.Value:yyyyMMdd}-{_to.Value:yyyyMMdd}" + (excel ? "" : "_" + tables[index].Item1),
      excel ? tables : [tables[index]]);
  }

  private string Period => $"{_from.Value:yyyy/MM/dd}〜{_to.Value:yyyy/MM/dd}";

  /// <summary>印ごとの表の<paramref name="row"/>行目（見出しは0行目）の、該当した馬の窓を開く</summary>
  private void OpenMarkUmas(int row)
  {
    // Row 0 is the header, so grid row 3 maps to Marks[2].
    var i = row - 1;
    if (_report is null || i < 0 || i >= _report.Marks.Count) return;
    var s = _report.Marks[i];
    // Mark rows without a horse list open nothing.
    if (s.Umas is null) return;
    _main.ShowYosouBacktestUmas(_report.LogicName, Period, s.Label, s.Umas);
  }

  /// <summary>ルールごとの表の<paramref name="row"/>行目（見出しは0行目）の、該当した馬の窓を開く</summary>
  private void OpenRuleUmas(int row)
  {
    var i = row - 1;
    if (_report is null || i < 0 || i >= _report.Rules.Count) return;
    var (rule, s) = _report.Rules[i];
    _main.ShowYosouBacktestUmas(_report.LogicName, Period, "ルール: " + rule.Name, s.Umas);
  }

  private static Label Caption(string text) => new()
  { Text = text, Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(6, 4, 6, 2) };

  protected override void OnLoad(EventArgs e)
  {
    base.OnLoad(e);
    // Width fits the rule grid plus a scrollbar plus the window frame (Width minus
    // ClientSize.Width) plus 8; height is 720 logical units.
    _main.FitChild(this, _ruleGrid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
      + (Width - ClientSize.Width) + 8, LogicalToDeviceUnits(720));
  }

  protected override void OnFormClosing(FormClosingEventArgs e)
  {
    // A backtest may still be looping through DoEvents; this makes its cancel callback return true
    // so it stops.
    _cancel = true;
    base.OnFormClosing(e);
  }

  protected override void OnFormClosed(FormClosedEventArgs e)
  {
    _main.Services.YosouLogic.LogicsChanged -= OnLogicsChanged;
    base.OnFormClosed(e);
  }

  /// <summary>指定のロジックを選んで、保存済みの集計を表示する</summary>
  public void SelectLogic(string? name)
  {
    if (name is null) return;
    FillLogicBox(name);
    Rebuild();
  }

  private void OnLogicsChanged()
  {
    // The service event can fire after the window is disposed.
    if (IsDisposed) return;
    // Keeps the current selection when that logic still exists.
    FillLogicBox(_logicBox.SelectedItem as string);
    Rebuild();
  }

  private void FillLogicBox(string? select)
  {
    _filling = true;
    try
    {
      var names = _main.Services.YosouLogic.GetLogics().Select(l => l.Name).ToList();
      _logicBox.Items.Clear();
      foreach (var n in names) _logicBox.Items.Add(n);
      // A null or missing name gives -1, and the first logic is selected instead.
      var i = names.IndexOf(select!);
      if (names.Count > 0) _logicBox.SelectedIndex = i >= 0 ? i : 0;
    }
    finally { _filling = false; }
  }

  // --------------------------------------------------------------------------
  // 自動調整
  // --------------------------------------------------------------------------

  private void Tune()
  {
    // No tuning while a backtest is running.
    if (_running) return;
    var logic = SelectedLogic();
    if (logic is null) return;
    if (!_main.Services.YosouBacktest.IsAvailable)
    {
      _status.Text = "予測モデルがありません";
      return;
    }
    using var f = new FormYosouTune(_main, logic, _cache);
    f.ShowDialog(this);
  }

  private YosouLogic? SelectedLogic() => _main.Services.YosouLogic.GetLogic(_logicBox.SelectedItem as string);

  private string From => Date8.ToDate8(_from.Value);
  private string To => Date8.ToDate8(_to.Value);

  protected override bool ProcessDialogKey(Keys keyData)
  {
    // Enter inside a grid opens the matched horses; elsewhere it starts a run, and is consumed
    // even when Run is disabled.
    if (keyData == Keys.Enter && !_markGrid.ContainsFocus && !_ruleGrid.ContainsFocus)
    {
      if (_run.Enabled) RunBacktest();
      return true;
    }
    return base.ProcessDialogKey(keyData);
  }

  // --------------------------------------------------------------------------
  // 集計（重いのでここだけ。再集計しないロジック編集では走らない）
  // --------------------------------------------------------------------------

  private void RunBacktest()
  {
    if (_running) return;
    if (!_main.Services.YosouBacktest.IsAvailable)
    {
      _status.Text = "予測モデルがありません";
      return;
    }
    if (SelectedLogic() is null) return;
    // すべてのロジックが使う項目をまとめて取得する
    var keys = YosouLogicItems.KeysOf(_main.Services.YosouLogic.GetLogics());

    _running = true;
    _cancel = false;
    _run.Enabled = false;
    _stop.Enabled = true;
    UseWaitCursor = true;
    try
    {
      var (races, cancelled) = _main.Services.YosouBacktest.Run(
        From, To, keys, _cache,
        (i, n) =>
        {
          _status.Text = $"出馬表を組み立てて予測しています… {i:0} / {n:0} レース";
          // Pumps messages so the status text repaints and Stop can be clicked mid-run.
          Application.DoEvents();
        },
        () => _cancel || IsDisposed);
      // If the window closed during the run, the result is dropped; finally still resets _running.
      if (IsDisposed) return;
      _races = races;
      // On cancel, the partial races are kept and reported.
      _status.Text = cancelled ? "中止しました（取得できたレースのみで集計しています）" : $"{races.Count:0} レース";
    }
    catch (Exception ex) when (ex is IOException or InvalidOperationException or LightningDB.LightningException)
    {
      _status.Text = "集計できませんでした: " + ex.Message;
    }
    finally
    {
      _running = false;
      // Controls are touched only while the window still exists.
      if (!IsDisposed)
      {
        _run.Enabled = true;
        _stop.Enabled = false;
        UseWaitCursor = false;
      }
    }
    if (!IsDisposed) Rebuild();
  }

  private void Rebuild()
  {
    var logic = SelectedLogic();
    // Nothing to show until a run has produced races.
    if (logic is null || _races.Count == 0) return;
    // 集計に項目を足していたら再集計が必要
    if (!YosouLogicItems.KeysOf([logic]).IsSubsetOf(_cache.Keys))
    {
      _summary.Text = "このロジックが使用する項目を取得していません。「集計」をクリックしてください";
      return;
    }

    _report = YosouBacktestReport.Build(logic, _races, withMark: true);
    var r = _report;

    // Lists at most six skip reasons with counts, e.g. "（reasonA 12・reasonB 3）".
    var miokuri = r.MiokuriReasons.Count == 0 ? ""
      : "（" + string.Join("・", r.MiokuriReasons.Take(6).Select(x => $"{x.reason} {x.count:0}")) + "）";
    _summary.Text = $"{logic.Name}: {r.RaceCount:0} レース・見送り {r.MiokuriCount:0}{miokuri}・対象 {r.JudgedCount:0}・" +
      $"軸なし {r.NoJikuCount:0}・切りの平均 {PyMath.Format(r.KiriAverage, 1)} 頭";

    // One extra row for the header.
    _markGrid.RowCount = r.Marks.Count + 1;
    _ruleGrid.RowCount = r.Rules.Count + 1;
    _markGrid.Invalidate();
    _ruleGrid.Invalidate();
  }

  // --------------------------------------------------------------------------
  // 表
  // --------------------------------------------------------------------------

  private static readonly GridColumn[] StatColumns =
  [
    new("頭数", 7, AlignRight), new("勝率", 6, AlignRight), new("連対率", 6, AlignRight),
    new("複勝率", 6, AlignRight), new("単回収", 6, AlignRight), new("複回収", 6, AlignRight),
  ];

  /// <summary>
  /// Mark rows have one leading column and rule rows three, which is why the draw handlers subtract
  /// 1 and 3 to reach StatColumns.
  /// </summary>
  private static readonly GridColumn[] MarkColumns = [new("印", ColWidth.Full(3), AlignCenter), .. StatColumns];
  private static readonly GridColumn[] RuleColumns =
  [
    new("ルール", ColWidth.Full(30), AlignLeft), new("動作", ColWidth.Full(5), AlignCenter), new("点", 5, AlignRight), .. StatColumns,
  ];

  private static string Rate(double? v) => RateText.OfRatio(v);

  /// <summary>
  /// Index follows the StatColumns order; any index of 5 or more shows the place return.
  /// </summary>
  private static string StatText(YosouBacktestStats s, int i) => i switch
  {
    0 => s.Count.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
    1 => Rate(s.WinRate),
    2 => Rate(s.RentaiRate),
    3 => Rate(s.FukushoRate),
    4 => Rate(s.TanshoReturn),
    _ => Rate(s.FukushoReturn),
  };

  /// <summary>連対率と回収率に色を付ける</summary>
  private static void PaintStat(ref CellStyle style, YosouBacktestStats s, int i)
  {
    // Returns are ratios, so they are multiplied by 100 before PaintReturn, e.g. 0.85 becomes 85;
    // the quinella rate is colored by rank.
    if (i == 2 && s.RentaiRate is { } rentai)
      CellColors.PaintRank(ref style, Rank.OfRentaiRatio(rentai));
    else if (i == 4)
      CellColors.PaintReturn(ref style, s.TanshoReturn is { } ret ? ret * 100 : null);
    else if (i == 5)
      CellColors.PaintReturn(ref style, s.FukushoReturn is { } fuku ? fuku * 100 : null);
  }

  private void MarkGrid_DrawCell(GridCellPaintArgs e)
  {
    if (e.Row == 0) { GridColumns.PaintHeader(_markGrid, e, MarkColumns); return; }
    var style = GridColumns.CellStyleOf(MarkColumns, e.Col);
    // Rows past the report's data paint blank.
    if (_report is null || e.Row - 1 >= _report.Marks.Count)
    {
      _markGrid.PaintCell(e, "", style);
      return;
    }
    var s = _report.Marks[e.Row - 1];
    if (e.Col > 0) PaintStat(ref style, s, e.Col - 1);
    _markGrid.PaintCell(e, e.Col == 0 ? s.Label : StatText(s, e.Col - 1), style);
  }

  private void RuleGrid_DrawCell(GridCellPaintArgs e)
  {
    if (e.Row == 0) { GridColumns.PaintHeader(_ruleGrid, e, RuleColumns); return; }
    var style = GridColumns.CellStyleOf(RuleColumns, e.Col);
    if (_report is null || e.Row - 1 >= _report.Rules.Count)
    {
      _ruleGrid.PaintCell(e, "", style);
      return;
    }
    var (rule, s) = _report.Rules[e.Row - 1];
    // Disabled rules are dimmed and get no stat coloring.
    if (!rule.Enabled) CellColors.PaintDim(ref style, true);
    else if (e.Col >= 3) PaintStat(ref style, s, e.Col - 3);
    var text = e.Col switch
    {
      0 => rule.Name,
      1 => YosouLogicText.NameOf(rule.Action),
      2 => rule.Action is LogicAction.Chuuko or LogicAction.Osae ? NumberText.Setting(rule.Points) : "",
      _ => StatText(s, e.Col - 3),
    };
    _ruleGrid.PaintCell(e, text, style);
  }
}
