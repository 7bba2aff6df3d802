/*
 * Shows the breeder or owner prize master list in a grid with two header rows, filtered by kana
 * initial, by whether the person started this year, and by typed name text, and sorted by clicking
 * the lower header row. Reload builds the full list into _all in a default order. ApplyFilter
 * narrows it into _rows, applies the current sort and resizes the grid. ApplyColumns rebuilds
 * _layout, _columns and _groups from the saved column visibility, and painting, header clicks and
 * CellText all index these by grid column, so they must stay in step. Data and visibility events
 * are subscribed in the constructor and removed on close.
 */
using System.Drawing;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// 賞金マスタ（生産者・馬主）の一覧。カナの頭・本年の出走・名前の入力で絞り込みます。金額は万円。
/// </summary>
public sealed class FormShokinMasterList : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private readonly FormMain _main;
    private readonly bool _isBanushi;
    /// <summary>
    /// Row 0 holds the group headings and row 1 the captions, so data starts at row 2, which RowAt,
    /// ApplyFilter and SelectAt rely on.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 2 };
    /// <summary>
    /// Index 0 is the "all" choice, so index i above 0 stands for KanaRow.Names[i - 1], which
    /// ApplyFilter matches with SelectedIndex - 1.
    /// </summary>
    private readonly ToolBarChoice _kanaRow = new(
        0,
        new[] { ("すべて", "カナの頭で絞り込みません") }
        .Concat(KanaRow.Names.Select(n => (n, "カナの頭文字が「" + n + "」の行のみ表示します"))).ToArray());
    /// <summary>
    /// ApplyFilter treats index 0 as the rule to keep only people with a this-year rank.
    /// </summary>
    private readonly ToolBarChoice _started = new(0,
    [
        ("本年に出走あり", "本年に出走のある人のみ表示します"),
        ("すべて", "本年に出走のない人も表示します"),
    ]);
    private readonly ToolStripTextBox _name = new()
    {
        ToolTipText = "名前・カナ・法人格つきの名称のどれかに含む人のみ表示します",
    };
    private readonly ToolStripLabel _count = ToolBars.Status();
    private readonly GridSortState<ShokinProfile> _sort = new();

    /// <summary>
    /// _all keeps every profile in the default order from Reload, and _rows is the filtered and
    /// sorted view that the grid paints.
    /// </summary>
    private List<ShokinProfile> _all = [];
    private List<ShokinProfile> _rows = [];

    // 表の列。上段の見出しは GroupOf のグループ（基本・本年・通算）で、表示状態は列の名前で保存します。
    private enum Col
    {
        /// <summary>
        /// The order is relied on: GroupOf compares with &lt;=, and subtracting ThisYear1 or Total1
        /// maps the 1st, 2nd, 3rd and out columns to items 0 to 3, so reordering members breaks
        /// both.
        /// </summary>
        Name, Kana, Address, Rank,
        ThisYear1, ThisYear2, ThisYear3, ThisYearOut, ThisYearRate, ThisYearRentai, ThisYearHon, ThisYearFuka,
        Total1, Total2, Total3, TotalOut, TotalRate, TotalRentai, TotalHon, TotalFuka,
    }
    /// <summary>
    /// Rank sorts after Address and not after ThisYearFuka, so it falls into the this-year group.
    /// The basic group holds Name, Kana and Address.
    /// </summary>
    private static string GroupOf(Col c) => c switch
    {
        <= Col.Address => "基本",       // 名前・カナ・住所
        <= Col.ThisYearFuka => "本年",
        _ => "通算",
    };

    /// <summary>true なら馬主一覧、false なら生産者一覧。</summary>
    public bool IsBanushi => _isBanushi;

    /// <summary>画面に付ける名称。</summary>
    private string KindName => _isBanushi ? "馬主" : "生産者";

    /// <summary>一覧に出せる列。馬主には住所の列がありません。</summary>
    private Col[] AllColumns =>
        [.. Enum.GetValues<Col>().Where(c => !_isBanushi || c != Col.Address)];

    /// <summary>
    /// Visible columns in display order, so a grid column index is an index into this array.
    /// </summary>
    private Col[] _layout;
    private GridColumn[] _columns;
    private (string Text, int Columns)[] _groups;
    /// <summary>
    /// Separate keys keep owner and breeder column choices saved apart.
    /// </summary>
    private string ColumnsKey => _isBanushi ? "banushi_master_list" : "breeder_master_list";

    public FormShokinMasterList(FormMain main, bool isBanushi)
    {
        _main = main;
        _isBanushi = isBanushi;
        Text = KindName + "一覧";
        AppIcon.Apply(this);
        // Fills _layout, _columns and _groups before any handler or paint reads them.
        ApplyColumns();
        _grid.FixedColsAsHeader = false;
        // Until Reload runs, only the two header rows exist.
        _grid.RowCount = 2;
        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += (_, row) => Open(row);
        _grid.HeaderClicked += (col, row) =>
        {
            // Only the caption row sorts. Clicks on the group row or outside the layout are
            // ignored.
            if (row != 1 || col is < 0 || col >= _layout.Length) return;
            // Sorting happens inside ApplyFilter, so the filter is re-run after the click updates
            // the sort state.
            _sort.Click(col, SortKeyOf(_layout[col]));
            ApplyFilter();
        };
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Open(_grid.CurrentRow);
            e.Handled = true;
        };
        _grid.CellRightClicked += (col, row, location) =>
        {
            // The context menu opens only from the name column.
            if (col < 0 || col >= _layout.Length || _layout[col] != Col.Name) return;
            var profile = RowAt(row);
            if (profile is not null)
                ShokinMasterMenu.Show(_main, _grid, location, new ShokinMasterTarget(_isBanushi, profile.Master.Code));
        };
        _kanaRow.Changed += ApplyFilter;
        _started.Changed += ApplyFilter;
        _name.TextChanged += (_, _) => ApplyFilter();
        // 名前入力の枠は、フォントに合った幅を取る。
        _name.AutoSize = false;
        // Width is ten full-width characters measured in the box's font plus 8 pixels of padding.
        _name.Size = new Size(TextRenderer.MeasureText(new string('あ', 10), _name.Font).Width + 8, _name.Height);
        // カナ欄と出走条件を1本の表示条件行に並べます。
        var toolBar = ToolBars.Create(this);
        toolBar.Items.AddRange(_kanaRow.Items);
        toolBar.Items.Add(new ToolStripSeparator());
        toolBar.Items.AddRange(_started.Items);
        toolBar.Items.AddRange(
        [
            new ToolStripSeparator(),
            ToolBars.Label("名前"), _name,
            new ToolStripSeparator(),
            ToolBars.ColumnsButton(toolBar, "表に表示する列を選択します", ChooseVisibleColumns),
            _count,
        ]);
        toolBar.Items.Add(ToolBars.ExportMenu(toolBar, "表示している一覧をファイルに保存します",
        [
            ("Excel", true, () => Export(true)),
            ("CSV", false, () => Export(false)),
        ]));
        Controls.Add(_grid);
        Controls.Add(toolBar);
        // Refreshes whenever the data store changes. This is removed in OnFormClosed.
        _main.Services.DataStore.Changed += Reload;
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
    }

    // 表示条件はこの一覧を開いた状態（名称・出走条件・カナの頭）。
    private void Export(bool excel)
    {
        // Conditions always include the title, kana and start choices. The name is added only when
        // it is non-blank after trimming.
        var conditions = new List<string> { Text, "カナ: " + _kanaRow.SelectedText, "出走: " + _started.SelectedText };
        if (_name.Text.Trim() != "") conditions.Add("名前: " + _name.Text.Trim());
        // The file name is the title followed by today's date as yyyyMMdd.
        GridExport.Save(this, _main, excel, Text, conditions,
            $"{Text}_{DateTime.Today:yyyyMMdd}",
            (Text, _grid));
    }

    private void OnColumnVisibilityChanged(string key)
    {
        // Changes saved for other lists' keys are ignored.
        if (key != ColumnsKey) return;
        ApplyColumns();
        ApplyFilter();
    }

    private void ApplyColumns()
    {
        var hidden = new HashSet<string>(ColumnVisibility.Hidden(ColumnsKey), StringComparer.Ordinal);
        // Name stays visible even if the hidden set lists it.
        _layout = [.. AllColumns.Where(c => c == Col.Name || !hidden.Contains(c.ToString()))];
        _columns = _layout.Select(ColumnOf).ToArray();
        _grid.Apply(_columns);
        // 上段はグループ見出しで、隠れた列は含めません
        _groups = _layout.GroupBy(GroupOf).Select(g => (g.Key, g.Count())).ToArray();
        _grid.ApplyGroups(_groups);
        // 「基本」の列は横スクロールしない固定列にします
        _grid.FixedCols = _layout.Count(c => GroupOf(c) == "基本");
        // The saved sort refers to a column index, which may now point at a different column, so
        // it is cleared.
        _sort.Reset();
        _grid.Invalidate();
    }

    /// <summary>表に表示する列を <see cref="ColumnVisibility"/> のチェックで選んで保存します。
    /// 名前は常に表示します。</summary>
    private void ChooseVisibleColumns()
    {
        // Builds one tree node per group with a check item per column, leaving Name out because it
        // cannot be hidden.
        var items = AllColumns.Where(c => c != Col.Name).GroupBy(GroupOf)
            .Select(g => new ColumnVisibility.Choice(null, g.Key,
                g.Select(c => new ColumnVisibility.Choice(c.ToString(),
                    // 順位は並びの基準を添えて示します。
                    c == Col.Rank ? $"順位（本賞金の多い順）" : ColumnOf(c).Caption)).ToList()))
            .ToList();
        ColumnVisibility.ChooseTree(this, null, [new(ColumnsKey, Text, items)], "名前は常に表示します。");
    }

    private static GridColumn ColumnOf(Col c) => c switch
    {
        Col.Name => new("名前", ColWidth.Full(12)),
        Col.Kana => new("カナ", ColWidth.Full(12)),
        Col.Address => new("住所", ColWidth.Full(8)) { LeftHeader = true },
        Col.Rank => new("順位", 4, AlignRight),
        Col.ThisYear1 or Col.Total1 => new("1着", 4, AlignRight) { Grow = true },
        Col.ThisYear2 or Col.Total2 => new("2着", 4, AlignRight) { Grow = true },
        Col.ThisYear3 or Col.Total3 => new("3着", 4, AlignRight) { Grow = true },
        Col.ThisYearOut or Col.TotalOut => new("着外", 6, AlignRight) { Grow = true },
        Col.ThisYearRate or Col.TotalRate => new("勝率", 6, AlignRight),
        Col.ThisYearRentai or Col.TotalRentai => new("連対率", 6, AlignRight),
        Col.ThisYearHon or Col.TotalHon => new("本賞金", 10, AlignRight),
        _ => new("付加賞金", 10, AlignRight),
    };

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Loads the data before sizing, so the grid width reflects the actual columns.
        Reload();
        // 表示してある列の全文が入る幅に合わせる。
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
                                  + (Width - ClientSize.Width) + 4, int.MaxValue);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // ColumnVisibility.Changed is accessed through the type, so the handler must be removed or
        // the closed form would keep being called.
        _main.Services.DataStore.Changed -= Reload;
        ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        base.OnFormClosed(e);
    }

    private void Reload()
    {
        var master = _main.Services.SeisekiMaster;
        // People with a this-year rank come first in rank order, and unranked people (null treated
        // as int.MaxValue) follow. Ties go to the larger total main prize, then to the ordinal
        // code. For example, two unranked people with prizes 500 and 300 appear as 500 then 300.
        _all = [.. (_isBanushi ? master.BuildBanushiList() : master.BuildBreederList())
            .OrderBy(p => p.ThisYearRank ?? int.MaxValue).ThenByDescending(p => p.Master.Total.HonShokin)
            .ThenBy(p => p.Master.Code, StringComparer.Ordinal)];
        ApplyFilter();
    }

    // ----- 表示条件（カナ行＋名称）-----

    /// <summary>表示条件（カナ行＋名称）を当てて、並べ替えを掛けて表を塗り替えます。</summary>
    private void ApplyFilter()
    {
        // The typed text is normalized the same way as names so the Contains checks compare like
        // with like. The kana check also passes it through ListKana.
        var name = NameText.ListName(_name.Text);
        _rows = _sort.Apply([.. _all.Where(p =>
        {
            var m = p.Master;
            // With "started this year" selected, people without a this-year rank are dropped.
            if (_started.SelectedIndex == 0 && p.ThisYearRank is null) return false;
            if (_kanaRow.SelectedIndex > 0 && KanaRow.Of(NameText.ListKana(m.NameKana)) != _kanaRow.SelectedIndex - 1) return false;
            // An empty search keeps every row. Otherwise a match in the name, the kana or the name
            // with corporate form is enough.
            return name == "" || NameText.ListName(m.Name).Contains(name, StringComparison.Ordinal)
                || NameText.ListName(NameText.ListKana(m.NameKana)).Contains(NameText.ListKana(name), StringComparison.Ordinal)
                || NameText.ListName(m.NameWithCo).Contains(name, StringComparison.Ordinal);
        })]);
        // The two header rows are counted in RowCount.
        _grid.RowCount = _rows.Count + _grid.FixedRows;
        // Selects the first data row, column 0 row 2.
        _grid.SelectAt(0, 2);
        _grid.Invalidate();
        // A count of 1234 shows as "1,234 件".
        _count.Text = $"{_rows.Count:#,0} 件";
    }

    private ShokinProfile? RowAt(int row)
    {
        // Subtracts the two header rows. Header rows and rows past the list give null.
        var index = row - 2;
        return index < 0 || index >= _rows.Count ? null : _rows[index];
    }

    private void Open(int row)
    {
        var profile = RowAt(row);
        if (profile is not null) ShokinMasterMenu.Open(_main, new ShokinMasterTarget(_isBanushi, profile.Master.Code));
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            _grid.PaintGroupHeader(e, _groups);
            return;
        }
        if (e.Row == 1)
        {
            // The sort state adds its indicator to the caption style before painting.
            var header = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref header);
            _grid.PaintCell(e, _columns[e.Col].Caption, header);
            return;
        }
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var profile = RowAt(e.Row);
        // Rows without a profile paint as empty text.
        _grid.PaintCell(e, profile is null ? "" : CellText(profile, _layout[e.Col], ref style), style);
    }

    // ----- 表示順 -----

    private IGridSortKey<ShokinProfile> SortKeyOf(Col col) => col switch
    {
        // 本年は順位の小さいほど上の人（昇順）。
        Col.Rank => GridSortKey<ShokinProfile>.Asc(p => p.ThisYearRank),
        Col.ThisYear1 or Col.ThisYear2 or Col.ThisYear3 or Col.ThisYearOut
            => GridSortKey<ShokinProfile>.Desc(p => CountValue(ThisYearCountOf(p), (int)col - (int)Col.ThisYear1)),
        Col.ThisYearRate => GridSortKey<ShokinProfile>.Desc(p => WinValue(ThisYearCountOf(p))),
        Col.ThisYearRentai => GridSortKey<ShokinProfile>.Desc(p => ThisYearCountOf(p).RentaiRatio),
        Col.ThisYearHon or Col.ThisYearFuka
            => GridSortKey<ShokinProfile>.Desc(p => MoneyValue(ThisYearSetOf(p), col == Col.ThisYearHon)),
        Col.Total1 or Col.Total2 or Col.Total3 or Col.TotalOut
            => GridSortKey<ShokinProfile>.Desc(p => CountValue(p.Master.Total.Count, (int)col - (int)Col.Total1)),
        Col.TotalRate => GridSortKey<ShokinProfile>.Desc(p => WinValue(p.Master.Total.Count)),
        Col.TotalRentai => GridSortKey<ShokinProfile>.Desc(p => p.Master.Total.Count.RentaiRatio),
        Col.TotalHon or Col.TotalFuka
            => GridSortKey<ShokinProfile>.Desc(p => MoneyValue(p.Master.Total, col == Col.TotalHon)),
        _ => TextKey(col),
    };

    /// <summary>
    /// Text columns sort by the same text CellText shows. The style is a throwaway because only the
    /// string matters here.
    /// </summary>
    private IGridSortKey<ShokinProfile> TextKey(Col col) => GridSortKey<ShokinProfile>.ByText(_all, p =>
    {
        var style = default(CellStyle);
        return CellText(p, col, ref style);
    });

    // 着数の数値は ChakuKaisuCells.CountValue が比較用に出します。
    internal static double? CountValue(ChakuKaisu c, int item) => ChakuKaisuCells.CountValue(c, item);

    internal static double? WinValue(ChakuKaisu c) => ChakuKaisuCells.WinValue(c);

    // 出走のない集計の賞金は null を返します。
    internal static double? MoneyValue(ShokinSet s, bool hon) =>
        s.Count.Total == 0 ? null : hon ? s.HonShokin : s.FukaShokin;

    /// <summary>
    /// A profile that did not start this year counts as default, so its this-year sort values come
    /// from an empty count.
    /// </summary>
    internal static ChakuKaisu ThisYearCountOf(ShokinProfile p) => p.IsThisYear ? p.Master.ThisYear.Count : default;
    internal static ShokinSet ThisYearSetOf(ShokinProfile p) => p.IsThisYear ? p.Master.ThisYear : EmptySet;

    private static readonly ShokinSet EmptySet = new();

    // 賞金は万円で表示します。
    private static string Money(ShokinSet s, bool hon) =>
        s.Count.Total == 0 ? "" : NumberText.Yen(hon ? s.HonShokinMan : s.FukaShokinMan);

    /// <summary>
    /// Returns the display text for one cell and may set bold or other style through the ref
    /// parameter.
    /// </summary>
    private static string CellText(ShokinProfile p, Col col, ref CellStyle style)
    {
        var m = p.Master;
        // Non-this-year profiles read EmptySet, and Money blanks any set whose count total is 0.
        var y = p.IsThisYear ? m.ThisYear : EmptySet;
        switch (col)
        {
            case Col.Name: style.Bold = true; return NameText.ListName(m.Name);
            case Col.Kana: return NameText.ListKana(m.NameKana);
            // Only a BreederMaster carries an address. Anything else shows empty.
            case Col.Address: return (m as BreederMaster)?.Address ?? "";
            // Uses the invariant culture so the rank digits do not depend on locale.
            case Col.Rank: return p.ThisYearRank is { } rank ? rank.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            // The offset from ThisYear1 selects the item, so ThisYear3 gives 2.
            case Col.ThisYear1 or Col.ThisYear2 or Col.ThisYear3 or Col.ThisYearOut: return ChakuKaisuCells.Count(y.Count, (int)col - (int)Col.ThisYear1);
            case Col.ThisYearRate: return ChakuKaisuCells.WinRate(y.Count);
            // RentaiRate may change the cell style as well as return the text.
            case Col.ThisYearRentai: return ChakuKaisuCells.RentaiRate(y.Count, ref style);
            case Col.ThisYearHon or Col.ThisYearFuka: return Money(y, col is Col.ThisYearHon);
            case Col.Total1 or Col.Total2 or Col.Total3 or Col.TotalOut: return ChakuKaisuCells.Count(m.Total.Count, (int)col - (int)Col.Total1);
            case Col.TotalRate: return ChakuKaisuCells.WinRate(m.Total.Count);
            case Col.TotalRentai: return ChakuKaisuCells.RentaiRate(m.Total.Count, ref style);
            // Only TotalHon and TotalFuka reach this default, and Money picks the main or added
            // prize from the column.
            default: return Money(m.Total, col is Col.TotalHon);
        }
    }
}
