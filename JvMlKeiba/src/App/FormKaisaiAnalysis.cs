/*
 * Aggregates past-run results for races at one place, split into tabs such as gate, jockey, sire
 * and position at the fourth corner. The user picks a range (same day, this meeting, or a
 * SearchPeriod preset) and a track. Reload turns these into a RaceUmaSearchCondition, builds the
 * summary through the RaceUmaSummary service, fills the tabs and updates the title and status. The
 * form also reloads when the data store reports OtherChanged, and it unsubscribes when closed.
 * Export writes the tab sections to Excel or CSV, headed by the current condition.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>開催平均: その開催のレースを、指定した範囲の過去の走から集計した成績を並べる</summary>
public sealed class FormKaisaiAnalysis : Form
{
    private readonly FormMain _main;
    private readonly System.Windows.Forms.ToolStrip _tool;
    private readonly System.Windows.Forms.ToolStripLabel _title = new() { Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
    private readonly System.Windows.Forms.ToolStripComboBox _range = new()
    { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, ToolTipText = "集計する範囲" };
    private readonly System.Windows.Forms.ToolStripComboBox _track = new()
    { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, ToolTipText = "トラック（障害は含めない）" };
    private readonly System.Windows.Forms.ToolStripLabel _status = ToolBars.Status();
    private readonly RaceUmaSummaryTabs _tabs;
    private string _period = "";

    /// <summary>
    /// Uses the same title for both label arguments and orders rows by key unless told otherwise.
    /// </summary>
    private static SummaryTab Tab(string key, string title, ColWidth width,
        SummaryRowOrder order = SummaryRowOrder.Key) => new(key, title, title, width, order);

    /// <summary>
    /// Each entry becomes one tab. Jockey, sire and sire line are ordered by wins; the others are
    /// ordered by key.
    /// </summary>
    private static readonly SummaryTab[] Sections =
    [
        Tab("枠番", "枠番", ColWidth.Full(2)),
        Tab("馬番", "馬番", ColWidth.Full(3)),
        Tab("脚質", "脚質", ColWidth.Full(2)),
        Tab("4角の通過順", "4角", ColWidth.Full(6)),
        Tab("使用コース", "使用コース", ColWidth.Full(6)),
        Tab("騎手", "騎手", ColWidth.Full(4), SummaryRowOrder.Wins),
        Tab("種牡馬", "種牡馬", ColWidth.Full(12), SummaryRowOrder.Wins),
        Tab("父系統", "父系統", ColWidth.Full(12), SummaryRowOrder.Wins),
        Tab("前走からの距離", "距離の増減", ColWidth.Full(9)),
        Tab("前走からの条件", "昇降級", ColWidth.Full(6)),
        Tab("前走の4角の通過順", "前走4角", ColWidth.Full(9)),
    ];

    public string RaceDate { get; }
    public string PlaceCode { get; }

    public FormKaisaiAnalysis(FormMain main, string raceDate, string placeCode, bool dirt)
    {
        _tool = ToolBars.Create(this);
        _main = main;
        RaceDate = raceDate;
        PlaceCode = placeCode;
        AppIcon.Apply(this);
        Text = "開催分析";

        _updating = true;
        _range.Items.AddRange(["当日", "今開催"]);
        foreach (string l in SearchPeriod.All) _range.Items.Add(l);
        // Index 1 is the current meeting, which is the default range.
        _range.SelectedIndex = (int)Range.Kaisai;
        _track.Items.AddRange(["すべて", "芝", "ダート"]);
        // Track indices are 0 for all, 1 for turf and 2 for dirt. The dirt flag picks the initial
        // one.
        _track.SelectedIndex = dirt ? 2 : 1;
        _range.ComboBox.Width = LogicalToDeviceUnits(90);
        _track.ComboBox.Width = LogicalToDeviceUnits(100);
        _updating = false;
        // Handlers are attached only after the initial indices are set, so the first load happens
        // in OnLoad.
        _range.SelectedIndexChanged += (_, _) => { if (!_updating) Reload(); };
        _track.SelectedIndexChanged += (_, _) => { if (!_updating) Reload(); };

        _tool.Items.AddRange([_title, new ToolStripSeparator(), new ToolStripLabel("範囲"), _range,
            new ToolStripLabel("トラック"), _track, new ToolStripSeparator(), _status]);
        ToolBars.IconSize(_tool);
        _tool.Items.Add(RaceUmaSummaryTabs.ExportMenu(_tool, Export));

        _tabs = new RaceUmaSummaryTabs(main, Sections);
        JvMlKeiba.Controls.PageTabControl tabs = _tabs.Tabs;
        // _lastTab is static and shared by every instance, so a new window reopens the last tab
        // used. It is applied only if it is within the tab count.
        if (_lastTab < tabs.TabCount) tabs.SelectedIndex = _lastTab;
        tabs.SelectedIndexChanged += (_, _) => { _lastTab = tabs.SelectedIndex; ActiveControl = _tabs.ActiveGrid; };
        Controls.Add(tabs);
        Controls.Add(_tool);
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    /// <summary>開く前の選択を引き継ぐ</summary>
    private static int _lastTab;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();
        int frame = Width - ClientSize.Width;
        // Width is the widest grid plus a vertical scroll bar and 12 pixels of slack. For example,
        // a 600-pixel grid with a 17-pixel scroll bar gives 629, plus the window frame.
        int widthRow = _tabs.MaxGridWidth + SystemInformation.VerticalScrollBarWidth + 12;
        // Height fits the toolbar, the tab headers, 22 grid rows, the non-client height and 12
        // pixels of slack.
        _main.FitChild(this, widthRow + frame, _tool.Height + _tabs.Tabs.ItemSize.Height + _tabs.RowHeight * 22 + (Height - ClientSize.Height) + 12, true);
        ActiveControl = _tabs.ActiveGrid;
    }

    /// <summary>閉じたらデータ更新の購読を外す＝外さないとリスナーが積み上がってリークする</summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        // Other kinds of change are ignored, so unrelated store updates do not trigger a rebuild.
        if (_main.Services.DataStore.LastChange.OtherChanged) Reload();
    }

    private int _count;
    private bool _updating;

    private void Reload()
    {
        System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
        try
        {
            KaisaiListService kaisai = _main.Services.KaisaiList;
            // 「当日」はこの日だけ、「今開催」は開催の最初の日からこのレースの日まで
            (string from, string to) = (Range)_range.SelectedIndex switch
            {
                Range.Day => (RaceDate, RaceDate),
                Range.Kaisai => (kaisai.GetKaisaiFirstDate(RaceDate, PlaceCode), RaceDate),
                _ => SearchPeriod.Resolve8(_range.SelectedItem as string, Date8.Parse(RaceDate)).Value,
            };
            RaceUmaSearchCondition cond = new()
            {
                RaceDateFrom = from,
                RaceDateTo = to,
                PlaceCodes = [PlaceCode],
                TrackShiba = _track.SelectedIndex != 2,
                TrackDirt = _track.SelectedIndex != 1,
            };
            _tabs.Condition = cond;
            // Only the first element of the returned tuple is used here.
            RaceUmaSummary summary = _main.Services.RaceUmaSummary.Build(cond, null, null).Item1;
            string placeNm = new Place(PlaceCode).ToS();
            // A single date is shown when both ends match, as with the same-day range.
            string period = from == to ? RaceHistoryColumns.FormatDate(to)
                : $"{RaceHistoryColumns.FormatDate(from)}〜{RaceHistoryColumns.FormatDate(to)}";
            // Period and count are kept so Export can write the same figures that are on screen.
            _period = period;
            _count = summary.Count;
            _title.Text = $"{placeNm} {_track.SelectedItem}";
            _status.Text = $"{period}  {summary.Count:0} 走" + (summary.Count == 0 ? "（成績がまだありません）" : "");
            Text = WindowTitle.Of("開催分析", $"{placeNm} {_track.SelectedItem} {RaceHistoryColumns.FormatDate(RaceDate)}");
            _tabs.Fill(summary);
        }
        finally
        {
            // Restores the cursor even if building the summary throws.
            System.Windows.Forms.Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>
    /// The first two members must stay in the same order as the first two range items. Later
    /// members are reached only through the default switch arm.
    /// </summary>
    private enum Range { Day, Kaisai, FourWeeks, ThisYear, LastYear, Years3, Years5 }

    private void Export(bool excel, bool all)
    {
        // The order matters: the place, track and range at indices 1 to 3 are reused in the
        // default file name.
        string[] condition = ["開催分析", new Place(PlaceCode).ToS(), _track.SelectedItem?.ToString() ?? "",
            _range.SelectedItem?.ToString() ?? "", _period, $"{_count} 走"];
        List<RaceUmaSummaryExport.Section> sections = _tabs.ExportSections(all);
        string defaultName = _tabs.ExportFileName($"開催分析_{RaceDate}_{condition[1]}_{condition[2]}_{condition[3]}", all);
        string? saved = excel
            ? ExcelSave.Run(this, "開催分析を保存", defaultName + ".xlsx", file =>
                RaceUmaSummaryExport.SaveExcel(file, "開催分析", condition, sections))
            : OutputFileSave.Run(this, "開催分析を保存", "CSV (*.csv)|*.csv", "Excel",
                defaultName + ".csv", file => RaceUmaSummaryExport.SaveCsv(file, condition, sections));
        // The status is set only when a saved path is returned.
        if (saved != null) _main.SetStatus($"{saved} に保存しました");
    }
}
