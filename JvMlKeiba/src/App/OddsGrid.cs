/*
 * An owner-drawn grid that stores no cell values. It keeps only the row count, pixel column
 * widths, fixed header rows and fixed left columns, scroll offsets and the current cell. Each
 * paint, and ToRows, raises DrawCell once per visible merged cell. The handler answers through
 * PaintCell, which draws when there is a Graphics and otherwise only records the text. Scrolling
 * moves by whole body rows and whole non-fixed columns (_topRow, _leftCol). UpdateScrollBars,
 * ScrollTo and EnsureVisible keep those offsets and both scroll bars in step.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 自分で描く表。上の <see cref="FixedRows"/> 行は見出し、左の <see cref="FixedCols"/> 列は横に動かない列。
/// セルの中身は持たず、描くたびに <see cref="DrawCell"/> で呼び出し元に聞き、呼び出し元は
/// <see cref="PaintCell"/> で文字と見た目を返す。列幅は文字数（<see cref="ColWidth"/>）で決める。
/// </summary>
public class OddsGrid : Control
{
    /// <summary>セルの左右の余白（画素）。</summary>
    private const int CellPadding = 3;

    /// <summary>
    /// The bar's Value is the count of body rows scrolled past, not pixels; the bar stays hidden
    /// until rows overflow.
    /// </summary>
    private readonly VScrollBar _vbar = new() { Visible = false, Dock = DockStyle.Right };
    /// <summary>
    /// The bar's Value is the count of non-fixed columns scrolled past.
    /// </summary>
    private readonly HScrollBar _hbar = new() { Visible = false, Dock = DockStyle.Bottom };
    private readonly ToolTip _toolTip = new() { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 20000 };

    /// <summary>
    /// The character widths are kept so a font change can turn them back into pixels.
    /// </summary>
    private ColWidth[] _charWidths = [];
    /// <summary>
    /// These are pixel widths, one per column; 0 means the column is hidden and is skipped by
    /// drawing, hit testing and key moves.
    /// </summary>
    private int[] _widths = [];
    private bool[] _grow = [];
    /// <summary>
    /// Maps a header row index to per-column span counts; see SpanAt.
    /// </summary>
    private readonly Dictionary<int, int[]> _headerSpans = [];
    private int _rowCount;
    private int _fixedRows = 1;
    private int _fixedCols;
    /// <summary>
    /// The number of body rows scrolled above the view; header rows never scroll.
    /// </summary>
    private int _topRow;
    private int _leftCol;
    /// <summary>
    /// -1 means nothing is selected; otherwise it is a body row index.
    /// </summary>
    private int _currentRow = -1;
    private int _currentCol;
    /// <summary>
    /// PaintCell sets this when it widens a grow column while painting. OnPaint then clears it,
    /// recomputes the scroll bars and paints again.
    /// </summary>
    private bool _widthsChanged;
    /// <summary>
    /// The last cell under the mouse, so the tooltip changes only when the cell changes.
    /// </summary>
    private (int Col, int Row) _tipCell = (-1, -1);

    public OddsGrid()
    {
        // Selectable lets the grid take focus, which it needs for key navigation and for the
        // stronger selection tint.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        DoubleBuffered = true;
        TabStop = true;
        Controls.Add(_vbar);
        Controls.Add(_hbar);
        // Each bar moves only its own axis. ScrollTo returns early when nothing changes, so
        // setting Value back from ScrollTo does not loop.
        _vbar.ValueChanged += (_, _) => ScrollTo(_leftCol, _vbar.Value);
        _hbar.ValueChanged += (_, _) => ScrollTo(_hbar.Value, _topRow);
    }

    // ---------- 形 ----------

    /// <summary>行数（見出しの行を含む）。</summary>
    public int RowCount
    {
        get => _rowCount;
        set
        {
            _rowCount = Math.Max(0, value);
            // The current row is pulled back into range. For example, with FixedRows 1, a current
            // row of 9 becomes 4 when RowCount drops to 5, and becomes -1 when RowCount drops to
            // 1.
            if (_currentRow >= _rowCount) _currentRow = _rowCount > _fixedRows ? _rowCount - 1 : -1;
            UpdateScrollBars();
        }
    }

    public int ColumnCount => _widths.Length;

    /// <summary>上の見出しの行数。</summary>
    public int FixedRows
    {
        get => _fixedRows;
        set { _fixedRows = Math.Max(0, value); UpdateScrollBars(); }
    }

    /// <summary>横に動かさない左の列数。</summary>
    public int FixedCols
    {
        get => _fixedCols;
        set { _fixedCols = Math.Max(0, value); UpdateScrollBars(); }
    }

    /// <summary>左の固定列を見出しの色で描く（既定）。false なら本体と同じ地で、動かないだけ。</summary>
    public bool FixedColsAsHeader { get; set; } = true;

    /// <summary>選んだとき行全体を選んだように見せる。</summary>
    public bool RowSelect { get; set; }

    /// <summary>本体の 1 行おきの縞を描かない。</summary>
    public bool NoStripe { get; set; }

    /// <summary>縞と上下キーの移動を何行ごとにするか（1 件を 2 行で表す表は 2）。</summary>
    public int KeyRowStep { get; set; } = 1;

    /// <summary>最後の列を右端まで広げる。</summary>
    public bool FillLastColumn { get; set; }

    /// <summary>セルのない余白の色。</summary>
    public Color BlankColor { get; set; } = SystemColors.AppWorkspace;

    /// <summary>本体の行がないときに本体の場所に出す文。</summary>
    public string? EmptyText { get; set; }

    /// <summary>1 段目の見出しを <see cref="HeaderSpanStart"/> 列目から <see cref="HeaderSpan"/> 列ずつ結合する。</summary>
    public int HeaderSpanStart { get; set; }

    public int HeaderSpan { get; set; } = 1;

    /// <summary>見出しの行のセルの結合（行, 列）→ 列数。0 は左のセルに含まれる。</summary>
    public Func<int, int, int>? HeaderSpanOf { get; set; }

    /// <summary>本体の行のセルの結合（行, 列）→ 列数。0 は左のセルに含まれる。</summary>
    public Func<int, int, int>? BodySpan { get; set; }

    /// <summary>選んだセル（列, 行）から、選んだように見せる範囲（X=列, Y=行, 幅・高さはセル数）。</summary>
    public Func<int, int, Rectangle>? SelectionBlockOf { get; set; }

    /// <summary>現在の行の左端に帯を出すか。</summary>
    public Func<bool>? ShowCurrentRowLine { get; set; }

    public Func<int, int, string?>? CellToolTip { get; set; }

    /// <summary>セルに付けたメモ（チェックの注記など）のヒント。<see cref="CellToolTip"/> の前に出す。</summary>
    public Func<int, int, string?>? CellNoteToolTip { get; set; }

    public Func<int, int, string?>? HeaderToolTip { get; set; }

    // ---------- 出来事 ----------

    public event Action<GridCellPaintArgs>? DrawCell;

    /// <summary>本体のセルを押した（列, 行, 押した位置）。</summary>
    public event Action<int, int, Point>? CellClicked;

    public event Action<int, int, Point>? CellRightClicked;

    public event Action<int, int>? CellDoubleClicked;

    /// <summary>見出しのセルを押した（列, 行）。</summary>
    public event Action<int, int>? HeaderClicked;

    /// <summary>選んだセルが変わった（列, 行）。</summary>
    public event Action<int, int>? SelectCell;

    public event Action? Scrolled;

    // ---------- 寸法 ----------

    public int RowHeight => TextSizeCache.Measure(null!, "永0", Font).Height + 6;

    /// <summary>文字数の幅を、この表の字体での画素にする（左右の余白を含む）。</summary>
    public int CharWidthToPixels(ColWidth width) =>
        width.IsHidden ? 0 : TextWidth(width.Measured(), Font) + CellPadding * 2;

    /// <summary>文字がこの幅（画素）に余白込みで収まるか。</summary>
    public bool TextFits(string text, int width) => TextWidth(text, Font) + CellPadding * 2 <= width;

    /// <summary>全列の幅の合計（画素）。</summary>
    public int GetGridWidth() => _widths.Sum() + 1;

    /// <summary>列の数と幅を文字数で決める。</summary>
    public void SetColumnCharWidths(ColWidth[] widths)
    {
        // The array is copied, so later changes to the caller's array have no effect.
        _charWidths = [.. widths];
        _widths = widths.Select(CharWidthToPixels).ToArray();
        // Resizing keeps the existing grow flags; new columns start as false.
        if (_grow.Length != _widths.Length) Array.Resize(ref _grow, _widths.Length);
        if (_currentCol >= _widths.Length) _currentCol = Math.Max(0, _widths.Length - 1);
        UpdateScrollBars();
        Invalidate();
    }

    /// <summary>値が収まらないとき広げる列。</summary>
    internal void SetGrowColumns(bool[] grow) => _grow = grow.Length == _widths.Length ? grow : [.. grow.Take(_widths.Length), .. new bool[Math.Max(0, _widths.Length - grow.Length)]];

    /// <summary>列の幅を文字の長さに合わせる（列幅の文字数より狭めず、<paramref name="maxChars"/> 全角文字より広げない）。</summary>
    public void FitColumnToTexts(int col, IEnumerable<string> texts, int maxChars)
    {
        if (col < 0 || col >= _widths.Length || _charWidths[col].IsHidden)
            return;
        // Null texts count as empty. With no texts, widest is just the padding.
        var widest = texts.Select(t => TextWidth(t ?? "", Font)).DefaultIfEmpty(0).Max() + CellPadding * 2;
        var max = CharWidthToPixels(ColWidth.Full(maxChars));
        // The width never goes below the column's own character width or above maxChars full-width
        // characters. For example, a 40 px minimum, a 120 px text and a 100 px cap give 100; a 30
        // px text gives 40.
        _widths[col] = Math.Max(CharWidthToPixels(_charWidths[col]), Math.Min(widest, max));
        UpdateScrollBars();
        Invalidate();
    }

    /// <summary>結合した見出し（<paramref name="start"/> から <paramref name="count"/> 列）に文字が収まるよう、足りなければ最後の列を広げる。</summary>
    public void EnsureSpanFits(int start, int count, string text)
    {
        // Only in-range, visible columns count toward the merged width.
        var shown = Enumerable.Range(start, Math.Max(0, count)).Where(c => c >= 0 && c < _widths.Length && _widths[c] > 0).ToList();
        if (shown.Count == 0)
            return;
        var lack = TextWidth(text, Font) + CellPadding * 2 - shown.Sum(c => _widths[c]);
        if (lack <= 0)
            return;
        // The whole shortfall goes to the last visible column. For example, widths 30 and 40 with
        // a text needing 90 make the second one 60.
        _widths[shown[^1]] += lack;
        UpdateScrollBars();
        Invalidate();
    }

    /// <summary>本体で結合したセルに文字が収まるよう列を広げる。</summary>
    public void FitSpanToText(int start, int count, string text) => EnsureSpanFits(start, count, text);

    /// <summary>見出しの行 <paramref name="row"/> の結合（列ごとの列数。0 は左のセルに含まれる）。null で解除。</summary>
    public void SetHeaderSpans(int[]? spans, int row = 0)
    {
        // Passing null clears the spans of every header row, not only the given row.
        if (spans == null) _headerSpans.Clear();
        else _headerSpans[row] = [.. spans];
        Invalidate();
    }

    // ---------- 選択 ----------

    public int CurrentRow
    {
        get => _currentRow;
        // Setting the row goes through SelectAt, so it is clamped, scrolled into view and raises
        // SelectCell.
        set => SelectAt(_currentCol, value);
    }

    public int CurrentCol => _currentCol;

    /// <summary>画面に少しでも見えている最後の行。</summary>
    public int LastVisibleRow
    {
        get
        {
            var bodyTop = _fixedRows * RowHeight;
            // A partly shown row counts, because the division rounds up. For example, with
            // RowHeight 20, one header row and a view 105 px high, (85+19)/20 = 5 body rows.
            var rows = Math.Max(0, (ViewSize.Height - bodyTop + RowHeight - 1) / RowHeight);
            return Math.Min(_rowCount - 1, _fixedRows + _topRow + rows - 1);
        }
    }

    /// <summary>セルを選び、見える所まで動かす。</summary>
    public void SelectAt(int col, int row)
    {
        col = Math.Max(0, Math.Min(col, _widths.Length - 1));
        // After clamping, row can only fall outside the body when there are no body rows at all
        // (RowCount ≤ FixedRows); the check below catches that.
        row = Math.Max(_fixedRows, Math.Min(row, _rowCount - 1));
        if (row < _fixedRows || row >= _rowCount)
            return;
        var changed = col != _currentCol || row != _currentRow;
        _currentCol = col;
        _currentRow = row;
        // The grid scrolls and repaints even when the cell is unchanged; SelectCell fires only on
        // a change.
        EnsureVisible(col, row);
        Invalidate();
        if (changed) SelectCell?.Invoke(col, row);
    }

    public void ClearSelection()
    {
        // The current column is kept, so the next key press or SelectAt starts from it.
        _currentRow = -1;
        Invalidate();
    }

    /// <summary>別の表で選んでいた行を、この表でも選ぶ（同じ並びの行をタブ間で揃える）。</summary>
    public void CopyRowSelectionFrom(OddsGrid other)
    {
        // The other grid's row is reused only if it is a body row that also exists in this grid;
        // this grid's column stays.
        if (other.CurrentRow < _fixedRows || other.CurrentRow >= _rowCount)
            return;
        SelectAt(_currentCol, other.CurrentRow);
    }

    /// <summary>行が見える所まで縦に動かす。</summary>
    public void ScrollToRow(int row) => EnsureVisible(-1, row);

    // ---------- 書き出し ----------

    /// <summary>
    /// 表の文字を行ごとに集める（見出しの行を含む）。<paramref name="allColumns"/> なら隠した列も残し、列番号を表と揃える。
    /// </summary>
    public string[][] ToRows(bool allColumns = false)
    {
        // Hidden columns (width 0) are dropped unless allColumns is set, so indexes then match the
        // visible columns only.
        var cols = Enumerable.Range(0, _widths.Length).Where(c => allColumns || _widths[c] > 0).ToArray();
        var rows = new string[_rowCount][];
        for (var r = 0; r < _rowCount; r++)
        {
            rows[r] = new string[cols.Length];
            for (var i = 0; i < cols.Length; i++)
            {
                // With no Graphics, PaintCell stores the text in args instead of drawing, so the
                // same DrawCell handler fills the export.
                var args = new GridCellPaintArgs(null, cols[i], r, Rectangle.Empty);
                // Cells covered by a merge stay empty; a merge's text appears only in its first
                // column.
                if (SpanAt(r, cols[i]) > 0) DrawCell?.Invoke(args);
                rows[r][i] = args.Text ?? "";
            }
        }
        return rows;
    }

    // ---------- 描く ----------

    /// <summary>セルを描く。<see cref="DrawCell"/> の中から呼ぶ。</summary>
    public void PaintCell(GridCellPaintArgs e, string? text, CellStyle style)
    {
        text ??= "";
        if (e.Graphics is not { } g)
        {
            e.Text = text;
            return;
        }
        var b = e.Bounds;
        // A cell is drawn as a header if it is in a header row, in a fixed column while
        // FixedColsAsHeader is on, or marked AsHeader.
        var header = e.Row < _fixedRows || (FixedColsAsHeader && e.Col < _fixedCols) || style.AsHeader;
        // Background is chosen in this order: explicit style color, header color, stripe, window
        // color. Stripes follow groups of KeyRowStep rows. With step 2 and one header row, rows
        // 1–2 are plain and rows 3–4 are striped.
        var back = !style.Back.IsEmpty ? style.Back
            : header ? UiColors.GridHeaderBack
            : !NoStripe && ((e.Row - _fixedRows) / Math.Max(1, KeyRowStep)) % 2 == 1 ? UiColors.GridStripeBack
            : SystemColors.Window;
        using (var brush = new SolidBrush(back)) g.FillRectangle(brush, b);
        if (!style.Tint.IsEmpty)
            using (var tint = new SolidBrush(style.Tint)) g.FillRectangle(tint, b);
        // Header cells never get the selection overlay. Its alpha is 90 with focus and 50 without.
        if (!header && IsSelected(e.Col, e.Row))
            using (var sel = new SolidBrush(Color.FromArgb(Focused ? 90 : 50, SystemColors.Highlight))) g.FillRectangle(sel, b);

        // The header text color is used only when the style leaves the background alone, so a
        // custom header background gets window text.
        var fore = !style.Text.IsEmpty ? style.Text : header && style.Back.IsEmpty ? UiColors.GridHeaderText : SystemColors.WindowText;
        var font = style.Bold || style.Underline
            ? FontCache.Of(Font, (style.Bold ? FontStyle.Bold : 0) | (style.Underline ? FontStyle.Underline : 0))
            : Font;
        DrawText(g, text, font, b, style, fore);

        var line = header ? UiColors.GridHeaderLine : UiColors.GridLine;
        // Each border line sits on the cell's last pixel column or row. An explicit color draws
        // the line even when NoRightLine or NoBottomLine is set.
        if (!style.NoRightLine || !style.RightLine.IsEmpty)
            using (var pen = new Pen(style.RightLine.IsEmpty ? line : style.RightLine)) g.DrawLine(pen, b.Right - 1, b.Top, b.Right - 1, b.Bottom - 1);
        if (!style.NoBottomLine || !style.BottomLine.IsEmpty)
            using (var pen = new Pen(style.BottomLine.IsEmpty ? line : style.BottomLine)) g.DrawLine(pen, b.Left, b.Bottom - 1, b.Right - 1, b.Bottom - 1);

        // Only body cells in grow columns with no merge are widened. The new width takes effect in
        // the repaint that OnPaint starts through _widthsChanged.
        if (_grow.Length > e.Col && _grow[e.Col] && e.Row >= _fixedRows && SpanAt(e.Row, e.Col) == 1
            && TextWidth(text, font) + CellPadding * 2 is var need && need > _widths[e.Col])
        {
            _widths[e.Col] = need;
            _widthsChanged = true;
        }
    }

    private void DrawText(Graphics g, string text, Font font, Rectangle b, CellStyle style, Color fore)
    {
        if (text.Length == 0)
            return;
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping;
        // Text is laid out and clipped inside the cell minus its side padding.
        var inner = Rectangle.FromLTRB(b.Left + CellPadding, b.Top, b.Right - CellPadding, b.Bottom);
        var width = TextWidth(text, font);
        var x = style.Align switch
        {
            HorizontalAlignment.Right => inner.Right - width,
            HorizontalAlignment.Center => inner.Left + (inner.Width - width) / 2,
            _ => inner.Left,
        };
        // Text that is too wide is left-aligned whatever the alignment, so its start stays
        // visible; the plain path below adds an ellipsis.
        x = width > inner.Width ? inner.Left : x;
        var state = g.Save();
        g.SetClip(inner);
        // The plain path is used unless there are emphasis spans and a color for them. The
        // emphasis path draws piece by piece and relies only on the clip, with no ellipsis.
        if (style.Emphasis is not { Count: > 0 } spans || style.EmphasisColor.IsEmpty)
        {
            TextRenderer.DrawText(g, text, font, new Rectangle(x, inner.Top, Math.Max(width, inner.Width), inner.Height), fore,
                flags | (width > inner.Width ? TextFormatFlags.EndEllipsis : 0));
        }
        else
        {
            var pos = 0;
            // Spans that fall outside the text are dropped and the rest are sorted by start. A
            // span that begins inside text already drawn is skipped. For "abcdef" with spans (1,2)
            // and (2,2), the pieces are "a", "bc" and "def".
            foreach (var span in spans.Where(s => s.Start >= 0 && s.Start + s.Length <= text.Length).OrderBy(s => s.Start))
            {
                if (span.Start < pos) continue;
                x = DrawPiece(g, text[pos..span.Start], font, x, inner, fore, flags);
                x = DrawPiece(g, text.Substring(span.Start, span.Length), font, x, inner, style.EmphasisColor, flags);
                pos = span.Start + span.Length;
            }
            DrawPiece(g, text[pos..], font, x, inner, fore, flags);
        }
        g.Restore(state);
    }

    /// <summary>
    /// Returns the x where the next piece starts, so the pieces run on without gaps.
    /// </summary>
    private static int DrawPiece(Graphics g, string piece, Font font, int x, Rectangle inner, Color color, TextFormatFlags flags)
    {
        if (piece.Length == 0)
            return x;
        var w = TextWidth(piece, font);
        TextRenderer.DrawText(g, piece, font, new Rectangle(x, inner.Top, w + 1, inner.Height), color, flags);
        return x + w;
    }

    private static int TextWidth(string text, Font font) => text.Length == 0 ? 0 : TextSizeCache.Measure(null!, text, font).Width;

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        var view = ViewSize;
        // The whole view is filled first, so any area past the last row or column shows
        // BlankColor.
        using (var blank = new SolidBrush(BlankColor)) g.FillRectangle(blank, new Rectangle(Point.Empty, view));
        var rowHeight = RowHeight;
        // 0 means no override. Otherwise the last column stretches to the right edge: in a 500 px
        // view, a last column at x 380 and 80 px wide is drawn 120 px wide.
        var lastColWidth = FillLastColumn && _widths.Length > 0 ? Math.Max(_widths[^1], view.Width - ColumnX(_widths.Length - 1)) : 0;

        var state = g.Save();
        // The clip keeps cells out of the area under the scroll bars.
        g.SetClip(new Rectangle(Point.Empty, view));
        for (var r = 0; r < _rowCount; r++)
        {
            var y = RowY(r, rowHeight);
            if (r >= _fixedRows && r < _fixedRows + _topRow) continue;
            // Body rows are in order, so the first one below the view ends the loop. Header rows
            // below the view are only skipped.
            if (y >= view.Height) { if (r >= _fixedRows) break; continue; }
            PaintRow(g, r, y, rowHeight, view, lastColWidth);
        }
        g.Restore(state);

        if (_rowCount <= _fixedRows && !string.IsNullOrEmpty(EmptyText))
        {
            var area = new Rectangle(8, _fixedRows * rowHeight + 8, Math.Max(0, view.Width - 16), rowHeight * 2);
            TextRenderer.DrawText(g, EmptyText, Font, area, SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        // The 3 px bar is drawn only when the current row's y falls in the body part of the view.
        if (_currentRow >= _fixedRows && ShowCurrentRowLine?.Invoke() == true && RowY(_currentRow, rowHeight) is var cy
            && cy >= _fixedRows * rowHeight && cy < view.Height)
            using (var bar = new SolidBrush(UiColors.GridCurrentRowLine)) g.FillRectangle(bar, 0, cy, 3, rowHeight);

        if (_widthsChanged)
        {
            // The flag is cleared before Invalidate, so the repaint does not loop unless some cell
            // grows again.
            _widthsChanged = false;
            UpdateScrollBars();
            Invalidate();
        }
        base.OnPaint(pe);
    }

    /// <summary>1 行を描く。固定列の後に横に動く列を描き、固定列が上に重なるよう固定列は最後にもう一度描く。</summary>
    private void PaintRow(Graphics g, int r, int y, int rowHeight, Size view, int lastColWidth)
    {
        var fixedWidth = FixedWidth;
        var state = g.Save();
        // Scrolling columns are clipped to the right of the fixed area, so columns scrolled under
        // it stay hidden.
        g.SetClip(new Rectangle(fixedWidth, y, Math.Max(0, view.Width - fixedWidth), rowHeight), System.Drawing.Drawing2D.CombineMode.Intersect);
        var drawn = -1;
        for (var c = Math.Min(_fixedCols + _leftCol, _widths.Length); c < _widths.Length; c++)
        {
            var x = ColumnX(c);
            if (x >= view.Width) break;
            var start = SpanStart(r, c);
            // A merge is drawn once, from its first column. SpanStart can return a column scrolled
            // under the fixed area; that part is then clipped away.
            if (start <= drawn) continue;
            drawn = PaintSpan(g, r, start, y, rowHeight, lastColWidth);
        }
        g.Restore(state);
        drawn = -1;
        // Fixed columns are drawn last, each clipped to the fixed area, so they cover anything
        // from the scrolling part.
        for (var c = 0; c < Math.Min(_fixedCols, _widths.Length); c++)
        {
            var start = SpanStart(r, c);
            if (start <= drawn) continue;
            var clip = g.Save();
            g.SetClip(new Rectangle(0, y, fixedWidth, rowHeight), System.Drawing.Drawing2D.CombineMode.Intersect);
            drawn = PaintSpan(g, r, start, y, rowHeight, lastColWidth);
            g.Restore(clip);
        }
    }

    /// <summary>結合の先頭 <paramref name="start"/> のセルを描き、結合の最後の列を返す。</summary>
    private int PaintSpan(Graphics g, int r, int start, int y, int rowHeight, int lastColWidth)
    {
        // A span of 0 at the start column is drawn as one column, and the merge is cut off at the
        // last column.
        var span = Math.Max(1, SpanAt(r, start));
        var end = Math.Min(_widths.Length - 1, start + span - 1);
        var width = 0;
        for (var c = start; c <= end; c++)
            width += c == _widths.Length - 1 && lastColWidth > 0 ? lastColWidth : _widths[c];
        // A zero-width merge (all columns hidden) raises no DrawCell but still reports where it
        // ends.
        if (width <= 0)
            return end;
        DrawCell?.Invoke(new GridCellPaintArgs(g, start, r, new Rectangle(ColumnX(start), y, width, rowHeight)));
        return end;
    }

    // ---------- 位置 ----------

    private Size ViewSize => new(Math.Max(0, ClientSize.Width - (_vbar.Visible ? _vbar.Width : 0)),
        Math.Max(0, ClientSize.Height - (_hbar.Visible ? _hbar.Height : 0)));

    /// <summary>
    /// Sums the widths of the first _fixedCols columns, or of all columns if there are fewer.
    /// </summary>
    private int FixedWidth => _widths.Take(_fixedCols).Sum();

    /// <summary>列の左端の画面上の x。横に動いて見えない列は固定列の下に隠れる位置になる。</summary>
    private int ColumnX(int col)
    {
        var first = _fixedCols + _leftCol;
        // Columns scrolled past get x values under the fixed area. For example, with widths
        // 50,40,30,60, one fixed column and _leftCol 2: column 3 is at 50, column 2 at 20 and
        // column 1 at -20.
        return col < _fixedCols ? WidthOf(0, col)
            : col >= first ? FixedWidth + WidthOf(first, col)
            : FixedWidth - WidthOf(col, first);
    }

    /// <summary>列 <paramref name="from"/> から <paramref name="to"/> の手前までの幅の合計。</summary>
    private int WidthOf(int from, int to)
    {
        var sum = 0;
        for (var c = Math.Max(0, from); c < to && c < _widths.Length; c++) sum += _widths[c];
        return sum;
    }

    /// <summary>
    /// Body rows shift up by _topRow, so rows scrolled past get y values in or above the header
    /// band.
    /// </summary>
    private int RowY(int row, int rowHeight) => row < _fixedRows ? row * rowHeight : (row - _topRow) * rowHeight;

    /// <summary>行・列のセルの結合数。見出しは <see cref="HeaderSpanOf"/>・<see cref="SetHeaderSpans"/>・<see cref="HeaderSpan"/> の順に見る。</summary>
    private int SpanAt(int row, int col)
    {
        if (row >= _fixedRows)
            return BodySpan?.Invoke(row, col) ?? 1;
        if (HeaderSpanOf != null)
            return HeaderSpanOf(row, col);
        if (_headerSpans.TryGetValue(row, out var spans))
        {
            // A positive entry starts a merge of that many columns. A 0 entry, or a column past
            // the end of the array, looks left for the nearest start. With [2,0,0], column 1 gives
            // 0 (covered), while columns 2 and 5 give 1.
            if (col < spans.Length && spans[col] > 0) return spans[col];
            // 先頭の決まっていない列は、左の結合に含まれなければ 1 列。
            for (var c = Math.Min(col, spans.Length) - 1; c >= 0; c--)
                if (spans[c] > 0) return c + spans[c] > col ? 0 : 1;
            return 1;
        }
        // This is the uniform fallback for the first header row. With start 2 and span 3, columns
        // 2 and 5 give 3, columns 3 and 4 give 0, and columns before 2 give 1.
        if (row == 0 && HeaderSpan > 1 && col >= HeaderSpanStart)
            return (col - HeaderSpanStart) % HeaderSpan == 0 ? HeaderSpan : 0;
        return 1;
    }

    /// <summary>結合の先頭の列。固定列と横に動く列をまたいでは結合しない。</summary>
    private int SpanStart(int row, int col)
    {
        // The walk back stops at the fixed/scroll boundary, so a merge never crosses it.
        var stop = col >= _fixedCols ? _fixedCols : 0;
        var c = col;
        while (c > stop && SpanAt(row, c) == 0) c--;
        return c;
    }

    private (int Col, int Row) HitTest(Point p)
    {
        var view = ViewSize;
        // Points over the scroll bars or outside the control miss.
        if (p.X < 0 || p.Y < 0 || p.X >= view.Width || p.Y >= view.Height)
            return (-1, -1);
        var rowHeight = RowHeight;
        var row = p.Y / rowHeight;
        // Body rows add the scroll offset. With RowHeight 20, one header row and _topRow 5, y 45
        // maps to row 2+5 = 7.
        if (row >= _fixedRows) row = p.Y / rowHeight + _topRow;
        if (row >= _rowCount) return (-1, -1);
        var fixedWidth = FixedWidth;
        var x = 0;
        for (var c = 0; c < _widths.Length; c++)
        {
            // Columns scrolled past are skipped and not added to x, so x for scrolling columns
            // counts on from FixedWidth. The p.X ≥ fixedWidth test stops hits on them through the
            // fixed area.
            if (c >= _fixedCols && c < _fixedCols + _leftCol) continue;
            if (c < _fixedCols ? p.X < x + _widths[c] : p.X >= fixedWidth && p.X < x + _widths[c])
                return (SpanStart(row, c), row);
            x += _widths[c];
        }
        // A click to the right of all columns hits the stretched last column when FillLastColumn
        // is on. Otherwise it returns column -1 with the row.
        return FillLastColumn && _widths.Length > 0 ? (_widths.Length - 1, row) : (-1, row);
    }

    private bool IsSelected(int col, int row)
    {
        if (_currentRow < _fixedRows || row < _fixedRows)
            return false;
        // A block from SelectionBlockOf overrides the single-cell or row rules.
        if (SelectionBlockOf?.Invoke(_currentCol, _currentRow) is { } block)
            return col >= block.Left && col < block.Right && row >= block.Top && row < block.Bottom;
        // The selection covers the current cell, the whole row with RowSelect, or the merge start
        // that covers the current column.
        return row == _currentRow && (RowSelect || col == _currentCol || SpanStart(row, _currentCol) == col);
    }

    // ---------- 動かす ----------

    private int VisibleBodyRows => Math.Max(1, (ViewSize.Height - _fixedRows * RowHeight) / RowHeight);

    /// <summary>右端まで見せるのに要る、横に動かす列数の最大。</summary>
    private int MaxLeftCol
    {
        get
        {
            // Counts columns from the right while they fit in the space beside the fixed area.
            // With no fixed columns, room 100 and widths 40,50,30,60, the last two fit (90 px), so
            // at most 2 columns can be scrolled past.
            var room = ViewSize.Width - FixedWidth;
            var used = 0;
            var c = _widths.Length;
            while (c > _fixedCols && used + _widths[c - 1] <= room) used += _widths[--c];
            return Math.Max(0, c - _fixedCols);
        }
    }

    private void UpdateScrollBars()
    {
        // Property setters and OnResize can call this after disposal, when the bars no longer
        // exist.
        if (IsDisposed) return;
        var maxTop = Math.Max(0, _rowCount - _fixedRows - VisibleBodyRows);
        var maxLeft = MaxLeftCol;
        _vbar.Visible = maxTop > 0;
        _hbar.Visible = maxLeft > 0;
        // 片方が出ると、もう片方の見える量が変わる。
        maxTop = Math.Max(0, _rowCount - _fixedRows - VisibleBodyRows);
        maxLeft = MaxLeftCol;
        _vbar.Visible = maxTop > 0;
        _hbar.Visible = maxLeft > 0;
        _vbar.Minimum = 0;
        _vbar.LargeChange = VisibleBodyRows;
        // A WinForms scroll bar can reach Maximum − LargeChange + 1, so this makes maxTop exactly
        // reachable. For example, 50 body rows with 20 visible give maxTop 30 and Maximum 49.
        _vbar.Maximum = maxTop + VisibleBodyRows - 1;
        _hbar.Minimum = 0;
        // One page of horizontal scrolling is at most 4 columns.
        _hbar.LargeChange = Math.Max(1, Math.Min(4, _widths.Length - _fixedCols));
        _hbar.Maximum = maxLeft + _hbar.LargeChange - 1;
        // Offsets are clamped again, since a shape change can leave them past the new maximum.
        ScrollTo(Math.Min(_leftCol, maxLeft), Math.Min(_topRow, maxTop));
    }

    private void ScrollTo(int leftCol, int topRow)
    {
        leftCol = Math.Max(0, Math.Min(leftCol, MaxLeftCol));
        // topRow can never go past the last row that still fills the view.
        topRow = Math.Max(0, Math.Min(topRow, Math.Max(0, _rowCount - _fixedRows - VisibleBodyRows)));
        // Nothing changes, so there is no repaint and no Scrolled event.
        if (leftCol == _leftCol && topRow == _topRow)
            return;
        _leftCol = leftCol;
        _topRow = topRow;
        // The bars are kept in step with the offsets. The ValueChanged handlers call back into
        // ScrollTo, which then returns at the early exit.
        if (_vbar.Value != topRow && topRow <= _vbar.Maximum) _vbar.Value = topRow;
        if (_hbar.Value != leftCol && leftCol <= _hbar.Maximum) _hbar.Value = leftCol;
        Invalidate();
        Scrolled?.Invoke();
    }

    /// <summary>
    /// Passing -1 for col or row leaves that axis unchanged; ScrollToRow uses this.
    /// </summary>
    private void EnsureVisible(int col, int row)
    {
        var top = _topRow;
        if (row >= _fixedRows)
        {
            var body = row - _fixedRows;
            if (body < top) top = body;
            else if (body >= top + VisibleBodyRows) top = body - VisibleBodyRows + 1;
        }
        var left = _leftCol;
        if (col >= _fixedCols && col < _widths.Length)
        {
            var scroll = col - _fixedCols;
            var room = ViewSize.Width - FixedWidth;
            if (scroll < left) left = scroll;
            else
                while (left < scroll && WidthOf(_fixedCols + left, col + 1) > room) left++;
        }
        ScrollTo(left, top);
    }

    // ---------- 操作 ----------

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus comes first, so the new selection is painted with the focused tint.
        Focus();
        var (col, row) = HitTest(e.Location);
        if (col < 0 || row < 0)
            return;
        // Header clicks do not change the selection, and only the left button is reported.
        if (row < _fixedRows)
        {
            if (e.Button == MouseButtons.Left) HeaderClicked?.Invoke(col, row);
            return;
        }
        // A right click also selects the cell before CellRightClicked fires.
        SelectAt(col, row);
        if (e.Button == MouseButtons.Left) CellClicked?.Invoke(col, row, e.Location);
        else if (e.Button == MouseButtons.Right) CellRightClicked?.Invoke(col, row, e.Location);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var (col, row) = HitTest(e.Location);
        if (e.Button == MouseButtons.Left && col >= 0 && row >= _fixedRows)
            CellDoubleClicked?.Invoke(col, row);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Integer division comes first, so one notch down (-120) with 3 scroll lines gives +3
        // rows. Deltas under 120 give 0.
        var step = -e.Delta / 120 * SystemInformation.MouseWheelScrollLines;
        // Shift scrolls one column per notch, in the wheel's direction.
        if (ModifierKeys.HasFlag(Keys.Shift)) ScrollTo(_leftCol + Math.Sign(step), _topRow);
        else ScrollTo(_leftCol, _topRow + step);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var cell = HitTest(e.Location);
        if (cell == _tipCell)
            return;
        _tipCell = cell;
        var (col, row) = cell;
        string? text = null;
        if (col >= 0 && row >= 0)
            text = row < _fixedRows
                ? HeaderToolTip?.Invoke(col, row)
                : string.Join(Environment.NewLine, new[] { CellNoteToolTip?.Invoke(col, row), CellToolTip?.Invoke(col, row) }
                    .Where(t => !string.IsNullOrEmpty(t)));
        if (string.IsNullOrEmpty(text)) _toolTip.Hide(this);
        else _toolTip.Show(text, this, e.X + 12, e.Y + 18, _toolTip.AutoPopDelay);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Resetting the cell lets the same cell show its tip again after the mouse comes back.
        _tipCell = (-1, -1);
        _toolTip.Hide(this);
    }

    /// <summary>
    /// These keys come to OnKeyDown instead of moving focus to the next control.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.PageUp or Keys.PageDown
            or Keys.Home or Keys.End or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A KeyDown handler (raised by the base call) that sets Handled stops the grid's own move.
        if (e.Handled || _rowCount <= _fixedRows || _widths.Length == 0)
            return;
        var step = Math.Max(1, KeyRowStep);
        // With no selection, moves start from the first body row.
        var row = _currentRow < _fixedRows ? _fixedRows : _currentRow;
        var col = _currentCol;
        switch (e.KeyCode)
        {
            case Keys.Up: row -= step; break;
            // Down with no selection selects the first body row instead of stepping past it.
            case Keys.Down: row = _currentRow < _fixedRows ? _fixedRows : row + step; break;
            case Keys.PageUp: row -= VisibleBodyRows; break;
            case Keys.PageDown: row += VisibleBodyRows; break;
            // Moves to the column just before the current merge, then skips hidden columns to the
            // left.
            case Keys.Left: col = Math.Max(0, SpanStart(row, col) - 1); while (col > 0 && _widths[col] == 0) col--; break;
            case Keys.Right:
                // Jumps past the whole current merge, then skips hidden columns to the right.
                col = Math.Min(_widths.Length - 1, SpanStart(row, col) + Math.Max(1, SpanAt(row, SpanStart(row, col))));
                while (col < _widths.Length - 1 && _widths[col] == 0) col++;
                break;
            case Keys.Home: if (e.Control) row = _fixedRows; else col = 0; break;
            case Keys.End: if (e.Control) row = _rowCount - 1; else col = _widths.Length - 1; break;
            default: return;
        }
        // The target row is clamped to the body before SelectAt, which scrolls it into view.
        SelectAt(col, Math.Max(_fixedRows, Math.Min(row, _rowCount - 1)));
        e.Handled = true;
    }

    /// <summary>
    /// The selection tint depends on Focused, so gaining or losing focus needs a repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A new size changes the visible row count and the maximum scroll offsets.
        UpdateScrollBars();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // Pixel widths are rebuilt from the saved character widths, so widths grown by fitting or
        // painting are lost.
        SetColumnCharWidths(_charWidths);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _toolTip.Dispose();
        base.Dispose(disposing);
    }
}
