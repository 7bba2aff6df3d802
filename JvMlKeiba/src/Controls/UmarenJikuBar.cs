/*
 * Shows a clickable title badge followed by cells that pair a combination text with its odds, or a
 * grey note when there are no items. SetItems and SetNote each replace the other's content and
 * then call ContentChanged. LayoutBadges both measures and, when given a Graphics, paints, and it
 * returns the height it used; NeededHeight calls it without a Graphics. The title rectangle saved
 * during layout is what the hover and click tests use, so they follow the last layout.
 */
using JvMlKeiba.App;
using JvMlKeiba.Domain;
using JvMlKeiba.Services;

namespace JvMlKeiba.Controls;

/// <summary>
/// 馬連／馬単／ワイドの組番とオッズを並べるバー。項目は本体側で引いて渡す。
/// </summary>
public sealed class UmarenJikuBar : BadgeBar
{
    private IReadOnlyList<UmarenJikuItem> _items = [];
    private string _note = "";

    /// <summary>
    /// Starts with the Umaren kind's title; the setter calls ContentChanged only when the value
    /// really changes.
    /// </summary>
    private string _title = JikuOddsKind.Umaren.Title;

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            ContentChanged();
        }
    }
    private Rectangle _titleBox;
    private readonly ToolTip _toolTip = new();
    private const string TitleToolTipText = "クリックすると 馬連 → 馬単 → ワイド の順に切り替えます";

    /// <summary>タイトル欄がクリックされたとき。</summary>
    public event Action TitleClick;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var over = _titleBox.Contains(e.Location);
        Cursor = over ? Cursors.Hand : Cursors.Default;
        var want = over ? TitleToolTipText : "";
        // SetToolTip is called only when the wanted text differs, so ordinary mouse moves do not
        // reset the tooltip.
        if (_toolTip.GetToolTip(this) != want) _toolTip.SetToolTip(this, want);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only left clicks inside the title rectangle raise TitleClick.
        if (e.Button == MouseButtons.Left && _titleBox.Contains(e.Location))
            TitleClick?.Invoke();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _toolTip.Dispose();
        base.Dispose(disposing);
    }

    public void SetItems(IReadOnlyList<UmarenJikuItem> items)
    {
        _items = items;
        _note = "";
        ContentChanged();
    }

    public void SetNote(string note)
    {
        _items = [];
        _note = note;
        ContentChanged();
    }

    /// <summary>セル幅を決めるための、組番とオッズの最も幅の広い表記。</summary>
    private const string WidestKumi = "18→18";
    private const string WidestOdds = "9999.9";

    protected override int LayoutBadges(int width, Graphics paint)
    {
        const int pad = 8;
        var x = Scaled(pad);
        var y = Scaled(5);
        var height = LineHeight;

        var titleWidth = BadgeWidth(Title);
        _titleBox = new Rectangle(x, y, titleWidth, height);
        // Measuring passes with a null paint still set _titleBox, so hit tests also work after
        // NeededHeight.
        if (paint != null) DrawBadge(paint, _titleBox, Title, ChipColors.Neutral, ForeColor);

        var firstX = x + titleWidth + Scaled(6);
        x = firstX;
        if (_items.Count == 0)
        {
            if (paint != null) TextRenderer.DrawText(paint, _note, Font, new Rectangle(x, y, Math.Max(0, width - x), height), SystemColors.GrayText, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // With no items, the height is always one row, whatever the length of the note.
            return y + height + Scaled(5);
        }

        var oddsFont = FontCache.Of(Font.FontFamily.Name, Font.SizeInPoints, FontStyle.Bold, GraphicsUnit.Point);
        var circlePadX = Scaled(6);
        var kumiWidth = TextWidth(WidestKumi, Font) + circlePadX * 2;
        var oddsWidth = TextWidth(WidestOdds, oddsFont) + circlePadX * 2;
        var widestRib = kumiWidth + oddsWidth;
        foreach (var item in _items)
        {
            // Wraps when a cell would cross the right margin, but never before the first cell of a
            // row, so even a narrow bar shows one cell per row. Example at 96 DPI: with firstX 60,
            // cell width 100 and width 300, cells start at 60 and 166; the next would start at
            // 272, and 272 + 100 > 292, so it moves to a new row at 60.
            if (x > firstX && x + widestRib > width - Scaled(8))
            {
                x = firstX;
                y += height + Scaled(4);
            }
            if (paint != null)
            {
                var kumiCell = new Rectangle(x, y, kumiWidth, height);
                var oddsCell = new Rectangle(x + kumiWidth, y, oddsWidth, height);
                using (var fill = new SolidBrush(ChipColors.Neutral)) paint.FillRectangle(fill, kumiCell);
                using (var fill = new SolidBrush(item.Hit ? Hit.BackColor : SystemColors.Window)) paint.FillRectangle(fill, oddsCell);
                using (var pen = new Pen(SystemColors.ControlDark)) paint.DrawRectangle(pen, x, y, widestRib - 1, height - 1);
                TextRenderer.DrawText(paint, item.KumiText, Font, kumiCell, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // Odds are right-aligned, leaving circlePadX of space at the cell's right edge.
                TextRenderer.DrawText(paint, item.Odds.ToS(), oddsFont, new Rectangle(oddsCell.X, oddsCell.Y, oddsCell.Width - circlePadX, oddsCell.Height), item.Odds.TextColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            x += widestRib + Scaled(6);
        }
        return y + height + Scaled(5);
    }

    /// <summary>
    /// Widths below 200 are laid out as 200, so the height reported for a very narrow bar is the
    /// height of a 200-pixel layout.
    /// </summary>
    public override int NeededHeight(int width) => LayoutBadges(Math.Max(width, 200), null);
}
