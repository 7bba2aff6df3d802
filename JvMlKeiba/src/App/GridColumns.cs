/*
 * Carries one cell's paint request in GridCellPaintArgs and maps a list of GridColumn entries onto
 * an OddsGrid. That covers character widths and grow flags, each column's cell alignment, header
 * captions, and a top header row merged into titled groups. A column index outside the list falls
 * back to a default style or an empty caption.
 */
using JvMlKeiba.Controls;

namespace JvMlKeiba.App;

/// <summary>
/// 1 セルを描く依頼。<see cref="OddsGrid.DrawCell"/> が受け取り、<see cref="OddsGrid.PaintCell"/> に渡し返す。
/// <see cref="Graphics"/> が null のときは描かずに文字だけを集める（<see cref="OddsGrid.ToRows"/>）。
/// </summary>
public sealed class GridCellPaintArgs
{
    internal GridCellPaintArgs(Graphics? graphics, int col, int row, Rectangle bounds)
    {
        Graphics = graphics;
        Col = col;
        Row = row;
        Bounds = bounds;
    }

    public int Col { get; }

    public int Row { get; }

    /// <summary>セル（結合したときは結合した範囲）の画面上の四角。</summary>
    public Rectangle Bounds { get; }

    /// <summary>
    /// When this is null, the request only collects text into `Text` instead of drawing.
    /// </summary>
    internal Graphics? Graphics { get; }

    /// <summary>文字を集めるときに <see cref="OddsGrid.PaintCell"/> が書く。</summary>
    internal string? Text { get; set; }
}

/// <summary>
/// <see cref="GridColumn"/> の並びをグリッドに当てる。列幅・見出し・上段の見出し（列のまとまり）。
/// </summary>
public static class GridColumns
{
    /// <summary>列の並びをグリッドの列にする（列数・幅・値に合わせて広げる列）。</summary>
    public static void Apply(this OddsGrid grid, IReadOnlyList<GridColumn> columns)
    {
        grid.SetColumnCharWidths(columns.Select(c => c.Width).ToArray());
        grid.SetGrowColumns(columns.Select(c => c.Grow).ToArray());
    }

    /// <summary>列の既定のセルの見た目（寄せ）。範囲外の列は既定のまま。</summary>
    public static CellStyle CellStyleOf(this IReadOnlyList<GridColumn> columns, int col) =>
        col >= 0 && col < columns.Count ? CellStyle.Aligned(columns[col].Align) : CellStyle.Default;

    /// <summary>列見出しのセルを描く。</summary>
    public static void PaintHeader(this OddsGrid grid, GridCellPaintArgs e, IReadOnlyList<GridColumn> columns)
    {
        // The default GridColumn has a null Caption, hence the fallback to "". Its LeftHeader is
        // false, so the header is centred.
        var column = e.Col >= 0 && e.Col < columns.Count ? columns[e.Col] : default;
        grid.PaintCell(e, column.Caption ?? "", CellStyle.Aligned(column.HeaderAlign));
    }

    /// <summary>
    /// 1 段目を列のまとまり（題, 列数）で結合する。題が結合した幅に収まらなければ、まとまりの最後の列を広げる。
    /// </summary>
    public static void ApplyGroups(this OddsGrid grid, IReadOnlyList<(string Title, int Cols)> groups)
    {
        // Each group's width is written at the group's first column and every other entry is left
        // at 0. With groups (A,2) and (B,3), spans[0] is 2 and spans[2] is 3. The array covers the
        // larger of the grid's column count and the groups' total.
        var spans = new int[Math.Max(grid.ColumnCount, groups.Sum(g => g.Cols))];
        var start = 0;
        foreach (var (title, cols) in groups)
        {
            // A group with no columns is skipped without moving `start`. The bounds check stops a
            // write past the end of the array.
            if (cols > 0 && start < spans.Length)
            {
                spans[start] = cols;
                grid.EnsureSpanFits(start, cols, title);
            }
            start += cols;
        }
        grid.SetHeaderSpans(spans, 0);
    }

    /// <summary>1 段目（列のまとまりの題）を描く。まとまりの境目に仕切り線を引く。</summary>
    public static void PaintGroupHeader(this OddsGrid grid, GridCellPaintArgs e, IReadOnlyList<(string Title, int Cols)> groups)
    {
        // The running start finds the group that holds the column. With (A,2) and (B,3), column 3
        // falls in B because 3 < 2 + 3. Columns past every group get an empty cell.
        var start = 0;
        foreach (var (title, cols) in groups)
        {
            if (e.Col < start + cols)
            {
                grid.PaintCell(e, title, CellStyle.Aligned(HorizontalAlignment.Center));
                return;
            }
            start += cols;
        }
        grid.PaintCell(e, "", CellStyle.Default);
    }
}
