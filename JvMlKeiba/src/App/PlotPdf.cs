/*
 * Writes ScottPlot charts into a PDF, four per page in a 2×2 grid below a header that holds the
 * title, the note and "page / total". Each chart is rendered into a bitmap at twice the cell size
 * and then drawn scaled into its cell. Header text is turned into paths instead of being drawn as
 * text. Zero plots still produce one page with only the header.
 */
using ScottPlot;
using SkiaSharp;

namespace JvMlKeiba.App;

/// <summary>
/// ScottPlot のチャートを A4 横 1 ページに 2×2 で並べた PDF にして保存する。
///
/// SkiaSharp の SKDocument で直接 PDF に書く。チャートは 2 倍で一度ラスタライズしてから貼り、
/// 見出しの文字はパスにして描く。
/// </summary>
internal static class PlotPdf
{
    /// <summary>
    /// These sizes are in page units; 1600 × 1131 keeps the A4 side ratio.
    /// </summary>
    private const float PageWidth = 1600f;  // A4 横
    private const float PageHeight = 1131f;
    private const float Margin = 24f;
    private const float HeaderHeight = 64f;
    private const float Gap = 8f;
    private const int Columns = 2;
    private const int Rows = 2;
    private const float HeaderFontSize = 15f;
    private const float NoteFontSize = 12f;
    private const int ImageScale = 2;

    public static void Save(string path, string title, string note, IReadOnlyList<Plot> plots)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var document = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
        {
            Title = title,
            Creation = DateTime.Now,
            EncodingQuality = 101,
        });
        string family = Fonts.Detect(title);
        using var face = SKTypeface.FromFamilyName(family);
        using var titleFont = new SKFont(face, HeaderFontSize) { Embolden = true };
        using var noteFont = new SKFont(face, NoteFontSize);
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        const int pageCapacity = Columns * Rows;
        // Rounds up: 5 plots give (5 + 3) / 4 = 2 pages, and 0 plots give 0, which Math.Max turns
        // into 1.
        int pageCount = Math.Max(1, (plots.Count + pageCapacity - 1) / pageCapacity);
        // (1600 − 48 − 8) / 2 = 772 wide and (1131 − 64 − 48 − 8) / 2 = 505.5 high; drawing
        // truncates the height to 505.
        float cellWidth = (PageWidth - 2 * Margin - (Columns - 1) * Gap) / Columns;
        float cellHeight = (PageHeight - HeaderHeight - 2 * Margin - (Rows - 1) * Gap) / Rows;
        for (int page = 0; page < pageCount; page++)
        {
            SKCanvas canvas = document.BeginPage(PageWidth, PageHeight);
            canvas.Clear(SKColors.White);
            // The y values are text baselines: the title sits at 39 and the note at 61. The page
            // label is right-aligned by subtracting its measured width.
            DrawText(canvas, title, Margin, Margin + 15, titleFont, textPaint);
            DrawText(canvas, note, Margin, Margin + 37, noteFont, textPaint);
            string pageLabel = $"{page + 1} / {pageCount}";
            DrawText(canvas, pageLabel, PageWidth - Margin - noteFont.MeasureText(pageLabel),
                Margin + 15, noteFont, textPaint);

            for (int i = page * pageCapacity; i < Math.Min(plots.Count, (page + 1) * pageCapacity); i++)
            {
                // The cell runs 0–3, its column is cell % 2 and its row is cell / 2. For example,
                // cell 3 lands at x = 24 + 780 = 804 and y = 24 + 64 + 513.5 = 601.5.
                int cell = i - page * pageCapacity;
                float x = Margin + (cell % Columns) * (cellWidth + Gap);
                float y = Margin + HeaderHeight + (cell / Columns) * (cellHeight + Gap);
                using SKImage image = RenderImage(plots[i], (int)cellWidth, (int)cellHeight);
                // The double-size bitmap (1544 × 1010) is scaled down into the truncated cell size
                // with linear filtering.
                canvas.DrawImage(image, new SKRect(x, y, x + (int)cellWidth, y + (int)cellHeight),
                    new SKSamplingOptions(SKFilterMode.Linear));
            }
            document.EndPage();
        }
        // Close completes the document while the stream is still open; the using declarations
        // dispose the document before the stream.
        document.Close();
    }

    /// <summary>
    /// 文字をパスにして描く(PDF にフォントを埋め込まない)。
    /// </summary>
    private static void DrawText(SKCanvas canvas, string text, float x, float y, SKFont font, SKPaint paint)
    {
        using SKPath path = font.GetTextPath(text, new SKPoint(x, y));
        canvas.DrawPath(path, paint);
    }

    private static SKImage RenderImage(Plot plot, int width, int height)
    {
        // The bitmap is not opaque, so areas the chart leaves unpainted are transparent over the
        // white page.
        using var bitmap = new SKBitmap(width * ImageScale, height * ImageScale, isOpaque: false);
        using (var canvas = new SKCanvas(bitmap))
        {
            // The plot's ScaleFactor is multiplied so that lines and text grow with the bitmap.
            // The finally block restores the caller's value even if Render throws.
            double previousScale = plot.ScaleFactor;
            plot.ScaleFactor = previousScale * ImageScale;
            try
            {
                plot.Render(canvas, bitmap.Width, bitmap.Height);
            }
            finally
            {
                plot.ScaleFactor = previousScale;
            }
            return SKImage.FromBitmap(bitmap);
        }
    }
}
