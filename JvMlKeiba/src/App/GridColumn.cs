using JvMlKeiba.Controls;

namespace JvMlKeiba.App;

/// <summary>
/// グリッドの 1 列の定義。幅は文字数（<see cref="ColWidth"/>）で持ち、<see cref="GridColumns.Apply"/> で画素に直す。
/// </summary>
/// <param name="Caption">列見出し。</param>
/// <param name="Width">列の幅（文字数）。<see cref="ColWidth.Hidden"/> なら表示しない。</param>
/// <param name="Align">セルの寄せ。</param>
public record struct GridColumn(string Caption, ColWidth Width, HorizontalAlignment Align = HorizontalAlignment.Left)
{
    /// <summary>値が列幅に収まらないとき、列を広げる（着度数など桁の読めない数）。</summary>
    public bool Grow { get; set; }

    /// <summary>列見出しを左寄せにする（既定は中央）。</summary>
    public bool LeftHeader { get; set; }

    /// <summary>
    /// Header alignment is independent of Align: headers are centered unless LeftHeader is set, so
    /// a default column gets a centered header.
    /// </summary>
    public readonly HorizontalAlignment HeaderAlign => LeftHeader ? HorizontalAlignment.Left : HorizontalAlignment.Center;
}

/// <summary>出馬表の列グループの種類。</summary>
public static class GridColumnGroup
{
    public enum Kind
    {
        None,

        /// <summary>馬連の軸オッズを並べるグループ。</summary>
        Umaren,
    }
}
