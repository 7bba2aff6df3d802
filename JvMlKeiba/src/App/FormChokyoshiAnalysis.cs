/*
 * Shows one trainer's results from January 1 of a chosen start year up to today, summarised per
 * item such as year, condition, popularity or jockey, with one tab per item. The start-year combo
 * box triggers Reload, which builds the summary synchronously with a cancel callback that pumps
 * messages so the Stop button and window closing still work, then fills every tab. The _loading,
 * _cancel and _updating flags are shared between the toolbar handlers and Reload to block
 * re-entry, stop a load and skip reloads while the year list is filled. Export writes the tabs
 * with a header of trainer name, period and run count.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 調教師の詳細分析。開始年の1月1日から今日までの成績を、年度・条件・人気などの項目別に集計して表示する。
/// </summary>
public sealed class FormChokyoshiAnalysis : Form
{
    private const int DefaultYears = 3;
    private const int FirstDataYear = 2000;
    private const string AllPeriod = "全期間";
    private static readonly SummaryTab[] Tabs =
    [
        new("年", "年度", "年度", ColWidth.Full(3), SummaryRowOrder.KeyDescending),
        new("条件", "条件", "条件", ColWidth.Full(5), SummaryRowOrder.Key),
        new("人気", "人気", "人気", ColWidth.Full(4), SummaryRowOrder.Key),
        new("脚質", "脚質", "脚質", ColWidth.Full(2), SummaryRowOrder.Key),
        new("枠番", "枠番", "枠番", ColWidth.Full(2), SummaryRowOrder.Key),
        new("馬番", "馬番", "馬番", ColWidth.Full(3), SummaryRowOrder.Key),
        new("トラック・距離", "距離", "距離", ColWidth.Text("芝0000"), SummaryRowOrder.Key, TrackColor: true),
        new("性別", "性別", "性別", ColWidth.Full(2), SummaryRowOrder.Key),
        new("トラック・馬場状態", "馬場状態", "馬場状態", ColWidth.Full(4), SummaryRowOrder.Key),
        new("競馬場", "競馬場", "競馬場", ColWidth.Full(3), SummaryRowOrder.Key),
        new("コース（競馬場・トラック・距離）", "コース", "コース", ColWidth.Full(6), SummaryRowOrder.Key),
        new("騎手", "騎手", "騎手", ColWidth.Full(4), SummaryRowOrder.Wins),
        new("種牡馬", "種牡馬", "種牡馬", ColWidth.Full(12), SummaryRowOrder.Wins),
        new("父系統", "父系統", "父系統", ColWidth.Full(12), SummaryRowOrder.Wins),
        new("馬主", "馬主", "馬主", ColWidth.Full(12), SummaryRowOrder.Wins),
    ];
    /// <summary>
    /// Static, so it is shared by every window of this form: the next analysis window reopens on
    /// the tab last chosen in any of them.
    /// </summary>
    private static int _lastTab;
    public string ChokyoshiCode { get; }
    private readonly FormMain _main;
    private readonly ToolStrip _tool;
    private readonly ToolStripLabel _title = new() { Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
    private readonly ToolStripComboBox _from = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        ToolTipText = "集計を開始する年（その年の1月1日から今日まで）"
    };
    private readonly ToolStripLabel _status = ToolBars.Status();
    private readonly RaceUmaSummaryTabs _tabs;
    private ToolStripButton _stop;
    private string _chokyoshiName;
    private int _count;
    /// <summary>
    /// _loading blocks a second Reload and Export while a build runs; _cancel is set by the Stop
    /// button and read by the build's cancel callback; _updating makes the year handler skip Reload
    /// while it is true.
    /// </summary>
    private bool _loading, _cancel, _updating;

    public FormChokyoshiAnalysis(FormMain main, string chokyoshiCode)
    {
        _main = main;
        ChokyoshiCode = chokyoshiCode;
        AppIcon.Apply(this);
        _tool = ToolBars.Create(this);
        _tabs = new RaceUmaSummaryTabs(main, Tabs);

        // Falls back to the raw trainer code for the title when no master record is found.
        var master = _main.Services.SeisekiMaster.BuildChokyoshi(chokyoshiCode)?.Master;
        _chokyoshiName = master != null ? NameText.ListName(master.Name) : chokyoshiCode;
        _title.Text = _chokyoshiName;
        Text = WindowTitle.Of("", _chokyoshiName);

        FillYears();
        _from.ComboBox!.Width = LogicalToDeviceUnits(90);
        // Attached after FillYears, so setting the default year does not start a load; the first
        // load comes from OnShown.
        _from.SelectedIndexChanged += (_, _) => { if (!_updating) Reload(); };

        _stop = ToolBars.Button("中止", ToolIcons.Stop(ToolBars.IconSize(_tool)),
            "読み込みを中止します", () => _cancel = true);
        _stop.Enabled = false;

        _tool.Items.AddRange(
        [
            _title, new ToolStripSeparator(),
            new ToolStripLabel("開始年"), _from, new ToolStripSeparator(),
            _stop, _status,
            RaceUmaSummaryTabs.ExportMenu(_tool, Export),
        ]);

        var tabs = _tabs.Tabs;
        // The guard covers a remembered index that is not a valid tab here.
        if (_lastTab < tabs.TabCount) tabs.SelectedIndex = _lastTab;
        tabs.SelectedIndexChanged += (_, _) =>
        {
            _lastTab = tabs.SelectedIndex;
            ActiveControl = _tabs.ActiveGrid;
        };
        Controls.Add(tabs);
        Controls.Add(_tool);
    }

    /// <summary>開始年の選択肢。今年から2000年までと「全期間」（新しい年が上に来るように並べる）。</summary>
    private void FillYears()
    {
        // If the current year is Y, the items run Y, Y-1, …, 2000 and then 全期間, and Y-3 is
        // selected by default.
        _updating = true;
        var current = DateTime.Today.Year;
        for (var year = current; year >= FirstDataYear; year--)
            _from.Items.Add(year.ToString(CultureInfo.InvariantCulture));
        _from.Items.Add(AllPeriod);
        _from.SelectedItem = (current - DefaultYears).ToString(CultureInfo.InvariantCulture);
        _updating = false;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Border and caption sizes are added back so the requested outer size gives the grids the
        // computed client area.
        var extra = Width - ClientSize.Width;
        var extraHeight = Height - ClientSize.Height;
        var grids = _tabs.MaxGridWidth;
        var width = grids + SystemInformation.VerticalScrollBarWidth + 12;
        // Tall enough for the toolbar, the tab headers and 26 grid rows, plus 12 pixels of
        // padding.
        var height = _tool.Height
            + _tabs.Tabs.ItemSize.Height
            + _tabs.RowHeight * 26
            + extraHeight + 12;
        _main.FitChild(this, width + extra, height);
        ActiveControl = _tabs.ActiveGrid;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Posted rather than called, so the load starts after the Shown handling finishes and the
        // window is already visible while data is read.
        BeginInvoke(Reload);
    }

    /// <summary>開始日（yyyyMMdd。「全期間」は空）。その年の1月1日。</summary>
    private string FromDate => _from.SelectedItem is AllPeriod
        ? ""
        : ((string)_from.SelectedItem!) + "0101";

    /// <summary>
    /// Runs on the UI thread; the cancel callback's Application.DoEvents lets clicks and closing
    /// happen mid-load, which is why _loading, the disabled year box and the IsDisposed checks are
    /// needed.
    /// </summary>
    private void Reload()
    {
        if (_loading || IsDisposed) return;
        _loading = true;
        _cancel = false;
        _from.Enabled = false;
        _stop.Enabled = true;
        _tabs.Tabs.UseWaitCursor = true;
        var condition = new RaceUmaSearchCondition
        {
            ChokyoshiCode = ChokyoshiCode,
            RaceDateFrom = FromDate,
        };
        // The tabs receive the same condition the summary is built from.
        _tabs.Condition = condition;
        RaceUmaSummary? summary = null;
        var cancelled = false;
        try
        {
            (summary, cancelled) = _main.Services.RaceUmaSummary.Build(condition,
                cancel: () => { Application.DoEvents(); return _cancel || IsDisposed; },
                progress: (date, n) =>
                {
                    if (!IsDisposed) _status.Text = RaceHistoryColumns.FormatDate(date) + $" のデータを読み込んでいます（{n:0} 件）";
                });
        }
        finally
        {
            // If the window was closed during the load, its controls are left untouched.
            _loading = false;
            if (!IsDisposed)
            {
                _from.Enabled = true;
                _stop.Enabled = false;
                _tabs.Tabs.UseWaitCursor = false;
                // summary stays null when Build throws, and the tabs then keep their previous
                // contents; a cancelled build still shows the partial totals.
                if (summary != null)
                {
                    _count = summary.Count;
                    _tabs.Fill(summary);
                    _status.Text = $"{summary.Count:0} 走" + (cancelled ? "（中止しました。ここまでの集計です）" : "");
                }
            }
        }
    }

    /// <summary>
    /// For a selected start year Y this gives "Y/01/01〜".
    /// </summary>
    private string PeriodText => FromDate == "" ? AllPeriod : ((string)_from.SelectedItem!) + "/01/01〜";

    private void Export(bool excel, bool all)
    {
        // Export does nothing while a load is running, since the tabs would be incomplete.
        if (_loading) return;
        var condition = new[]
        {
            "調教師の詳細分析",
            _chokyoshiName,
            PeriodText,
            $"{_count} 走",
        };
        var sections = _tabs.ExportSections(all);
        // The file name carries the trainer name and the selected start-year item.
        var file = _tabs.ExportFileName($"調教師の詳細分析_{_chokyoshiName}_{(string)_from.SelectedItem!}", all);
        var saved = excel
            ? ExcelSave.Run(this, "調教師の詳細分析を保存", file + ".xlsx", f =>
                RaceUmaSummaryExport.SaveExcel(f, "調教師の詳細分析", condition, sections))
            : OutputFileSave.Run(this, "調教師の詳細分析を保存", "CSV (*.csv)|*.csv", "Excel", file + ".csv", f =>
                RaceUmaSummaryExport.SaveCsv(f, condition, sections));
        // A null result means nothing was saved, so no status message is shown.
        if (saved != null) _main.SetStatus(saved + " に保存しました");
    }
}
