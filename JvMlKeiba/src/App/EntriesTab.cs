/*
 * Builds a sortable race card on an OddsGrid with one row per horse: a left block (basic columns,
 * result columns or none), then optional common rating and model groups, then the caller's column
 * groups. The constructor flattens every group into _columns, and _map turns any non-left column
 * into (group, item); callbacks receive tab-relative group numbers, with the common groups
 * subtracted. NameColumns gives each column a hide name, and ApplyWidths reads the stored hidden
 * sets to collapse columns, so NameColumns must run before ApplyWidths whenever group choices
 * change. Displayed rows come from _source through the optional order function and then
 * EntriesSortState, which can be kept in step with other tabs through EntriesSortPreference.
 * FixedSource offers the same fixed columns to other tabs for borrowing.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Domain.Rating;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace JvMlKeiba.App;

/// <summary>
/// 馬ごとに一行で出馬表を出し、値をそのままソートできる表（MdiEntries）。
/// </summary>
internal sealed class EntriesTab : IEntriesColumnLender, IEntriesColumnSource
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;
    /// <summary>
    /// Row 0 holds group titles and row 1 holds column captions, so entry i is drawn at grid row i
    /// + HeaderRows; every handler subtracts this before indexing _entries.
    /// </summary>
    private const int HeaderRows = 2;

    /// <summary>先頭に足した共通のまとまりの数</summary>
    private readonly int _common;

    private readonly OddsGrid _grid;
    private readonly EntriesLeft _left;

    /// <summary>左端の固定列（基本情報・結果）</summary>
    private readonly GridColumn[] _leftColumns;

    /// <summary>
    /// When set, rearranges _source before _sort is applied; setting it also turns shared sorting
    /// off (see SharesSort).
    /// </summary>
    private readonly Func<List<RaceUma>, List<RaceUma>>? _order;
    private readonly GridColumn[] _columns;
    /// <summary>
    /// Draws cells of the caller's groups and receives tab-relative group numbers.
    /// </summary>
    private readonly EntriesCellText _cellText;

    /// <summary>左端より後の列 → (まとまり, その中の項目)</summary>
    private readonly (int Group, int Item)[] _map;

    /// <summary>各まとまりの先頭の列（左端を除いた位置）</summary>
    private readonly int[] _groupStart;

    /// <summary>
    /// Gives sort keys for caller groups by tab-relative (group, item); a null result makes that
    /// column unsortable.
    /// </summary>
    private readonly EntriesSortKeyOf? _sortKeyOf;
    /// <summary>
    /// One title per group, common groups first; Reload may replace the entries after _common, so
    /// this is not readonly.
    /// </summary>
    private string[] _titles;
    private readonly string[] _shortTitles;
    /// <summary>
    /// ColumnVisibility keys for the hidden names of the left block and common groups; every tab
    /// with the same kind of left block reads the same key.
    /// </summary>
    public const string BasicColumnsKey = "entries_basic";
    public const string ResultColumnsKey = "entries_result";

    private readonly string _tabTitle;
    /// <summary>
    /// Hide name of every column, indexed like _columns; rebuilt by NameColumns.
    /// </summary>
    private string[] _names;

    /// <summary>同じ列の並びを持つまとまりの最初の番号。なければ -1</summary>
    private int[] _repeatOf;

    /// <summary>
    /// Optional caller filter on (tab group, item); false collapses the column whatever the user
    /// chose.
    /// </summary>
    private Func<int, int, bool>? _tabVisible;
    /// <summary>
    /// Callbacks behind double-click and right-click on caller cells, each given tab-relative group
    /// numbers.
    /// </summary>
    private readonly Func<RaceUma, int, int, RaceUma>? _pastRun;
    private readonly Func<RaceUma, int, int, bool>? _openCell;
    private readonly Action<RaceUma>? _activate;
    private Func<RaceUma, string?>? _rightToolTip;
    /// <summary>
    /// Set by FixColumns; once true, tab-level hidden names are ignored and the tab section is left
    /// out of the chooser.
    /// </summary>
    private bool _columnsFixed;
    private string? _tabId;
    /// <summary>
    /// Per-group ids and column-id arrays, common groups first; a null column-id array makes
    /// NameColumns and Signature fall back to captions.
    /// </summary>
    private readonly string[] _groupIds;
    private readonly string[][] _groupColumnIds;
    /// <summary>
    /// Sort key name of the 馬番 column; used to find the default sort when there is no left block,
    /// and ascending 馬番 is stored as the empty preference instead of this name.
    /// </summary>
    private const string UmabanSortName = "basic:Umaban";

    /// <summary>
    /// ResultCol ordinals index ResultColumns directly, so these helpers let other code draw and
    /// sort result columns without a tab.
    /// </summary>
    internal static GridColumn ResultColumnOf(ResultCol col) => ResultColumns[(int)col];

    /// <summary>
    /// Label from LeftDescriptions by enum name, else the caption: ResultCol.Odds gives 単勝オッズ,
    /// while ResultCol.C1 has no entry and gives 1C.
    /// </summary>
    internal static string ResultColumnLabel(ResultCol col) =>
        LeftDescriptions.GetValueOrDefault(col.ToString()) ?? ResultColumns[(int)col].Caption;

    internal static string ResultCellText(RaceUma h, ResultCol col, ref CellStyle style) =>
        ResultText(h, col, ref style);

    internal static IGridSortKey<RaceUma> ResultSortKeyOf(ResultCol col) => ResultSortKey(col);

    /// <summary>
    /// Looks up the tab that the constructor registered for the grid; null for a null grid or a
    /// grid never wrapped.
    /// </summary>
    public static EntriesTab? Of(OddsGrid grid) =>
        grid is not null && ByGrid.TryGetValue(grid, out var tab) ? tab : null;

    /// <summary>
    /// Key for this tab's hidden names: TabId when set, otherwise the TabPage text found in the
    /// constructor, so tabs without an id and with equal titles share one hidden set.
    /// </summary>
    private string TabKey => "entries_tab_" + (TabId ?? _tabTitle);

    /// <summary>
    /// Setting reruns NameColumns, because repeat detection only considers groups chosen by
    /// columns, and then reapplies widths; null restores Columns for every group.
    /// </summary>
    public Func<int, EntriesGroupChoice>? GroupChoice
    {
        set
        {
            _groupChoice = value ?? (_ => EntriesGroupChoice.Columns);
            NameColumns();
            ApplyWidths();
        }
    }

    /// <summary>
    /// Display order of _source; rows and handlers index this list, while openUma receives
    /// positions in _source.
    /// </summary>
    private List<RaceUma> _entries = new();
    private readonly EntriesSortState _sort = new();
    private List<RaceUma> _source = new();
    private Func<int, EntriesGroupChoice> _groupChoice = _ => EntriesGroupChoice.Columns;
    /// <summary>
    /// Past-run number per tab group; a number adds a "#n" suffix to that group's hide name.
    /// </summary>
    private Func<int, int?> _pastRunNumber = _ => null;

    /// <summary>
    /// Builds the column layout, registers the grid in ByGrid, subscribes to visibility and sort
    /// preference events (unsubscribed when the grid is disposed) and wires clicks, the Enter key
    /// and tooltips.
    /// </summary>
    public EntriesTab(OddsGrid grid, IReadOnlyList<EntriesColumnGroup> groups, EntriesCellText cellText, Action<int> openUma,
        EntriesLeft left = EntriesLeft.Basic, Func<List<RaceUma>, List<RaceUma>>? order = null, Action<RaceUma>? activate = null,
        bool commonModels = true, EntriesSortKeyOf? sortKey = null, Func<RaceUma, int, int, bool>? openCell = null,
        Func<RaceUma, int, int, RaceUma>? pastRun = null)
    {
        _sortKeyOf = sortKey;
        _pastRun = pastRun;
        _openCell = openCell;
        _activate = activate;
        _grid = grid;
        _cellText = cellText;
        _left = left;
        // Result shows ResultColumns, None has no left block and anything else shows BasicColumns;
        // the enum ordinals match these arrays' indexes.
        _leftColumns = left switch
        {
            EntriesLeft.Result => ResultColumns,
            EntriesLeft.None => Array.Empty<GridColumn>(),
            _ => BasicColumns,
        };
        _order = order;
        // Common groups appear only with the basic left block: all three when commonModels is
        // true, only RA/PR otherwise, so _common is 3, 1 or 0.
        EntriesColumnGroup[] common = left != EntriesLeft.Basic
            ? Array.Empty<EntriesColumnGroup>()
            : commonModels ? CommonGroups : new[] { RatingOnlyGroup };
        _common = common.Length;
        groups = common.Concat(groups).ToList();
        _titles = groups.Select(g => g.Title).ToArray();
        _groupIds = groups.Select(g => g.Id).ToArray();
        _groupColumnIds = groups.Select(g => g.ColumnIds).ToArray();
        _shortTitles = groups.Select(g => g.ShortTitle).ToArray();
        // _columns is the left block followed by each group's columns in order; _map has one
        // (group, item) per non-left column, e.g. with three common groups of two columns,
        // non-left column 6 maps to (3, 0), the first caller group.
        _columns = _leftColumns.Concat(groups.SelectMany(g => g.Columns)).ToArray();
        _map = groups.SelectMany((g, gi) => g.Columns.Select((_, ci) => (gi, ci))).ToArray();
        _groupStart = new int[groups.Count];
        // Each start is the sum of the earlier groups' column counts: groups of 2, 2, 2 and 5
        // columns start at 0, 2, 4 and 6.
        for (var i = 1; i < groups.Count; i++)
        {
            _groupStart[i] = _groupStart[i - 1] + groups[i - 1].Columns.Length;
        }

        // The left block is frozen; FrozenColumns can change the count later.
        grid.FixedRows = HeaderRows;
        grid.FixedCols = _leftColumns.Length;
        grid.FixedColsAsHeader = false;
        Control? page = grid;
        // Walks up the parent chain to the enclosing TabPage; its text becomes the tab title and,
        // without a TabId, part of TabKey. With no TabPage the title is empty.
        while (page is not null && page is not TabPage)
        {
            page = page.Parent;
        }
        _tabTitle = page?.Text ?? "";
        // NameColumns has to run first, since ApplyWidths does nothing while _names is null.
        NameColumns();
        ApplyWidths();
        ByGrid.AddOrUpdate(grid, this);
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        grid.Disposed += (_, _) => ColumnVisibility.Changed -= OnColumnVisibilityChanged;

        // One span for the whole left block at column 0 and one per group at its first column;
        // other entries stay 0. With 20 basic columns and groups of 2 and 5 this gives
        // spans[0]=20, spans[20]=2, spans[22]=5.
        var spans = new int[_columns.Length];
        if (_leftColumns.Length != 0)
        {
            spans[0] = _leftColumns.Length;
        }
        for (var g = 0; g < groups.Count; g++)
        {
            spans[_leftColumns.Length + _groupStart[g]] = groups[g].Columns.Length;
        }
        grid.SetHeaderSpans(spans, 0);
        grid.DrawCell += DrawCell;

        // The default sort is 馬番: with a left block that is column 1, BasicCol.Umaban, since
        // Result never shares sort; with no left block it is the first column whose key is named
        // basic:Umaban, or none. ApplySharedSort then applies any stored preference over it.
        if (SharesSort)
        {
            var initial = left != EntriesLeft.None
                ? 1
                : Enumerable.Range(0, _columns.Length).FirstOrDefault(c => SortKeyOf(c)?.Name == UmabanSortName, -1);
            if (initial >= 0)
            {
                _sort.SetDefault(initial, SortKeyOf(initial));
            }
            ApplySharedSort();
            EntriesSortPreference.Changed += OnSharedSortChanged;
            grid.Disposed += (_, _) => EntriesSortPreference.Changed -= OnSharedSortChanged;
        }

        // Only clicks on the caption row of sortable columns sort. A column that means the same on
        // every tab then writes its key to EntriesSortPreference, with ascending 馬番 written as the
        // empty name, which ApplySharedSort turns into a reset.
        grid.HeaderClicked += (col, row) =>
        {
            if (row != 1 || SortKeyOf(col) is not { } key)
            {
                return;
            }
            _sort.Click(col, key);
            _entries = Ordered();
            grid.Invalidate();
            if (SharesSort && SortKeyOf(_sort.Col) is { } shared && IsSharedSortCol(_sort.Col))
            {
                EntriesSortPreference.Set(shared.Name == UmabanSortName && !_sort.Reversed ? "" : shared.Name, _sort.Reversed);
            }
        };

        // Column of 印 in the left block, -1 without one; clicks there edit the mark instead of
        // opening anything.
        var markCol = left switch
        {
            EntriesLeft.Result => (int)ResultCol.Mark,
            EntriesLeft.None => -1,
            _ => (int)BasicCol.Mark,
        };

        bool IsMarkCol(int col) => col == markCol || IsTabFlag(TabIsMark, col);

        // Past run behind a caller cell; null for left or common columns, rows outside _entries,
        // or when no pastRun callback was given.
        RaceUma? PastRunAt(int col, int i)
        {
            if (pastRun == null || col < _leftColumns.Length || i < 0 || i >= _entries.Count)
            {
                return null;
            }
            var (group, item) = _map[col - _leftColumns.Length];
            return group >= _common ? pastRun(_entries[i], group - _common, item) : null;
        }

        // Double-click and Enter handler, first success wins: 印 does nothing, 騎手 and 調教師 open a
        // master link, a past-run cell opens that race's entries, then openCell, then activate for
        // non-common columns, and finally openUma with the _source position, which is -1 on header
        // rows.
        void OpenAt(int col, int row)
        {
            var i = row - HeaderRows;
            if (IsMarkCol(col))
            {
                return;
            }
            if (i >= 0 && i < _entries.Count)
            {
                var main = grid.FindForm()?.MdiParent as FormMain;
                if (SeisekiMasterLink.Open(main, MasterTargetOf(col, _entries[i]) ?? TabMasterTargetOf(col, _entries[i])))
                {
                    return;
                }
            }
            if (PastRunAt(col, i) is { } past && grid.FindForm()?.MdiParent is FormMain form)
            {
                form.ShowEntries(past.RaceCode, null);
                return;
            }
            if (openCell != null && col >= _leftColumns.Length && i >= 0 && i < _entries.Count)
            {
                var (group, item) = _map[col - _leftColumns.Length];
                if (group >= _common && openCell(_entries[i], group - _common, item))
                {
                    return;
                }
            }
            if (activate != null && col >= _leftColumns.Length && _map[col - _leftColumns.Length].Group >= _common &&
                i >= 0 && i < _entries.Count)
            {
                activate(_entries[i]);
                return;
            }
            openUma(SourceIndex(i));
        }

        // A single click acts only on 印, asking the form to edit that horse's mark at the click
        // point.
        grid.CellClicked += (col, row, location) =>
        {
            var i = row - HeaderRows;
            if (IsMarkCol(col) && i >= 0 && i < _entries.Count)
            {
                (grid.FindForm() as IUmaMarkEditor)?.EditMark(_entries[i], grid, location);
            }
        };
        // Right-click, first match wins: the horse menu on the name column, a check menu for a
        // target with a non-empty code, the prize master menu, then the race menu of a past run.
        grid.CellRightClicked += (col, row, location) =>
        {
            var i = row - HeaderRows;
            if (IsUmaNameCol(col) && i >= 0 && i < _entries.Count)
            {
                (grid.FindForm() as IUmaMenuHost)?.ShowUmaMenu(_entries[i], grid, location);
                return;
            }
            if (i >= 0 && i < _entries.Count &&
                (CheckTargetOf(col, _entries[i]) ?? TabCheckTargetOf(col, _entries[i])) is { } target && target.Code != "")
            {
                Checks.ShowMenu(grid, location, target.Kind, target.Code, target.Name);
                return;
            }
            if (i >= 0 && i < _entries.Count && TabShokinTargetOf(col, _entries[i]) is { } shokin)
            {
                ShokinMasterMenu.Show(grid.FindForm()?.MdiParent as FormMain, grid, location, shokin);
                return;
            }
            if (PastRunAt(col, i) is { } past)
            {
                RaceMenu.Show(grid.FindForm()?.MdiParent as FormMain, grid, location, past.RaceCode, past.Race, null);
            }
        };
        grid.CellDoubleClicked += OpenAt;
        grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }
            OpenAt(grid.CurrentCol, grid.CurrentRow);
            e.Handled = true;
        };
        // Note tooltips show check state for data rows only; header rows return null.
        grid.CellNoteToolTip = (col, row) =>
        {
            var i = row - HeaderRows;
            return i < 0 || i >= _entries.Count ? null : CheckToolTipOf(col, _entries[i]);
        };
    }

    public OddsGrid Grid => _grid;

    /// <summary>
    /// Caller mapping of (horse, tab group, item) to a check target, used for right-click menus and
    /// note tooltips.
    /// </summary>
    public Func<RaceUma, int, int, (CheckKind Kind, string? Code, string? Name)?>? TabCheckTarget { get; set; }

    /// <summary>
    /// Left and common columns give null; otherwise the group is made tab-relative before calling
    /// the caller's mapping. The other Tab...Of helpers follow the same pattern.
    /// </summary>
    private (CheckKind Kind, string? Code, string? Name)? TabCheckTargetOf(int col, RaceUma h)
    {
        if (TabCheckTarget == null || col < _leftColumns.Length)
        {
            return null;
        }
        var (group, item) = _map[col - _leftColumns.Length];
        return group >= _common ? TabCheckTarget(h, group - _common, item) : null;
    }

    /// <summary>
    /// Casts to ResultCol or BasicCol by the left block because their ordinals differ: Kishu is 10
    /// in ResultCol and 8 in BasicCol. Without a left block no column passes the first check.
    /// </summary>
    private (CheckKind Kind, string? Code, string? Name)? CheckTargetOf(int col, RaceUma h)
    {
        if (col >= _leftColumns.Length)
        {
            return null;
        }
        if (_left == EntriesLeft.Result)
        {
            return (ResultCol)col switch
            {
                ResultCol.Kishu => (CheckKind.Kishu, h.KishuCode, h.Kishu),
                ResultCol.Chokyoshi => (CheckKind.Chokyoshi, h.ChokyoshiCode, h.Chokyoshi),
                _ => null,
            };
        }
        return (BasicCol)col switch
        {
            BasicCol.Kishu => (CheckKind.Kishu, h.KishuCode, h.Kishu),
            BasicCol.Chokyoshi => (CheckKind.Chokyoshi, h.ChokyoshiCode, h.Chokyoshi),
            _ => null,
        };
    }

    /// <summary>
    /// The left block's 馬名 column, or a caller column flagged by TabIsUmaName.
    /// </summary>
    private bool IsUmaNameCol(int col) =>
        col == (_left switch
        {
            EntriesLeft.Result => (int)ResultCol.UmaName,
            EntriesLeft.None => -1,
            _ => (int)BasicCol.UmaName,
        }) || IsTabFlag(TabIsUmaName, col);

    /// <summary>
    /// Calls a caller flag with tab-relative coordinates; left columns, common groups and columns
    /// past the end give false.
    /// </summary>
    private bool IsTabFlag(Func<int, int, bool>? flag, int col)
    {
        if (flag != null && col >= _leftColumns.Length && col < _columns.Length)
        {
            var (group, item) = _map[col - _leftColumns.Length];
            if (group >= _common)
            {
                return flag(group - _common, item);
            }
        }
        return false;
    }

    internal Func<int, int, bool>? TabIsMark { get; set; }

    internal Func<int, int, bool>? TabIsUmaName { get; set; }

    internal Func<RaceUma, int, int, SeisekiMasterTarget?>? TabMasterTarget { get; set; }

    internal Func<RaceUma, int, int, ShokinMasterTarget?>? TabShokinTarget { get; set; }

    private ShokinMasterTarget? TabShokinTargetOf(int col, RaceUma h)
    {
        if (TabShokinTarget == null || col < _leftColumns.Length || col >= _columns.Length)
        {
            return null;
        }
        var (group, item) = _map[col - _leftColumns.Length];
        return group >= _common ? TabShokinTarget(h, group - _common, item) : null;
    }

    /// <summary>
    /// Passes straight to TabShokinTarget with no column mapping, for lending.
    /// </summary>
    internal ShokinMasterTarget? TabShokinTargetAt(RaceUma h, int group, int item) =>
        TabShokinTarget?.Invoke(h, group, item);

    private SeisekiMasterTarget? TabMasterTargetOf(int col, RaceUma h)
    {
        if (TabMasterTarget == null || col < _leftColumns.Length)
        {
            return null;
        }
        var (group, item) = _map[col - _leftColumns.Length];
        return group >= _common ? TabMasterTarget(h, group - _common, item) : null;
    }

    /// <summary>
    /// Caller flag for a tab group that wants a separator on its left edge; the line is drawn as
    /// the right border of the previous group's last column.
    /// </summary>
    internal Func<int, bool>? TabGroupLeftLine { get; set; }

    /// <summary>
    /// Looks at the group after the given one and only when that group is a caller group, so a line
    /// can fall between the last common group and the first caller group but not between common
    /// groups.
    /// </summary>
    private bool NextGroupHasLeftLine(int group) =>
        TabGroupLeftLine != null && group + 1 < _titles.Length && group + 1 >= _common &&
        TabGroupLeftLine(group + 1 - _common);

    /// <summary>
    /// True for the last column of a group whose next group wants a left line; a following column
    /// must exist and belong to another group.
    /// </summary>
    private bool IsBeforeLeftLine(int col)
    {
        if (TabGroupLeftLine == null || col < _leftColumns.Length || col + 1 >= _columns.Length)
        {
            return false;
        }
        var group = _map[col - _leftColumns.Length].Group;
        return _map[col + 1 - _leftColumns.Length].Group != group && NextGroupHasLeftLine(group);
    }

    /// <summary>
    /// Clamped to 0 through the total column count.
    /// </summary>
    internal int FrozenColumns
    {
        set => _grid.FixedCols = Math.Clamp(value, 0, _columns.Length);
    }

    /// <summary>
    /// False only for a fixed tab with neither a left block nor common groups, which leaves nothing
    /// to choose.
    /// </summary>
    internal bool HasChoosableColumns => !_columnsFixed || _leftColumns.Length != 0 || _common > 0;

    /// <summary>
    /// The name column shows the horse's check tooltip; other columns try the left-block target,
    /// then the caller's.
    /// </summary>
    private string? CheckToolTipOf(int col, RaceUma h)
    {
        if (IsUmaNameCol(col))
        {
            return Checks.ToolTipOf(CheckKind.Uma, h.UmaCode);
        }
        return (CheckTargetOf(col, h) ?? TabCheckTargetOf(col, h)) is { } target
            ? Checks.ToolTipOf(target.Kind, target.Code)
            : null;
    }

    /// <summary>
    /// Shows value for any non-left column on data rows and keeps it for TabToolTipAt. TabToolTip
    /// writes the same grid property, so whichever setter runs last decides the tooltip.
    /// </summary>
    public Func<RaceUma, string?>? RightToolTip
    {
        set
        {
            _rightToolTip = value;
            _grid.CellToolTip = value == null ? null : (col, row) =>
            {
                var i = row - HeaderRows;
                return col >= _leftColumns.Length && i >= 0 && i < _entries.Count ? value(_entries[i]) : null;
            };
        }
    }

    /// <summary>
    /// Tooltip for caller-group cells only, passed the tab-relative position.
    /// </summary>
    internal Func<RaceUma, int, int, string?>? TabToolTip
    {
        set
        {
            _grid.CellToolTip = value == null ? null : (col, row) =>
            {
                var i = row - HeaderRows;
                return TabPositionOf(col) is { } pos && i >= 0 && i < _entries.Count
                    ? value(_entries[i], pos.Group, pos.Item)
                    : null;
            };
        }
    }

    /// <summary>
    /// Header tooltip on the caption row of caller-group columns only.
    /// </summary>
    internal Func<int, int, string?>? TabHeaderToolTip
    {
        set
        {
            _grid.HeaderToolTip = value == null ? null : (col, row) =>
                row == 1 && TabPositionOf(col) is { } pos ? value(pos.Group, pos.Item) : null;
        }
    }

    /// <summary>
    /// Tab-relative (group, item) of a column; null for left and common columns.
    /// </summary>
    private (int Group, int Item)? TabPositionOf(int col)
    {
        if (col < _leftColumns.Length)
        {
            return null;
        }
        var (group, item) = _map[col - _leftColumns.Length];
        if (group < _common)
        {
            return null;
        }
        return (group - _common, item);
    }

    internal string TabTitle => _tabTitle;

    /// <summary>
    /// Changing the id changes TabKey, so widths are reapplied to read that key's hidden names.
    /// </summary>
    internal string? TabId
    {
        get => _tabId;
        set
        {
            _tabId = value;
            NameColumns();
            ApplyWidths();
        }
    }

    /// <summary>
    /// The Tab... members take tab-relative group numbers and add _common to index the group
    /// arrays.
    /// </summary>
    internal string? TabGroupId(int group) => _groupIds[group + _common];

    internal string[] TabColumnIds(int group) => _groupColumnIds[group + _common] ?? Array.Empty<string>();

    internal int TabGroupCount => _titles.Length - _common;

    internal string TabGroupTitle(int group) => _titles[group + _common];

    /// <summary>
    /// Columns of one tab group in display order, found by scanning _map.
    /// </summary>
    internal GridColumn[] TabColumns(int group) =>
        Enumerable.Range(0, _map.Length).Where(i => _map[i].Group == group + _common)
            .Select(i => _columns[_leftColumns.Length + i]).ToArray();

    /// <summary>
    /// A group is lendable only when the tab has an id, the group is chosen by columns, and the
    /// group has both an id and at least one column id.
    /// </summary>
    internal bool IsTabGroupLendable(int group) =>
        TabId != null && _groupChoice(group) == EntriesGroupChoice.Columns &&
        TabGroupId(group) != null && TabColumnIds(group).Length != 0;

    internal Func<int, int?> PastRunNumber
    {
        get => _pastRunNumber;
        set
        {
            _pastRunNumber = value ?? (_ => null);
            NameColumns();
            ApplyWidths();
        }
    }

    internal string? TabCellText(RaceUma h, int group, int item, ref CellStyle style) =>
        _cellText(h, group, item, ref style);

    internal EntriesSortKey? TabSortKey(int group, int item) => _sortKeyOf?.Invoke(group, item);

    internal RaceUma? TabPastRun(RaceUma h, int group, int item) => _pastRun?.Invoke(h, group, item);

    /// <summary>
    /// openCell is tried first; if it declines, activate handles the cell when present; false only
    /// when neither does.
    /// </summary>
    internal bool TabOpenCell(RaceUma h, int group, int item)
    {
        if (_openCell?.Invoke(h, group, item) ?? false)
        {
            return true;
        }
        if (_activate == null)
        {
            return false;
        }
        _activate(h);
        return true;
    }

    internal (CheckKind Kind, string? Code, string? Name)? TabCheckTargetAt(RaceUma h, int group, int item) =>
        TabCheckTarget?.Invoke(h, group, item);

    internal string? TabToolTipAt(RaceUma h) => _rightToolTip?.Invoke(h);

    /// <summary>
    /// Also makes ApplyWidths ignore tab-level hidden names from now on.
    /// </summary>
    internal void FixColumns()
    {
        _columnsFixed = true;
        ApplyWidths();
    }

    /// <summary>
    /// Horse on the grid's current row; null on header rows or past the last entry.
    /// </summary>
    public RaceUma? CurrentUma
    {
        get
        {
            var i = _grid.CurrentRow - HeaderRows;
            return i < 0 || i >= _entries.Count ? null : _entries[i];
        }
    }

    /// <summary>
    /// Maps a display row to its position in _source with List.IndexOf; -1 when the row is outside
    /// _entries.
    /// </summary>
    private int SourceIndex(int row) =>
        row >= 0 && row < _entries.Count ? _source.IndexOf(_entries[row]) : -1;

    /// <summary>
    /// Stores the caller filter and reapplies widths; null removes the filter.
    /// </summary>
    public void SetVisible(Func<int, int, bool>? visible)
    {
        _tabVisible = visible;
        ApplyWidths();
    }

    private string LeftKey => _left == EntriesLeft.Result ? ResultColumnsKey : BasicColumnsKey;

    /// <summary>
    /// ColumnVisibility raises the event for any key; only this tab's left key and TabKey reapply
    /// widths.
    /// </summary>
    private void OnColumnVisibilityChanged(string key)
    {
        if (key == LeftKey || key == TabKey)
        {
            ApplyWidths();
        }
    }

    /// <summary>番・馬名は隠せない</summary>
    private bool IsAlwaysShown(int col) =>
        col < _leftColumns.Length && (_left == EntriesLeft.Result
            ? (ResultCol)col is ResultCol.Umaban or ResultCol.UmaName
            : (BasicCol)col is BasicCol.Umaban or BasicCol.UmaName);

    private string Signature(int group, IEnumerable<GridColumn> columns)
    {
        var ids = _groupColumnIds[group + _common];
        if (ids == null)
        {
            return "\u0001" + string.Join("\u0001", columns.Select(c => c.Caption));
        }
        return string.Join(",", ids);
    }

    /// <summary>
    /// Name for hiding a whole tab group: its id, with "#n" from PastRunNumber when set (id x with
    /// run 2 gives x#2), or "g" plus the group number when the group has no id.
    /// </summary>
    private string GroupHideName(int group)
    {
        var id = TabGroupId(group);
        if (id == null)
        {
            return $"g{group}";
        }
        return _pastRunNumber(group) is { } run ? $"{id}#{run}" : id;
    }

    /// <summary>
    /// Builds _repeatOf and _names; the GroupChoice, PastRunNumber and TabId setters rerun it.
    /// </summary>
    private void NameColumns()
    {
        var choices = Enumerable.Range(0, _titles.Length - _common)
            .Select(_groupChoice).ToArray();
        var columnsOf = Enumerable.Range(0, _titles.Length - _common)
            .Select(g =>
                Enumerable.Range(0, _map.Length).Where(i => _map[i].Group == g + _common)
                    .Select(i => _columns[_leftColumns.Length + i]).ToArray())
            .ToArray();

        // Points to the first Columns group with the same signature when at least two share it,
        // the first pointing to itself: groups 0 to 2 with equal signatures and group 3 different
        // give [0, 0, 0, -1]. Groups not chosen by columns stay -1.
        _repeatOf = new int[_titles.Length - _common];
        for (var g = 0; g < _titles.Length - _common; g++)
        {
            _repeatOf[g] = -1;
            if (choices[g] != EntriesGroupChoice.Columns)
            {
                continue;
            }
            var sig = Signature(g, columnsOf[g]);
            var first = Enumerable.Range(0, _titles.Length - _common)
                .First(o => choices[o] == EntriesGroupChoice.Columns && Signature(o, columnsOf[o]) == sig);
            if (Enumerable.Range(0, _titles.Length - _common)
                .Count(o => choices[o] == EntriesGroupChoice.Columns && Signature(o, columnsOf[o]) == sig) > 1)
            {
                _repeatOf[g] = first;
            }
        }
        _names = new string[_columns.Length];
        // Left columns are named by their enum member, e.g. Umaban, which are also the
        // LeftDescriptions keys.
        for (var c = 0; c < _leftColumns.Length; c++)
        {
            _names[c] = _left == EntriesLeft.Result ? ((ResultCol)c).ToString() : ((BasicCol)c).ToString();
        }
        var groupCount = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var c = 0; c < _map.Length; c++)
        {
            int col = _leftColumns.Length + c;
            (int g, int it) = _map[c];
            string caption = _columns[col].Caption;
            // A column with an empty caption after a column of the same group takes that column's
            // name, so the two hide and show together.
            if (caption == "" && c > 0 && _map[c - 1].Group == g)
            {
                _names[col] = _names[col - 1];
                continue;
            }
            string n;
            var columnIds = _groupColumnIds[g];
            // With column ids, repeated groups share one name per column, "*" plus all ids plus
            // the column id, so hiding it hides it in every repeat; other groups use the group id
            // and the column id. Common groups with ids are named here too.
            if (columnIds != null)
            {
                int groupNo = g - _common;
                n = g >= _common && _repeatOf[groupNo] >= 0
                    ? "*" + string.Join(",", columnIds) + "/" + columnIds[it]
                    : _groupIds[g] + "/" + columnIds[it];
            }
            else if (g < _common)
            {
                n = _titles[g] + "/" + caption;
            }
            else
            {
                // Without ids, names come from captions: "s" plus the first repeat's number for
                // repeats, else "g" plus the group number. The counter key adds "@group" for
                // repeats, so a caption shared by two repeats keeps one name, while a caption
                // repeated inside one group gets "#2": two 人 columns in group 3 become g3/人 and
                // g3/人#2.
                int groupNo = g - _common;
                n = _repeatOf[groupNo] >= 0 ? $"s{_repeatOf[groupNo]}/{caption}" : $"g{groupNo}/{caption}";
                string naming = _repeatOf[groupNo] >= 0 ? $"{n}@{groupNo}" : n;
                var occurrenceOfName = groupCount[naming] = groupCount.GetValueOrDefault(naming) + 1;
                if (occurrenceOfName > 1)
                {
                    n += $"#{occurrenceOfName}";
                }
            }
            _names[col] = n;
        }
    }

    /// <summary>
    /// Hide names of all columns and tab groups, and TabKey, for tests.
    /// </summary>
    internal (IReadOnlyList<string> Columns, IReadOnlyList<string> Groups, string TabKey) HideNamesForTest =>
        (_names, Enumerable.Range(0, TabGroupCount).Select(GroupHideName).ToArray(), TabKey);

    /// <summary>
    /// Columns that are always shown are never hidden. Left and common columns use the left set;
    /// caller groups use the tab set, where None groups never hide, the group's hide name is
    /// checked before the column name, and only Columns groups look at column names.
    /// </summary>
    private bool IsUserHidden(int col, HashSet<string> left, HashSet<string> tab)
    {
        if (IsAlwaysShown(col))
        {
            return false;
        }
        if (col < _leftColumns.Length)
        {
            return left.Contains(_names[col]);
        }
        (int group, int item) = _map[col - _leftColumns.Length];
        if (group < _common)
        {
            return left.Contains(_names[col]);
        }
        int groupNo = group - _common;
        return _groupChoice(groupNo) switch
        {
            EntriesGroupChoice.None => false,
            // まとまりごとの名前のほうを先に見る
            _ when tab.Contains(GroupHideName(groupNo)) => true,
            EntriesGroupChoice.Columns => tab.Contains(_names[col]),
            _ => false
        };
    }

    /// <summary>
    /// Sets every column's width from the caller filter and the stored hidden names, hands the
    /// columns to GridColumns.Apply and refits the group titles.
    /// </summary>
    private void ApplyWidths()
    {
        if (_names == null)
        {
            return;
        }
        var left = new HashSet<string>(ColumnVisibility.Hidden(LeftKey, null), StringComparer.Ordinal);
        // A fixed tab uses an empty tab set, so names stored under TabKey have no effect while
        // fixed.
        var tab = _columnsFixed
            ? new HashSet<string>()
            : new HashSet<string>(ColumnVisibility.Hidden(TabKey, null), StringComparer.Ordinal);
        var columns = _columns.Select((c, i) =>
        {
            var tabHidden = false;
            // The caller filter applies to caller groups only; a hidden column keeps its index
            // with ColWidth.Hidden as its width, so _map stays valid.
            if (i >= _leftColumns.Length && _tabVisible != null)
            {
                var (group, item) = _map[i - _leftColumns.Length];
                tabHidden = group >= _common && !_tabVisible(group - _common, item);
            }
            if (!tabHidden && !IsUserHidden(i, left, tab))
            {
                return c;
            }
            c.Width = ColWidth.Hidden;
            return c;
        }).ToArray();
        GridColumns.Apply(_grid, columns);
        FitGroupTitles();
        _grid.Invalidate();
    }

    private string LeftTitle => _left == EntriesLeft.Result ? "結果" : "基本情報";

    /// <summary>
    /// Asks the grid to widen each span enough for its title, preferring the short title; the left
    /// block uses 結果 or 基本情報.
    /// </summary>
    private void FitGroupTitles()
    {
        if (_leftColumns.Length != 0)
        {
            _grid.EnsureSpanFits(0, _leftColumns.Length, LeftTitle);
        }
        for (var group = 0; group < _titles.Length; group++)
        {
            var start = _leftColumns.Length + _groupStart[group];
            var count = _map.Count(m => m.Group == group);
            _grid.EnsureSpanFits(start, count, _shortTitles[group] ?? _titles[group]);
        }
    }

    /// <summary>
    /// Falls back to まとまり plus the 1-based tab group number: group index 3 with one common group
    /// gives まとまり3.
    /// </summary>
    private string GroupTitle(int group)
    {
        var title = _titles[group];
        return string.IsNullOrEmpty(title) ? $"まとまり{group - _common + 1}" : title;
    }

    /// <summary>
    /// Choosable columns of a group: those with a caption, since empty-caption columns follow their
    /// neighbour's name.
    /// </summary>
    private IEnumerable<int> ColumnsOfGroup(int group) =>
        Enumerable.Range(_leftColumns.Length, _columns.Length - _leftColumns.Length)
            .Where(c => _map[c - _leftColumns.Length].Group == group && _columns[c].Caption != "");

    /// <summary>
    /// Builds the chooser tree: a section under LeftKey with the left block (without 番 and 馬名,
    /// labelled from LeftDescriptions) and the common groups, and, unless the tab is fixed or
    /// offers nothing, a section under TabKey for caller groups.
    /// </summary>
    public void ChooseVisible(IWin32Window owner)
    {
        List<ColumnVisibility.Choice> ColumnChoices(int group) =>
            ColumnsOfGroup(group).Select(c => new ColumnVisibility.Choice(_names[c], _columns[c].Caption, null)).ToList();

        var common = new List<ColumnVisibility.Choice>
        {
            new ColumnVisibility.Choice(null, _left == EntriesLeft.Result ? "結果" : "基本情報",
                Enumerable.Range(0, _leftColumns.Length).Where(c => !IsAlwaysShown(c))
                    .Select(c => new ColumnVisibility.Choice(_names[c],
                        LeftDescriptions.TryGetValue(_names[c], out var label)
                            ? _columns[c].Caption + "（" + label + "）"
                            : _columns[c].Caption,
                        null))
                    .ToList()),
        };
        for (var g = 0; g < _common; g++)
        {
            common.Add(new ColumnVisibility.Choice(null, GroupTitle(g), ColumnChoices(g)));
        }
        var sections = new List<ColumnVisibility.Section>
        {
            new ColumnVisibility.Section(LeftKey, _left == EntriesLeft.Result ? "結果のタブ共通" : "全タブ共通", common),
        };

        var tabChoices = new List<ColumnVisibility.Choice>();
        for (var g = 0; g < _titles.Length - _common; g++)
        {
            // Whole groups get one toggle by hide name, None groups nothing, and Columns groups
            // per-column toggles, with repeated groups listed once under the first repeat.
            var group = g + _common;
            switch (_groupChoice(g))
            {
                case EntriesGroupChoice.Whole:
                    tabChoices.Add(new ColumnVisibility.Choice(GroupHideName(g), GroupTitle(group), null));
                    break;
                case EntriesGroupChoice.None:
                    break;
                default:
                    if (_repeatOf[g] < 0)
                    {
                        tabChoices.Add(new ColumnVisibility.Choice(null, GroupTitle(group), ColumnChoices(group)));
                    }
                    else if (_repeatOf[g] == g)
                    {
                        // The first repeat builds one node titled from the first to the last
                        // repeat, e.g. A〜C, holding column toggles for all repeats and one toggle
                        // per repeat; later repeats add nothing.
                        var first = g;
                        var repeats = Enumerable.Range(0, _repeatOf.Length).Where(o => _repeatOf[o] == first).ToList();
                        var title = repeats.Count > 1
                            ? GroupTitle(repeats[0] + _common) + "〜" + GroupTitle(repeats[^1] + _common)
                            : GroupTitle(group);
                        tabChoices.Add(new ColumnVisibility.Choice(null, title, new List<ColumnVisibility.Choice>
                        {
                            new ColumnVisibility.Choice(null, "列（すべてのまとまりに）", ColumnChoices(group)),
                            new ColumnVisibility.Choice(null, "表示するまとまり",
                                repeats.Select(o => new ColumnVisibility.Choice(GroupHideName(o), GroupTitle(o + _common), null)).ToList()),
                        }));
                    }
                    break;
            }
        }
        if (tabChoices.Count > 0 && !_columnsFixed)
        {
            sections.Add(new ColumnVisibility.Section(TabKey, "このタブ（" + _tabTitle + "）", tabChoices));
        }
        ColumnVisibility.ChooseTree(owner, _tabTitle, sections, "番・馬名は常に表示します。「全タブ共通」の列は、どのタブにも効きます。");
    }

    /// <summary>
    /// Replaces captions of caller columns only, through caption(tab group, item), then reapplies
    /// widths.
    /// </summary>
    public void SetCaptions(Func<int, int, string> caption)
    {
        for (var col = _leftColumns.Length; col < _columns.Length; col++)
        {
            var (group, item) = _map[col - _leftColumns.Length];
            if (group < _common)
            {
                continue;
            }
            var column = _columns[col];
            column.Caption = caption(group - _common, item);
            _columns[col] = column;
        }
        ApplyWidths();
    }

    /// <summary>
    /// Keeps the given list as _source and reorders it; new titles replace only the caller groups'
    /// titles, keeping the common ones. The grid gets one row per entry plus the two header rows.
    /// </summary>
    public void Reload(List<RaceUma> entries, string[]? groupTitles = null)
    {
        _source = entries;
        _entries = Ordered();
        if (groupTitles != null)
        {
            _titles = _titles.Take(_common).Concat(groupTitles).ToArray();
            FitGroupTitles();
        }
        _grid.RowCount = entries.Count + HeaderRows;
        _grid.Invalidate();
    }

    /// <summary>
    /// Row 0 gives the left title only at column 0 and blank text in the other left cells, which
    /// the header span covers; a group's short title is used when the full one does not fit the
    /// cell.
    /// </summary>
    private void DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            var title = e.Col == 0 && _leftColumns.Length != 0
                ? LeftTitle
                : e.Col >= _leftColumns.Length ? _titles[_map[e.Col - _leftColumns.Length].Group] : "";
            if (e.Col >= _leftColumns.Length)
            {
                var shortTitle = _shortTitles[_map[e.Col - _leftColumns.Length].Group];
                if (shortTitle != null && e.Bounds.Width > 0 && !_grid.TextFits(title, e.Bounds.Width))
                {
                    title = shortTitle;
                }
            }
            var titleStyle = CellStyle.Aligned(AlignCenter);
            if (e.Col >= _leftColumns.Length && NextGroupHasLeftLine(_map[e.Col - _leftColumns.Length].Group))
            {
                titleStyle.RightLine = Theme.GroupLineOnHeader;
            }
            _grid.PaintCell(e, title, titleStyle);
            return;
        }
        // Caption row with the sort indicator; a column followed by an empty-caption column drops
        // its right line so the two read as one header.
        if (e.Row == 1)
        {
            var headerStyle = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref headerStyle);
            if (e.Col + 1 < _columns.Length && _columns[e.Col + 1].Caption == "")
            {
                headerStyle.NoRightLine = true;
            }
            if (IsBeforeLeftLine(e.Col))
            {
                headerStyle.RightLine = Theme.GroupLineOnHeader;
            }
            _grid.PaintCell(e, _columns[e.Col].Caption, headerStyle);
            return;
        }

        // Rows past _entries paint blank; scratched horses are dimmed before each column adds its
        // own painting.
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        if (IsBeforeLeftLine(e.Col))
        {
            style.RightLine = Theme.GroupLine;
        }
        var i = e.Row - HeaderRows;
        if (i >= _entries.Count)
        {
            _grid.PaintCell(e, "", style);
            return;
        }
        var h = _entries[i];
        CellColors.PaintDim(ref style, h.IsScratched);
        string? text;
        if (e.Col < _leftColumns.Length)
        {
            text = _left == EntriesLeft.Result
                ? ResultText(h, (ResultCol)e.Col, ref style)
                : BasicText(h, (BasicCol)e.Col, ref style);
        }
        else
        {
            // Common groups map back to a flat item through _groupStart, valid because common
            // groups start at 0, which is the numbering CommonText expects; caller groups go to
            // _cellText tab-relative.
            var (group, item) = _map[e.Col - _leftColumns.Length];
            text = group < _common
                ? CommonText(h, _groupStart[group] + item, ref style)
                : _cellText(h, group - _common, item, ref style);
        }
        _grid.PaintCell(e, text, style);
    }

    /// <summary>
    /// Master links for the left block's 騎手 and 調教師 columns only, with the cast chosen by the left
    /// block.
    /// </summary>
    private SeisekiMasterTarget? MasterTargetOf(int col, RaceUma h)
    {
        if (col >= _leftColumns.Length)
        {
            return null;
        }
        if (_left == EntriesLeft.Result)
        {
            return (ResultCol)col switch
            {
                ResultCol.Kishu => SeisekiMasterLink.Kishu(h),
                ResultCol.Chokyoshi => SeisekiMasterLink.Chokyoshi(h),
                _ => null,
            };
        }
        return (BasicCol)col switch
        {
            BasicCol.Kishu => SeisekiMasterLink.Kishu(h),
            BasicCol.Chokyoshi => SeisekiMasterLink.Chokyoshi(h),
            _ => null,
        };
    }

    /// <summary>
    /// The order function, when set, runs before the sort state, so a sort reorders the rows it
    /// returns.
    /// </summary>
    private List<RaceUma> Ordered() => _sort.Apply(_order == null ? _source : _order(_source));

    /// <summary>並べ方を他のタブと共有するか</summary>
    internal bool SharesSort => _left != EntriesLeft.Result && _order == null;

    /// <summary>
    /// Only columns that mean the same on every tab share sort: left and common columns, and caller
    /// columns whose key is named basic:…, ra, pr or a common model key. Other caller columns sort
    /// this tab alone.
    /// </summary>
    private bool IsSharedSortCol(int col)
    {
        if (col < 0)
        {
            return false;
        }
        if (col < _leftColumns.Length)
        {
            return true;
        }
        if (_map[col - _leftColumns.Length].Group < _common)
        {
            return true;
        }
        var name = SortKeyOf(col)?.Name;
        if (name == null)
        {
            return false;
        }
        if (name.StartsWith("basic:", StringComparison.Ordinal) || name is "ra" or "pr")
        {
            return true;
        }
        return CommonModels.Any(m => name == ModelSortName(m, true) || name == ModelSortName(m, false));
    }

    /// <summary>
    /// Picks the first shareable column whose key has the stored name; an empty name or no match
    /// resets _sort.
    /// </summary>
    private void ApplySharedSort()
    {
        var name = EntriesSortPreference.Name;
        for (var col = 0; name != "" && col < _columns.Length; col++)
        {
            var key = SortKeyOf(col);
            if (key != null && key.Name == name && IsSharedSortCol(col))
            {
                _sort.Set(col, key, EntriesSortPreference.Reversed);
                return;
            }
        }
        _sort.Reset();
    }

    /// <summary>
    /// Runs when any tab stores a new preference, including this one after its own header click.
    /// </summary>
    private void OnSharedSortChanged()
    {
        ApplySharedSort();
        _entries = Ordered();
        _grid.Invalidate();
    }

    /// <summary>
    /// Left columns use the fixed keys for the left block, caller groups ask _sortKeyOf with
    /// tab-relative numbers, and common groups use a flat item number.
    /// </summary>
    private EntriesSortKey? SortKeyOf(int col)
    {
        if (col < _leftColumns.Length)
        {
            return _left == EntriesLeft.Result ? ResultSortKey((ResultCol)col) : BasicSortKey((BasicCol)col);
        }
        var (group, item) = _map[col - _leftColumns.Length];
        if (group >= _common)
        {
            return _sortKeyOf?.Invoke(group - _common, item);
        }
        return CommonSortKey(_groupStart[group] + item);
    }

    /// <summary>
    /// Items 0 and 1 are RA and PR; from 2 on, each model has two columns, so item 2 gives rentai
    /// by hensachi, 3 rentai raw, 4 fukusho_ranking by hensachi and 5 fukusho_ranking raw.
    /// </summary>
    private static EntriesSortKey CommonSortKey(int item) => item switch
    {
        0 => EntriesSortKey.Desc(h => h.Features?.Ranked("pre_race_rating")?.Value) with { Name = "ra" },
        1 => EntriesSortKey.Desc(h => h.Features?.Ranked("graph_pagerank_score")?.Value) with { Name = "pr" },
        _ => ModelSortKey(CommonModels[(item - 2) / 2], item % 2 == 0),
    };

    /// <summary>
    /// Descending by hensachi or raw value of the model's prediction, null without one; named
    /// model:hensachi or model:raw, e.g. rentai:raw.
    /// </summary>
    internal static EntriesSortKey ModelSortKey(string model, bool hensachi) =>
        EntriesSortKey.Desc(h => h.Predictions?.GetValueOrDefault(model) is { } p
            ? (hensachi ? p.Hensachi : p.Raw)
            : null) with { Name = ModelSortName(model, hensachi) };

    private static string ModelSortName(string model, bool hensachi) => model + ":" + (hensachi ? "hensachi" : "raw");

    /// <summary>
    /// Named basic: plus the enum member, e.g. basic:Umaban, which UmabanSortName and
    /// IsSharedSortCol depend on.
    /// </summary>
    private static EntriesSortKey? BasicSortKey(BasicCol col) =>
        BasicSortKeyOf(col) is { } key ? key with { Name = "basic:" + col } : null;

    /// <summary>
    /// Columns not listed here, such as 馬名 or 騎手, cannot be sorted.
    /// </summary>
    private static EntriesSortKey? BasicSortKeyOf(BasicCol col) => col switch
    {
        BasicCol.Umaban => UmabanKey,
        BasicCol.KishuRank => KishuRankKey,
        BasicCol.KishuWins => EntriesSortKey.Desc(h => h.KishuAnalytics?.All.Chaku1),
        BasicCol.ChokyoshiRank => ChokyoshiRankKey,
        BasicCol.ChokyoshiWins => EntriesSortKey.Desc(h => h.ChokyoshiAnalytics?.All.Chaku1),
        BasicCol.Bataiju => BataijuKey,
        BasicCol.Zougen => ZougenKey,
        BasicCol.Odds => OddsKey,
        BasicCol.TanshoEx => EntriesSortKey.Desc(h => h.TanshoEx),
        BasicCol.Ninki => NinkiKey,
        BasicCol.Chakujun => ChakujunKey,
        _ => null,
    };

    /// <summary>
    /// These keys carry no basic: name; FixedSource renames them result: plus the enum member when
    /// lending.
    /// </summary>
    private static EntriesSortKey? ResultSortKey(ResultCol col) => col switch
    {
        ResultCol.Chakujun => ChakujunKey,
        ResultCol.Umaban => UmabanKey,
        ResultCol.KishuRank => KishuRankKey,
        ResultCol.ChokyoshiRank => ChokyoshiRankKey,
        ResultCol.Odds => OddsKey,
        ResultCol.Ninki => NinkiKey,
        ResultCol.Bataiju => BataijuKey,
        ResultCol.Zougen => ZougenKey,
        _ => null,
    };

    /// <summary>
    /// Same flat item numbering as CommonSortKey.
    /// </summary>
    private static string CommonText(RaceUma h, int item, ref CellStyle style)
    {
        switch (item)
        {
            case 0:
                return RatingText(h, ref style);
            case 1:
                return PagerankText(h, ref style);
            default:
                return ModelText(h, CommonModels[(item - 2) / 2], item % 2 == 0, ref style);
        }
    }

    /// <summary>
    /// Blank without a prediction; models in AscendingRankModels use the reversed rank colouring.
    /// Hensachi shows two decimals, raw shows DisplayRaw with three.
    /// </summary>
    internal static string ModelText(RaceUma h, string model, bool hensachi, ref CellStyle style)
    {
        var prediction = h.Predictions?.GetValueOrDefault(model);
        if (prediction == null)
        {
            return "";
        }
        var ascending = ModelPrediction.AscendingRankModels.Contains(model);
        if (hensachi)
        {
            CellColors.PaintRank(ref style,
                ascending ? Rank.OfHensachiReversed(prediction.Hensachi) : Rank.OfHensachi(prediction.Hensachi));
            CellColors.PaintDim(ref style, prediction.IsDimmed(model));
            return PyMath.Format(prediction.Hensachi, 2);
        }
        CellColors.PaintRank(ref style,
            ascending ? Rank.OfRawProbabilityReversed(prediction.DisplayRaw) : Rank.OfRawProbability(prediction.DisplayRaw));
        CellColors.PaintDim(ref style, prediction.IsDimmed(model));
        return PyMath.Format(prediction.DisplayRaw, 3);
    }

    /// <summary>
    /// Blank without a rating; coloured by its rank and dimmed when below the race's P50
    /// percentile.
    /// </summary>
    internal static string RatingText(RaceUma h, ref CellStyle style)
    {
        var ranked = h.Features?.Ranked("pre_race_rating");
        if (ranked?.Value is not { } value)
        {
            return "";
        }
        if (ranked.Rank is { } rank)
        {
            CellColors.PaintRank(ref style, rank);
        }
        CellColors.PaintDim(ref style, h.Race?.RatingPercentiles is { } percentiles && percentiles.IsBelowP50(value));
        return PyMath.Format(value, 2);
    }

    /// <summary>
    /// Blank without a score; coloured by its rank and dimmed when below average.
    /// </summary>
    internal static string PagerankText(RaceUma h, ref CellStyle style)
    {
        var ranked = h.Features?.Ranked("graph_pagerank_score");
        if (ranked?.Value is not { } value)
        {
            return "";
        }
        if (ranked.Rank is { } rank)
        {
            CellColors.PaintRank(ref style, rank);
        }
        CellColors.PaintDim(ref style, ranked.IsBelowAverage);
        return PyMath.Format(value, 2);
    }

    /// <summary>
    /// One case per ResultCol; cases that call a CellColors paint method also set the cell's
    /// colours through style.
    /// </summary>
    private static string ResultText(RaceUma h, ResultCol col, ref CellStyle style)
    {
        switch (col)
        {
            case ResultCol.Chakujun:
                return h.Chakujun.ToShort();
            case ResultCol.Waku:
                CellColors.PaintWakuban(ref style, h.Wakuban);
                return h.Wakuban.ToS();
            case ResultCol.Umaban:
                return h.Umaban.ToS();
            case ResultCol.Mark:
                return h.YosouMark;
            case ResultCol.UmaName:
                return CellColors.PaintUmaName(ref style, h);
            case ResultCol.Blinker:
                return CellColors.PaintBlinker(ref style, h);
            case ResultCol.SexAge:
                return h.SexAge;
            case ResultCol.UmaKigou:
                return h.UmaKigou.ToShort();
            case ResultCol.Minarai:
                return MinaraiKigou.Of(h.MinaraiCode);
            case ResultCol.Kinryo:
                return h.Kinryo.ToS();
            case ResultCol.Kishu:
                return CellColors.PaintKishu(ref style, h);
            case ResultCol.KishuRank:
                // Without a jockey code the rank cell stays blank and uncoloured.
                if (h.KishuCode == "")
                {
                    return "";
                }
                CellColors.PaintRank(ref style, Rank.OfLetterRank(h.KishuRank.Value));
                return h.KishuRank.ToS();
            case ResultCol.Chokyoshi:
                return CellColors.PaintChokyoshi(ref style, h);
            case ResultCol.ChokyoshiRank:
                if (h.ChokyoshiCode == "")
                {
                    return "";
                }
                CellColors.PaintRank(ref style, Rank.OfLetterRank(h.ChokyoshiRank.Value));
                return h.ChokyoshiRank.ToS();
            case ResultCol.Time:
                CellColors.PaintRecordTime(ref style, h);
                return h.Time.HasValue ? h.Time.ToS() : "";
            case ResultCol.TimeDiff:
                return h.Time.HasValue ? h.TimeDiff.ToS() : "";
            case ResultCol.Chakusa:
                return h.Chakusa.ToS();
            case ResultCol.Ninki:
                CellColors.PaintNinki(ref style, h.Ninki);
                return h.Ninki.ToS();
            case ResultCol.Odds:
                return h.Odds.ToCappedS();
            case ResultCol.Bataiju:
                return h.Bataiju.BataijuToS();
            case ResultCol.Zougen:
                return h.Bataiju.ZougenToS();
            case ResultCol.Honshoukin:
                return h.Honshoukin.ToS();
            case ResultCol.C1:
            case ResultCol.C2:
            case ResultCol.C3:
            case ResultCol.C4:
                // C1 to C4 become corner indexes 0 to 3; a position of 0 or less shows blank.
                var corner = (int)col - (int)ResultCol.C1;
                var position = h.Corner.Positions[corner];
                CellColors.PaintCornerPosition(ref style, corner, position, h.RaceCode.Place.IsJra);
                return position > 0 ? position.ToString(CultureInfo.InvariantCulture) : "";
            case ResultCol.Agari:
                return h.Agari.HasValue ? h.Agari.ToS() : "";
            case ResultCol.Pci:
                return Pci.Text(h.Derived?.Pci);
            case ResultCol.PciPace:
                return h.Derived?.PaceShort ?? "";
            default:
                return "";
        }
    }

    /// <summary>
    /// One case per BasicCol; 単 and 人 get both text and colour from CellColors.
    /// </summary>
    private static string BasicText(RaceUma h, BasicCol col, ref CellStyle style)
    {
        switch (col)
        {
            case BasicCol.Waku:
                CellColors.PaintWakuban(ref style, h.Wakuban);
                return h.Wakuban.ToS();
            case BasicCol.Umaban:
                return h.Umaban.ToS();
            case BasicCol.Mark:
                return h.YosouMark;
            case BasicCol.UmaName:
                return CellColors.PaintUmaName(ref style, h);
            case BasicCol.Blinker:
                return CellColors.PaintBlinker(ref style, h);
            case BasicCol.SexAge:
                return h.SexAge;
            case BasicCol.Kinryo:
                return h.Kinryo.ToS();
            case BasicCol.Minarai:
                return MinaraiKigou.Of(h.MinaraiCode);
            case BasicCol.Kishu:
                return CellColors.PaintKishu(ref style, h);
            case BasicCol.KishuRank:
                if (h.KishuCode == "")
                {
                    return "";
                }
                CellColors.PaintRank(ref style, Rank.OfLetterRank(h.KishuRank.Value));
                return h.KishuRank.ToS();
            case BasicCol.KishuWins:
                return h.KishuAnalytics?.All.Chaku1.ToString(CultureInfo.InvariantCulture) ?? "";
            case BasicCol.Chokyoshi:
                return CellColors.PaintChokyoshi(ref style, h);
            case BasicCol.ChokyoshiRank:
                if (h.ChokyoshiCode == "")
                {
                    return "";
                }
                CellColors.PaintRank(ref style, Rank.OfLetterRank(h.ChokyoshiRank.Value));
                return h.ChokyoshiRank.ToS();
            case BasicCol.ChokyoshiWins:
                return h.ChokyoshiAnalytics?.All.Chaku1.ToString(CultureInfo.InvariantCulture) ?? "";
            case BasicCol.Bataiju:
                return h.Bataiju.BataijuToS();
            case BasicCol.Zougen:
                return h.Bataiju.ZougenToS();
            case BasicCol.Odds:
                return CellColors.PaintOdds(ref style, h);
            case BasicCol.TanshoEx:
                CellColors.PaintDim(ref style, h.IsTanshoExBelowOne);
                return h.TanshoExToS();
            case BasicCol.Ninki:
                return CellColors.PaintNinki(ref style, h);
            case BasicCol.Chakujun:
                CellColors.PaintChakujun(ref style, h.Chakujun);
                return h.Chakujun.ToShort();
            default:
                return "";
        }
    }

    /// <summary>
    /// IEntriesColumnSource members forward to the Tab... members, all with tab-relative groups.
    /// </summary>
    string? IEntriesColumnSource.Id => TabId;

    string IEntriesColumnSource.Title => _tabTitle;

    string? IEntriesColumnSource.GroupId(int group) => TabGroupId(group);

    IReadOnlyList<string> IEntriesColumnSource.ColumnIds(int group) => TabColumnIds(group);

    int IEntriesColumnSource.GroupCount => TabGroupCount;

    string IEntriesColumnSource.GroupTitle(int group) => TabGroupTitle(group);

    IReadOnlyList<string> IEntriesColumnSource.Captions(int group) =>
        TabColumns(group).Select(c => c.Caption).ToArray();

    bool IEntriesColumnSource.IsLendable(int group) => IsTabGroupLendable(group);

    int? IEntriesColumnSource.PastRunNumber(int group) => PastRunNumber(group);

    GridColumn[] IEntriesColumnLender.TabColumns(int group) => TabColumns(group);

    string? IEntriesColumnLender.TabCellText(RaceUma h, int group, int item, ref CellStyle style) =>
        TabCellText(h, group, item, ref style);

    EntriesSortKey? IEntriesColumnLender.TabSortKey(int group, int item) => TabSortKey(group, item);

    RaceUma? IEntriesColumnLender.TabPastRun(RaceUma h, int group, int item) => TabPastRun(h, group, item);

    bool IEntriesColumnLender.TabOpenCell(RaceUma h, int group, int item) => TabOpenCell(h, group, item);

    (CheckKind Kind, string? Code, string? Name)? IEntriesColumnLender.TabCheckTargetAt(RaceUma h, int group, int item) =>
        TabCheckTargetAt(h, group, item);

    /// <summary>
    /// Ignores group and item and returns RightToolTip's value for the horse.
    /// </summary>
    string? IEntriesColumnLender.TabToolTipAt(RaceUma h, int group, int item) => _rightToolTip?.Invoke(h);

    /// <summary>
    /// Lent columns of a tab never act as 印 or 馬名 and carry no master target.
    /// </summary>
    bool IEntriesColumnLender.TabIsMarkAt(int group, int item) => false;

    bool IEntriesColumnLender.TabIsUmaNameAt(int group, int item) => false;

    SeisekiMasterTarget? IEntriesColumnLender.TabMasterTargetAt(RaceUma h, int group, int item) => null;

    ShokinMasterTarget? IEntriesColumnLender.TabShokinTargetAt(RaceUma h, int group, int item) =>
        TabShokinTargetAt(h, group, item);

    /// <summary>
    /// Indexed by BasicCol; the order must match that enum, BasicText and FixedSource's
    /// BasicColumnIds.
    /// </summary>
    private static readonly GridColumn[] BasicColumns =
    [
        new("枠", (ColWidth)2, AlignCenter),
        new("番", (ColWidth)2, AlignCenter),
        new("印", ColWidth.Full(1), AlignCenter),
        new("馬名", ColWidth.Full(9), AlignLeft),
        new("B", (ColWidth)1, AlignCenter),
        new("性齢", ColWidth.Full(2), AlignCenter),
        new("斤量", (ColWidth)4, AlignRight),
        new("習", ColWidth.Full(1), AlignCenter),
        new("騎手", ColWidth.Full(4), AlignLeft),
        new("R", (ColWidth)1, AlignCenter),
        new("勝", (ColWidth)3, AlignRight),
        new("調教師", ColWidth.Full(4), AlignLeft),
        new("R", (ColWidth)1, AlignCenter),
        new("勝", (ColWidth)3, AlignRight),
        new("体重", (ColWidth)4, AlignCenter),
        new("増減", (ColWidth)4, AlignCenter),
        new("単", (ColWidth)5, AlignRight),
        new("単Ex", (ColWidth)4, AlignRight),
        new("人", (ColWidth)2, AlignCenter),
        new("着", (ColWidth)2, AlignCenter),
    ];

    /// <summary>
    /// Indexed by ResultCol; the order must match that enum, ResultText and FixedSource's
    /// ResultColumnIds.
    /// </summary>
    private static readonly GridColumn[] ResultColumns =
    [
        new("着", (ColWidth)2, AlignCenter),
        new("枠", (ColWidth)2, AlignCenter),
        new("番", (ColWidth)2, AlignCenter),
        new("印", ColWidth.Full(1), AlignCenter),
        new("記", ColWidth.Text("(地)"), AlignCenter),
        new("馬名", ColWidth.Full(9), AlignLeft),
        new("B", (ColWidth)1, AlignCenter),
        new("性齢", ColWidth.Full(2), AlignCenter),
        new("斤量", (ColWidth)4, AlignRight),
        new("習", ColWidth.Full(1), AlignCenter),
        new("騎手", ColWidth.Full(4), AlignLeft),
        new("R", (ColWidth)1, AlignCenter),
        new("調教師", ColWidth.Full(4), AlignLeft),
        new("R", (ColWidth)1, AlignCenter),
        new("タイム", (ColWidth)6, AlignCenter),
        new("差", (ColWidth)4, AlignRight),
        new("着差", ColWidth.Full(3), AlignCenter),
        new("単", (ColWidth)5, AlignRight),
        new("人", (ColWidth)2, AlignCenter),
        new("体重", (ColWidth)4, AlignCenter),
        new("増減", (ColWidth)4, AlignCenter),
        new("賞金", (ColWidth)6, AlignRight),
        new("1C", (ColWidth)2, AlignCenter),
        new("2C", (ColWidth)2, AlignCenter),
        new("3C", (ColWidth)2, AlignCenter),
        new("4C", (ColWidth)2, AlignCenter),
        new("上り", (ColWidth)4, AlignCenter),
        new("PCI", (ColWidth)5, AlignRight),
        new("ペ", ColWidth.Full(1), AlignCenter),
    ];

    /// <summary>
    /// Flattened items are 0 RA, 1 PR, 2 and 3 for rentai, 4 and 5 for fukusho_ranking, matching
    /// CommonModels, CommonText and CommonSortKey.
    /// </summary>
    private static readonly EntriesColumnGroup[] CommonGroups =
    [
        new("RA/PR", [new GridColumn("RA", (ColWidth)5, AlignRight), new GridColumn("PR", (ColWidth)5, AlignRight)], null, "te9s0shm",
            EntriesColumnGroup.Ids("siipwa2n", "x4i8u7sl")),
        new("1-2着", [new GridColumn("偏", (ColWidth)5, AlignRight), new GridColumn("RPR", (ColWidth)5, AlignRight)], null, "jazfxwqb",
            EntriesColumnGroup.Ids("fbg20qfy", "ot1j3qsc")),
        new("ランキング", [new GridColumn("偏", (ColWidth)5, AlignRight), new GridColumn("RPR", (ColWidth)5, AlignRight)], "ランク", "ivg8y27o",
            EntriesColumnGroup.Ids("fbg20qfy", "ot1j3qsc")),
    ];

    /// <summary>
    /// The only common group when commonModels is false, giving _common = 1.
    /// </summary>
    private static readonly EntriesColumnGroup RatingOnlyGroup =
        new("RA/PR", [new GridColumn("RA", (ColWidth)5, AlignRight), new GridColumn("PR", (ColWidth)5, AlignRight)], null, "te9s0shm",
            EntriesColumnGroup.Ids("siipwa2n", "x4i8u7sl"));

    /// <summary>
    /// Order gives the model index used by (item - 2) / 2.
    /// </summary>
    private static readonly string[] CommonModels = ["rentai", "fukusho_ranking"];

    /// <summary>
    /// Weak table, so an entry does not keep its grid alive.
    /// </summary>
    private static readonly ConditionalWeakTable<OddsGrid, EntriesTab> ByGrid = new();

    /// <summary>
    /// Keyed by enum member name, which is also the left column's hide name; used for chooser
    /// labels and ResultColumnLabel.
    /// </summary>
    private static readonly Dictionary<string, string> LeftDescriptions = new()
    {
        ["Waku"] = "枠番", ["Mark"] = "予想印", ["Blinker"] = "ブリンカー", ["Minarai"] = "見習の記号",
        ["KishuRank"] = "騎手ランク", ["KishuWins"] = "騎手の勝利数", ["ChokyoshiRank"] = "調教師ランク",
        ["ChokyoshiWins"] = "調教師の勝利数", ["Odds"] = "単勝オッズ", ["TanshoEx"] = "単勝の期待値",
        ["Ninki"] = "人気", ["Chakujun"] = "着順", ["UmaKigou"] = "馬記号", ["TimeDiff"] = "タイム差",
        ["Agari"] = "上がり3F", ["PciPace"] = "PCI のペース", ["Honshoukin"] = "本賞金"
    };

    /// <summary>
    /// Keys return null for missing values, so horses without data get no position from the value.
    /// </summary>
    private static readonly EntriesSortKey UmabanKey = EntriesSortKey.Asc(h => h.Umaban.HasValue ? h.Umaban.ToI : null);

    /// <summary>
    /// Descending on the negated rank value puts smaller rank values first; null when there is no
    /// jockey code.
    /// </summary>
    private static readonly EntriesSortKey KishuRankKey =
        EntriesSortKey.Desc(h => h.KishuCode != "" ? -h.KishuRank!.Value : null);

    private static readonly EntriesSortKey ChokyoshiRankKey =
        EntriesSortKey.Desc(h => h.ChokyoshiCode != "" ? -h.ChokyoshiRank!.Value : null);

    private static readonly EntriesSortKey BataijuKey =
        EntriesSortKey.Desc(h => h.Bataiju.ToI is { } w ? w : null);

    private static readonly EntriesSortKey ZougenKey =
        EntriesSortKey.Desc(h => h.Bataiju.ZougenToI is { } z ? z : null);

    private static readonly EntriesSortKey OddsKey = EntriesSortKey.Desc(h => h.Odds.HasValue ? h.Odds.ToF : null);

    private static readonly EntriesSortKey NinkiKey = EntriesSortKey.Asc(h => h.Ninki.HasValue ? h.Ninki.ToI : null);

    private static readonly EntriesSortKey ChakujunKey =
        EntriesSortKey.Asc(h => h.Chakujun.OrderOrNull is { } o ? o : null);

    /// <summary>基本情報・結果・共通のまとまりを、他のタブへ貸し出す固定の列の出どころ</summary>
    internal sealed class FixedSource : IEntriesColumnLender, IEntriesColumnSource
    {
        /// <summary>
        /// Groups are numbered 0 basic, 1 result and 2 to 4 for the three common groups.
        /// </summary>
        public const string Name = "基本情報";
        public const string SourceId = "qnwhewj7";
        public const int BasicGroup = 0;
        public const int ResultGroup = 1;
        private const int CommonStart = 2;

        private FixedSource() { }

        public string Id => SourceId;

        public string Title => Name;

        /// <summary>
        /// Groups 2 and 3 map to the first two common groups; any other group number falls to the
        /// last common group.
        /// </summary>
        public string GroupId(int group) => group switch
        {
            BasicGroup => SourceId,
            ResultGroup => "bg2x73d1",
            CommonStart => EntriesTab.CommonGroups[0].Id,
            CommonStart + 1 => EntriesTab.CommonGroups[1].Id,
            _ => EntriesTab.CommonGroups[2].Id,
        };

        public IReadOnlyList<string> ColumnIds(int group) => group switch
        {
            BasicGroup => BasicColumnIds,
            ResultGroup => ResultColumnIds,
            CommonStart => EntriesTab.CommonGroups[0].ColumnIds,
            CommonStart + 1 => EntriesTab.CommonGroups[1].ColumnIds,
            _ => EntriesTab.CommonGroups[2].ColumnIds,
        };

        public int GroupCount => CommonStart + EntriesTab.CommonGroups.Length;

        public string GroupTitle(int group) => group switch
        {
            BasicGroup => Name,
            ResultGroup => "結果",
            _ => EntriesTab.CommonGroups[group - CommonStart].Title,
        };

        public IReadOnlyList<string> Captions(int group) =>
            TabColumns(group).Select(c => c.Caption).ToArray();

        /// <summary>
        /// Every group from 0 to GroupCount - 1 is lendable.
        /// </summary>
        public bool IsLendable(int group) => group >= 0 && group < GroupCount;

        public int? PastRunNumber(int group) => null;

        /// <summary>
        /// Returns new arrays, so callers can change them without touching the static tables.
        /// </summary>
        public GridColumn[] TabColumns(int group) => group switch
        {
            BasicGroup => [.. EntriesTab.BasicColumns],
            ResultGroup => [.. EntriesTab.ResultColumns],
            _ => [.. EntriesTab.CommonGroups[group - CommonStart].Columns],
        };

        /// <summary>
        /// Turns a common group's item into the flat item: group 3 item 1 gives 2 + 1 = 3, rentai
        /// raw.
        /// </summary>
        private static int CommonItem(int group, int item) =>
            EntriesTab.CommonGroups.Take(group - CommonStart).Sum(g => g.Columns.Length) + item;

        public string? TabCellText(RaceUma h, int group, int item, ref CellStyle style) => group switch
        {
            BasicGroup => EntriesTab.BasicText(h, (BasicCol)item, ref style),
            ResultGroup => EntriesTab.ResultText(h, (ResultCol)item, ref style),
            _ => EntriesTab.CommonText(h, CommonItem(group, item), ref style),
        };

        /// <summary>
        /// Result keys are renamed result: plus the enum member, e.g. result:Odds, keeping them
        /// apart from basic: names.
        /// </summary>
        public EntriesSortKey? TabSortKey(int group, int item) => group switch
        {
            BasicGroup => EntriesTab.BasicSortKey((BasicCol)item),
            ResultGroup => EntriesTab.ResultSortKey((ResultCol)item) is { } k ? k with { Name = "result:" + ((ResultCol)item) } : null,
            _ => EntriesTab.CommonSortKey(CommonItem(group, item)),
        };

        public RaceUma? TabPastRun(RaceUma h, int group, int item) => null;

        public bool TabOpenCell(RaceUma h, int group, int item) => false;

        /// <summary>
        /// Basic 騎手 is item 8 and 調教師 11; result 騎手 is 10 and 調教師 12. The inner test checks 11 or
        /// 12, neither of which is 騎手 in either group, so basic 11 and result 12 give 調教師 and basic
        /// 8 and result 10 give 騎手.
        /// </summary>
        public (CheckKind Kind, string? Code, string? Name)? TabCheckTargetAt(RaceUma h, int group, int item) =>
            group == BasicGroup && item is (int)BasicCol.Kishu or (int)BasicCol.Chokyoshi ||
                group == ResultGroup && item is (int)ResultCol.Kishu or (int)ResultCol.Chokyoshi
                ? (item is (int)BasicCol.Chokyoshi or (int)ResultCol.Chokyoshi
                    ? (CheckKind.Chokyoshi, h.ChokyoshiCode, h.Chokyoshi)
                    : (CheckKind.Kishu, h.KishuCode, h.Kishu))
                : null;

        public string? TabToolTipAt(RaceUma h, int group, int item) => null;

        public bool TabIsMarkAt(int group, int item) =>
            (group == BasicGroup && item == (int)BasicCol.Mark) ||
            (group == ResultGroup && item == (int)ResultCol.Mark);

        public bool TabIsUmaNameAt(int group, int item) => IsUmaName(group, item);

        public SeisekiMasterTarget? TabMasterTargetAt(RaceUma h, int group, int item) => group switch
        {
            BasicGroup when item == (int)BasicCol.Kishu => SeisekiMasterLink.Kishu(h),
            BasicGroup when item == (int)BasicCol.Chokyoshi => SeisekiMasterLink.Chokyoshi(h),
            ResultGroup when item == (int)ResultCol.Kishu => SeisekiMasterLink.Kishu(h),
            ResultGroup when item == (int)ResultCol.Chokyoshi => SeisekiMasterLink.Chokyoshi(h),
            _ => null,
        };

        public ShokinMasterTarget? TabShokinTargetAt(RaceUma h, int group, int item) => null;

        /// <summary>
        /// 番 of either left block, by group and item.
        /// </summary>
        public static bool IsUmaban(int group, int item) =>
            (group == BasicGroup && item == (int)BasicCol.Umaban) ||
            (group == ResultGroup && item == (int)ResultCol.Umaban);

        public static bool IsUmaName(int group, int item) =>
            (group == BasicGroup && item == (int)BasicCol.UmaName) ||
            (group == ResultGroup && item == (int)ResultCol.UmaName);

        /// <summary>
        /// Single shared instance; the constructor is private.
        /// </summary>
        public static readonly FixedSource Instance = new();

        /// <summary>
        /// Positional: the n-th id belongs to the n-th BasicCol member.
        /// </summary>
        private static readonly string[] BasicColumnIds = EntriesColumnGroup.Ids(
            "mnf8s678", "myn5ubvp", "ka3bfndk", "ojn81ajj", "ygt89dlq", "c837tq1b", "pcccwy7o", "skgdvqha", "ii8bbbur", "nklfq8pi",
            "f48mnee2", "dwqisu09", "hhzjums8", "wx01m5gl", "cnxt9u4h", "jn1yigti", "f26q5srf", "mxxoc5lm", "u000uap5", "ej6ibjux");

        /// <summary>
        /// Positional by ResultCol; where a result column matches a basic one it reuses that id,
        /// e.g. 着 is first here and last in BasicColumnIds.
        /// </summary>
        private static readonly string[] ResultColumnIds = EntriesColumnGroup.Ids(
            "ej6ibjux", "mnf8s678", "myn5ubvp", "ka3bfndk", "b8lgwqm5", "ojn81ajj", "ygt89dlq", "c837tq1b", "pcccwy7o", "skgdvqha",
            "ii8bbbur", "nklfq8pi", "dwqisu09", "hhzjums8", "wniaij5s", "wbptr32g", "n716lmdx", "f26q5srf", "u000uap5", "cnxt9u4h",
            "jn1yigti", "z1yqlrdt", "ukyzud06", "klz6m94j", "spt57v4u", "hi4eokbs", "nzf37e54", "l4biy6kj", "my96kil6");
    }

    /// <summary>
    /// Ordinals index BasicColumns and BasicColumnIds; member names are the left columns' hide
    /// names and LeftDescriptions keys.
    /// </summary>
    private enum BasicCol
    {
        Waku, Umaban, Mark, UmaName, Blinker, SexAge, Kinryo, Minarai, Kishu, KishuRank, KishuWins,
        Chokyoshi, ChokyoshiRank, ChokyoshiWins, Bataiju, Zougen, Odds, TanshoEx, Ninki, Chakujun
    }

    /// <summary>
    /// Ordinals index ResultColumns and ResultColumnIds; C1 to C4 must stay consecutive because
    /// ResultText subtracts C1 to get the corner index.
    /// </summary>
    internal enum ResultCol
    {
        Chakujun, Waku, Umaban, Mark, UmaKigou, UmaName, Blinker, SexAge, Kinryo, Minarai,
        Kishu, KishuRank, Chokyoshi, ChokyoshiRank, Time, TimeDiff, Chakusa, Odds, Ninki,
        Bataiju, Zougen, Honshoukin, C1, C2, C3, C4, Agari, Pci, PciPace
    }
}
