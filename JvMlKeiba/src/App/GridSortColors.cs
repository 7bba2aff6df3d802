/*
 * Styles the sorted column's header: background by direction, OnFill text and bold type;
 * GridSortState calls it for the sorted column.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>並び替えている列の見出しの見た目。<see cref="GridSortState{T}.PaintHeader"/> から使う。</summary>
internal static class GridSortColors
{
    /// <summary>並べ替えている列の見出しの色は <c>UiColors.Sort*</c> / <c>OnFill</c> を使い、文字は太字にする。</summary>
    public static void Paint(ref CellStyle style, bool ascending)
    {
        style.Back = ascending ? UiColors.SortAscendingBack : UiColors.SortDescendingBack;
        style.Text = UiColors.OnFill;
        style.Bold = true;
    }
}
