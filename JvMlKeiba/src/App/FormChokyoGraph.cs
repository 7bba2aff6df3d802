/*
 * Draws one horse's training workouts as lap-time line charts, one course at a time. Reload fills
 * the profile line, fetches the horse's lap graph from the services and then either picks a first
 * course or redraws. Draw filters the workouts by course, the oikiri toggle and a period counted
 * back from the newest workout, then layers thin lines for the other workouts, a dashed mean line,
 * thicker lines for final workouts before top-3 finishes, and the newest workout as the thickest
 * line. Toolbar changes call Draw directly, while data-store changes call Reload only when
 * LastChange.OtherChanged is set.
 */
using JvMlKeiba.Dto;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Chokyo;
using ScottPlot;
using ScottPlot.WinForms;
using ScottPlot.TickGenerators;

namespace JvMlKeiba.App;

/// <summary>馬の調教をラップの折れ線で表示する。</summary>
public sealed class FormChokyoGraph : Form
{
    /// <summary>
    /// Index into Periods, so 2 selects the 12-month entry.
    /// </summary>
    const int DefaultPeriod = 2;
    /// <summary>
    /// Each entry pairs the combo text with the months subtracted in FilteredWorks, and the combo
    /// items are added in this same order.
    /// </summary>
    static readonly (string, int)[] Periods = { ("3か月", 3), ("6か月", 6), ("1年", 12), ("2年", 24) };

    /// <summary>グラフの横軸の区間（坂路は 4F から、ウッドは 6F から 1F 刻み）。</summary>
    static int[] LapsOf(ChokyoCourse course) => course == ChokyoCourse.Hanro ? [4, 3, 2, 1] : [6, 5, 4, 3, 2, 1];

    readonly FormMain _main;
    readonly System.Windows.Forms.ToolStrip _nav;
    readonly System.Windows.Forms.FlowLayoutPanel _profile = UmaProfileLine.CreatePanel();
    readonly System.Windows.Forms.ToolStripComboBox _course = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, ToolTipText = "坂路とウッドは区間の数が違うので、1つずつ表示します" };
    readonly System.Windows.Forms.ToolStripComboBox _period = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, ToolTipText = "最新の調教から遡る期間" };
    readonly System.Windows.Forms.ToolStripButton _oikiriOnly = new("追い切りのみ") { CheckOnClick = true, Checked = true, DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "4F が 60 秒未満の調教のみ表示します" };
    readonly System.Windows.Forms.ToolStripLabel _status = ToolBars.Status();
    readonly FormsPlot _plot = new() { Dock = System.Windows.Forms.DockStyle.Fill };
    /// <summary>
    /// Replaced on every Reload; Draw and GoodText read its Works and GoodFinals.
    /// </summary>
    ChokyoLapGraph _graph = new();
    /// <summary>タイトルに使う馬名。無いときは null。</summary>
    string? _umaName;

    public FormChokyoGraph(FormMain main, string umaCode)
    {
        _main = main;
        UmaCode = umaCode;
        AppIcon.Apply(this);
        Text = "調教のグラフ";
        _nav = UmaToolBar.Create(this, main, UmaPage.ChokyoGraph, () => UmaCode, () => _umaName);

        var bar = ToolBars.Create(this);
        _course.Items.AddRange([ChokyoPattern.CourseText(ChokyoCourse.Hanro), ChokyoPattern.CourseText(ChokyoCourse.Wood)]);
        _period.Items.AddRange(Periods.Select(p => (object)p.Item1).ToArray());
        // Set before the SelectedIndexChanged handler is attached, so no Draw runs during
        // construction.
        _period.SelectedIndex = DefaultPeriod;
        foreach (var combo in new[] { _course, _period })
            combo.ComboBox.Width = LogicalToDeviceUnits(80);
        // _course starts with no selection (-1), which Reload uses to detect the first load.
        _course.SelectedIndexChanged += (_, _) => Draw();
        _period.SelectedIndexChanged += (_, _) => Draw();
        _oikiriOnly.CheckedChanged += (_, _) => Draw();
        bar.Items.AddRange([ToolBars.Label("コース"), _course, ToolBars.Label("期間"), _period, _oikiriOnly, _status]);

        ChartStyle.Apply(_plot.Plot);
        ChartStyle.LocalizeMenu(_plot);
        // 横軸はラップの区切り（4F・3F・…）で固定なので、マウスでの移動や拡大は無効にする。
        _plot.UserInputProcessor.Disable();
        _plot.Plot.ShowLegend(Edge.Top);
        _plot.Plot.Legend.Orientation = ScottPlot.Orientation.Horizontal;

        Controls.Add(_plot);
        Controls.Add(bar);
        Controls.Add(_profile);
        Controls.Add(_nav);
        // Removed again in OnFormClosed so the store stops calling into a closed form.
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    public string UmaCode { get; }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();
        // Reload runs before sizing, so the title and profile are filled first.
        _main.FitChild(this, LogicalToDeviceUnits(900), LogicalToDeviceUnits(600));
    }

    protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    void OnDataChanged()
    {
        if (_main.Services.DataStore.LastChange.OtherChanged) Reload();
    }

    void Reload()
    {
        var name = UmaProfileLine.Fill(_profile, _main, _main.Services.Uma.GetByUmaCode(UmaCode), UmaCode);
        // When the returned name equals the code, _umaName stays null and the toolbar gets no
        // name.
        _umaName = name != UmaCode ? name : null;
        Text = WindowTitle.Of("", name);
        _graph = _main.Services.ChokyoList.BuildLapGraph(UmaCode);
        // On first load, setting SelectedIndex from -1 raises SelectedIndexChanged, which already
        // calls Draw; later reloads must call Draw themselves.
        if (_course.SelectedIndex < 0)
        {
            // 初回は最新の追い切り（無ければ最新の調教）のコース。調教が無ければ坂路。
            var latest = _graph.Works.FirstOrDefault(w => w.IsOikiri) ?? _graph.Works.FirstOrDefault();
            // Works is treated as newest first, as FilteredWorks also does with works[0].
            _course.SelectedIndex = latest?.Course == ChokyoCourse.Wood ? 1 : 0;
        }
        else Draw();
    }

    /// <summary>
    /// Any index other than 1, including -1, is treated as the hill course.
    /// </summary>
    ChokyoCourse Course => _course.SelectedIndex == 1 ? ChokyoCourse.Wood : ChokyoCourse.Hanro;

    List<ChokyoListItem> FilteredWorks()
    {
        var works = _graph.Works.Where(w => w.Course == Course && (!_oikiriOnly.Checked || w.IsOikiri)).ToList();
        if (works.Count == 0) return works;
        // 期間は直近の調教を起点に遡る（「今日から」ではない）。
        var from = Date8.ToDate8(Date8.Parse(works[0].Date).AddMonths(-Periods[Math.Max(0, _period.SelectedIndex)].Item2));
        // Ordinal comparison of 8-digit date strings orders them by date, and a workout exactly on
        // the cutoff is excluded.
        return works.Where(w => string.CompareOrdinal(w.Date, from) > 0).ToList();
    }

    void Draw()
    {
        var plot = _plot.Plot;
        plot.Clear();

        var laps = LapsOf(Course);
        var works = FilteredWorks();
        var latest = works.FirstOrDefault();
        // 次走で3着以内に入った前の最終追い切りのうち、最新を除いたもの。
        var goods = works.Where(w => _graph.GoodFinals.ContainsKey(w) && w != latest).ToList();
        _status.Text = works.Count == 0 ? "この期間の" + ChokyoPattern.CourseText(Course) + "の調教はありません"
            : $"{works.Count} 本" + (goods.Count > 0 ? $"（うち3着以内の前の最終追い切り {goods.Count} 本）" : "");

        // 凡例は「ほかの調教」を 1 本だけ付ける。
        bool first = true;
        // Other workouts get zero markers and width 1, and only the first one actually drawn
        // carries the legend text.
        foreach (var w in works.Where(w => w != latest && !goods.Contains(w)))
        {
            var line = AddLine(plot, laps, w, ChartStyle.Zero, 1f, 0);
            if (line != null && first) { line.LegendText = "ほかの調教"; first = false; }
        }

        // 各区間の平均ラップの線（調教が 2 本以上のとき）。
        var meanSeries = laps.Select(f => works.Select(w => w.Lap(f).Seconds).Where(v => v != null).Select(v => v!.Value).DefaultIfEmpty(double.NaN).Average()).ToArray();
        if (works.Count > 1)
        {
            // The X values are lap indices 0..n-1, matching the positions used by AddLine and the
            // ticks.
            var mean = plot.Add.Scatter(Enumerable.Range(0, laps.Length).Select(i => (double)i).ToArray(), meanSeries, ChartStyle.Ability);
            mean.LegendText = "平均";
            mean.LineWidth = 2;
            mean.MarkerSize = 0;
            mean.LinePattern = LinePattern.Dashed;
        }

        // 次走で3着以内に入った前の最終追い切り。太線で結び、凡例にそのレースを出す。
        foreach (var w in goods)
        {
            var line = AddLine(plot, laps, w, ChartStyle.Fi, 2, 6);
            if (line != null) line.LegendText = GoodText(w);
        }
        // 最新の調教は一番太い線にする。
        if (latest != null)
        {
            var line = AddLine(plot, laps, latest, ChartStyle.Ri, 4, 9);
            if (line != null) line.LegendText = "最新 " + ShortDate(latest.Date) + (_graph.GoodFinals.TryGetValue(latest, out var n) ? " → " + RaceText(n) : "");
        }

        // Tick i is labelled laps[i], so on the hill course ticks 0..3 read 4F, 3F, 2F and 終い1F.
        plot.Axes.Bottom.TickGenerator = new NumericManual(laps.Select((f, i) => new Tick(i, f == 1 ? "終い1F" : $"{f}F")).ToArray());
        // A 0.08 margin keeps the end markers from being clipped.
        plot.Axes.SetLimitsX(-0.08, laps.Length - 1 + 0.08);
        plot.YLabel("ラップ（秒）");
        // 縦軸の目盛りの欄は最低 60 の幅を取る。
        plot.Axes.Left.MinimumSize = 60;
        plot.Axes.Left.TickGenerator = new NumericAutomatic { LabelFormatter = v => PyMath.Format(v, 1) };

        // The Y range spans every lap value shown ±0.2 s; with no values, the limits are left as
        // they are.
        var all = works.SelectMany(w => laps.Select(f => w.Lap(f).Seconds)).Where(v => v != null).Select(v => v!.Value).ToList();
        if (all.Count > 0)
            plot.Axes.SetLimitsY(all.Min() - 0.2, all.Max() + 0.2);
        _plot.Refresh();
    }

    /// <summary>調教1本を折れ線にする。データの無い区間は飛ばし、点が 2 つ未満なら描かない。</summary>
    static ScottPlot.Plottables.Scatter? AddLine(ScottPlot.Plot plot, int[] laps, ChokyoListItem w, ScottPlot.Color color, float width, float marker)
    {
        // X keeps the lap index, so a missing lap leaves a gap; a wood workout without 5F plots at
        // 0, 2, 3, 4 and 5.
        var points = laps.Select((f, i) => (f: (double)i, v: w.Lap(f).Seconds)).Where(p => p.v != null).ToList();
        if (points.Count < 2) return null;
        var line = plot.Add.Scatter(points.Select(p => p.f).ToArray(), points.Select(p => p.v!.Value).ToArray(), color);
        line.LineWidth = width;
        line.MarkerSize = marker;
        line.MarkerShape = marker > 0 ? MarkerShape.FilledCircle : MarkerShape.None;
        return line;
    }

    /// <summary>
    /// Called only for workouts in goods, which are all keys of GoodFinals, so the indexer finds
    /// them.
    /// </summary>
    string GoodText(ChokyoListItem w) => ShortDate(w.Date) + " → " + RaceText(_graph.GoodFinals[w]);

    static string RaceText(JvMlKeiba.Domain.Entities.RaceUma r) =>
        $"{ShortDate(r.RaceCode.RaceDate)} {r.RaceCode.Place.ToS()}{r.RaceCode.RaceNumber}R {r.Chakujun.ToI}着";

    /// <summary>
    /// Turns an 8-character yyyyMMdd string into yy/MM/dd; any other length is returned unchanged.
    /// </summary>
    static string ShortDate(string date8) => date8.Length == 8 ? $"{date8[2..4]}/{date8[4..6]}/{date8[6..8]}" : date8;
}
