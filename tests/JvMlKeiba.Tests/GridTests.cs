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
        var arranged = EntriesTabOrder.Arrange(defaults, ["結果", "騎手", "消えたタブ", "出馬表", "サマリー"]);
        Assert.Equal(["結果", "騎手", "出馬表", "サマリー", "条件変更"], arranged);
        Assert.Equal(defaults, EntriesTabOrder.Arrange(defaults, null));
    }

    [Fact]
    public void ColWidth_StandardWidthsGrowWithTheirSamples()
    {
        Assert.Equal("000", ColWidth.Narrow.Measured());
        Assert.Equal("永永", ColWidth.Chakujun.Measured());
        Assert.Equal("000000", new ColWidth(6).Measured());
        Assert.True(ColWidth.Hidden.IsHidden);
    }
}
