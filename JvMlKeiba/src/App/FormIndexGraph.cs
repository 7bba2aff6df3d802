/*
 * Shows one horse's index history as three stacked charts with a shared cursor. Reload fetches the
 * profile and the full history into _all. Draw filters that list by track and period into _shown,
 * builds the matching x positions in _xs, and redraws each chart through DrawOne, which also
 * recreates that chart's hidden cursor in _cursors. A mouse move picks the nearest race, and
 * SetHover then moves all three cursors and writes that race's details to the bottom label.
 * _shown, _xs and the hover index must stay aligned index by index, so every change of the data
 * goes through Draw.
 */
using System.Globalization;
using JvMlKeiba.Dto;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WinForms;
using Color = ScottPlot.Color;
using Label = System.Windows.Forms.Label;

namespace JvMlKeiba.App;

/// <summary>
/// 馬の指数の推移。
/// RI・FI・LI・ELV・RLV を、期間・横軸・トラックを選んで3つのグラフに表示する。
/// </summary>
public sealed class FormIndexGraph : Form
{
    readonly FormMain _main;
    readonly ToolStrip _nav;
    /// <summary>
    /// Null when the profile lookup returns only the code itself, meaning no name was found.
    /// </summary>
    string? _umaName;

    // 色は ChartStyle に揃える。
    static Color RiColor => ChartStyle.Ri;
    static Color AbilityColor => ChartStyle.Ability;
    static Color FiColor => ChartStyle.Fi;
    static Color LiColor => ChartStyle.Li;
    static Color ElvColor => ChartStyle.Elv;
    static Color RlvColor => ChartStyle.Rlv;
    static Color ZeroColor => ChartStyle.Zero;

    /// <summary>
    /// カーソルは3グラフで同じ色。
    /// </summary>
    static Color CursorColor => ChartStyle.Cursor;

    public string UmaCode { get; }

    /// <summary>3つのグラフ。カーソルの配列と同じ順。</summary>
    FormsPlot[] Plots => new[] { _riPlot, _pacePlot, _levelPlot };

    readonly FlowLayoutPanel _profile = UmaProfileLine.CreatePanel();
    readonly ToolStripComboBox _period = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "グラフに表示するレースの数" };
    readonly ToolStripComboBox _axis = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "レース順はレースを等間隔に並べ、日付は間隔の長さも見える" };
    readonly ToolStripComboBox _track = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "トラックで絞る" };
    readonly ToolStripLabel _status = ToolBars.Status();
    readonly FormsPlot _riPlot = NewPlot();
    readonly FormsPlot _pacePlot = NewPlot();
    readonly FormsPlot _levelPlot = NewPlot();
    readonly Label _info = new()
    {
        Dock = DockStyle.Bottom,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(6, 0, 0, 0),
    };
    /// <summary>
    /// _all is the full history. _shown is the filtered run of it that is drawn, and _xs gives one
    /// x value per entry of _shown. _hover is an index into _shown, where -1 means no race is
    /// selected.
    /// </summary>
    List<UmaIndexPoint> _all = new();
    List<UmaIndexPoint> _shown = new();
    double[] _xs = Array.Empty<double>();
    readonly VerticalLine[] _cursors = new VerticalLine[3];
    int _hover = -1;

    /// <summary>
    /// An N of 0 means no limit.
    /// </summary>
    static readonly (string Label, int N)[] Periods =
        new[] { ("すべて", 0), ("近20走", 20), ("近10走", 10), ("近5走", 5) };

    /// <summary>
    /// Matched as text against Track.TypeName. The order must match the combo items, because Draw
    /// looks entries up by SelectedIndex.
    /// </summary>
    static readonly string[] Tracks = new[] { "すべて", "芝", "ダート", "障害" };

    public FormIndexGraph(FormMain main, string umaCode)
    {
        _main = main;
        UmaCode = umaCode;
        AppIcon.Apply(this);
        Text = "指数グラフ";

        _nav = UmaToolBar.Create(this, main, UmaPage.IndexGraph, () => UmaCode, () => _umaName);

        var tools = ToolBars.Create(this);
        _period.Items.AddRange(Periods.Select(p => (object)p.Label).ToArray());
        _period.SelectedIndex = 0;
        _axis.Items.AddRange(new object[] { "レース順", "日付" });
        _axis.SelectedIndex = 0;
        _track.Items.AddRange(Tracks);
        _track.SelectedIndex = 0;
        foreach (var c in new[] { _period, _axis, _track })
        {
            c.ComboBox.Width = LogicalToDeviceUnits(90);
            // Any change in the three combos rebuilds all three charts.
            c.SelectedIndexChanged += (_, _) => Draw();
        }
        tools.Items.AddRange(new ToolStripItem[]
        {
            ToolBars.Label("期間"), _period,
            ToolBars.Label("横軸"), _axis,
            ToolBars.Label("トラック"), _track,
            _status,
        });

        var wrap = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = SystemColors.Window,
        };
        // 上から「RI」「FI・LI」「ELV・RLV」。
        wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 38f));
        wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 31f));
        wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 31f));
        foreach (var plot in Plots)
        {
            plot.Margin = Padding.Empty;
            // 色・文字サイズを揃える。
            ChartStyle.Apply(plot.Plot);
            ChartStyle.LocalizeMenu(plot);
            // マウスでの拡大・移動は止め、マウス位置はカーソルにだけ使う。
            plot.UserInputProcessor.Disable();
            // 凡例は上に横並び。
            plot.Plot.ShowLegend(Edge.Top);
            plot.Plot.Legend.Orientation = ScottPlot.Orientation.Horizontal;
            plot.Plot.Legend.Margin = new PixelPadding(0f, 0f, 0f, 2f);
            plot.Plot.Legend.Padding = new PixelPadding(4f, 4f, 2f, 2f);
            // 上軸の余白はなくす。
            plot.Plot.Axes.Top.MinimumSize = 0f;
            plot.Plot.Axes.Top.MaximumSize = 0f;
            // Uses the sender, so pixels are converted with the axes of the chart under the mouse.
            plot.MouseMove += (s, e) => Hover((FormsPlot)s!, e.Location);
            plot.MouseLeave += (_, _) => SetHover(-1);
            wrap.Controls.Add(plot);
        }
        _info.Height = Font.Height + 10;

        // Docked controls added later take the outer edges first, so _nav ends up on top, then the
        // profile and the toolbar, with _info at the bottom and wrap filling what is left.
        Controls.Add(wrap);
        Controls.Add(_info);
        Controls.Add(tools);
        Controls.Add(_profile);
        Controls.Add(_nav);

        // Removed again in OnFormClosed, so the store does not go on calling a closed window.
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    static FormsPlot NewPlot() => new() { Dock = DockStyle.Fill };

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();
        _main.FitChild(this, LogicalToDeviceUnits(900), LogicalToDeviceUnits(760));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    void OnDataChanged()
    {
        // Reloads only for changes flagged OtherChanged, and ignores every other kind.
        if (_main.Services.DataStore.LastChange.OtherChanged)
        {
            Reload();
        }
    }

    /// <summary>馬のプロフィールを読み、指数の履歴を引く。</summary>
    void Reload()
    {
        var uma = _main.Services.Uma.GetByUmaCode(UmaCode);
        var name = UmaProfileLine.Fill(_profile, _main, uma, UmaCode);
        _umaName = name == UmaCode ? null : name;
        Text = WindowTitle.Of("", name);
        _all = _main.Services.Uma.BuildIndexHistory(UmaCode);
        Draw();
    }

    /// <summary>トラック・期間で絞って3つのグラフを描く。</summary>
    void Draw()
    {
        // Math.Max guards against a SelectedIndex of -1 when nothing is selected.
        var track = Tracks[Math.Max(0, _track.SelectedIndex)];
        // When a track is chosen, points whose Race is null drop out, because the comparison
        // fails.
        var filtered = _all.Where(p => track == "すべて" || p.RaceUma.Race?.Track.TypeName == track).ToList();
        var n = Periods[Math.Max(0, _period.SelectedIndex)].N;
        // Keeps the final n entries. For example, with 25 filtered and "近10走" it skips 15 and
        // keeps entries 15 to 24.
        if (n > 0 && filtered.Count > n)
        {
            filtered = filtered.Skip(filtered.Count - n).ToList();
        }
        _shown = filtered;
        // Index 1 is "日付". The x value is either the position 0, 1, 2… or the race date as OLE
        // Automation days, so gaps between races show as distance.
        var byDate = _axis.SelectedIndex == 1;
        _xs = filtered
            .Select((p, i) => byDate ? (double)DateOf(p).ToOADate() : i)
            .ToArray();
        _status.Text = $"中央の{_all.Count}走" + (filtered.Count == _all.Count ? "" : $"（表示 {filtered.Count}）");

        DrawOne(_riPlot, "RI", zero: false,
            (RiColor, "そのレースの RI", p => p.Ri, MarkerShape.FilledCircle, false),
            (AbilityColor, "レース前の力", p => p.RiAbility, MarkerShape.None, true));
        DrawOne(_pacePlot, "FI・LI", zero: true,
            (FiColor, "FI（先行）", p => p.Fi, MarkerShape.FilledCircle, false),
            (LiColor, "LI（上がり）", p => p.Li, MarkerShape.FilledDiamond, false));
        DrawOne(_levelPlot, "ELV・RLV", zero: true,
            (ElvColor, "ELV（出走馬のレベル）", p => p.Elv, MarkerShape.FilledCircle, false),
            (RlvColor, "RLV（結果のレベル）", p => p.Rlv, MarkerShape.OpenTriangleDown, false));
        _hover = -1; // 描き直したカーソルは隠れているので選択も解く
        ShowInfo();
    }

    /// <summary>
    /// Must run after _shown and _xs are set, since x values are looked up by the point's index in
    /// _shown. Each series drops its null values on its own, so a line joins only the races that
    /// have that value.
    /// </summary>
    void DrawOne(FormsPlot control, string label, bool zero,
        params (Color Color, string Label, Func<UmaIndexPoint, double?> Value, MarkerShape Marker, bool Dash)[] series)
    {
        var plot = control.Plot;
        plot.Clear();
        if (zero)
        {
            plot.Add.HorizontalLine(0, color: ZeroColor);
        }
        foreach (var s in series)
        {
            var pts = _shown
                .Select((p, i) => (X: _xs[i], Y: s.Value(p)))
                .Where(p => p.Y is not null)
                .ToList();
            // A series with no values gets no scatter and no legend entry.
            if (pts.Count == 0)
            {
                continue;
            }
            var sc = plot.Add.Scatter(pts.Select(p => p.X).ToArray(), pts.Select(p => p.Y!.Value).ToArray(), color: s.Color);
            sc.LegendText = s.Label;
            sc.LineWidth = 2f;
            sc.MarkerShape = s.Marker;
            // Size 0 leaves the dashed ability series as a bare line.
            sc.MarkerSize = s.Marker == MarkerShape.None ? 0 : 7;
            if (s.Dash)
            {
                sc.LinePattern = LinePattern.Dashed;
            }
        }
        // The cursor is recreated hidden on each redraw and stored in this chart's slot, so
        // SetHover's Zip pairs it with the right chart.
        var cursor = plot.Add.VerticalLine(0, color: CursorColor);
        cursor.IsVisible = false;
        _cursors[Array.IndexOf(Plots, control)] = cursor;
        plot.YLabel(label);
        // 左軸の幅を固定し、3つのグラフの横位置を揃える。
        plot.Axes.Left.MinimumSize = 70f;
        // 右軸にも少し余白を取る。
        plot.Axes.Right.MinimumSize = 12f;
        // Auto-scaling fits Y first, and then the X limits below replace its horizontal range.
        plot.Axes.AutoScale();
        if (_xs.Length > 0)
        {
            // 横軸はデータの範囲に合わせる。
            // 余白はレース順で0.5、日付では15日か全体の3%の大きい方。
            var pad = _axis.SelectedIndex == 1 ? Math.Max(15.0, (_xs[^1] - _xs[0]) * 0.03) : 0.5;
            plot.Axes.SetLimitsX(_xs[0] - pad, _xs[^1] + pad);
            // 表示範囲の外の目盛は渡さない。
            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(
                BottomTicks().Where(t => t.Position >= _xs[0] - pad && t.Position <= _xs[^1] + pad).ToArray());
        }
        control.Refresh();
    }

    /// <summary>
    /// In race order, every step-th race is labelled yy/MM, with step = ceil(count/12), so there
    /// are at most 12 labels. For example, 30 races give step 3 and ticks at 0, 3 … 27, which is 10
    /// labels.
    /// </summary>
    Tick[] BottomTicks()
    {
        if (_shown.Count == 0)
        {
            return Array.Empty<Tick>();
        }
        if (_axis.SelectedIndex == 0)
        {
            var step = Math.Max(1, (int)Math.Ceiling(_shown.Count / 12.0));
            return Enumerable.Range(0, _shown.Count)
                .Where(i => i % step == 0)
                .Select(i => new Tick(i, DateOf(_shown[i]).ToString("yy/MM", CultureInfo.InvariantCulture)))
                .ToArray();
        }
        // 日付軸: 期間の長さに応じて3か月・1年・2年おきに刻む。
        var first = DateOf(_shown[0]);
        var last = DateOf(_shown[^1]);
        // Span in calendar months, for example 2019-05 to 2021-03 gives 2*12 + 3 - 5 = 22, so the
        // step is 3 months.
        var span = (last.Year - first.Year) * 12 + last.Month - first.Month;
        var stepMonths = span <= 24 ? 3 : span <= 72 ? 12 : 24;
        var ticks = new List<Tick>();
        // Starts on January of the first race's year, so ticks fall on Jan, Apr, Jul and Oct, or
        // on January only for the 12- and 24-month steps. January ticks show just the year. With a
        // first race on 2019-05-10, Jan and Apr 2019 fall before 2019-04-10 and are skipped, so
        // the first tick is Jul 2019.
        var d = new DateTime(first.Year, 1, 1);
        while (d <= last.AddMonths(1))
        {
            if (d >= first.AddMonths(-1)) // 最初のレースの1か月前より前は省く
            {
                ticks.Add(new Tick(d.ToOADate(), d.Month == 1 ? d.Year.ToString(CultureInfo.InvariantCulture) : d.ToString("yyyy/M", CultureInfo.InvariantCulture)));
            }
            d = d.AddMonths(stepMonths);
        }
        return ticks.ToArray();
    }

    /// <summary>日付軸にして、最後から2走目を示す。</summary>
    internal void ShowDateAxisForShot()
    {
        // Changing the index fires SelectedIndexChanged, so Draw rebuilds _xs and clears the hover
        // before SetHover runs. With fewer than two races the index is negative and the cursor
        // stays hidden.
        _axis.SelectedIndex = 1;
        SetHover(_shown.Count - 2);
    }

    static DateTime DateOf(UmaIndexPoint p) => Date8.Parse(p.RaceUma.RaceCode.RaceDate);

    /// <summary>マウスが載っているx（横軸の位置）に最も近いレースを1走選ぶ。</summary>
    void Hover(FormsPlot control, Point location)
    {
        if (_xs.Length == 0)
        {
            return;
        }
        // 高DPIでは描画の大きさとコントロールの大きさが違うので、マウス位置を描画の座標に直す。
        var render = control.Plot.RenderManager.LastRender;
        // Ratio of rendered figure width to control width. At 150% scaling a 900-wide control
        // renders 1350 px, so a mouse x of 400 becomes 600.
        var scale = render.FigureRect.Width > 0 && control.Width > 0 ? render.FigureRect.Width / control.Width : 1f;
        var coordinates = control.Plot.GetCoordinates(new Pixel(location.X * scale, location.Y * scale));
        var nearest = 0;
        // Linear scan with a strict comparison, so on a tie the earlier race wins.
        for (var i = 1; i < _xs.Length; i++)
        {
            if (Math.Abs(_xs[i] - coordinates.X) < Math.Abs(_xs[nearest] - coordinates.X))
            {
                nearest = i;
            }
        }
        SetHover(nearest);
    }

    void SetHover(int index)
    {
        // Returns early so that mouse moves within the same race do not refresh all three charts
        // again.
        if (index == _hover)
        {
            return;
        }
        _hover = index;
        foreach (var (plot, cursor) in Plots.Zip(_cursors))
        {
            // Slots stay null until the first Draw has created the cursors.
            if (cursor is null)
            {
                continue;
            }
            cursor.IsVisible = index >= 0;
            if (index >= 0)
            {
                cursor.X = _xs[index];
            }
            plot.Refresh();
        }
        ShowInfo();
    }

    void ShowInfo()
    {
        if (_shown.Count == 0)
        {
            _info.Text = "RI・FI・LI・ELV・RLV のある中央のレースがありません";
            return;
        }
        if (_hover < 0)
        {
            _info.Text = "グラフにマウスを載せると、3つのグラフで同じレースを示します";
            return;
        }
        var p = _shown[_hover];
        var rh = p.RaceUma;
        var race = rh.Race;
        // A positive finishing position is shown as "n着", and otherwise as its short text.
        var kakutei = rh.Chakujun.ToI > 0 ? $"{rh.Chakujun.ToI}着" : rh.Chakujun.ToShort();
        var ctx = race is null ? "" : " " + race.NameWithJouken + " " + race.CourseSummary;
        _info.Text = $"{RaceHistoryColumns.FormatDate(rh.RaceCode.RaceDate)} {rh.RaceCode.Place.ToS()}{ctx} {kakutei}　RI {Index(p.Ri)}・力 {Index(p.RiAbility)}　FI {Index(p.Fi)}・LI {Index(p.Li)}　ELV {Level(p.Elv)}・RLV {Level(p.Rlv)}";
    }

    /// <summary>指数は整数に丸めて見せる。</summary>
    static string Index(double? v) => v is { } x ? PyMath.FormatFloat(PyMath.Round(x, 0), 0) : "－";

    /// <summary>レベルは符号付き、小数1桁で見せる。</summary>
    static string Level(double? v) => v is { } x ? PyMath.FormatSigned(x, 1) : "－";
}
