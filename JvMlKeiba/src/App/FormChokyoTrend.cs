/*
 * Shows one trainer's training habits in four grids, all filled from a single trend result that a
 * service on the main form builds. The constructor builds the toolbar and stacks four captioned
 * grids in a one-column table layout. OnLoad sizes the fixed-height rows and the window, and
 * OnShown queues the first Reload. Reload asks the service for a result starting from the date
 * implied by the start-year combo, pumping messages so the stop button stays live, then stores the
 * result, sets row counts and repaints. The grids hold no data themselves: each Draw callback
 * reads _result or _patterns for the cell being painted, with row 0 as the header. _loading blocks
 * re-entry into Reload and Export while a build runs.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>
/// 選択中の調教師の「調教傾向」を見る窓。
///
/// 表示するのは 3 つ。
/// - コース × 曜日: レースの何日前に坂路・ウッドへ行ったか。
/// - 1 週前 → 最終の傾向別: 追い切りの強弱。
/// - 好走と凡走の平均的な過ごし方。
/// 出走予定の管理馬を最後に置き、普段の傾向から外れているものを目立たせる。
/// </summary>
public sealed class FormChokyoTrend : Form
{
    // ───── 状態 ─────

    private const int DefaultYears = 3;
    /// <summary>
    /// Lowest year offered in the start-year combo; FillYears lists from the current year down to
    /// this one.
    /// </summary>
    private const int FirstDataYear = 2003;
    /// <summary>
    /// Last combo item; selecting it makes FromDate empty and is written as the range note on
    /// export.
    /// </summary>
    private const string AllPeriod = "全期間";
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private readonly FormMain _main;
    private readonly ToolStrip _tool;
    private readonly ToolStripLabel _title = new();
    private readonly ToolStripComboBox _from = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "集計を開始する年（その年の1月1日から今日まで）" };
    private readonly ToolStripLabel _status = ToolBars.Status();
    private readonly ToolStripButton _stop;

    /// <summary>
    /// True while Reload runs; Reload and Export return at once when set, because DoEvents inside
    /// the build lets the combo and menus fire again.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by the stop button, cleared at the start of each Reload, and read by the cancel callback
    /// passed to the build.
    /// </summary>
    private bool _cancel;
    private bool _updating;   // 初期化中は読み込みを始めない

    /// <summary>表示している調教師のコード。</summary>
    public string ChokyoshiCode { get; }

    // ───── 表示 ─────

    private readonly OddsGrid _weekdayGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _patternGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _groupGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly OddsGrid _upcomingGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly TableLayoutPanel _layout = new() { Dock = DockStyle.Fill, ColumnCount = 1 };

    /// <summary>
    /// Starts as an empty result so the Draw callbacks have something to read before the first
    /// Reload finishes.
    /// </summary>
    private ChokyoTrendResult _result = new();
    /// <summary>
    /// The trend's pattern rows with the Total row appended last; grid row n shows entry n-1.
    /// </summary>
    private List<RaceUmaSummaryRow> _patterns = new();

    // ───── 画面を作る ─────

    public FormChokyoTrend(FormMain main, string chokyoshiCode)
    {
        _main = main;
        ChokyoshiCode = chokyoshiCode;
        AppIcon.Apply(this);

        _tool = ToolBars.Create(this);

        _title.Font = FontCache.Of(Font, FontStyle.Bold);
        // When the lookup yields no master, the raw trainer code is used as title and window
        // caption.
        var name = main.Services.SeisekiMaster.BuildChokyoshi(chokyoshiCode)?.Master;
        var chokyoshiName = name is null ? chokyoshiCode : NameText.ListName(name.Name);
        _title.Text = chokyoshiName;
        Text = WindowTitle.Of("", chokyoshiName);

        FillYears();
        ((Control)_from.ComboBox).Width = LogicalToDeviceUnits(90);

        // Each later change of start year reruns the whole build; the guard skips changes made
        // while FillYears is filling the list.
        _from.SelectedIndexChanged += (_, _) => { if (!_updating) Reload(); };

        // The button only raises a flag; it takes effect the next time the build calls the cancel
        // callback.
        _stop = ToolBars.Button("中止", ToolIcons.Stop(ToolBars.IconSize(_tool)), "読み込みを中止します", () => _cancel = true);
        _stop.Enabled = false;

        _tool.Items.AddRange(new ToolStripItem[]
        {
            _title,
            new ToolStripSeparator(),
            new ToolStripLabel("開始年"),
            _from,
            new ToolStripSeparator(),
            _stop,
            _status,
        });
        // Excel saves all four grids in one file; each CSV entry saves one grid.
        _tool.Items.Add(ToolBars.ExportMenu(_tool,
            "4つの表をファイルに保存します（Excel は表ごとにシート1枚。先頭に条件）",
            ("Excel", true, () => Export(null)),
            ("CSV（コース×曜日）", false, () => Export(_weekdayGrid)),
            ("CSV（1週前 → 最終）", false, () => Export(_patternGrid)),
            ("CSV（好走と凡走）", false, () => Export(_groupGrid)),
            ("CSV（出走予定）", false, () => Export(_upcomingGrid))));

        // Each grid gets its columns and a paint callback that draws one cell at a time from the
        // current result.
        SetUpGrid(_weekdayGrid, WeekdayColumns, DrawWeekday);
        SetUpGrid(_patternGrid, PatternColumns, DrawPattern);
        SetUpGrid(_groupGrid, GroupColumns, DrawGroup);
        SetUpGrid(_upcomingGrid, UpcomingColumns, DrawUpcoming);

        // Both double-click and Enter pass the grid row, header included, to OpenRace, which
        // converts it to an entry index.
        _upcomingGrid.CellDoubleClicked += (_, row) => OpenRace(row);
        _upcomingGrid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { OpenRace(_upcomingGrid.CurrentRow); e.Handled = true; } };

        // コース×曜日と好走・凡走の表は高さを OnLoad で決め、残りの縦幅を 1週前 → 最終 と出走予定で分ける。
        AddSection("コース×曜日（レースの1〜28日前の調教の割合）", _weekdayGrid, null);
        AddSection("1週前 → 最終（追い切りの強弱。強は偏差値60以上）", _patternGrid, 60);
        AddSection("好走と凡走（平均）", _groupGrid, null);
        AddSection("出走予定の管理馬", _upcomingGrid, 40);

        Controls.Add(_layout);
        Controls.Add(_tool);
    }

    /// <summary>表に欄を並べ、描き方をつなぐ。</summary>
    private static void SetUpGrid(OddsGrid grid, GridColumn[] columns, Action<GridCellPaintArgs> draw)
    {
        GridColumns.Apply(grid, columns);
        grid.DrawCell += draw;
    }

    /// <summary>
    /// 見出しの付いた表を、窓の下へひとつ足す。
    /// percent に数字を入れるとその分（％）だけ縦幅を受け持ち、入れないと高さは固定（OnLoad で決める）。
    /// </summary>
    private void AddSection(string caption, OddsGrid grid, float? percent)
    {
        var label = new Label
        {
            Text = caption,
            AutoSize = true,
            UseMnemonic = false,
            Font = FontCache.Of(Font, FontStyle.Bold),
            Margin = new Padding(4, 8, 4, 2)
        };

        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.Controls.Add(label);
        // Without a percent the row gets a zero absolute height as a placeholder until OnLoad sets
        // the real one.
        _layout.RowStyles.Add(percent is { } p ? new RowStyle(SizeType.Percent, p) : new RowStyle(SizeType.Absolute, 0f));
        _layout.Controls.Add(grid);
    }

    private void FillYears()
    {
        _updating = true;
        var thisYear = DateTime.Today.Year;
        // For example in 2025 the list holds 2025 down to 2003, 23 items, followed by the
        // all-period item.
        for (var year = thisYear; year >= FirstDataYear; year--)
        {
            _from.Items.Add(year.ToString(CultureInfo.InvariantCulture));
        }

        _from.Items.Add(AllPeriod);
        // Default start is three years back, e.g. 2022 in 2025, meaning 2022-01-01 to today.
        _from.SelectedItem = (thisYear - DefaultYears).ToString(CultureInfo.InvariantCulture);
        _updating = false;
    }

    // 高さを固定する表の高さを決め、窓を表の幅に合わせる。読み込みは OnShown で始める。
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Row 1 is the weekday grid: a header plus one row per course, 3 rows with two courses,
        // plus a small margin.
        _layout.RowStyles[1].Height = _weekdayGrid.RowHeight * (Courses.Length + 1) + LogicalToDeviceUnits(6);
        // Row 5 is the good/bad grid: a header plus good, bad and all, 4 rows.
        _layout.RowStyles[5].Height = _groupGrid.RowHeight * 4 + LogicalToDeviceUnits(6);
        // The difference between outer and client size is the border and caption, added so the
        // client area fits the grids.
        var clientInset = Width - ClientSize.Width;
        var clientVsLayout = Height - ClientSize.Height;
        // The widest of the four grids, plus room for a vertical scroll bar and a 16-pixel margin.
        var width = new[] { _weekdayGrid, _patternGrid, _groupGrid, _upcomingGrid }.Max(g => g.GetGridWidth())
                    + SystemInformation.VerticalScrollBarWidth + 16;
        // Requested height is the toolbar plus room for about 34 grid rows.
        _main.FitChild(this, width + clientInset, _tool.Height + _patternGrid.RowHeight * 34 + clientVsLayout, true);

        ActiveControl = _upcomingGrid;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Queued rather than called so the window can appear before the blocking build starts.
        BeginInvoke(Reload);
    }

    private void Export(OddsGrid? grid)
    {
        // Exports are ignored during a build, since the grids may still show the previous result.
        if (_loading)
        {
            return;
        }

        (string Title, OddsGrid Grid)[] all =
        {
            ("コース×曜日", _weekdayGrid),
            ("1週前 → 最終", _patternGrid),
            ("好走と凡走", _groupGrid),
            ("出走予定", _upcomingGrid),
        };
        // For example with 2022 selected the note reads "2022/01/01〜"; all-period writes its own
        // label.
        var range = FromDate.Length == 0 ? AllPeriod : $"{_from.SelectedItem}/01/01〜";
        string[] note = { "調教傾向", _title.Text, range };
        var file = $"調教傾向_{_title.Text}_{_from.SelectedItem}";
        if (grid is null)
        {
            GridExport.Save(this, _main, true, "調教傾向", note, file, all);
            return;
        }

        // The grid passed in is always one of the four, so First finds its title.
        var one = all.First(t => t.Grid == grid);
        GridExport.Save(this, _main, false, "調教傾向", note, file + "_" + one.Title, new[] { one });
    }

    /// <summary>開始年を yyyyMMdd にする。全期間は空（調教は 2003 年からある）。</summary>
    private string FromDate => _from.SelectedItem as string == AllPeriod ? "" : $"{_from.SelectedItem}0101";

    /// <summary>集計と表示をやり直す。</summary>
    private void Reload()
    {
        // The queued call from OnShown can arrive after the window has closed, and DoEvents can
        // re-enter here.
        if (_loading || IsDisposed)
        {
            return;
        }

        _loading = true;
        _cancel = false;
        // The combo is locked and stop enabled while the build runs; the finally block reverses
        // this.
        _from.Enabled = false;
        _stop.Enabled = true;
        _layout.UseWaitCursor = true;
        try
        {
            // 中止しても、そこまでの集計が返る。
            var (result, canceled) = _main.Services.ChokyoTrend.Build(
                ChokyoshiCode,
                FromDate,
                () => { Application.DoEvents(); return _cancel || IsDisposed; },
                (date, count) =>
                {
                    // Progress can arrive after the window closed during DoEvents, so the label is
                    // only touched while it exists.
                    if (!IsDisposed)
                    {
                        _status.Text = $"{RaceHistoryColumns.FormatDate(date)} のデータを読み込んでいます（{count:0} 件）";
                    }
                });
            // The window may have closed during the build; nothing is stored or drawn then.
            if (IsDisposed)
            {
                return;
            }

            _result = result;
            _patterns = result.Trend.Patterns.Append(result.Trend.Total).ToList();
            var trend = result.Trend;
            // A canceled build still returns the partial totals, and the status says so.
            _status.Text = $"{trend.RunCount:0} 走・調教 {trend.WorkCount:0} 本"
                           + (canceled ? "（中止しました。ここまでの集計です）" : "");

            // Each count includes the header row; the upcoming grid keeps at least one data row,
            // painted blank when there are no entries.
            _weekdayGrid.RowCount = Courses.Length + 1;
            _patternGrid.RowCount = _patterns.Count + 1;
            _groupGrid.RowCount = 3 + 1;
            _upcomingGrid.RowCount = Math.Max(1, result.Upcoming.Count) + 1;
            foreach (var grid in new[] { _weekdayGrid, _patternGrid, _groupGrid, _upcomingGrid })
            {
                grid.Invalidate();
            }
        }
        finally
        {
            // Runs even if Build throws, so a failed load never leaves the window locked.
            _loading = false;
            if (!IsDisposed)
            {
                _from.Enabled = true;
                _stop.Enabled = false;
                _layout.UseWaitCursor = false;
            }
        }
    }

    // ───── 中身を書く ─────

    private static void PaintHeader(OddsGrid grid, GridCellPaintArgs e, GridColumn[] columns)
        => grid.PaintCell(e, columns[e.Col].Caption, CellStyle.Aligned(columns[e.Col].HeaderAlign));

    /// <summary>コースごとに、曜日別の割合と全体の割合を書く。</summary>
    private void DrawWeekday(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            PaintHeader(_weekdayGrid, e, WeekdayColumns);
            return;
        }

        var style = GridColumns.CellStyleOf(WeekdayColumns, e.Col);
        // Row 1 is Hanro and row 2 is Wood, following the Courses array.
        var course = Courses[e.Row - 1];
        var trend = _result.Trend;
        // Column 0 names the course, the last column (計) gives the course's overall share, and
        // columns 1–7 pass weekday index e.Col-1, so the 月 column passes 0.
        var text = e.Col == 0 ? ChokyoPattern.CourseText(course)
            : e.Col == WeekdayColumns.Length - 1 ? RateText.OfRatio(trend.CourseShare(course), "")
            : RateText.OfRatio(trend.WeekdayShare(course, e.Col - 1), "");
        _weekdayGrid.PaintCell(e, text, style);
    }

    private void DrawPattern(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            PaintHeader(_patternGrid, e, PatternColumns);
            return;
        }

        var style = GridColumns.CellStyleOf(PatternColumns, e.Col);
        var index = e.Row - 1;
        // Rows beyond the pattern list paint blank; CellText may change the style through the ref
        // argument.
        var text = index < _patterns.Count ? RaceUmaSummaryTabs.CellText(_patterns[index], e.Col, ref style) : "";
        _patternGrid.PaintCell(e, text, style);
    }

    private void DrawGroup(GridCellPaintArgs e)
    {
        // A missing average paints blank; others show one decimal.
        static string Avg(double? v) => v is { } a ? PyMath.FormatFloat(a, 1) : "";

        if (e.Row == 0)
        {
            PaintHeader(_groupGrid, e, GroupColumns);
            return;
        }

        var style = GridColumns.CellStyleOf(GroupColumns, e.Col);
        var trend = _result.Trend;
        // Row 1 is good runs, row 2 bad runs, and row 3 all runs.
        var group = e.Row switch { 1 => trend.Good, 2 => trend.Bad, _ => trend.All };
        var text = e.Col switch
        {
            0 => group.Label,
            1 => group.Count.ToString(CultureInfo.InvariantCulture),
            2 => Avg(group.HanroAverage),
            3 => Avg(group.WoodAverage),
            4 => Avg(group.OikiriAverage),
            5 => Avg(group.StrongAverage),
            6 => Avg(group.Final4fHensachiAverage),
            7 => Avg(group.Final1fHensachiAverage),
            _ => Avg(group.DaysFromFinalAverage),
        };
        _groupGrid.PaintCell(e, text, style);
    }

    /// <summary>出走予定の表。最終4F偏差値に色を付け、普段と違うものは警告の色にする。</summary>
    private void DrawUpcoming(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            PaintHeader(_upcomingGrid, e, UpcomingColumns);
            return;
        }

        var style = GridColumns.CellStyleOf(UpcomingColumns, e.Col);
        var index = e.Row - 1;
        // This is the placeholder row shown when there are no upcoming entries.
        if (index >= _result.Upcoming.Count)
        {
            _upcomingGrid.PaintCell(e, "", style);
            return;
        }

        var entry = _result.Upcoming[index];
        var chokyo = entry.Chokyo;
        string text;
        switch (e.Col)
        {
            case 0:
                text = RaceHistoryColumns.FormatDate(entry.Race.RaceCode.RaceDate);
                break;
            case 1:
                text = entry.Race.RaceCode.Place.ToS();
                break;
            case 2:
                // A race number of zero or less paints as blank.
                text = entry.Race.RaceCode.RaceNumber > 0
                    ? entry.Race.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture)
                    : "";
                break;
            case 3:
                text = entry.Race.Race?.RaceName ?? "";
                break;
            case 4:
                text = entry.Race.UmaName;
                break;
            case 5:
                text = chokyo.Pattern;
                break;
            case 6:
                text = chokyo.OikiriCount.ToString(CultureInfo.InvariantCulture);
                break;
            case 7:
                text = chokyo.StrongCount.ToString(CultureInfo.InvariantCulture);
                break;
            case 8:
                text = ChokyoHensachi.ToS(chokyo.Final?.Haron4Hensachi);
                // The colour follows the final work's 4F deviation value; with no final work, null
                // is passed.
                CellColors.PaintChokyoHensachi(ref style, chokyo.Final?.Haron4Hensachi);
                break;
            default:
                text = entry.Difference;
                // Only differences that ChokyoTrend.IsDifferent flags get the warning colour.
                if (ChokyoTrend.IsDifferent(entry.Difference))
                {
                    CellColors.PaintWarning(ref style);
                }

                break;
        }

        _upcomingGrid.PaintCell(e, text, style);
    }

    /// <summary>行をダブルクリックするか Enter を押したら、その馬のレースを開く。</summary>
    private void OpenRace(int gridRow)
    {
        // Row 0 is the header, giving -1, and the blank placeholder row is past the entry count;
        // both are ignored.
        var index = gridRow - 1;
        if (index >= 0 && index < _result.Upcoming.Count)
        {
            _main.ShowEntries(_result.Upcoming[index].Race.RaceCode, null);
        }
    }

    // ───── 表の形 ─────

    private static readonly string[] WeekdayNames = { "月", "火", "水", "木", "金", "土", "日" };
    /// <summary>
    /// This order sets the weekday grid's rows and its height in OnLoad.
    /// </summary>
    private static readonly ChokyoCourse[] Courses = { ChokyoCourse.Hanro, ChokyoCourse.Wood };

    /// <summary>
    /// Nine columns: course, seven weekdays and total; DrawWeekday treats the last index as the
    /// total.
    /// </summary>
    private static readonly GridColumn[] WeekdayColumns = Enumerable.Concat(
        new[] { new GridColumn("コース", ColWidth.Full(3), HorizontalAlignment.Left) { LeftHeader = true } },
        WeekdayNames.Select(n => new GridColumn(n, 6, HorizontalAlignment.Right)))
        .Append(new GridColumn("計", 6, HorizontalAlignment.Right)).ToArray();

    private static readonly GridColumn[] PatternColumns = RaceUmaSummaryTabs.ColumnsOf("1週前 → 最終", ColWidth.Full(10));

    /// <summary>
    /// Column order matches the cases in DrawGroup's switch.
    /// </summary>
    private static readonly GridColumn[] GroupColumns =
    {
        new("区分", ColWidth.Full(4), HorizontalAlignment.Left) { LeftHeader = true },
        new("出走", 6, HorizontalAlignment.Right) { Grow = true },
        new("坂路本数", 6, HorizontalAlignment.Right),
        new("ウッド本数", 6, HorizontalAlignment.Right),
        new("追い切り", 6, HorizontalAlignment.Right),
        new("強い追い切り", 7, HorizontalAlignment.Right),
        new("最終4F偏差値", 7, HorizontalAlignment.Right),
        new("最終1F偏差値", 7, HorizontalAlignment.Right),
        new("最終から日数", 7, HorizontalAlignment.Right),
    };

    /// <summary>
    /// Column order matches the cases in DrawUpcoming's switch, with the last column falling to the
    /// default case.
    /// </summary>
    private static readonly GridColumn[] UpcomingColumns =
    {
        new("日付", 10, HorizontalAlignment.Center),
        new("場", ColWidth.Full(2), HorizontalAlignment.Center),
        new("R", 2, HorizontalAlignment.Center),
        new("レース名", ColWidth.Full(10), HorizontalAlignment.Left),
        new("馬名", ColWidth.Full(9), HorizontalAlignment.Left) { LeftHeader = true },
        new("1週前 → 最終", ColWidth.Full(10), HorizontalAlignment.Left) { LeftHeader = true },
        new("追い切り", 6, HorizontalAlignment.Right),
        new("強い追い切り", 7, HorizontalAlignment.Right),
        new("最終4F偏差値", 7, HorizontalAlignment.Right),
        new("普段との違い", ColWidth.Full(24), HorizontalAlignment.Left) { LeftHeader = true },
    };
}
