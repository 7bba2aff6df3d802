/*
 * Shows one race's per-course statistics in four grids: the corner-4 position groups, running
 * style, horse number, and frame number combined with running style. Reload asks the course
 * analytics service for the race and its statistics, then rebuilds the row lists and the per-grid
 * rank tables. Each grid repaints cell by cell through DrawCorner or DrawStats, reading those
 * shared fields. The form reloads when the data store reports a change and stops listening once it
 * closes. OnLoad runs Reload first, because it sizes the layout from the loaded row counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>
/// コース統計画面.
/// </summary>
public sealed class FormCourseStats : Form
{
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    /// <summary>
    /// Owning main form, which supplies the services, the data store and the FitChild sizing call.
    /// </summary>
    private readonly FormMain _main;

    public RaceCode RaceCode { get; }

    private Race? _race;
    /// <summary>
    /// UseMnemonic is off so that any '&amp;' in the header text is drawn as written rather than as
    /// an underline marker.
    /// </summary>
    private readonly Label _header = new()
    {
        AutoSize = true,
        UseMnemonic = false,
        Dock = DockStyle.Top,
        Padding = new Padding(8, 6, 8, 4),
    };
    private readonly OddsGrid _corner = Grid();
    private readonly OddsGrid _kyakushitsu = Grid();
    private readonly OddsGrid _umaban = Grid();
    private readonly OddsGrid _wakuban = Grid();
    /// <summary>
    /// The 300 and 200 pixel styles added in the constructor are only placeholders; OnLoad replaces
    /// them with measured sizes.
    /// </summary>
    private readonly TableLayoutPanel _table = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 2,
        Padding = new Padding(4),
    };

    private CourseKeyStats[] _cornerStats = [];
    /// <summary>
    /// Name fills column 0, KyakushitsuShort fills column 1 (only the frame grid uses it; other
    /// lists leave it empty), Ban drives sorting and dimming, and S holds the counts and ratios.
    /// </summary>
    private List<(string Name, string KyakushitsuShort, int Ban, CourseKeyStats S)> _kyakushitsuRows = [];
    private List<(string Name, string KyakushitsuShort, int Ban, CourseKeyStats S)> _umabanRows = [];
    private List<(string Name, string KyakushitsuShort, int Ban, CourseKeyStats S)> _wakubanRows = [];
    /// <summary>
    /// For each stat grid, holds three rank arrays (win, top-two, top-three, from the smoothed
    /// ratios), each indexed in the same order as that grid's row list.
    /// </summary>
    private readonly Dictionary<OddsGrid, int[][]> _ranks = [];

    public FormCourseStats(FormMain main, RaceCode raceCode)
    {
        _main = main;
        RaceCode = raceCode;
        AppIcon.Apply(this);
        Text = "統計";
        GridColumns.Apply(_corner, CornerColumns);
        GridColumns.Apply(_kyakushitsu, KyakushitsuColumns);
        GridColumns.Apply(_umaban, UmabanColumns);
        GridColumns.Apply(_wakuban, WakubanColumns);
        _corner.DrawCell += DrawCorner;
        // The last argument is the number of key columns that come before the stat columns: one
        // here, and two for the frame grid (frame plus style).
        _kyakushitsu.DrawCell += e => DrawStats(_kyakushitsu, KyakushitsuColumns, _kyakushitsuRows, 1, e);
        _umaban.DrawCell += e => DrawStats(_umaban, UmabanColumns, _umabanRows, 1, e);
        _wakuban.DrawCell += e => DrawStats(_wakuban, WakubanColumns, _wakubanRows, 2, e);
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _table.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
        _table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _table.Controls.Add(Section("当該トラック4角通過位置", _corner), 0, 0);
        _table.Controls.Add(Section("当該トラック脚質別", _kyakushitsu), 1, 0);
        _table.Controls.Add(Section("当該トラック馬番別", _umaban), 0, 1);
        _table.Controls.Add(Section("当該トラック枠番＋脚質別", _wakuban), 1, 1);
        // The fill table is added before the top-docked header, so the header is docked first and
        // the table takes the remaining space.
        Controls.Add(_table);
        Controls.Add(_header);
        // The handler is removed in OnFormClosed so the store no longer holds or calls a closed
        // form.
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Must run before the sizing below, which reads the row count of _kyakushitsuRows.
        Reload();

        // テーブル領域が収まる高さに
        int rowHight = _corner.RowHeight;
        int headerHeight = TextRenderer.MeasureText("あ", FontCache.Of(SystemFonts.MessageBoxFont, FontStyle.Bold)).Height + 8;
        // The +1 adds the header row; for example, 4 style rows and 3 corner groups give 5 rows.
        int rows = Math.Max(CoursePositionGroups.Names.Count, _kyakushitsuRows.Count) + 1;
        _table.RowStyles[0] = new RowStyle(SizeType.Absolute, headerHeight + rowHight * rows + 16);

        // 幅は左列・右列で揃えれば十分.
        int scroll = SystemInformation.VerticalScrollBarWidth;
        int leftWidth = Math.Max(_corner.GetGridWidth(), _umaban.GetGridWidth()) + scroll + 16;
        _table.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, leftWidth);
        int rightWidth = Math.Max(_kyakushitsu.GetGridWidth(), _wakuban.GetGridWidth()) + scroll + 16;
        // The width adds up both columns, the window border (Width minus ClientSize.Width) and a
        // 16 px margin, and the 900 logical units are scaled to the current DPI.
        _main.FitChild(this, leftWidth + rightWidth + (Width - ClientSize.Width) + 16, LogicalToDeviceUnits(900));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        // Other kinds of change are ignored, so only OtherChanged triggers a rebuild.
        if (_main.Services.DataStore.LastChange.OtherChanged) Reload();
    }

    private void Reload()
    {
        // A null result leaves both the race and the statistics null, and the header then reports
        // that there is no race.
        var built = _main.Services.CourseAnalytics.BuildRaceCourseStats(RaceCode);
        _race = built?.Item1;
        CourseAnalytics? c = built?.Item2;
        Text = WindowTitle.Race("統計", RaceCode, _race);
        _header.Text = _race == null
            ? "レースがありません"
            : c == null
                ? _race.RaceCode.Place.ToS() + " " + _race.Course + " のコース別統計がありません（[データ] - [個別の計算] - [コース別統計] で計算してください）"
                : $"{_race.RaceCode.Place.ToS()} {_race.Course}: その日の前日から3年間のこのコースの成績（4角通過は {c.CornerPositionRaceCount:0} レース）";

        _cornerStats = c == null ? [] : CourseStats.CalculateCornerPosition(c.CornerPosition);
        _kyakushitsuRows = c == null ? [] : c.Kyakushitsu.Zip(c.KyakushitsuStats)
            .Select(x => (Kyakushitsu.CategoryName(x.First.Kyakushitsu), "", x.First.Kyakushitsu, x.Second))
            .OrderBy(r => r.Item3).ToList();
        _umabanRows = c == null ? [] : c.Umaban.Zip(c.UmabanStats)
            .Select(x => (VoUtil.ToInt(x.First.Umaban).ToString(System.Globalization.CultureInfo.InvariantCulture), "", VoUtil.ToInt(x.First.Umaban), x.Second))
            .OrderBy(r => r.Item3).ToList();
        // The extra fifth field is only a sort key, frame × 10 + style; for example, frame 3 style
        // 2 gives 32, which sorts after 31 and before 41. It is dropped after the OrderBy.
        _wakubanRows = c == null ? [] : c.WakubanKyakushitsu.Zip(c.WakubanKyakushitsuStats)
            .Select(x => (x.First.Umaban + "枠", Kyakushitsu.CategoryShortName(x.First.Kyakushitsu), VoUtil.ToInt(x.First.Umaban), x.Second,
                VoUtil.ToInt(x.First.Umaban) * 10 + x.First.Kyakushitsu))
            .OrderBy(r => r.Item5).Select(r => (r.Item1, r.Item2, r.Item3, r.Item4)).ToList();

        foreach ((OddsGrid g, List<(string Name, string KyakushitsuShort, int Ban, CourseKeyStats S)> rows) in
                 new[] { (_kyakushitsu, _kyakushitsuRows), (_umaban, _umabanRows), (_wakuban, _wakubanRows) })
        {
            List<CourseKeyStats> stats = rows.Select(r => r.S).ToList();
            // Ranks are built from the list after sorting, so _ranks[g][k][i] belongs to row i of
            // the displayed order.
            _ranks[g] =
            [
                CourseStatsView.TopRanks(stats, s => s.WinRatioSmoothed),
                CourseStatsView.TopRanks(stats, s => s.RentaiRatioSmoothed),
                CourseStatsView.TopRanks(stats, s => s.FukushoRatioSmoothed),
            ];
            // One extra row for the fixed header; with no statistics only the header is left.
            g.RowCount = rows.Count + 1;
            g.Invalidate();
        }
        // The corner grid always shows every position group once statistics exist, even if
        // _cornerStats is shorter; DrawCorner blanks the missing rows.
        _corner.RowCount = _cornerStats.Length == 0 ? 1 : CoursePositionGroups.Names.Count + 1;
        _corner.Invalidate();
    }

    /// <summary>出走（予定）頭数.</summary>
    private int Tosu => _race?.ShussoOrTorokuTosu ?? 0;

    // --- 描画 ---

    private void DrawCorner(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_corner, e, CornerColumns);
            return;
        }
        int rowIndex = e.Row - 1;
        CellStyle style = GridColumns.CellStyleOf(CornerColumns, e.Col);
        // The fourth group row (index 3) is drawn bold.
        if (rowIndex == 3) style.Bold = true;
        string text = rowIndex >= _cornerStats.Length ? ""
            : e.Col == 0 ? CourseStatsView.CornerGroupNames[rowIndex] : RateText.OfRatio(_cornerStats[rowIndex].RentaiRatio);
        _corner.PaintCell(e, text, style);
    }

    private void DrawStats(OddsGrid grid, GridColumn[] columns,
        List<(string Name, string KyakushitsuShort, int Ban, CourseKeyStats S)> rows, int keyCols, GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(grid, e, columns);
            return;
        }
        int rowIndex = e.Row - 1;
        CellStyle style = GridColumns.CellStyleOf(columns, e.Col);
        // Grid rows past the list length are painted empty instead of indexing past its end.
        if (rowIndex >= rows.Count)
        {
            grid.PaintCell(e, "", style);
            return;
        }
        (string name, string kyakushitsu, int ban, CourseKeyStats s) = rows[rowIndex];

        // Dims numbers that cannot run in this race. With 6 runners, horse numbers 7 and up and
        // frames 7 and 8 are dimmed; with 12 runners, no frame is dimmed because the limit is
        // min(8, 12) = 8. With no runner count (0), nothing is dimmed, and the style grid is never
        // dimmed.
        bool isUnusedBan = Tosu > 0 && ((grid == _umaban && ban > Tosu) || (grid == _wakuban && ban > Math.Min(8, Tosu)));
        CellColors.PaintDim(ref style, isUnusedBan);

        string text;
        if (e.Col < keyCols)
        {
            if (e.Col == 0) style.Bold = true;
            text = e.Col == 0 ? name : kyakushitsu;
        }
        else
        {
            // The stat index counts from the first stat column: 0–4 are counts, 5–7 are ratios,
            // and 8 is the Z score.
            int ri = e.Col - keyCols;
            // Only the three ratio columns are coloured by rank, ri - 5 picks the matching rank
            // array, and dimmed rows get no rank colour.
            if (ri is >= 5 and <= 7 && !isUnusedBan) CellColors.PaintRank(ref style, _ranks[grid][ri - 5][rowIndex]);
            text = ri switch
            {
                0 => s.Total.ToString(System.Globalization.CultureInfo.InvariantCulture),
                1 => s.Chaku1.ToString(System.Globalization.CultureInfo.InvariantCulture),
                2 => s.Chaku2.ToString(System.Globalization.CultureInfo.InvariantCulture),
                3 => s.Chaku3.ToString(System.Globalization.CultureInfo.InvariantCulture),
                4 => s.Chakugai.ToString(System.Globalization.CultureInfo.InvariantCulture),
                5 => Percent(s.WinRatio),
                6 => Percent(s.RentaiRatio),
                7 => Percent(s.FukushoRatio),
                _ => s.FukushoRatioZ is not { } z ? "" : PyMath.Format(z, 1),
            };
        }
        grid.PaintCell(e, text, style);
    }

    /// <summary>
    /// Renders a ratio through the shared rate formatter, including the null case.
    /// </summary>
    private static string Percent(double? v) => RateText.OfRatio(v);

    // --- レイアウト ---

    /// <summary>一覧列のコード定義（成績5項目＋率4項目）.</summary>
    private static readonly GridColumn[] StatColumns =
    [
        new("出走", 6, AlignRight) { Grow = true },
        new("1着", 4, AlignRight) { Grow = true },
        new("2着", 4, AlignRight) { Grow = true },
        new("3着", 4, AlignRight) { Grow = true },
        new("着外", 6, AlignRight) { Grow = true },
        new("勝率", 6, AlignRight),
        new("連対率", 6, AlignRight),
        new("複勝率", 6, AlignRight),
        new("複勝率Z", 7, AlignRight),
    ];

    /// <summary>
    /// The first column is sized to fit the widest group label text.
    /// </summary>
    private static readonly GridColumn[] CornerColumns =
    [
        new("4角", ColWidth.Text("10以下"), AlignCenter),
        new("連対率", 6, AlignRight),
    ];

    /// <summary>
    /// Key columns are placed in front of StatColumns, so each stat column's index equals its grid
    /// column minus keyCols.
    /// </summary>
    private static readonly GridColumn[] KyakushitsuColumns =
        new[] { new GridColumn("脚質", ColWidth.Full(4), AlignCenter) }.Concat(StatColumns).ToArray();
    private static readonly GridColumn[] UmabanColumns =
        new[] { new GridColumn("番", 2, AlignCenter) }.Concat(StatColumns).ToArray();
    private static readonly GridColumn[] WakubanColumns =
        new[] { new GridColumn("枠", ColWidth.Full(2), AlignCenter),
            new GridColumn("脚質", ColWidth.Full(2), AlignCenter) }.Concat(StatColumns).ToArray();

    /// <summary>
    /// One fixed row serves as the header that both draw methods paint at row 0.
    /// </summary>
    private static OddsGrid Grid() => new() { Dock = DockStyle.Fill, FixedRows = 1, BlankColor = SystemColors.Control };

    private static Control Section(string title, OddsGrid grid)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(4) };
        var label = new Label
        {
            Text = title,
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 2, 0, 4),
            Font = FontCache.Of(SystemFonts.MessageBoxFont, FontStyle.Bold),
        };
        // The grid is added before its title label so the top-docked label is laid out first and
        // the grid fills the rest of the panel.
        panel.Controls.Add(grid);
        panel.Controls.Add(label);
        return panel;
    }
}
