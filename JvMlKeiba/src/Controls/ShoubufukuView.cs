/*
 * Renders a grid of racing silks: fixed row headings in the first column and one column per
 * runner, all painted in OnPaint from a per-runner column record. SetData creates the columns and
 * marks runners with a silks description as loading. SetImage fills in each fetched bitmap by
 * matching the same RaceUma instance, and SetRestFailed turns whatever is still loading into
 * failed. Sizes are scaled to device units, and the image is enlarged only by whole multiples of
 * its source size.
 */
using System.Drawing;
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Controls;

/// <summary>
/// 出走馬の勝負服。行見出し(馬番・勝負服・馬名・騎手・馬主・服色)×出走馬1頭=1列の表。
/// </summary>
public sealed class ShoubufukuView : Control
{
    private const int ImagePx = 50; // 元画像50×50
    private const int LabelW = 44;
    /// <summary>
    /// These logical sizes are converted with LogicalToDeviceUnits before use.
    /// </summary>
    private const int ColumnW = 78;
    private const int UmabanH = 22;
    private const int ImageTarget = 66; // 表示サイズの目安(50pxの整数倍に丸める)
    private const int ImagePad = 3;
    private const int UmaNameH = 24;
    private const int KishuH = 22;
    private const int BanushiH = 40;
    private const int FukushokuH = 72;
    private const int TextPad = 2;

    /// <summary>
    /// Row order here must match RowHeights and the row cases in DrawCell.
    /// </summary>
    private static readonly string[] Labels = { "馬番", "勝負服", "馬名", "騎手", "馬主", "服色" };

    /// <summary>
    /// Per-runner state: the runner, its decoded silks bitmap (owned and disposed by this control)
    /// and the image fetch state.
    /// </summary>
    private sealed class Column
    {
        public RaceUma Uma;
        public Image Image;
        public ImageState State;
    }

    private enum ImageState { Loading, Loaded, Failed, None }

    private readonly Font _bold;
    private readonly List<Column> _columns = new();

    public ShoubufukuView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = SystemColors.Window;
        _bold = new Font(Font, FontStyle.Bold);
    }

    /// <summary>
    /// The scaled target is divided by 50, rounded, kept at least 1 and multiplied by 50. At 100%
    /// 66/50 rounds to 1, giving 50 px; at 150% 99/50 gives 100 px; at 200% 132/50 gives 150 px.
    /// </summary>
    private int ImageDrawSize => ImagePx * Math.Max(1, (int)Math.Round(LogicalToDeviceUnits(ImageTarget) / (double)ImagePx));
    /// <summary>
    /// Wide enough for the image plus its border; at 200% this is max(156, 152) = 156.
    /// </summary>
    private int ColumnWidth => Math.Max(LogicalToDeviceUnits(ColumnW), ImageDrawSize + 2);

    /// <summary>
    /// Heights per row in the order of Labels; the image row adds ImagePad above and below the
    /// image.
    /// </summary>
    private int[] RowHeights() => new[]
    {
        LogicalToDeviceUnits(UmabanH),
        ImageDrawSize + LogicalToDeviceUnits(ImagePad) * 2,
        LogicalToDeviceUnits(UmaNameH),
        LogicalToDeviceUnits(KishuH),
        LogicalToDeviceUnits(BanushiH),
        LogicalToDeviceUnits(FukushokuH),
    };

    /// <summary>見出し列+出走馬の列+罫線1px。</summary>
    public Size PreferredViewSize()
    {
        int height = 0;
        foreach (int h in RowHeights())
        {
            height += h;
        }

        // The extra pixel holds the right and bottom border lines, which DrawRectangle draws just
        // outside the last cell. At 100% with 10 runners the size is 44 + 10 × 78 + 1 = 825 wide
        // and 22 + 56 + 24 + 22 + 40 + 72 + 1 = 237 high.
        return new Size(LogicalToDeviceUnits(LabelW) + _columns.Count * ColumnWidth + 1, height + 1);
    }

    /// <summary>出走馬を設定する。服色のある馬は画像の取得中として扱う。</summary>
    public void SetData(IEnumerable<RaceUma> umas)
    {
        // Old bitmaps are disposed before their columns are dropped.
        foreach (var column in _columns)
        {
            column.Image?.Dispose();
        }

        _columns.Clear();
        foreach (var uma in umas)
        {
            // Runners with an empty silks description get None and are never fetched; all others
            // wait as Loading until SetImage or SetRestFailed.
            _columns.Add(new Column
            {
                Uma = uma,
                State = uma.Fukushoku == string.Empty ? ImageState.None : ImageState.Loading,
            });
        }

        Invalidate();
    }

    /// <summary>取得した服色画像を該当馬の列に置く。読めないデータなら取得失敗にする。</summary>
    public void SetImage(RaceUma uma, byte[] bmp)
    {
        // Matching is by reference, so the RaceUma passed must be the same instance given to
        // SetData; an unknown runner is ignored.
        var column = _columns.Find(c => ReferenceEquals(c.Uma, uma));
        if (column == null)
        {
            return;
        }

        try
        {
            using var stream = new System.IO.MemoryStream(bmp);
            using var image = Image.FromStream(stream);
            // The decoded image is copied into a standalone Bitmap because a GDI+ image read from
            // a stream needs that stream kept open; the copy outlives the using blocks.
            column.Image = new Bitmap(image);
            column.State = ImageState.Loaded;
        }
        catch (ArgumentException)
        {
            // Image.FromStream throws ArgumentException for data it cannot read, and that becomes
            // the failed state.
            column.State = ImageState.Failed;
        }

        Invalidate();
    }

    /// <summary>取得中のまま残った列を取得失敗にする。</summary>
    public void SetRestFailed()
    {
        // Only Loading columns change here, so Loaded and None columns keep their state.
        foreach (var column in _columns)
        {
            if (column.State == ImageState.Loading)
            {
                column.State = ImageState.Failed;
            }
        }

        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var rowHeights = RowHeights();
        int labelWidth = LogicalToDeviceUnits(LabelW);

        int y = 0;
        for (int row = 0; row < Labels.Length; row++)
        {
            var labelCell = new Rectangle(0, y, labelWidth, rowHeights[row]);
            using (var back = new SolidBrush(UiColors.GridRowHeaderBack))
            {
                g.FillRectangle(back, labelCell);
            }
            TextRenderer.DrawText(g, Labels[row], Font, labelCell, UiColors.GridRowHeaderText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            // Every cell draws its own full outline, so neighbouring cells share border lines.
            g.DrawRectangle(SystemPens.ControlDark, labelCell);

            int x = labelWidth;
            foreach (var column in _columns)
            {
                var cell = new Rectangle(x, y, ColumnWidth, rowHeights[row]);
                DrawCell(g, column, row, cell);
                g.DrawRectangle(SystemPens.ControlDark, cell);
                x += ColumnWidth;
            }

            y += rowHeights[row];
        }
    }

    private void DrawCell(Graphics g, Column column, int row, Rectangle cell)
    {
        var uma = column.Uma;
        // Rows map to Labels: 0 is the number, 1 the silks image, 2 the name squeezed to one line,
        // 3 and 4 wrapped jockey and owner text, and the rest the silks description in gray.
        switch (row)
        {
            case 0: // 枠色の地に馬番(枠番が無い時は地の色)
                using (var cellBack = new SolidBrush(uma.Wakuban.HasValue ? uma.Wakuban.BackColor : BackColor))
                {
                    g.FillRectangle(cellBack, cell);
                }

                TextRenderer.DrawText(g, uma.Umaban.HasValue ? uma.Umaban.ToS() : string.Empty,
                    _bold, cell, uma.Wakuban.HasValue ? uma.Wakuban.TextColor : ForeColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                break;
            case 1:
                DrawImage(g, column, cell);
                break;
            case 2:
                DrawOneLine(g, uma.UmaName, _bold, ForeColor, cell);
                break;
            case 3:
                DrawText(g, uma.Kishu, Font, ForeColor, cell);
                break;
            case 4:
                DrawText(g, uma.BanushiName, Font, ForeColor, cell);
                break;
            default:
                DrawText(g, uma.Fukushoku, Font, SystemColors.GrayText, cell);
                break;
        }
    }

    /// <summary>
    /// 取得中・取得できない・服色なしは画像の代わりに文字を出す。
    /// 画像は整数倍に拡大するので最近傍で描く。
    /// </summary>
    private void DrawImage(Graphics g, Column column, Rectangle cell)
    {
        if (column.Image is { } image)
        {
            int size = ImageDrawSize;
            // Nearest-neighbour sampling with a half-pixel offset keeps each source pixel a sharp
            // square block at whole-number scales instead of blurring its edges.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(image, new Rectangle(cell.X + (cell.Width - size) / 2,
                cell.Y + (cell.Height - size) / 2, size, size));
            return;
        }

        // A Loaded column always has an image, so the cases left here are Loading, Failed and
        // None.
        string message = column.State switch
        {
            ImageState.Loading => "取得中",
            ImageState.Failed => "取得できません",
            _ => "服色なし",
        };
        TextRenderer.DrawText(g, message, Font, cell, SystemColors.GrayText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    /// <summary>セル幅に収まらない文字列は横方向だけ縮めて1行で描く。</summary>
    private void DrawOneLine(Graphics g, string text, Font font, Color color, Rectangle cell)
    {
        if (text == string.Empty)
        {
            return;
        }

        // The available width leaves 2 logical pixels on each side. A 78 px cell allows 74 px, so
        // a name measuring 111 px is drawn at ratio 0.667, while a 60 px name stays at ratio 1 and
        // is never stretched.
        float maxWidth = cell.Width - LogicalToDeviceUnits(2) * 2;
        // GenericTypographic drops the extra GDI+ padding, so the measured width matches the drawn
        // glyphs.
        var format = StringFormat.GenericTypographic;
        var measure = g.MeasureString(text, font, PointF.Empty, format);
        float ratio = Math.Min(1f, maxWidth / measure.Width);

        // Saving the graphics state lets the transform and text hint be undone before later cells
        // are drawn.
        var state = g.Save();
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // The origin moves to the horizontal centre and to the top of the vertically centred text.
        // The text is then drawn starting half its width to the left, so the horizontal scale
        // shrinks it about the centre.
        g.TranslateTransform(cell.X + cell.Width / 2f, cell.Y + (cell.Height - measure.Height) / 2f);
        g.ScaleTransform(ratio, 1f);
        using (var region = new SolidBrush(color))
        {
            g.DrawString(text, font, region, -measure.Width / 2f, 0, format);
        }

        g.Restore(state);
    }

    private void DrawText(Graphics g, string text, Font font, Color color, Rectangle cell)
    {
        int pad = LogicalToDeviceUnits(TextPad);
        var inner = Rectangle.Inflate(cell, -pad, -pad);
        // 文字の高さが枠より低ければ上下中央に寄せる
        var cmdFlags = TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter;
        // Height is measured with the same flags within the inner size, so wrapped lines count. An
        // owner cell at 100% has an inner height of 36, so text 15 px high moves down (36 − 15) /
        // 2 = 10 px.
        int charPixels = TextRenderer.MeasureText(g, text, font, inner.Size, cmdFlags).Height;
        // When the text is as tall as the box or taller, it stays top-aligned in the full inner
        // rectangle.
        if (charPixels < inner.Height)
        {
            inner = new Rectangle(inner.X, inner.Y + (inner.Height - charPixels) / 2, inner.Width, charPixels);
        }

        TextRenderer.DrawText(g, text, font, inner, color, cmdFlags);
    }

    /// <summary>
    /// Disposes every column bitmap and the bold font created in the constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var column in _columns)
            {
                column.Image?.Dispose();
            }

            _bold.Dispose();
        }

        base.Dispose(disposing);
    }
}
