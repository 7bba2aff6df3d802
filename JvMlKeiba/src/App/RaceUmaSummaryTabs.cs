/*
 * Builds one grid tab per summary kind and fills them from a race-horse summary when the screen
 * opens. Each tab's Section keeps two row lists. BaseRows holds the kind's own order. Rows holds
 * what is shown after any header-click sort. Drawing, double-click or Enter lookups and export all
 * read Rows, so a clicked or saved line matches the displayed one. Tabs and _sections are appended
 * together, so a tab index also indexes its section.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>競走馬集計画面のタブ群。種類バーが切り替えるタブを事前に作っておき、表示は画面を開く時だけ行う。</summary>
internal sealed class RaceUmaSummaryTabs
{
    const HorizontalAlignment AlignLeft = HorizontalAlignment.Left, AlignRight = HorizontalAlignment.Right;

    /// <summary>
    /// Receives the filtered race list request when a row is double-clicked or Enter is pressed.
    /// </summary>
    readonly FormMain _main;
    /// <summary>
    /// Parallel to Tabs.TabPages. Members below clamp a negative SelectedIndex to 0 and index this
    /// list directly, so at least one tab is assumed.
    /// </summary>
    readonly List<Section> _sections = [];

    public PageTabControl Tabs { get; } = new() { Dock = DockStyle.Fill };

    /// <summary>ダブルクリック先の出走一覧画面へ渡す絞込み（様式など条件パネルが持つ項目を引き継ぐ）。</summary>
    public RaceUmaSearchCondition Condition { get; set; } = new();

    public RaceUmaSummaryTabs(FormMain main, IEnumerable<SummaryTab> tabs)
    {
        _main = main;
        // Tabs are added in enumeration order, which keeps each page index equal to its section
        // index.
        foreach (var t in tabs) Add(t);
    }

    /// <summary>今表示している集計タブのマス。コピー・保存の対象。</summary>
    public OddsGrid ActiveGrid => _sections[Math.Max(Tabs.SelectedIndex, 0)].Grid;

    /// <summary>全てのタブの中で一番幅が広いマスの表示域幅（最大化の幅に使う）。</summary>
    public int MaxGridWidth => _sections.Max(s => s.Grid.GetGridWidth());

    /// <summary>マスの行の高さ（フォント切替時にフォーム側の幅計算が参照する）。</summary>
    public int RowHeight => _sections[0].Grid.RowHeight;

    /// <summary>保存する節。all=false なら今開いている集計の1つだけ。</summary>
    public List<RaceUmaSummaryExport.Section> ExportSections(bool all = true)
        => (all ? _sections : [_sections[Math.Max(Tabs.SelectedIndex, 0)]])
            .Select(s => new RaceUmaSummaryExport.Section(s.Columns[0].Caption, s.Rows))
            .ToList();

    /// <summary>
    /// Used by ExportFileName to tell a single-tab file apart.
    /// </summary>
    public string SelectedTitle => Tabs.TabPages[Math.Max(Tabs.SelectedIndex, 0)].Text;

    /// <summary>ツールバーの「保存」ボタン（Excel/CSV の 全タブ/このタブ）。ツールバー共通の部品で作る。</summary>
    public static ToolStripDropDownButton ExportMenu(ToolStrip strip, Action<bool, bool> export)
        => ToolBars.ExportMenu(
            strip, "集計をファイルに保存します（全タブは1つのファイルに縦に並べます。先頭に条件）",
            ("Excel（全タブ）", true, () => export(true, true)),
            ("Excel（このタブ）", true, () => export(true, false)),
            ("CSV（全タブ）", false, () => export(false, true)),
            ("CSV（このタブ）", false, () => export(false, false)));

    /// <summary>
    /// Example: name "X" with all=false becomes "X_" plus the selected tab title before
    /// FileNames.Safe is applied.
    /// </summary>
    public string ExportFileName(string name, bool all)
        => FileNames.Safe(all ? name : $"{name}_{SelectedTitle}");

    /// <summary>画面が開いた時に集計を埋める（種類ごとに抽出と並び順が違う）。</summary>
    public void Fill(RaceUmaSummary summary)
    {
        foreach (var section in _sections)
        {
            // Pre-ordering happens before WithFixedRows. Fixed-label tabs therefore end up in
            // fixed-label order with extra labels keeping the pre-ordered sequence. Wins sorts by
            // 1st, then 2nd, then 3rd place counts descending, and breaks ties by fewer total
            // runs.
            var rows = summary.RowsOf(section.Key);
            rows = section.Order switch
            {
                SummaryRowOrder.KeyDescending => [.. Enumerable.Reverse(rows)],
                SummaryRowOrder.Wins => [.. rows.OrderByDescending(r => r.Chaku1).ThenByDescending(r => r.Chaku2)
                                                .ThenByDescending(r => r.Chaku3).ThenBy(r => r.Total)],
                _ => rows,
            };
            if (section.FixedRows) rows = WithFixedRows(section.Key, rows);
            section.BaseRows = rows;
            // Re-applies the section's current header sort, so refilling keeps the user's chosen
            // sort column.
            ApplySort(section);
            // One extra row for the header. With zero rows the count is 2, and DrawCell paints the
            // single data row blank because its index is past Rows.
            section.Grid.RowCount = Math.Max(rows.Count, 1) + 1;
            section.Grid.Invalidate();
        }
    }

    /// <summary>固定の欄のタブ（距離・斤量・場所・開催回）は、集計が無かった値も0件の行にして、欄に並ぶ値を全部出す。</summary>
    static List<RaceUmaSummaryRow> WithFixedRows(RaceUmaSummaryKey key, List<RaceUmaSummaryRow> rows)
    {
        // Labels must be unique: ToDictionary throws on a duplicate key.
        var byLabel = rows.ToDictionary(r => r.Label, StringComparer.Ordinal);
        // Every fixed label appears once in fixed order. A missing one becomes an otherwise empty
        // row carrying only Label and Order.
        var all = RaceUmaSummaryKey.FixedLabels(key.Name).Select(f =>
            byLabel.TryGetValue(f.Label, out var r) ? r : new RaceUmaSummaryRow { Label = f.Label, Order = f.Order }).ToList();
        var known = RaceUmaSummaryKey.FixedLabels(key.Name).Select(f => f.Label).ToHashSet(StringComparer.Ordinal);
        // Labels outside the fixed list are appended after it, in their incoming order, so no data
        // is dropped.
        all.AddRange(rows.Where(r => !known.Contains(r.Label)));
        return all;
    }

    void Add(SummaryTab tab)
    {
        // 節が持つ内容（絞込みキー・欄の仕様）。種類ボタン選択時はこの節を画面へ出す。
        var section = new Section
        {
            Key = RaceUmaSummaryKey.All.Single(k => k.Name == tab.Key),
            Columns = ColumnsOf(tab.Caption, tab.Width),
            Order = tab.Order,
            FixedRows = tab.FixedRows,
            TrackColor = tab.TrackColor,
            Grid = new OddsGrid { Dock = DockStyle.Fill, FixedRows = 1 },
        };
        GridColumns.Apply(section.Grid, section.Columns);
        // Each handler captures its own section, so events from one grid never touch another tab.
        section.Grid.DrawCell += e => DrawCell(section, e);
        // ダブルクリック・ダブルクリック相当（Enter）→ その行（騎手・生産者・欄の値など）で絞込んだ出走一覧。条件パネルの他項目も引き継ぐ。
        void ShowRows(int row)
        {
            // Grid row 0 is the header. Row 1 maps to Rows[0], and the header or a blank filler
            // row is ignored.
            var index = row - 1;
            if (index < 0 || index >= section.Rows.Count) return;
            // Reads Rows, not BaseRows, so the label matches the sorted line the user sees.
            _main.ShowRaceUmaSearch(Condition.WithSummary(section.Key.Name, section.Rows[index].Label));
        }
        section.Grid.CellDoubleClicked += (_, r) => ShowRows(r);
        section.Grid.HeaderClicked += (c, _) => SortBy(section, c);
        section.Grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            ShowRows(section.Grid.CurrentRow);
            // Marks the Enter key as handled after the lookup.
            e.Handled = true;
        };

        var page = new TabPage(tab.Title);
        page.Controls.Add(section.Grid);
        Tabs.TabPages.Add(page);
        _sections.Add(section);
    }

    /// <summary>
    /// Column positions are fixed: SortValueOf and CellText switch on these indexes, so reordering
    /// here must be mirrored there.
    /// </summary>
    internal static GridColumn[] ColumnsOf(string caption, ColWidth width) =>
    [
        new(caption, width, AlignLeft) { LeftHeader = true },
        new("1着", ColWidth.Narrow, AlignRight) { Grow = true },
        new("2着", ColWidth.Narrow, AlignRight) { Grow = true },
        new("3着", ColWidth.Narrow, AlignRight) { Grow = true },
        new("着外", ColWidth.Wide, AlignRight) { Grow = true },
        new("計", ColWidth.Wide, AlignRight) { Grow = true },
        new("勝率", ColWidth.Wide, AlignRight),
        new("連対率", ColWidth.Wide, AlignRight),
        new("複勝率", ColWidth.Wide, AlignRight),
        new("単回収", ColWidth.Wide, AlignRight),
        new("平均人気", ColWidth.Narrow, AlignRight),
        new("平均着順", ColWidth.Narrow, AlignRight),
    ];

    /// <summary>見出しを押して表示中の行をその数値で並べ替える。既定（0=なし）と集計（集合）は並び順が無いので触らない。</summary>
    static void SortBy(Section s, int col)
    {
        if (col < 0 || col >= s.Columns.Length) return;
        // Click cycle on a numeric column: first click sorts descending, second ascending, third
        // returns to base order (SortCol 0). Example for column 6: descending, then ascending,
        // then base order. Clicking column 0 also resets to base order.
        if (col > 0 && col == s.SortCol && !s.SortDescending) { s.SortCol = 0; s.SortDescending = false; }
        else if (col > 0 && col == s.SortCol) { s.SortDescending = false; }
        else { s.SortCol = col; s.SortDescending = col > 0; }
        ApplySort(s);
        s.Grid.Invalidate();
        // Moves the selection to the first data row after re-sorting.
        s.Grid.SelectAt(0, s.Grid.FixedRows);
    }

    static void ApplySort(Section s)
    {
        // Column 0 or an index without a sort value leaves Rows as the same list instance as
        // BaseRows.
        var value = s.SortCol > 0 ? SortValueOf(s.SortCol) : null;
        if (value is null) { s.Rows = s.BaseRows; return; }
        var sorted = s.BaseRows.Where(r => value(r) is not null);
        // Rows with a null value, such as no ratio yet, always go last in base order whatever the
        // direction. The LINQ ordering is stable, so ties keep base order.
        s.Rows = [.. s.SortDescending ? sorted.OrderByDescending(r => value(r)) : sorted.OrderBy(r => value(r)),
                  .. s.BaseRows.Where(r => value(r) is null)];
    }

    /// <summary>並べ替え列（1着・2着・3着・着外・計・勝率・連対率・複勝率・単回収・平均人気・平均着順）の数値。</summary>
    static Func<RaceUmaSummaryRow, double?>? SortValueOf(int col) => col switch
    {
        1 => r => r.Chaku1,
        2 => r => r.Chaku2,
        3 => r => r.Chaku3,
        4 => r => r.Chakugai,
        5 => r => r.Total,
        6 => r => r.WinRatio,
        7 => r => r.RentaiRatio,
        8 => r => r.FukushoRatio,
        9 => r => r.TanshoReturn,
        10 => r => r.AverageNinki,
        11 => r => r.AverageChakujun,
        _ => null,
    };

    /// <summary>1行ずつ並べる。行0＝欄見出し、行1以降＝指標行。
    /// 切替の種類は最初の欄（名称列）にトラック種類の淡い地を敷き、他の欄は従来と同じ地。</summary>
    static void DrawCell(Section s, GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            var header = CellStyle.Aligned(s.Columns[e.Col].HeaderAlign);
            // The sort colour is painted only on the active numeric column, with the direction
            // passed as ascending.
            if (e.Col == s.SortCol && s.SortCol > 0) GridSortColors.Paint(ref header, !s.SortDescending);
            s.Grid.PaintCell(e, s.Columns[e.Col].Caption, header);
            return;
        }
        var style = GridColumns.CellStyleOf(s.Columns, e.Col);
        var index = e.Row - 1;
        var text = "";
        if (index < s.Rows.Count)
        {
            // CellText may recolour the style, so the track tint is applied after it and takes
            // effect last.
            text = CellText(s.Rows[index], e.Col, ref style);
            // Only the name column of tabs flagged TrackColor is tinted, and only when a track
            // type can be derived from the row.
            if (e.Col == 0 && s.TrackColor && RaceUmaSummaryKey.TrackTypeOfTrackKyori(s.Rows[index]) is { } t) CellColors.PaintTrackType(ref style, t);
        }
        s.Grid.PaintCell(e, text, style);
    }

    /// <summary>1行の列ごとの表示。連対率はランクの色、単回収は回収率の色を付ける。</summary>
    internal static string CellText(RaceUmaSummaryRow r, int col, ref CellStyle style)
    {
        switch (col)
        {
            // Indexes follow ColumnsOf.
            case 0: return r.Label;
            case 1: return Count(r.Chaku1);
            case 2: return Count(r.Chaku2);
            case 3: return Count(r.Chaku3);
            case 4: return Count(r.Chakugai);
            case 5: return Count(r.Total);
            case 6: return RateText.OfRatio(r.WinRatio);
            case 7:
                if (r.RentaiRatio is { } p) CellColors.PaintRank(ref style, Rank.OfRentaiRatio(p));
                return RateText.OfRatio(r.RentaiRatio);
            case 8: return RateText.OfRatio(r.FukushoRatio);
            case 10: return r.AverageNinki is { } n ? PyMath.FormatFloat(n, 1) : "";
            case 11: return r.AverageChakujun is { } cj ? PyMath.FormatFloat(cj, 1) : "";
            // Column 9, and any index not listed, shows the win-bet return as a percent with its
            // return colour.
            default:
                CellColors.PaintReturn(ref style, r.TanshoReturn);
                return RateText.OfPercent(r.TanshoReturn);
        }
    }

    /// <summary>
    /// Invariant culture keeps counts free of culture-specific formatting.
    /// </summary>
    static string Count(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    sealed class Section
    {
        public required RaceUmaSummaryKey Key;
        public required GridColumn[] Columns;
        public required SummaryRowOrder Order;
        public bool FixedRows;
        public bool TrackColor;
        public required OddsGrid Grid;
        public int SortCol;
        public bool SortDescending;
        /// <summary>
        /// Displayed order, sorted by header click. It may be the same list object as BaseRows.
        /// </summary>
        public List<RaceUmaSummaryRow> Rows = [];
        /// <summary>
        /// Order set by Fill, restored when sorting is cleared.
        /// </summary>
        public List<RaceUmaSummaryRow> BaseRows = [];
    }
}
