/*
 * Shows, for one chosen metric and date range, three owner-drawn tables with charts. The first tab
 * gives percentiles of the metric for 1st, 2nd and 3rd place, by race class and track. The second
 * gives results by the metric's rank within the race, and the third gives results by a chosen
 * condition for one rank range. Run asks the main form's services for every table on the UI
 * thread, pumping messages through the progress callbacks and polling a cancel flag. It then
 * stores the results in fields that the DrawCell handlers read. For RI, the two mirrored rank-base
 * boxes pick which of several rank tables feeds the second and third tabs, and changing them
 * rebuilds both.
 */
using System.Globalization;
using System.Windows.Forms;
using HA = System.Windows.Forms.HorizontalAlignment;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using ScottPlot.WinForms;
using static System.Windows.Forms.SystemInformation;

namespace JvMlKeiba.App;

/// <summary>分位点の分析画面（1 着・2 着・3 着が来る指数の分位点を、条件ごとに並べます）。</summary>
public sealed class FormPercentileAnalysis : Form
{
    // 1 開催区分あたりの列数（P20・P50・P80 × 3 着 + N）
    private const int KaisaiCols = 10;

    // 列の配置の別名（縦に並べたときに読みやすいよう短くしています）
    private const HA AlignLeft = HA.Left, AlignCenter = HA.Center, AlignRight = HA.Right;

    // メイン画面（集計はそのサービスを呼び出す）
    private readonly FormMain _main;

    /// <summary>
    /// Row 0 holds the merged venue-group titles and row 1 the column headers, so data rows start
    /// at grid row 2 and map to Rows[row - 2].
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 2, FixedCols = 2, FixedColsAsHeader = false };
    private readonly DateTimePicker _from = NewDate();
    private readonly DateTimePicker _to = NewDate();
    private readonly ToolStripButton _run;
    private readonly ToolStripButton _stop;
    private readonly ToolStripLabel _status = ToolBars.Status();
    /// <summary>
    /// Stays null until a build finishes, and Grid_DrawCell leaves every data cell blank while it
    /// is null.
    /// </summary>
    private PercentileAnalysisTable _table;
    /// <summary>
    /// Guards against re-entry, because Application.DoEvents in the progress callbacks can deliver
    /// another Enter key or button click in the middle of Run.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set by the stop button or by closing the form, and read through the cancelled delegate
    /// handed to each service build.
    /// </summary>
    private bool _cancel;

    // 「順位別」「条件別」の集計結果（算出のもとを選び直したら作り直す）
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly OddsGrid _rankGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    /// <summary>
    /// One box per entry of IndexRankTable.ConditionNames, so index i here is the index passed to
    /// ValuesOf(i) and the slot in the filter list given to Rows.
    /// </summary>
    private readonly ToolStripComboBox[] _rankFilters = IndexRankTable.ConditionNames.Select(n => new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = $"{n}で絞る" }).ToArray();
    /// <summary>
    /// One box for the rank tab (index 0) and one for the condition tab (index 1), kept on the same
    /// selection by RankBaseChanged. They go on a toolbar only when RankBaseLabel is not null.
    /// </summary>
    private readonly ToolStripComboBox[] _rankBases = new[] { new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "順位を算出する指数（レース前に判明するもの）" }, new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "順位を算出する指数（レース前に判明するもの）" } };
    /// <summary>
    /// Stays null until a rank build succeeds. Pagerank and Rating give a one-element list, while
    /// RI gives one table per rank-base choice, picked by CurrentRankTable.
    /// </summary>
    private IReadOnlyList<IndexRankTable> _rankTables;
    /// <summary>
    /// True while one base box is being set to match the other, so the SelectedIndexChanged that
    /// this raises returns at once.
    /// </summary>
    private bool _syncingBases;
    private List<IndexRankRow> _rankRows = new();
    private IndexRankRow _rankTotal;
    /// <summary>
    /// True while FillRankFilters refills the boxes, so each Clear and reselect does not rebuild
    /// the rank rows partway through.
    /// </summary>
    private bool _fillingFilters;
    private readonly OddsGrid _conditionGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly ToolStripComboBox _conditionKey = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "行にする切り口" };
    private readonly ToolStripComboBox _topRank = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "集計する順位" };
    private List<IndexRankRow> _conditionRows = new();
    private IndexRankRow _conditionTotal;
    private readonly ScottPlot.WinForms.FormsPlot _rankPlot = new() { Dock = DockStyle.Fill };
    private readonly ScottPlot.WinForms.FormsPlot _conditionPlot = new() { Dock = DockStyle.Fill };

    /// <summary>算出のもとになる指標（順位別・条件別の候補もここから引きます）。</summary>
    public PercentileMetric Metric { get; }

    public FormPercentileAnalysis(FormMain main, PercentileMetric metric)
    {
        _main = main;
        Metric = metric;
        Text = PercentileMetricText.Title(metric);
        var source = PercentileMetricText.Source(metric);
        // When the metric has a track difference, a "差" row follows the track types for each
        // class, e.g. turf, dirt, 差.
        var tracks = PercentileMetricText.HasTrackDiff(metric)
            ? PercentileAnalysisTable.TrackTypes.Append("差").ToArray()
            : PercentileAnalysisTable.TrackTypes;
        // Class-major order: every track row of the first display-order class comes before the
        // next class.
        Rows = RaceClass.DisplayOrder.SelectMany(c => tracks.Select(t => (c, t))).ToList();
        AppIcon.Apply(this);
        // 期間の初期値：直近 1 年
        _from.Value = DateTime.Today.AddDays(-365);
        _to.Value = DateTime.Today;

        // 上段＝開催区分の見出し（列をまたいで 1 つに結ぶ）
        GridColumns.Apply(_grid, Columns);
        // Span 1 for the two fixed columns and KaisaiCols for the first column of each venue
        // block; the zeros left elsewhere mark covered cells. With three titles, blocks start at
        // columns 2, 12 and 22.
        var spans = new int[Columns.Length];
        spans[0] = spans[1] = 1;
        for (var k = 0; k < KaisaiTitles.Length; k++)
            spans[2 + k * KaisaiCols] = KaisaiCols;
        _grid.SetHeaderSpans(spans, 0);
        // Only the two header rows until Run sets the data row count.
        _grid.RowCount = 2 + 0;
        _grid.DrawCell += Grid_DrawCell;

        var bar = ToolBars.Create(this);
        var toolIcon = ToolBars.IconSize(bar);
        _run = ToolBars.Button("集計", ToolIcons.Run(toolIcon), "この期間で集計します（Enter）", Run);
        // Only raises the flag; the running build notices it at its next cancelled check.
        _stop = ToolBars.Button("中止", ToolIcons.Stop(toolIcon), "集計を中止します", () => _cancel = true);
        _stop.Enabled = false;
        bar.Items.AddRange(new ToolStripItem[]
        {
            ToolBars.Label("期間"), ToolBars.Host(_from), ToolBars.Label("〜"), ToolBars.Host(_to),
            new ToolStripSeparator(), _run, _stop, _status,
        });
        // 条件行を先頭に付けて保存する（どの期間・指標の集計かが残る）
        bar.Items.Add(ToolBars.ExportMenu(bar, "表をファイルに保存します（先頭に条件）",
            ("Excel（全タブ）", true, () => Export(true)), ("CSV（このタブ）", false, () => Export(false))));

        var hint = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(6, 4, 6, 4),
            UseMnemonic = false,
            Text = $"1着・2着・3着: そのレースに対して保存されている{source}を使用。" +
                "P20/P50/P80＝分位点（線形補間 PERCENTILE.INC 相当）。N＝対象レース数。" +
                "表開催＝新潟・東京・中山・中京・京都・阪神、裏開催＝札幌・函館・福島・小倉。" +
                (PercentileMetricText.HasTrackDiff(metric) ? "「差」の行＝各分位点の 芝 − ダート の" + PercentileMetricText.ShortName(metric) + "の差（0 に近いほど芝ダが揃っている）。" : ""),
        };
        // The docked-Fill grid is added before the bottom hint, so the hint is docked first and
        // the grid takes the space left over; the same order is used for the tabs and toolbar
        // below.
        var quantileTab = new TabPage("分位点");
        quantileTab.Controls.Add(_grid);
        quantileTab.Controls.Add(hint);
        _tabs.TabPages.Add(quantileTab);

        foreach (var box in _rankBases)
        {
            // A null name list leaves both boxes empty with SelectedIndex -1, which
            // CurrentRankTable turns into index 0.
            foreach (var name in PercentileMetricText.RankBaseNames(metric) ?? [])
                box.Items.Add(name);
            if (box.Items.Count > 0)
                box.SelectedIndex = 0;
            box.ComboBox.Width = LogicalToDeviceUnits(110);
            box.SelectedIndexChanged += (_, _) => RankBaseChanged(box);
        }
        // RI pages name the rank base in their notes; other metrics use the metric's short name.
        var what = RankBaseLabel ?? PercentileMetricText.ShortName(metric);
        _tabs.TabPages.Add(BuildRankPage(what));
        _tabs.TabPages.Add(BuildConditionPage(what));
        Controls.Add(_tabs);
        Controls.Add(bar);
        // KeyPreview lets Enter start a run even while a date picker has focus, and
        // SuppressKeyPress keeps the key from reaching that control.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            Run();
            e.Handled = e.SuppressKeyPress = true;
        };
    }

    /// <summary>いまタブに出ている表をファイルに保存します（Excel なら 3 枚とも、そのブックに）。</summary>
    private void Export(bool excel)
    {
        // Sheet order matches tab order, so SelectedIndex picks the current grid for CSV.
        var all = new (string Sheet, OddsGrid Grid)[] { ("分位点", _grid), ("順位別", _rankGrid), ("条件別", _conditionGrid) };
        // 条件行（開催期間・指標）は全シートに付ける。順位別なら算出のもとと絞り込んだ値、条件別なら行にした切り口と集計する順位。
        var period = $"{_from.Value:yyyy/MM/dd}〜{_to.Value:yyyy/MM/dd}";
        // Math.Max maps a SelectedIndex of -1 to the first tab.
        var current = all[Math.Max(0, _tabs.SelectedIndex)];
        // Non-empty rank-base names come first, then each condition name with its selected value,
        // e.g. "条件名 すべて", all joined with "・".
        var rank = "順位別: " + string.Join("・", _rankBases.Select(b => b.SelectedItem?.ToString() ?? "").Where(t => t != "")
            .Concat(IndexRankTable.ConditionNames.Zip(_rankFilters, (n, b) => $"{n} {b.SelectedItem}")));
        var condition = $"条件別: {_conditionKey.SelectedItem}・{_topRank.SelectedItem}";
        // Every sheet gets the same condition lines. The file name adds the sheet name only for
        // CSV, since Excel writes all three sheets to one book.
        GridExport.Save(this, _main, excel, Text, new[] { Text, period, rank, condition },
            $"{Text}_{_from.Value:yyyyMMdd}-{_to.Value:yyyyMMdd}" + (excel ? "" : "_" + current.Sheet),
            excel ? all : new[] { current });
    }

    /// <summary>
    /// Width is the quantile grid's column width plus a scroll bar, the window frame (Width minus
    /// client width) and 4 pixels. Height is RowHeight times (data rows + 3) plus 140.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // 列幅から窓幅・高さを求めて置きます。
        _main.FitChild(this, _grid.GetGridWidth()
                             + VerticalScrollBarWidth
                             + (Width - ClientSize.Width)
                             + 4,
            _grid.RowHeight * (Rows.Count + 3) + 140, true);
    }

    /// <summary>
    /// Flags cancellation so a build still pumping messages stops at its next check; cancelled also
    /// checks IsDisposed.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _cancel = true;
        base.OnFormClosing(e);
    }

    // ─── 「順位別」「条件別」の準備と描画 ───

    /// <summary>図の題に使う指標の名前（算出のもとを選べるなら、それも添える）。</summary>
    private string RankWhat => RankBaseLabel is not null && _rankBases[0].SelectedItem is string o
        ? PercentileMetricText.ShortName(Metric) + "（" + o + "）"
        : PercentileMetricText.ShortName(Metric);

    /// <summary>算出のもとの選び方の見出し（RI の順位にだけある。もとのどちらから算出したかが表から分かるように）。</summary>
    private string RankBaseLabel => Metric == PercentileMetric.Ri ? "順位の RI" : null;

    /// <summary>算出のもと（上段の 1 つ目）を置く。</summary>
    private void AddRankBase(ToolStrip bar, int i)
    {
        // Only RI has a rank-base choice, so other metrics get no label, box or separator.
        if (RankBaseLabel is null)
            return;
        bar.Items.Add(ToolBars.Label(RankBaseLabel));
        bar.Items.Add(_rankBases[i]);
        bar.Items.Add(new ToolStripSeparator());
    }

    /// <summary>
    /// Only the box the user changed gets past the guard; copying its index to the other box fires
    /// that box's handler, which returns early. Filters are refilled first because the chosen table
    /// may hold different condition values.
    /// </summary>
    private void RankBaseChanged(ToolStripComboBox changed)
    {
        if (_syncingBases)
            return;
        _syncingBases = true;
        try
        {
            // 2 枚のタブのどちらで選んでも同じになるよう、値を揃える
            foreach (var box in _rankBases.Where(b => b != changed))
                box.SelectedIndex = changed.SelectedIndex;
        }
        finally
        {
            _syncingBases = false;
        }
        if (_rankTables is null)
            return;
        FillRankFilters();
        ShowRankRows();
        ShowConditionRows();
    }

    /// <summary>条件別タブの行：どの区分ごとかと、集計する順位。</summary>
    private void ShowConditionRows()
    {
        // Nothing to show before a successful rank build.
        if (CurrentRankTable is null)
            return;
        // From and To form an inclusive rank range, e.g. ("1〜2位", 1, 2) counts horses ranked 1 or
        // 2.
        var (_, from, to) = TopRanks[_topRank.SelectedIndex];
        (_conditionRows, _conditionTotal) = CurrentRankTable.RowsByCondition(_conditionKey.SelectedIndex, from, to);
        // Adds one header row and one total row to the data rows.
        _conditionGrid.RowCount = _conditionRows.Count + 2;
        _conditionGrid.Invalidate();
        DrawRankPlot(_conditionPlot, _conditionRows, $"{RankWhat}が{TopRanks[_topRank.SelectedIndex].Label}の馬の成績（{_conditionKey.SelectedItem}ごと）", (string)_conditionKey.SelectedItem);
    }

    /// <summary>
    /// Uses the first box's index; -1 (no base names) becomes 0, the single table for Pagerank and
    /// Rating.
    /// </summary>
    private IndexRankTable CurrentRankTable => _rankTables?[Math.Max(_rankBases[0].SelectedIndex, 0)];

    /// <summary>値の絞り込みを、いま集計したものから作り直す（選んでいた値が残っていれば、それを選び直す）。</summary>
    private void FillRankFilters()
    {
        _fillingFilters = true;
        try
        {
            for (var i = 0; i < _rankFilters.Length; i++)
            {
                var cb = _rankFilters[i];
                // Index 0 is "すべて", which means no filter, so only a real value is remembered.
                var before = cb.SelectedIndex > 0 ? (string)cb.SelectedItem : null;
                cb.Items.Clear();
                cb.Items.Add("すべて");
                foreach (var v in CurrentRankTable.ValuesOf(i))
                    cb.Items.Add(v);
                // A remembered value is kept only if the new table still has it; otherwise IndexOf
                // gives -1 and the box falls back to "すべて". For example, a value missing after the
                // base changes resets to 0.
                var idx = before is null ? -1 : cb.Items.IndexOf(before);
                cb.SelectedIndex = idx > 0 ? idx : 0;
            }
        }
        finally
        {
            _fillingFilters = false;
        }
    }

    /// <summary>順位別タブの行（絞り込みを変えたら作り直す）。</summary>
    private void ShowRankRows()
    {
        if (CurrentRankTable is null)
            return;
        // One entry per condition, null where "すべて" is selected; NoValueLabel names the bucket for
        // horses without a rank.
        var filter = _rankFilters.Select(b => b.SelectedIndex > 0 ? (string)b.SelectedItem : null).ToList();
        (_rankRows, _rankTotal) = CurrentRankTable.Rows(filter, PercentileMetricText.NoValueLabel(Metric));
        _rankGrid.RowCount = _rankRows.Count + 2;
        _rankGrid.Invalidate();
        // With every filter on "すべて", the plot title shows "すべて".
        var joined = string.Join("・", filter.Where(f => f is not null));
        var which = joined.Length > 0 ? joined : "すべて";
        DrawRankPlot(_rankPlot, _rankRows, RankWhat + "の順位ごとの成績（" + which + "）", "順位");
    }

    /// <summary>順位別・条件別で共通の描画：最上段が見出し、2 段目が合計（太字）、その下が各行。</summary>
    private static void PaintRankCell(OddsGrid grid, GridColumn[] columns, GridCellPaintArgs e,
        List<IndexRankRow> rows, IndexRankRow total)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(grid, e, columns);
            return;
        }
        var style = GridColumns.CellStyleOf(columns, e.Col);
        // Grid row 1 is the total and rows from 2 on index rows; rows past the list paint blank.
        var row = e.Row == 1 ? total : (e.Row - 2 < rows.Count ? rows[e.Row - 2] : null);
        var text = "";
        // A row with no runners shows only its label in column 0.
        if (row is not null && (row.Total > 0 || e.Col == 0))
        {
            // Column 10, the last, falls to the default arm and shows the place return.
            text = e.Col switch
            {
                0 => row.Label,
                1 => Count(row.Total),
                2 => Count(row.Chaku1),
                3 => Count(row.Chaku2),
                4 => Count(row.Chaku3),
                5 => Count(row.Chakugai),
                6 => Percent(row.WinRatio),
                7 => Percent(row.RentaiRatio),
                8 => Percent(row.FukushoRatio),
                9 => CellText(row.TanshoReturn, ref style),
                _ => CellText(row.FukushoReturn, ref style),
            };
            // 連対率の列は、その率から決まる順位の色で塗る（Rank.OfRentaiRatio）。
            if (e.Col == 7 && row.RentaiRatio is { } rate)
                CellColors.PaintRank(ref style, Rank.OfRentaiRatio(rate));
        }
        // Bold is set even when the total row is empty, so the style stays the same.
        if (e.Row == 1)
            style.Bold = true;
        grid.PaintCell(e, text, style);
    }

    private static string Count(int n) => n.ToString("0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Formats a ratio as a rate and gives an empty string for null.
    /// </summary>
    private static string Percent(double? v) => RateText.OfRatio(v, "");
    // 回収率の文字（率に応じた色もセルに付ける）
    internal static string CellText(double? v, ref CellStyle s)
    {
        CellColors.PaintReturn(ref s, v);
        return RateText.OfPercent(v, "");
    }

    private static void DrawRankPlot(ScottPlot.WinForms.FormsPlot control, IReadOnlyList<IndexRankRow> rows, string title, string xLabel)
    {
        var plot = control.Plot;
        // Cleared every time, so an empty row list leaves a blank chart after Refresh.
        plot.Clear();
        // Zero-runner rows are dropped, and the remaining rows sit at x = 0, 1, 2 … in order.
        var shown = rows.Where(r => r.Total > 0).ToList();
        if (shown.Count > 0)
        {
            var xs = Enumerable.Range(0, shown.Count).Select(i => (double)i).ToArray();
            ScottPlot.Plottables.Scatter Add(string name, Func<IndexRankRow, double?> value, bool right)
            {
                // Ratios are scaled by 100 onto the left percent axis, while returns are already
                // percents and go on the right axis dashed. A null value becomes NaN.
                var s = plot.Add.Scatter(xs, shown.Select(r => (value(r) ?? double.NaN) * (right ? 1 : 100)).ToArray());
                s.LegendText = name;
                s.MarkerSize = 5;
                s.LineWidth = 2;
                if (right)
                {
                    s.LinePattern = ScottPlot.LinePattern.Dashed;
                    s.Axes.YAxis = plot.Axes.Right;
                }
                return s;
            }
            Add("勝率", r => r.WinRatio, false);
            Add("連対率", r => r.RentaiRatio, false);
            Add("複勝率", r => r.FukushoRatio, false);
            Add("単回収", r => r.TanshoReturn, true);
            Add("複回収", r => r.FukushoReturn, true);
            // On the right axis, 100 marks returns equal to the amount staked.
            var line = plot.Add.HorizontalLine(100); // 右目盛の 100
            line.Axes.YAxis = plot.Axes.Right;
            line.Color = ChartStyle.Ideal;
            line.LinePattern = ScottPlot.LinePattern.Dotted;
            plot.Axes.Bottom.SetTicks(xs, shown.Select(r => r.Label).ToArray());
            // Labels tilt 45 degrees when there are more than 12 points or any label is over 4
            // characters.
            var slanted = shown.Count > 12 || shown.Any(r => r.Label.Length > 4);
            plot.Axes.Bottom.TickLabelStyle.Rotation = slanted ? 45 : 0;
            plot.Axes.Bottom.TickLabelStyle.Alignment = slanted ? ScottPlot.Alignment.MiddleLeft : ScottPlot.Alignment.UpperCenter;
            // 右軸の目盛と題の文字の大きさ
            plot.Axes.Right.TickLabelStyle.FontSize = 13;
            plot.Axes.Right.Label.FontSize = 14;
            plot.Title(title);
            plot.XLabel(xLabel);
            plot.YLabel("勝率・連対率・複勝率（%）");
            plot.Axes.Right.Label.Text = "単回収・複回収（%。点線）";
            plot.ShowLegend(ScottPlot.Alignment.UpperRight);
            // AutoScale runs first and then the explicit limits override it. X runs from -0.5 to
            // count - 0.5 so each point sits in the middle of its slot.
            plot.Axes.AutoScale();
            plot.Axes.SetLimitsX(-0.5, shown.Count - 0.5);
            // Only the place ratio sets the left top, floored at 10%. For example, a top ratio of
            // 0.35 gives 38.5, while 0.05 gives 10.
            plot.Axes.SetLimitsY(0, Math.Max(10, shown.Max(r => r.FukushoRatio.GetValueOrDefault()) * 100 * 1.1), plot.Axes.Left);
            // The right axis shows at least 150%, or 1.1 times the largest return, e.g. 180 gives
            // 198.
            plot.Axes.SetLimitsY(0, Math.Max(150, shown.Max(r => Math.Max(r.TanshoReturn.GetValueOrDefault(), r.FukushoReturn.GetValueOrDefault())) * 1.1), plot.Axes.Right);
        }
        control.Refresh();
    }

    private TabPage BuildRankPage(string what)
    {
        var page = new TabPage("順位別");
        var bar = ToolBars.Create(this);
        AddRankBase(bar, 0);
        // The placeholders are {0} the metric word, {1} the rank cap, {2} the rating-only text,
        // {3} the RI-only text and {4} the common scope text.
        const string note = "順位: そのレースで{0}のある馬の中で、{0}の大きい順（同じ値は同じ順位）。{1}位より下はまとめる。{2}{3}{4}単回収・複回収＝100円ずつ買ったときの払戻金の合計 ÷ 買った額（％）。";
        var hint = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(6, 4, 6, 4),
            UseMnemonic = false,
            Text = string.Format(note, what, 17,
                what == "レーティング" ? "中央の初出走の馬はレーティングが無い（初期値で全頭同じ）ので、順位を算出せず「なし（初出走）」として集計する。" : "",
                Metric == PercentileMetric.Ri
                    ? "順位の RI はレース前に判明するもの（レース前の力・補正RI・FI と LI の力と補正か、その日より前の RI のある出走。中央の平地のみ。足りなければある分で）。RI の出走の無い馬は「なし（RI の出走なし）」。"
                    : "",
                "中央の平地の成績の確定したレースのみ（障害は対象外）。取消・除外は対象外とし、中止は着外。"),
        };
        for (var i = 0; i < _rankFilters.Length; i++)
        {
            _rankFilters[i].ComboBox.Width = LogicalToDeviceUnits(i == 0 ? 150 : 90);
            // Handlers are attached while the boxes are still empty; later refills are skipped
            // through _fillingFilters.
            _rankFilters[i].SelectedIndexChanged += (_, _) => { if (!_fillingFilters) ShowRankRows(); };
            bar.Items.Add(ToolBars.Label(IndexRankTable.ConditionNames[i]));
            bar.Items.Add(_rankFilters[i]);
        }

        GridColumns.Apply(_rankGrid, RankColumns);
        _rankGrid.DrawCell += e => PaintRankCell(_rankGrid, RankColumns, e, _rankRows, _rankTotal);
        _rankGrid.RowCount = 2 + 0;
        AddGridAndPlot(page, _rankGrid, _rankPlot);
        page.Controls.Add(hint);
        page.Controls.Add(bar);
        return page;
    }

    private TabPage BuildConditionPage(string what)
    {
        var page = new TabPage("条件別");
        var bar = ToolBars.Create(this);
        AddRankBase(bar, 1);
        foreach (var name in IndexRankTable.ConditionNames)
            _conditionKey.Items.Add(name);
        foreach (var (label, _, _) in TopRanks)
            _topRank.Items.Add(label);
        // Set before the handlers below are attached, so no rebuild runs while the form is being
        // built.
        _conditionKey.SelectedIndex = 0;
        _topRank.SelectedIndex = 0;
        _conditionKey.ComboBox.Width = LogicalToDeviceUnits(90);
        _topRank.ComboBox.Width = LogicalToDeviceUnits(90);
        _conditionKey.SelectedIndexChanged += (_, _) => ShowConditionRows();
        _topRank.SelectedIndexChanged += (_, _) => ShowConditionRows();
        bar.Items.AddRange(new ToolStripItem[] { ToolBars.Label("切り口"), _conditionKey, ToolBars.Label("順位"), _topRank });

        GridColumns.Apply(_conditionGrid, ConditionColumns);
        _conditionGrid.DrawCell += e => PaintRankCell(_conditionGrid, ConditionColumns, e, _conditionRows, _conditionTotal);
        _conditionGrid.RowCount = 2 + 0;
        const string note = "区分ごとに、そのレースで{0}の順位が選択した順位の馬の成績（2位のみなら2位の馬、1〜2位なら1位と2位の馬を両方数える。同じ値は同じ順位）。順位の無い馬（{1}）は対象外。集計方法は「順位別」と同じ。";
        var hint = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(6, 4, 6, 4),
            UseMnemonic = false,
            Text = string.Format(note, what, what == "レーティング" ? "初出走" : "指標なし"),
        };
        AddGridAndPlot(page, _conditionGrid, _conditionPlot);
        page.Controls.Add(hint);
        page.Controls.Add(bar);
        return page;
    }

    private void AddGridAndPlot(TabPage page, OddsGrid grid, FormsPlot plot)
    {
        // The grid is docked left at its full column width plus a scroll bar. The Fill plot added
        // before it takes the rest of the tab.
        grid.Dock = DockStyle.Left;
        grid.Width = grid.GetGridWidth() + VerticalScrollBarWidth + 4;
        ChartStyle.Apply(plot.Plot);
        ChartStyle.LocalizeMenu(plot);
        page.Controls.Add(plot);
        page.Controls.Add(grid);
    }

    // ─── 表示 ───

    private static readonly string[] KaisaiTitles =
    [
        "合計（全競馬場）",
        "表開催（新潟・東京・中山・中京・京都・阪神）",
        "裏開催（札幌・函館・福島・小倉）",
    ];

    // 分位点の一覧の列（途中で並びを変えないので配列で持つ）
    private static readonly GridColumn[] Columns = BuildColumns();

    // 順位別の一覧の列（1 列目が行の見出し）
    private static readonly GridColumn[] RankColumns =
    [
        new("順位", ColWidth.Full(7), AlignCenter),
        new("出走", 6, AlignRight) { Grow = true },
        new("1着", 4, AlignRight) { Grow = true },
        new("2着", 4, AlignRight) { Grow = true },
        new("3着", 4, AlignRight) { Grow = true },
        new("着外", 6, AlignRight) { Grow = true },
        new("勝率", 6, AlignRight),
        new("連対率", 6, AlignRight),
        new("複勝率", 6, AlignRight),
        new("単回収", 6, AlignRight),
        new("複回収", 6, AlignRight),
    ];

    // 条件別の一覧の列（先頭に区分の見出しを足す）
    private static readonly GridColumn[] ConditionColumns = new GridColumn[] { new("区分", ColWidth.Text("3歳以上オープン"), AlignLeft) }.Concat(RankColumns.Skip(1)).ToArray();

    // 条件別で選ぶ順位（表示名・何位から・何位まで）
    private static readonly (string Label, int From, int To)[] TopRanks =
    [
        ("1位のみ", 1, 1), ("2位のみ", 2, 2), ("3位のみ", 3, 3), ("1〜2位", 1, 2), ("1〜3位", 1, 3),
    ];

    private static DateTimePicker NewDate() => DatePickers.Create(false, true);

    // 1 列目は条件（≪3歳以上および4歳以上オープン≫まで見えるように広めに）、2 列目はトラック。
    private static GridColumn[] BuildColumns()
    {
        // With three blocks of KaisaiCols each, there are 2 + 3 × 10 = 32 columns.
        var list = new List<GridColumn>
        {
            new("条件", ColWidth.Text("3歳以上および4歳以上オープン"), AlignLeft),
            new("トラック", ColWidth.Full(3), AlignCenter),
        };
        for (var i = 0; i < KaisaiTitles.Length; i++)
        {
            for (var chaku = 1; chaku <= 3; chaku++)
            {
                // 着の付いた見出しの列は一字ぶん広く
                list.Add(new GridColumn($"{chaku}着P20", 6, AlignCenter));
                list.Add(new GridColumn("P50", 5, AlignCenter));
                list.Add(new GridColumn("P80", 5, AlignCenter));
                // N follows the third place's P80, at offset 9 in each block.
                if (chaku == 3)
                    list.Add(new GridColumn("N", 4, AlignCenter));
            }
        }
        return list.ToArray();
    }

    private void Run()
    {
        if (_running)
            return;
        var from = Date8.ToDate8(_from.Value);
        var to = Date8.ToDate8(_to.Value);
        // When the start is after the end, a status message is shown and nothing is built.
        if (string.CompareOrdinal(from, to) > 0)
        {
            _status.Text = "期間の開始が終わりより後です";
            return;
        }
        _running = true;
        _cancel = false;
        _run.Enabled = false;
        _stop.Enabled = true;
        UseWaitCursor = true;
        try
        {
            Action<string> progress = d =>
            {
                _status.Text = "集計しています… " + RaceHistoryColumns.FormatDate(d);
                // DoEvents keeps the window repainting and lets the stop button run while the
                // build holds the UI thread.
                Application.DoEvents();
            };
            Func<bool> cancelled = () => _cancel || IsDisposed;
            // 画面は表を集計せず、サービスを呼び出す
            var svc = _main.Services.PercentileAnalysis;
            var table = Metric switch
            {
                PercentileMetric.Rating => svc.BuildRatingTable(from, to, progress, cancelled),
                PercentileMetric.Ri => svc.BuildRiTable(from, to, progress, cancelled),
                _ => svc.BuildPagerankTable(from, to, progress, cancelled),
            };
            // The form can be closed during DoEvents, so nothing is touched once it is disposed.
            if (IsDisposed)
                return;
            // A null table means the build was cancelled, and the earlier results stay shown.
            if (table is null)
            {
                _status.Text = "中止しました";
                return;
            }
            _table = table;
            // 順位別・条件別の集計も、同じ期間で作り直す
            Action<string> rankProgress = d =>
            {
                _status.Text = "順位別を集計しています… " + RaceHistoryColumns.FormatDate(d);
                Application.DoEvents();
            };
            IReadOnlyList<IndexRankTable> ranks = Metric switch
            {
                PercentileMetric.Pagerank => Single(svc.BuildPagerankRankTable(from, to, rankProgress, cancelled)),
                PercentileMetric.Rating => Single(svc.BuildRatingRankTable(from, to, rankProgress, cancelled)),
                _ => svc.BuildRiRankTables(from, to, rankProgress, cancelled),
            };
            if (IsDisposed)
                return;
            // If the rank build returns null, the rank and condition tabs keep their earlier
            // contents while the quantile tab updates.
            if (ranks is not null)
            {
                _rankTables = ranks;
                FillRankFilters();
                ShowRankRows();
                ShowConditionRows();
            }
            _status.Text = table.IsEmpty
                ? "該当するデータがありません（" + PercentileMetricText.ShortName(Metric) + "を計算したレースのみ集計します）"
                : "";
            // Runs after the rank build, so the quantile rows appear together with the status
            // text.
            _grid.RowCount = 2 + Rows.Count;
            _grid.Invalidate();
        }
        finally
        {
            _running = false;
            // The flags are reset even on an exception, but controls are left alone once the form
            // is disposed.
            if (!IsDisposed)
            {
                _run.Enabled = true;
                _stop.Enabled = false;
                UseWaitCursor = false;
            }
        }

        // Wraps a single table in a list, and keeps null so a cancelled build still reads as null.
        IReadOnlyList<IndexRankTable> Single(IndexRankTable t) => t is null ? null : new[] { t };
    }

    /// <summary>
    /// Assigned in the constructor; entry r is drawn on grid row r + 2.
    /// </summary>
    private readonly List<(string Class, string Track)> Rows;

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            // Each cell of row 0 gets its block title, and the spans merge them. For example,
            // column 15 gives (15 - 2) / 10 = 1, the 表開催 title.
            var title = e.Col switch { 0 => "条件", 1 => "トラック", _ => KaisaiTitles[(e.Col - 2) / KaisaiCols] };
            _grid.PaintCell(e, title, CellStyle.Aligned(AlignCenter));
            return;
        }
        if (e.Row == 1)
        {
            GridColumns.PaintHeader(_grid, e, Columns);
            return;
        }
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        var r = e.Row - 2;
        if (_table is null || r >= Rows.Count)
        {
            _grid.PaintCell(e, "", style);
            return;
        }
        var (raceClass, track) = Rows[r];
        string text;
        if (e.Col == 0)
            text = raceClass;
        else if (e.Col == 1)
        {
            // 芝・ダートはトラックの色で塗り、差の行は太字にする。
            if (track == "差")
                style.Bold = true;
            else
                CellColors.PaintTrack(ref style, new Track(track == "芝" ? "10" : "23"));
            text = track;
        }
        else
        {
            var cell = _table[track, raceClass];
            // Example: column 17 gives block (17 - 2) / 10 = 1 (Omote) and offset 5. That is place
            // 5 / 3 + 1 = 2, and 5 % 3 = 2 selects P80.
            var kaisaiIndex = (e.Col - 2) / KaisaiCols;
            var col = (e.Col - 2) % KaisaiCols;
            var kaisai = kaisaiIndex == 0 ? cell.Overall : kaisaiIndex == 1 ? cell.Omote : cell.Ura;
            // Offset 9 is the race count. A missing count or percentile shows empty, and values
            // are formatted to the table's Digits.
            text = col == 9
                ? (kaisai.RaceCount is { } n ? n.ToString(CultureInfo.InvariantCulture) : "")
                : (kaisai.Of(col / 3 + 1) switch
                {
                    var p when col % 3 == 0 => p.P20,
                    var p when col % 3 == 1 => p.P50,
                    var p => p.P80,
                } is { } v ? PyMath.Format(v, _table.Digits) : "");
        }
        // The background is applied last, so it covers every column of the 差 row, including its
        // bold track cell.
        if (track == "差") // 差の行（芝−ダート）は地の色を変えて目立たせる
            CellColors.PaintDiffRow(ref style);
        _grid.PaintCell(e, text, style);
    }
}
