using JvMlKeiba.App;

namespace JvMlKeiba.Controls;

/// <summary>
/// 血統表を描く。列が世代（左が父母）、マスの並びは KettoTable.Nodes と同じ
/// （世代ごとに上から。偶数が父方＝牡、奇数が母方＝牝）。g 世代目のマスは 2^(世代数-g) 行の高さ。
/// リンクにできる名前は下線付きで描き、クリックで <see cref="NameClicked"/> を出す。
/// </summary>
public sealed class KettoView : Control
{
    private KettoCell[] _cells = [];
    private int _generations;
    private int _rowHeight = 20;
    private int _columnWidth = 120;

    public KettoView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw, true);
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
    }

    /// <summary>1 行の高さ（px）。いちばん右の世代のマスの高さ。</summary>
    public int RowHeight
    {
        get => _rowHeight;
        set { _rowHeight = Math.Max(1, value); Relayout(); }
    }

    /// <summary>1 世代の列の幅（px）。</summary>
    public int ColumnWidth
    {
        get => _columnWidth;
        set { _columnWidth = Math.Max(1, value); Relayout(); }
    }

    /// <summary>i 番目のマスの名前をリンクにするか。null ならリンクなし。</summary>
    public Func<int, bool>? IsLink { get; set; }

    /// <summary>リンクの名前をクリックした（マスの番号）。</summary>
    public event Action<int>? NameClicked;

    /// <summary>名前だけを置く（色・副の文字なし）。長さで世代数を決める（14 なら 3 世代）。</summary>
    public void SetNames(string?[] names)
        => SetCells(names.Select(n => new KettoCell { Name = n ?? "" }).ToArray(), GenerationsOf(names.Length));

    /// <summary>マスを置く。cells が null なら空のマス。</summary>
    public void SetCells(KettoCell[]? cells, int generations)
    {
        _generations = Math.Max(1, generations);
        var count = (1 << (_generations + 1)) - 2;
        _cells = new KettoCell[count];
        if (cells != null)
            Array.Copy(cells, _cells, Math.Min(cells.Length, count));
        Relayout();
    }

    private static int GenerationsOf(int count)
    {
        var g = 1;
        while ((1 << (g + 1)) - 2 < count)
            g++;
        return g;
    }

    private void Relayout()
    {
        Size = new Size(_columnWidth * Math.Max(_generations, 1) + 1, _rowHeight * (1 << Math.Max(_generations, 1)) + 1);
        Invalidate();
    }

    /// <summary>i 番目のマスの位置。</summary>
    private Rectangle CellBounds(int i)
    {
        var g = 1;
        while (i >= (1 << (g + 1)) - 2)
            g++;
        var k = i - ((1 << g) - 2);
        var rows = 1 << (_generations - g);
        return new Rectangle((g - 1) * _columnWidth, k * rows * _rowHeight, _columnWidth, rows * _rowHeight);
    }

    private int CellAt(Point p)
    {
        for (var i = 0; i < _cells.Length; i++)
            if (CellBounds(i).Contains(p))
                return i;
        return -1;
    }

    private bool Linked(int i) => i >= 0 && _cells[i].Name is { Length: > 0 } && IsLink?.Invoke(i) == true;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using var line = new Pen(SystemColors.ControlDark);
        var link = FontCache.Of(Font, FontStyle.Underline);
        for (var i = 0; i < _cells.Length; i++)
        {
            var cell = _cells[i];
            var r = CellBounds(i);
            if (!cell.Back.IsEmpty)
            {
                using var brush = new SolidBrush(cell.Back);
                g.FillRectangle(brush, r);
            }
            g.DrawRectangle(line, r);
            var fore = cell.Text.IsEmpty ? ForeColor : cell.Text;
            var text = new Rectangle(r.X + 4, r.Y, r.Width - 6, r.Height);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            var name = cell.Name ?? "";
            var sub = cell.Sub ?? "";
            if (sub != "" && r.Height >= _rowHeight * 2)
            {
                // 2 行ある枠は名前を上、副の文字を下に
                var half = r.Height / 2;
                TextRenderer.DrawText(g, name, Linked(i) ? link : Font, new Rectangle(text.X, text.Y, text.Width, half), fore,
                    flags | TextFormatFlags.Bottom);
                TextRenderer.DrawText(g, sub, Font, new Rectangle(text.X, text.Y + half, text.Width, r.Height - half),
                    cell.Text.IsEmpty ? SystemColors.GrayText : fore, flags | TextFormatFlags.Top);
                continue;
            }
            var nameWidth = TextRenderer.MeasureText(g, name, Linked(i) ? link : Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
            TextRenderer.DrawText(g, name, Linked(i) ? link : Font, text, fore, flags | TextFormatFlags.VerticalCenter);
            if (sub != "" && nameWidth < text.Width)
                TextRenderer.DrawText(g, sub, Font, new Rectangle(text.X + nameWidth, text.Y, text.Width - nameWidth, text.Height),
                    cell.Text.IsEmpty ? SystemColors.GrayText : fore, flags | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = Linked(CellAt(e.Location)) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var i = CellAt(e.Location);
        if (e.Button == MouseButtons.Left && Linked(i))
            NameClicked?.Invoke(i);
    }
}
