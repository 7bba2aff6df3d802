/*
 * Lets the user choose a date range, runs the class-stay tally through
 * `_main.Services.ClassStay.BuildTable` and caches the resulting `ClassStayTable` in `_table`.
 * After that, filter and chart changes only re-query the cached table. `ShowRows` pulls the
 * filtered rows and a total row, resizes the virtual grid and redraws the chart. `Grid_DrawCell`
 * and `Export` both format cells through `CellText`, so the grid and the saved file show the same
 * text. The `_running` and `_cancel` flags stop a second `Run` from starting, and let Stop or
 * closing the form end a long tally through its cancel callback.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Services;
using ScottPlot.Plottables;
using ScottPlot.WinForms;
using static JvMlKeiba.Services.TableExport;

namespace JvMlKeiba.App;

/// <summary>
/// クラスごとに、何戦目で勝ち上がるかを見る集計フォーム。
/// 戦数ごとの表とグラフ、条件の絞り込みと書き出しを持つ。
/// </summary>
public sealed class FormClassStay : Form
{
    /// <summary>
    /// A chart line is drawn only when its first row has at least this many starts, so thin lines
    /// are skipped.
    /// </summary>
    private const int MinStartsForLine = 100;
    /// <summary>
    /// The chart plots at most the first 15 start counts, and the X axis is fixed to 0.5..15.5 so
    /// each whole number sits in the middle of its slot.
    /// </summary>
    private const int MaxTimes = 15;

    private readonly FormMain _main;
    private readonly DateTimePicker _from = NewDate();
    private readonly DateTimePicker _to = NewDate();
    private readonly ToolStripButton _run;
    private readonly ToolStripButton _stop;
    private readonly ToolStripLabel _status = ToolBars.Status();
    /// <summary>
    /// There is one dropdown per dimension, in the order of `Dimensions`, so slot i of the array
    /// from `Filter` lines up with dimension i in `Rows`.
    /// </summary>
    private readonly ToolStripComboBox[] _filters = ClassStayTable.Dimensions
        .Select(d => new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = d.Name + "で絞る" })
        .ToArray();
    private readonly ToolStripComboBox _split = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "区分ごとに別の線" };
    private readonly ToolStripComboBox _value = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "グラフにする値" };
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly FormsPlot _plot = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Set only by a successful `Run`; while it is null, the grid, chart and export show nothing.
    /// </summary>
    private ClassStayTable? _table;
    /// <summary>
    /// These hold the last filtered result, which both `Grid_DrawCell` and `Export` read.
    /// </summary>
    private List<ClassStayRow> _rows = [];
    private ClassStayRow? _total;

    /// <summary>
    /// `Run` checks `_running` because the progress callback pumps messages, so Enter or a click
    /// can arrive mid-tally; `_cancel` is read by the tally's cancel callback.
    /// </summary>
    private bool _running;
    private bool _cancel;
    /// <summary>
    /// These are set only after a successful tally, so the export header and file name describe the
    /// table actually shown.
    /// </summary>
    private string _period = "";
    private string _periodFile = "";

    public FormClassStay(FormMain main)
    {
        _main = main;
        Text = "勝ち上がりの戦数";
        AppIcon.Apply(this);

        // The default range runs from two years ago to today.
        _from.Value = DateTime.Today.AddYears(-2);
        _to.Value = DateTime.Today;

        // 条件の行。集計と書き出しはこの行に置く。
        var head = ToolBars.Create(this);
        var icon = ToolBars.IconSize(head);
        _run = ToolBars.Button("集計", ToolIcons.Run(icon), "この期間で集計します（Enter）", Run);
        // Stop only raises the flag; the tally sees it the next time it calls its cancel callback.
        _stop = ToolBars.Button("中止", ToolIcons.Stop(icon), "集計を中止します", () => _cancel = true);
        _stop.Enabled = false;
        head.Items.AddRange([
            ToolBars.Label("期間"), ToolBars.Host(_from), ToolBars.Label("〜"), ToolBars.Host(_to),
            new ToolStripSeparator(), _run, _stop, _status,
        ]);
        head.Items.Add(ToolBars.ExportMenu(head, "戦数ごとの表をファイルに保存します（先頭に条件）", [
            ("Excel", true, () => Export(true)),
            ("CSV", false, () => Export(false)),
        ]));

        // 絞り込みの行。集計済みの表を引き直して描き直す。
        var filter = ToolBars.Create(this);
        for (var i = 0; i < _filters.Length; i++)
        {
            var (name, items) = ClassStayTable.Dimensions[i];
            _filters[i].Items.Add("すべて");
            foreach (var v in items) _filters[i].Items.Add(v);
            // Index 0 of each list is すべて, so `Filter` turns it into -1. The first dimension
            // starts on its first real item, and every other dimension starts on すべて.
            _filters[i].SelectedIndex = i == 0 ? 1 : 0;
            _filters[i].ComboBox!.Width = LogicalToDeviceUnits(i == 0 ? 110 : 80);
            // The handler is attached after the initial selection, so building the lists does not
            // trigger `ShowRows`.
            _filters[i].SelectedIndexChanged += (_, _) => ShowRows();
            filter.Items.Add(ToolBars.Label(name));
            filter.Items.Add(_filters[i]);
        }

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;
        // Before any tally, the grid holds only the header row and an empty total row; `ShowRows`
        // later sets `Count + 2`.
        _grid.RowCount = 2; // 見出しと計

        var explain = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(6, 4, 6, 4),
            UseMnemonic = false,
            Text = "N戦目＝その馬がそのクラスで走った回数（未勝利は新馬・未勝利を通したデビューからの回数）。" +
                   "中央の平地のみ（地方・障害・取消・除外は対象外。中止は着外）。" +
                   "そのクラスか上のクラスで勝った馬の、以降のそのクラスの出走は対象外（降級後の出走など）。" +
                   "累積勝上率＝N戦目ごとの勝率から積み上げた、N戦目までに勝ち上がる割合。" +
                   "トラック・競走種別はそのレースのもの、性は馬のもの。",
        };
        var gridPage = new TabPage("戦数ごと") { Controls = { _grid, explain } };
        _tabs.TabPages.Add(gridPage);
        _tabs.TabPages.Add(BuildPlotPage());

        // Docked controls are laid out from the last one added, so `head` goes on top, `filter`
        // sits below it and the tabs fill the rest.
        Controls.Add(_tabs);
        Controls.Add(filter);
        Controls.Add(head);
        KeyPreview = true;
        // With `KeyPreview`, Enter reaches the form even while a date picker has focus;
        // `SuppressKeyPress` stops it from also going to that control.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Run();
            e.Handled = e.SuppressKeyPress = true;
        };
    }

    private TabPage BuildPlotPage()
    {
        var page = new TabPage("グラフ");
        var head = ToolBars.Create(this);
        foreach (var (name, _) in ClassStayTable.Dimensions)
            _split.Items.Add(name);
        // "1本の線" is inserted at index 0, so `ShowPlot`'s `SelectedIndex - 1` gives -1 for a single
        // line and otherwise the dimension index.
        _split.Items.Insert(0, "1本の線");
        _split.SelectedIndex = 0;
        _value.Items.AddRange(["累積の勝ち上がり率", "N戦目の勝率"]);
        _value.SelectedIndex = 0;
        _split.ComboBox!.Width = LogicalToDeviceUnits(90);
        _value.ComboBox!.Width = LogicalToDeviceUnits(140);
        _split.SelectedIndexChanged += (_, _) => ShowPlot();
        _value.SelectedIndexChanged += (_, _) => ShowPlot();
        head.Items.AddRange([ToolBars.Label("別の線"), _split, ToolBars.Label("値"), _value]);

        ChartStyle.Apply(_plot.Plot);
        ChartStyle.LocalizeMenu(_plot);
        page.Controls.Add(_plot);
        page.Controls.Add(head);
        return page;
    }

    // 1列目の戦数だけ中央にする。
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private static readonly GridColumn[] Columns =
    [
        new("戦数", ColWidth.Full(8), AlignCenter),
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
        new("累積勝上率", 8, AlignRight),
    ];

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Width is the grid plus a vertical scrollbar and the window frame; height is about 20
        // grid rows plus a fixed 200.
        _main.FitChild(this,
            _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + (Width - ClientSize.Width) + 4,
            _grid.RowHeight * 20 + 200);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // This stops a running tally; `Run` also checks `IsDisposed` after `BuildTable` returns.
        _cancel = true;
        base.OnFormClosing(e);
    }

    private static DateTimePicker NewDate() => DatePickers.Create(flat: false, endOfMonth: true);

    private void Run()
    {
        if (_running) return;
        var from = Date8.ToDate8(_from.Value);
        var to = Date8.ToDate8(_to.Value);
        // The two Date8 strings are compared ordinally, and an inverted range stops here with only
        // a status message.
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
            // The progress callback shows the date being processed and calls `DoEvents` so Stop
            // stays clickable. The cancel callback turns true after Stop or disposal. A null
            // result is treated as cancelled.
            var table = _main.Services.ClassStay.BuildTable(from, to,
                date => { _status.Text = "集計しています… " + RaceHistoryColumns.FormatDate(date); Application.DoEvents(); },
                () => _cancel || IsDisposed);
            // Once the form is disposed, none of its controls may be touched.
            if (IsDisposed) return; // 集計の間に画面を閉じた
            if (table is null)
            {
                _status.Text = "中止しました";
                return;
            }
            _table = table;
            _period = RaceHistoryColumns.FormatDate(from) + "〜" + RaceHistoryColumns.FormatDate(to);
            _periodFile = from + "-" + to;
            _status.Text = $"{table.Count:0} 走";
            ShowRows();
        }
        finally
        {
            // The `finally` block resets the flags and buttons after success, cancel or an
            // exception, but skips the controls if the form is gone.
            _running = false;
            if (!IsDisposed)
            {
                _run.Enabled = true;
                _stop.Enabled = false;
                UseWaitCursor = false;
            }
        }
    }

    /// <summary>
    /// For example, the second real item (`SelectedIndex` 2) becomes 1, and すべて becomes -1.
    /// </summary>
    private int[] Filter() => _filters.Select(f => f.SelectedIndex - 1).ToArray();

    private void ShowRows()
    {
        if (_table is null) return;
        var (rows, total) = _table.Rows(Filter());
        _rows = rows;
        _total = total;
        // Two rows are added to the count for the header and the total.
        _grid.RowCount = _rows.Count + 2;
        _grid.Invalidate();
        ShowPlot();
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_grid, e, Columns);
            return;
        }
        var style = GridColumns.CellStyleOf(Columns, e.Col);
        // Grid row 1 is the total, and row r ≥ 2 maps to `_rows[r - 2]`, so grid row 5 shows
        // `_rows[3]`; a missing row paints blank.
        var row = e.Row == 1 ? _total : e.Row - 2 < _rows.Count ? _rows[e.Row - 2] : null;
        var text = row is null ? "" : CellText(row, e.Col, ref style);
        if (e.Row == 1) style.Bold = true; // 計の行
        _grid.PaintCell(e, text, style);
    }

    /// <summary>
    /// The grid and `Export` share this method; the colour written into `style` matters only in the
    /// grid.
    /// </summary>
    private static string CellText(ClassStayRow row, int col, ref CellStyle style)
    {
        static string Count(int n) => n.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        static string Percent(double? v) => RateText.OfRatio(v);
        static string Rentai(double? v, ref CellStyle s)
        {
            if (v is double r) CellColors.PaintRank(ref s, Rank.OfRentaiRatio(r));
            return Percent(v);
        }
        // 走っていないクラスの行は、率にみな同じ値を出さないよう見出しだけにする。
        if (row.Total == 0 && col != 0) return "";
        // The cases follow the order of `Columns`; column 11, and any index past it, falls to
        // `Cumulative`.
        return col switch
        {
            0 => row.Label,
            1 => Count(row.Total),
            2 => Count(row.Chaku1),
            3 => Count(row.Chaku2),
            4 => Count(row.Chaku3),
            5 => Count(row.Chakugai),
            6 => Percent(row.WinRatio),
            7 => Rentai(row.RentaiRatio, ref style),
            8 => Percent(row.FukushoRatio),
            9 => TanReturn(row.TanshoReturn, ref style),
            10 => TanReturn(row.FukushoReturn, ref style),
            _ => Percent(row.Cumulative),
        };
    }

    /// <summary>
    /// This colours the cell by the return value and prints it as a percent; it serves both return
    /// columns and is `internal`, so it can be reached elsewhere in the assembly.
    /// </summary>
    internal static string TanReturn(double? v, ref CellStyle s)
    {
        CellColors.PaintReturn(ref s, v);
        return RateText.OfPercent(v);
    }

    private void ShowPlot()
    {
        var plot = _plot.Plot;
        // The plot is rebuilt from scratch on every call; with no table it is only refreshed
        // empty.
        plot.Clear();
        if (_table is null)
        {
            _plot.Refresh();
            return;
        }
        var cumulative = _value.SelectedIndex == 0;
        var split = _split.SelectedIndex - 1; // -1 は 1 本の線
        var baseFilter = Filter();
        List<(string Name, int[] Filter)> lines;
        if (split >= 0)
        {
            // For a split, each item of that dimension gets its own copy of the current filter
            // with the split slot overwritten, so the other filters still apply. For example,
            // split 1 with `[0,-1,2]` gives `[0,0,2]`, `[0,1,2]`, and so on.
            lines = [.. ClassStayTable.Dimensions[split].Items.Select((v, i) =>
            {
                var f = (int[])baseFilter.Clone();
                f[split] = i;
                return (v, f);
            })];
        }
        else
        {
            // The empty name means the line gets no legend text.
            lines = [("", baseFilter)];
        }
        foreach (var (name, filter) in lines)
        {
            var (rows, _) = _table.Rows(filter);
            if (rows[0].Total < MinStartsForLine) continue; // 出走の少ない線は出さない
            var xs = new List<double>();
            var ys = new List<double?>();
            for (var i = 0; i < rows.Count && i < MaxTimes; i++)
            {
                xs.Add(i + 1);
                ys.Add(cumulative ? rows[i].Cumulative : rows[i].WinRatio);
            }
            // Null ratios are dropped so the line simply skips those counts; ratios become
            // percents on the Y axis.
            var points = xs.Zip(ys).Where(p => p.Second is not null).ToList();
            if (points.Count == 0) continue;
            var line = plot.Add.Scatter(
                points.Select(p => p.First).ToArray(),
                points.Select(p => p.Second!.Value * 100).ToArray());
            line.MarkerSize = 6;
            line.LineWidth = 2;
            if (name != "") line.LegendText = name;
        }
        // A legend is shown only when there are named lines.
        if (split >= 0) plot.ShowLegend(ScottPlot.Alignment.UpperLeft);
        plot.Title((cumulative ? "累積の勝ち上がり率" : "N戦目の勝率") + "（" + FilterText() + "）");
        plot.XLabel("そのクラスの何戦目か");
        plot.YLabel(cumulative ? "その戦数までに勝ち上がった割合（%）" : "その戦数で勝った割合（%）");
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericFixedInterval(1);
        // `AutoScale` sets Y first; X is then fixed, and in cumulative mode Y is pinned to 0–100.
        plot.Axes.AutoScale();
        plot.Axes.SetLimitsX(0.5, MaxTimes + 0.5);
        if (cumulative) plot.Axes.SetLimitsY(0, 100);
        _plot.Refresh();
    }

    private string FilterText()
    {
        // Filters left on すべて (index 0) or with nothing selected are left out, so one active
        // filter gives just its item text and none gives すべて.
        var texts = _filters
            .Select((f, i) => f.SelectedIndex <= 0 ? null : (string)f.SelectedItem!)
            .Where(t => t is not null);
        var joined = string.Join("・", texts);
        return joined.Length > 0 ? joined : "すべて";
    }

    private void Export(bool excel)
    {
        if (_table is null) return;
        // 先頭には集計条件を書く。
        string[] condition = ["勝ち上がりの戦数", _period, FilterText(), $"{_total?.Total ?? 0:0} 走"];
        List<IReadOnlyList<string>> cells =
        [
            Columns.Select(c => c.Caption).ToList(),
        ];
        // The total row comes first, then the rows, matching the grid's order.
        foreach (var row in new[] { _total! }.Concat(_rows))
        {
            var line = new List<string>();
            for (var i = 0; i < Columns.Length; i++)
            {
                // Each cell gets a fresh default style, because the colour is thrown away here.
                var style = default(CellStyle);
                line.Add(CellText(row, i, ref style));
            }
            cells.Add(line);
        }
        var table = new Table("勝ち上がりの戦数", cells, HeaderRows: 1);
        // `FileNames.Safe` turns the period and filter text into a usable file name stem.
        var stem = FileNames.Safe($"勝ち上がりの戦数_{_periodFile}_{FilterText()}");
        var file = excel
            ? ExcelSave.Run(this, "勝ち上がりの戦数を保存", stem + ".xlsx",
                f => TableExport.SaveExcel(f, condition, [table]))
            : OutputFileSave.Run(this, "勝ち上がりの戦数を保存", "CSV (*.csv)|*.csv", "Excel",
                stem + ".csv",
                f => TableExport.SaveCsv(f, condition, table));
        // A null result leaves the main status unchanged.
        if (file is not null) _main.SetStatus(file + " に保存しました");
    }
}
