/*
 * Tests the order of the entries window's user tabs and the drawn grid: column widths, spanned
 * header cells, hidden columns and text export. Grid() builds an OddsGrid with two fixed header
 * rows laid out by GridColumns.Apply from Columns, and paints each cell from its row and column.
 * Tests that build controls use DisplayFact, which skips them on Unix when no X display is set.
 */
using JvMlKeiba.App;
using JvMlKeiba.Controls;

namespace JvMlKeiba.Tests;

/// <summary>描く表（列幅・見出しの結合・文字の書き出し）と、出馬表のユーザー定義タブの並び・ファイル。</summary>
public class GridTests
{
    [Fact]
    public void TabOrder_KeepsSavedOrder_DropsGoneTabs_PutsNewTabsAfterTheirNeighbour()
    {
        string[] defaults = ["出馬表", "サマリー", "条件変更", "騎手", "結果"];
        // The saved order wins, a saved tab no longer in the defaults is dropped, and "条件変更",
        // missing from the saved list, goes right after its default neighbour "サマリー".
        var arranged = EntriesTabOrder.Arrange(defaults, ["結果", "騎手", "消えたタブ", "出馬表", "サマリー"]);
        Assert.Equal(["結果", "騎手", "出馬表", "サマリー", "条件変更"], arranged);
        Assert.Equal(defaults, EntriesTabOrder.Arrange(defaults, null));
    }

    [Fact]
    public void ColWidth_StandardWidthsGrowWithTheirSamples()
    {
        // Measured returns the sample text whose drawn width sets the column, so wider samples
        // give wider columns.
        Assert.Equal("000", ColWidth.Narrow.Measured());
        Assert.Equal("永永", ColWidth.Chakujun.Measured());
        Assert.Equal("000000", new ColWidth(6).Measured());
        Assert.True(ColWidth.Hidden.IsHidden);
    }
    /// <summary>
    /// Column 1 is hidden and column 2 grows, so tests can check zero width, hidden-column export
    /// and spanning around them.
    /// </summary>
    private static readonly GridColumn[] Columns =
    [
        new("馬名", ColWidth.Full(9)),
        new("隠す", ColWidth.Hidden, HorizontalAlignment.Right),
        new("1着", ColWidth.Narrow, HorizontalAlignment.Right) { Grow = true },
        new("2着", ColWidth.Narrow, HorizontalAlignment.Right),
    ];

    private static OddsGrid Grid(int bodyRows)
    {
        var grid = new OddsGrid { FixedRows = 2, Size = new Size(400, 300) };
        GridColumns.Apply(grid, Columns);
        grid.RowCount = 2 + bodyRows;
        // Row 0 shows the group title, row 1 the column caption, and body cells show "row-col" so
        // exported rows can be checked by position.
        grid.DrawCell += e => grid.PaintCell(e,
            e.Row == 0 ? "まとまり" : e.Row == 1 ? Columns[e.Col].Caption : $"{e.Row}-{e.Col}",
            GridColumns.CellStyleOf(Columns, e.Col));
        return grid;
    }

    [DisplayFact]
    public void Apply_GivesHiddenColumnsNoWidth_AndTheGridWidthIsTheSum()
    {
        using var grid = Grid(1);
        var widths = Columns.Select(c => grid.CharWidthToPixels(c.Width)).ToArray();
        Assert.Equal(0, widths[1]);
        Assert.True(widths[0] > widths[2]);
        // The grid is one pixel wider than the sum of its column widths.
        Assert.Equal(widths.Sum() + 1, grid.GetGridWidth());
    }

    [DisplayFact]
    public void ToRows_CollectsTextsOfEveryRow_LeavingCoveredHeaderCellsEmpty()
    {
        using var grid = Grid(2);
        // 結合の外の 0 は 1 列のセル
        grid.SetHeaderSpans([2, 0, 0, 1], 0);
        var all = grid.ToRows(true);
        Assert.Equal(4, all.Length);
        Assert.Equal(["まとまり", "", "まとまり", "まとまり"], all[0]);
        Assert.Equal(["馬名", "隠す", "1着", "2着"], all[1]);
        // 隠した列は既定では書き出さない
        Assert.Equal(["3-0", "3-2", "3-3"], grid.ToRows()[3]);
    }

    [DisplayFact]
    public void ApplyGroups_WidensTheLastColumnOfAGroupWhoseTitleDoesNotFit()
    {
        using var grid = Grid(1);
        var before = grid.GetGridWidth();
        var title = "とても長いまとまりの見出しです";
        // Two groups of two columns each; the second group's long title does not fit columns 2–3.
        GridColumns.ApplyGroups(grid, [("基本", 2), (title, 2)]);
        Assert.True(grid.GetGridWidth() > before);
        // Subtracting the one extra pixel and column 0 (column 1 has no width) leaves the second
        // group's width, and the title has to fit in it.
        Assert.True(grid.TextFits(title, grid.GetGridWidth() - 1 - grid.CharWidthToPixels(ColWidth.Full(9))));
        // Column 3 is now covered by the second group's span, so it exports as empty.
        Assert.Equal(["まとまり", "", "まとまり", ""], grid.ToRows(true)[0]);
    }
}

/// <summary>画面の部品を作るテスト。Linux で X の表示（DISPLAY）がなければ飛ばす（xvfb-run の下で走る）。</summary>
public sealed class DisplayFactAttribute : FactAttribute
{
    public DisplayFactAttribute()
    {
        // Applies only on Unix-like systems; on other platforms the test always runs.
        if (Environment.OSVersion.Platform == PlatformID.Unix && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Skip = "X の表示（DISPLAY）がないので飛ばす。xvfb-run で走らせる";
    }
}
