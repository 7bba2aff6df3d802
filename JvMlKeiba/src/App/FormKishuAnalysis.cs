/*
 * Shows a jockey's results broken down by year, condition, popularity, course, connections and
 * more, counted from a chosen start year up to today, in the tabs defined by Tabs. Reload calls
 * the summary service synchronously on the UI thread and passes a cancel callback that pumps
 * messages with Application.DoEvents, so the Stop button and closing the window can interrupt it.
 * A progress callback updates the status text, and a stopped load still shows the partial totals.
 * _loading blocks nested loads and exports, and _updating stops the year combo from reloading
 * while it is being filled. Export saves the current sections as Excel or CSV, with a header of
 * jockey name, period and race count.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 騎手の詳細分析。年×条件×人気×脚質×枠番×馬番×トラック・距離×性別×トラック・馬場状態×競馬場×コース×調教師×種牡馬×父系統×馬主。
/// 開始年を広げて過去にさかのぼるほど遅くなるので、読み込みは途中で中止でき、そこまでの集計を表示する。
/// </summary>
public sealed class FormKishuAnalysis : Form
{
    private const int DefaultYears = 3;
    private const int FirstDataYear = 2000;
    private const string AllPeriod = "全期間";

    /// <summary>開くたびに先頭のタブへ戻さない。</summary>
    private static int _lastTab;

    private readonly FormMain _main;
    private readonly ToolStrip _tool;
    private readonly RaceUmaSummaryTabs _tabs;

    public string KishuCode { get; }
    private readonly ToolStripLabel _title = new()
    { Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold) };
    private readonly ToolStripComboBox _from = new()
    { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "集計を開始する年（その年の1月1日から今日まで）" };
    private readonly ToolStripLabel _status = ToolBars.Status();
    /// <summary>
    /// Assigned in the constructor after the fields are set up; the initializer only silences the
    /// null warning.
    /// </summary>
    private ToolStripButton _stop = null!;

    private string _kishuName;
    private int _count;
    /// <summary>
    /// _cancel is set by the Stop button and read by the cancel callback during Build.
    /// </summary>
    private bool _loading, _cancel, _updating;

    public FormKishuAnalysis(FormMain main, string kishuCode)
    {
        _main = main;
        KishuCode = kishuCode;

        AppIcon.Apply(this);
        _tool = ToolBars.Create(this);
        _tabs = new RaceUmaSummaryTabs(main, Tabs);

        var master = _main.Services.SeisekiMaster.BuildKishu(kishuCode)?.Master;
        // Falls back to the jockey code when no master record is found.
        _kishuName = master != null ? NameText.ListName(master.Name) : kishuCode;
        _title.Text = _kishuName;
        Text = WindowTitle.Of("", _kishuName);

        FillYears();
        _from.ComboBox!.Width = LogicalToDeviceUnits(90);
        _from.SelectedIndexChanged += (_, _) => { if (!_updating) Reload(); };

        _stop = ToolBars.Button("中止", ToolIcons.Stop(ToolBars.IconSize(_tool)), "読み込みを中止します",
            () => _cancel = true);
        _stop.Enabled = false;

        _tool.Items.AddRange(new ToolStripItem[]
        {
            _title,
            new ToolStripSeparator(),
            new ToolStripLabel("開始年"), _from,
            new ToolStripSeparator(),
            _stop,
            _status,
            RaceUmaSummaryTabs.ExportMenu(_tool, Export),
        });

        var pages = _tabs.Tabs;
        // The saved index is applied only if it is within the current tab count.
        if (_lastTab < pages.TabCount)
            pages.SelectedIndex = _lastTab;
        pages.SelectedIndexChanged += (_, _) =>
        {
            _lastTab = pages.SelectedIndex;
            // 行送り（上下キー・PageUp・End など）を一覧で行えるように、フォーカスはその一覧に置く
            ActiveControl = _tabs.ActiveGrid;
        };
        Controls.Add(pages);
        Controls.Add(_tool);
    }

    private void FillYears()
    {
        _updating = true;
        int now = DateTime.Today.Year;
        // Lists years newest first, down to 2000, then the all-period entry last.
        for (int y = now; y >= FirstDataYear; y--)
            _from.Items.Add(y.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _from.Items.Add(AllPeriod);
        // With current year Y, this selects Y−3, so FromDate becomes that year followed by 0101.
        _from.SelectedItem = (now - DefaultYears).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _updating = false;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        int insetX = Width - ClientSize.Width;
        int insetY = Height - ClientSize.Height;
        // The height leaves room for 26 grid rows below the tool bar and tab headers.
        _main.FitChild(this,
            _tabs.MaxGridWidth + SystemInformation.VerticalScrollBarWidth + 12 + insetX,
            _tool.Height + _tabs.Tabs.ItemSize.Height + _tabs.RowHeight * 26 + insetY + 12);
        ActiveControl = _tabs.ActiveGrid;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Deferring with BeginInvoke lets the window appear and paint before the long load starts.
        BeginInvoke(Reload);
    }

    /// <summary>
    /// The all-period choice gives an empty string, which PeriodText checks for.
    /// </summary>
    private string FromDate => _from.SelectedItem is AllPeriod ? "" : $"{_from.SelectedItem}0101";

    private void Reload()
    {
        // DoEvents inside Build can dispatch other events, so this stops a second load from
        // starting inside the first.
        if (_loading || IsDisposed)
            return;

        _loading = true;
        _cancel = false;
        _from.Enabled = false;
        _stop.Enabled = true;
        _tabs.Tabs.UseWaitCursor = true;

        var search = new RaceUmaSearchCondition { KishuCode = KishuCode, RaceDateFrom = FromDate };
        // The tabs keep the same condition that was used for the build.
        _tabs.Condition = search;

        RaceUmaSummary? summary = null;
        bool stopped = false;
        try
        {
            (summary, stopped) = _main.Services.RaceUmaSummary.Build(search,
                () => { Application.DoEvents(); return _cancel || IsDisposed; },
                (date, count) =>
                {
                    if (!IsDisposed)
                        _status.Text = $"{RaceHistoryColumns.FormatDate(date)} のデータを読み込んでいます（{count:0} 件）";
                });
        }
        finally
        {
            // Runs even if Build throws, so the controls are re-enabled; the IsDisposed checks
            // cover the window closing while DoEvents was pumping.
            _loading = false;
            if (!IsDisposed)
            {
                _from.Enabled = true;
                _stop.Enabled = false;
                _tabs.Tabs.UseWaitCursor = false;
            }
        }

        // Leaves the previous tab contents as they are when no summary comes back or the window
        // has closed.
        if (summary == null || IsDisposed)
            return;

        _count = summary.Count;
        _tabs.Fill(summary);
        // A stopped load is labeled so the partial totals are not read as complete.
        _status.Text = $"{summary.Count:0} 走{(stopped ? "（中止しました。ここまでの集計です）" : "")}";
    }

    // ---- 保存 ----

    private string PeriodText => FromDate == "" ? AllPeriod : $"{_from.SelectedItem}/01/01〜";

    private void Export(bool excel, bool all)
    {
        // Saving is ignored while a load is running, so a file is never written from half-filled
        // tabs.
        if (_loading)
            return;

        string[] condition = ["騎手の詳細分析", _kishuName, PeriodText, $"{_count} 走"];
        var sections = _tabs.ExportSections(all);
        string file = _tabs.ExportFileName($"騎手の詳細分析_{_kishuName}_{_from.SelectedItem}", all);
        string? saved = excel
            ? ExcelSave.Run(this, "騎手の詳細分析を保存", file + ".xlsx",
                x => RaceUmaSummaryExport.SaveExcel(x, "騎手の詳細分析", condition, sections))
            : OutputFileSave.Run(this, "騎手の詳細分析を保存", "CSV (*.csv)|*.csv", "Excel", file + ".csv",
                x => RaceUmaSummaryExport.SaveCsv(x, condition, sections));
        if (saved != null)
            _main.SetStatus(saved + " に保存しました");
    }

    /// <summary>画面のタブ・表示条件</summary>
    private static readonly SummaryTab[] Tabs =
    [
        new("年",                           "年度",   "年度",     ColWidth.Full(3), SummaryRowOrder.KeyDescending),
        new("条件",                         "条件",   "条件",     ColWidth.Full(5), SummaryRowOrder.Key),
        new("人気",                         "人気",   "人気",     ColWidth.Full(4), SummaryRowOrder.Key),
        new("脚質",                         "脚質",   "脚質",     ColWidth.Full(2), SummaryRowOrder.Key),
        new("枠番",                         "枠番",   "枠番",     ColWidth.Full(2), SummaryRowOrder.Key),
        new("馬番",                         "馬番",   "馬番",     ColWidth.Full(3), SummaryRowOrder.Key),
        new("トラック・距離",                "距離",   "距離",     ColWidth.Text("芝0000"), SummaryRowOrder.Key, TrackColor: true),
        new("性別",                         "性別",   "性別",     ColWidth.Full(2), SummaryRowOrder.Key),
        new("トラック・馬場状態",             "馬場状態", "馬場状態", ColWidth.Full(4), SummaryRowOrder.Key),
        new("競馬場",                       "競馬場", "競馬場",   ColWidth.Full(3), SummaryRowOrder.Key),
        new("コース（競馬場・トラック・距離）", "コース", "コース",   ColWidth.Full(6), SummaryRowOrder.Key),
        new("調教師",                       "調教師", "調教師",   ColWidth.Full(4), SummaryRowOrder.Wins),
        new("種牡馬",                       "種牡馬", "種牡馬",   ColWidth.Full(12), SummaryRowOrder.Wins),
        new("父系統",                       "父系統", "父系統",   ColWidth.Full(12), SummaryRowOrder.Wins),
        new("馬主",                         "馬主",   "馬主",     ColWidth.Full(12), SummaryRowOrder.Wins),
    ];
}
