/*
 * Checks the count text that ToolBars.ExportCountText builds, including the added note when only
 * the loaded part of the rows was exported.
 */
using JvMlKeiba.App;

namespace JvMlKeiba.Tests;

/// <summary>ツールバーの部品が持つ決まり。</summary>
public class ToolBarTests
{
    [Theory]
    [InlineData(1234, false, "件数＝1234 件")]
    [InlineData(100, true, "件数＝100 件（読み込んだ分のみ。続きは出力していません）")]
    [InlineData(0, false, "件数＝0 件")]
    public void ExportCountText_SaysWhenTheRestWasNotLoaded(int count, bool hasMore, string text)
        => Assert.Equal(text, ToolBars.ExportCountText(count, hasMore));
}
