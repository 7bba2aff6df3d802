/*
 * Shows one horse's results, grouped by condition, as a set of read-only summary tabs. The
 * constructor builds the toolbar, creates the tab grids from the static Tabs table, adds the
 * export menu and subscribes to data-store changes. OnLoad sizes the window, and OnShown posts
 * Reload so that the first build runs after the window is on screen. Reload summarises a search
 * condition that holds only this horse's code, then fills the tabs and the run count. The _loading
 * flag stops a second Reload, or an Export, from running while a build is in progress.
 */
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>馬の成績を、条件（トラック・人気・枠・間隔など）ごとにまとめた「馬の詳細分析」のウィンドウ。閲覧専用。</summary>
public sealed class FormUmaAnalysis : Form
{
    /// <summary>最後に見ていた分析のタブ位置。馬を変えて開き直しても切り替えたタブのまま開く。
    /// 保存しない。アプリを閉じれば戻す。</summary>
    private static int _lastTab;

    /// <summary>成績の条件ごとの分析（タブの並び順、この順で作る）。</summary>
    private static readonly SummaryTab[] Tabs =
    [
        new("トラック・距離", "距離", "距離", ColWidth.Text("芝0000"), SummaryRowOrder.Key, false, true),

        new("トラック・馬場状態", "馬場状態", "馬場状態", ColWidth.Full(4), SummaryRowOrder.Key, true, false),

        new("競馬場（中央・地方・海外）", "競馬場", "競馬場", ColWidth.Full(3), SummaryRowOrder.Key, true, false),

        new("条件", "条件", "条件", ColWidth.Full(5), SummaryRowOrder.Key, false, false),

        new("間隔", "間隔", "間隔", ColWidth.Full(6), SummaryRowOrder.Key, true, false),

        new("人気", "人気", "人気", ColWidth.Full(5), SummaryRowOrder.Key, true, false),

        new("枠番", "枠番", "枠番", ColWidth.Full(2), SummaryRowOrder.Key, true, false),

        new("馬番", "馬番", "馬番", ColWidth.Full(3), SummaryRowOrder.Key, true, false),

        new("斤量", "斤量", "斤量", ColWidth.Full(3), SummaryRowOrder.Key, false, false),
    ];

    /// <summary>馬の名前の行。</summary>
    private readonly FlowLayoutPanel _profile = UmaProfileLine.CreatePanel();

    /// <summary>各条件での集計を入れるグリッドのタブ。</summary>
    private readonly RaceUmaSummaryTabs _tabs;
    private readonly FormMain _main;
    private readonly ToolStrip _nav;
    private string? _umaName;
    private int _count;

    /// <summary>競走成績を読んでいるあいだは立つ。二重に読まないようにする。</summary>
    private bool _loading;

    /// <summary>このウィンドウが表している馬のコード。</summary>
    public string UmaCode { get; }

    public FormUmaAnalysis(FormMain main, string umaCode)
    {
        _main = main;
        UmaCode = umaCode;
        AppIcon.Apply(this);

        Text = "馬の詳細分析";

        _nav = UmaToolBar.Create(this, main, UmaPage.Analysis, () => UmaCode, () => _umaName);
        _tabs = new RaceUmaSummaryTabs(main, Tabs);
        _nav.Items.Add(RaceUmaSummaryTabs.ExportMenu(_nav, Export));

        var tabs = _tabs.Tabs;
        // The bound check keeps a stored index that is out of range from being assigned. On the
        // first open, _lastTab is 0.
        if (_lastTab < tabs.TabCount) tabs.SelectedIndex = _lastTab;

        tabs.SelectedIndexChanged += (_, _) =>
        {
            _lastTab = tabs.SelectedIndex;
            // Moves focus to the grid of the newly selected tab, so the keyboard keeps working
            // after a tab switch.
            ActiveControl = _tabs.ActiveGrid;
        };

        Controls.Add(tabs);
        Controls.Add(_profile);
        Controls.Add(_nav);

        // Paired with the unsubscribe in OnFormClosed, so the store stops calling into this window
        // once it closes.
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FillProfile();

        // 横は、いちばん幅がある表に合わせる。
        var frame = Width - ClientSize.Width;
        var overhead = Height - ClientSize.Height;
        // The width is the widest grid plus the scrollbar and a 12-pixel margin, but never below
        // 760 logical units scaled to the DPI. For example, a 700 grid plus 17 plus 12 gives 729,
        // so 760 wins at 96 DPI.
        var width = Math.Max(_tabs.MaxGridWidth + SystemInformation.VerticalScrollBarWidth + 12, LogicalToDeviceUnits(760));
        var height = _nav.Height + _profile.Height + _tabs.Tabs.ItemSize.Height + _tabs.RowHeight * 22 + 12;
        // Adding the frame and the overhead turns the client size computed above into an outer
        // window size.
        _main.FitChild(this, width + frame, height + overhead);
        ActiveControl = _tabs.ActiveGrid;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // 表示を済ませてから読み込む。
        BeginInvoke(Reload);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    /// <summary>成績にかかわるデータが変わったとき、読み直す。</summary>
    private void OnDataChanged()
    {
        // Only changes flagged OtherChanged cause a rebuild, and every other change is ignored.
        if (!_main.Services.DataStore.LastChange.OtherChanged) return;
        Reload();
    }

    private void FillProfile(int? count = null)
    {
        var uma = _main.Services.Uma.GetByUmaCode(UmaCode);
        // The run count appears as "N走" ahead of the code only after a summary exists. The call
        // from OnLoad passes null, so no count is shown until Reload finishes.
        var name = UmaProfileLine.Fill(_profile, _main, uma, UmaCode, beforeUmaCode: count is { } c ? $"{c:0}走" : null);
        // A returned name equal to the code counts as no name, and the toolbar and export then
        // fall back to UmaCode.
        _umaName = name == UmaCode ? null : name;
        Text = WindowTitle.Of("", name);
    }

    private void Reload()
    {
        // DoEvents inside the build can deliver a data change that calls Reload again, and
        // _loading turns that call away. IsDisposed matters because Reload is posted and may run
        // after the window closes.
        if (_loading || IsDisposed) return;

        _loading = true;
        _tabs.Tabs.UseWaitCursor = true;

        // この馬だけの検索条件で集計する。
        var condition = new RaceUmaSearchCondition { UmaCode = UmaCode };
        _tabs.Condition = condition;

        RaceUmaSummary? summary = null;

        try
        {
            (summary, _) = _main.Services.RaceUmaSummary.Build(
                condition,
                () =>
                {
                    // Pumps messages so the window stays responsive during the build, and returns
                    // IsDisposed so Build learns when the window was closed meanwhile.
                    Application.DoEvents();
                    return IsDisposed;
                },
                (_, _) => { });
        }
        finally
        {
            // Runs even if Build throws. In that case summary stays null and the tabs keep their
            // previous contents.
            _loading = false;
            if (!IsDisposed)
            {
                _tabs.Tabs.UseWaitCursor = false;

                if (summary is { } s)
                {
                    // Kept for the "N 走" line in the export header.
                    _count = s.Count;
                    _tabs.Fill(s);
                    FillProfile(s.Count);
                }
            }
        }
    }

    private void Export(bool excel, bool all)
    {
        if (_loading) return;

        var name = _umaName ?? UmaCode;
        string[] condition = ["馬の詳細分析", name, $"{_count} 走"];
        var sections = _tabs.ExportSections(all);
        var file = _tabs.ExportFileName("馬の詳細分析_" + name, all);

        if (excel)
        {
            // Run yields the saved path, or null when nothing was saved, so the status is set only
            // on success.
            if (ExcelSave.Run(this, "馬の詳細分析を保存", file + ".xlsx",
                    path => RaceUmaSummaryExport.SaveExcel(path, "馬の詳細分析", condition, sections)) is { } saved)
                _main.SetStatus(saved + " に保存しました");
            return;
        }

        if (OutputFileSave.Run(this, "馬の詳細分析を保存", "CSV (*.csv)|*.csv", "Excel", file + ".csv",
                path => RaceUmaSummaryExport.SaveCsv(path, condition, sections)) is { } savedCsv)
            _main.SetStatus(savedCsv + " に保存しました");
    }
}
