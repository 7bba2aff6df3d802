/*
 * Decides which columns the grid shows and how they are grouped under the header for the current
 * kind. Hidden columns are stored per kind under ColumnsKey. ApplyColumns rebuilds the parallel
 * _layout and _columns arrays, the group spans and the frozen column count from that hidden set.
 * ChooseVisibleColumns offers the same columns, grouped the same way, as a tree of choices.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

public sealed partial class FormSeisekiMasterList
{
    private readonly CheckKind _kind;
    private (string Caption, int Span)[] _groups = [];
    private Col[] _layout = [];
    private GridColumn[] _columns = [];

    /// <summary>
    /// Member order matters: GroupOf splits groups by range comparisons, the sort and cell code
    /// pick count columns by offset from ThisYear1 or Total1, and member names are the keys saved
    /// for hidden columns.
    /// </summary>
    private enum Col
    {
        Name, Kana, Touzai, Age, Issue, Status, Shozoku, Rank,
        ThisYear1, ThisYear2, ThisYear3, ThisYearOut, ThisYearRate, ThisYearRentai,
        Total1, Total2, Total3, TotalOut, TotalRate, TotalRentai,
        Comment,
    }

    /// <summary>
    /// Rank falls in 本年 because it follows Shozoku; anything after TotalRentai, which is only
    /// Comment, becomes チェック.
    /// </summary>
    private static string GroupOf(Col c) => c switch
    {
        <= Col.Shozoku => "基本",
        <= Col.ThisYearRentai => "本年",
        <= Col.TotalRentai => "通算",
        _ => "チェック",
    };

    /// <summary>
    /// Shozoku is offered only for CheckKind.Kishu.
    /// </summary>
    private Col[] AllColumns => Enum.GetValues<Col>()
        .Where(c => _kind == CheckKind.Kishu || c != Col.Shozoku).ToArray();

    private string ColumnsKey => _kind == CheckKind.Kishu ? "kishu_master_list" : "chokyoshi_master_list";

    public CheckKind Kind => _kind;

    private string KindName => _kind == CheckKind.Kishu ? "騎手" : "調教師";

    private void OnColumnVisibilityChanged(string key)
    {
        if (key != ColumnsKey) return;
        ApplyColumns();
        ApplyFilter();
    }

    private void ApplyColumns()
    {
        var hidden = new HashSet<string>(ColumnVisibility.Hidden(ColumnsKey), StringComparer.Ordinal);
        // Name is kept even if it is listed as hidden.
        _layout = [.. AllColumns.Where(c => c == Col.Name || !hidden.Contains(c.ToString()))];
        _columns = [.. _layout.Select(ColumnOf)];
        GridColumns.Apply(_grid, _columns);
        // GroupBy keeps first-seen order and the layout is in enum order, so each group is
        // contiguous; with every Kishu column shown the spans are 基本 7, 本年 7, 通算 6 and チェック 1.
        _groups = _layout
            .GroupBy(GroupOf)
            .Select(g => (Caption: g.Key, Span: g.Count()))
            .ToArray();
        GridColumns.ApplyGroups(_grid, _groups);
        // Every visible 基本 column is frozen at the left, which works because those columns come
        // first in the layout.
        _grid.FixedCols = _layout.Count(c => GroupOf(c) == "基本");
        // The stored sort column index may now point at a different column, so sorting starts
        // over.
        _sort.Reset();
        _grid.Invalidate();
    }

    private void ChooseVisibleColumns()
    {
        // Name is left out because ApplyColumns always shows it; the choice keys are the enum
        // names that ApplyColumns looks up in the hidden set.
        var checks = AllColumns
            .Where(c => c != Col.Name)
            .GroupBy(GroupOf)
            .Select(g => new ColumnVisibility.Choice(null, g.Key, [.. g.Select(c => new ColumnVisibility.Choice(
                c.ToString(), c == Col.Rank ? "順位（平地の1〜3着の多い順）" : ColumnOf(c).Caption, null))]))
            .ToList();
        ColumnVisibility.ChooseTree(this, null,
            [
                new ColumnVisibility.Section(ColumnsKey, KindName + "一覧", checks),
            ],
            "名前は常に表示します。");
    }

    /// <summary>
    /// The default arm covers Comment.
    /// </summary>
    private GridColumn ColumnOf(Col c) => c switch
    {
        Col.Name => new("名前", ColWidth.Full(6), AlignLeft),
        Col.Kana => new("カナ", ColWidth.Full(9), AlignLeft),
        Col.Touzai => new("所属", ColWidth.Full(2), AlignCenter),
        Col.Age => new("年齢", 3, AlignCenter),
        Col.Issue => new("初免許", 4, AlignCenter),
        Col.Status => new("状態", ColWidth.Full(2), AlignCenter),
        Col.Shozoku => new("所属調教師", ColWidth.Full(5), AlignLeft),
        Col.Rank => new("順位", 4, AlignRight),
        Col.ThisYear1 or Col.Total1 => new("1着", 4, AlignRight) { Grow = true },
        Col.ThisYear2 or Col.Total2 => new("2着", 4, AlignRight) { Grow = true },
        Col.ThisYear3 or Col.Total3 => new("3着", 4, AlignRight) { Grow = true },
        Col.ThisYearOut or Col.TotalOut => new("着外", 6, AlignRight) { Grow = true },
        Col.ThisYearRate or Col.TotalRate => new("勝率", 6, AlignRight),
        Col.ThisYearRentai or Col.TotalRentai => new("連対率", 6, AlignRight),
        _ => new("コメント", ColWidth.Full(24), AlignLeft),
    };
}
