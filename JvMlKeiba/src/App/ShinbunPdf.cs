/*
 * Prints one page per Denma through the PDF printer driver into a file, and supplies short string
 * formatters for the page. Save sets up a PrintDocument for A4 with zero margins; its PrintPage
 * handler switches the Graphics to mm, moves the origin to the paper corner and hands a new
 * ShinbunCanvas and the current Denma to the caller's draw callback.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>Microsoft Print to PDFでのPDF保存と、紙面用の書式ヘルパー。描画は ShinbunCanvas.cs </summary>
internal static class ShinbunPdf
{
    public const string PdfPrinterName = "Microsoft Print to PDF";

    public static void Save(IReadOnlyList<Denma> denmas, string path, bool landscape, string documentName,
        Action<ShinbunCanvas, Denma> draw)
    {
        // An empty list returns before printing, so no file is written.
        if (denmas.Count == 0) return;
        using var doc = new PrintDocument();
        doc.DocumentName = documentName;
        doc.PrintController = new StandardPrintController();
        doc.PrinterSettings.PrinterName = PdfPrinterName;
        // Throws when the printer is not installed.
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"プリンター「{PdfPrinterName}」がありません");
        doc.PrinterSettings.PrintToFile = true;
        doc.PrinterSettings.PrintFileName = Path.GetFullPath(path);
        // A4 only if the driver lists it; otherwise the driver's default paper stays.
        var a4 = doc.PrinterSettings.PaperSizes.Cast<PaperSize>()
            .FirstOrDefault(p => p.Kind == PaperKind.A4);
        if (a4 != null) doc.DefaultPageSettings.PaperSize = a4;
        doc.DefaultPageSettings.Landscape = landscape;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        // Page counter captured by the handler; each PrintPage event draws denmas[page] and
        // requests another page until all are drawn.
        int page = 0;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            // Hard margins come in hundredths of an inch, so 25 becomes 6.35 mm.
            var hardX = e.PageSettings.HardMarginX * 0.254f; // 1/100インチ→mm
            var hardY = e.PageSettings.HardMarginY * 0.254f;
            g.TranslateTransform(-hardX, -hardY); // 論理原点＝用紙の左上
            // The canvas gets the same offsets so its pixel-based GDI text can subtract them
            // itself.
            draw(new ShinbunCanvas(g, hardX, hardY), denmas[page]);
            page++;
            e.HasMorePages = page < denmas.Count;
        };
        doc.Print();
    }

    /// <summary>①〜⑳</summary>
    public static string Circled(int n) => n is >= 1 and <= 20
        ? ((char)(0x2460 + n - 1)).ToString()
        : n.ToString(CultureInfo.InvariantCulture);

    // 馬場状態は1文字に落とす
    public static string BabaShort(Baba baba)
    {
        var s = baba.ToS();
        // Keeps only the first character of the condition text; empty stays empty.
        return string.IsNullOrEmpty(s) ? "" : s[..1];
    }

    /// <summary>
    /// A failed day count becomes 0.
    /// </summary>
    public static int DaysBetween(string older, string newer) =>
        Date8.TryDays(older, newer).GetValueOrDefault();

    // レース名(特別なら条件を括弧で添える)
    public static string PastRaceName(Race? race)
    {
        if (race == null) return "";
        var joken = race.Joken.ToS();
        // Prefers the short name and, for a special race, appends the condition in parentheses;
        // otherwise the condition, or the full name when the condition is empty.
        var name = race.Ryakusho6 != "" ? race.Ryakusho6 : race.RaceName;
        return name != "" && race.Joken.IsTokubetsu ? name + (joken != "" ? $"({joken})" : "")
            : joken != "" ? joken : race.RaceName;
    }

    public static string HeaderDate(string date) => Youbi.WithDate(date);

    // 8桁の日付を yy.MM.dd に
    public static string PastDate(string d) => d.Length == 8
        ? $"{d[2..4]}.{d[4..6]}.{d[6..8]}"
        : d;

    /// <summary>前走からの間隔(中n日)</summary>
    public static string Interval(RaceUma h)
    {
        // Days since the last run minus one: 14 days gives 中13日, while no previous run or a count
        // of 0 gives an empty string.
        var days = PreviousRace.DaysSince(PreviousRace.FindLastRan(h.PastRaces),
            h.RaceCode.RaceDate);
        return days is > 0 ? $"中{days - 1}日" : "";
    }

    // 馬体重(増減)
    public static string Bataiju(RaceUma p)
    {
        // A change of ±0 is written as 0; the trimmed weight gets the change in parentheses only
        // when there is one.
        var zougen = p.Bataiju.ZougenToS() == "±0" ? "0" : p.Bataiju.ZougenToS();
        return p.Bataiju.BataijuToS().Trim() + (zougen != "" ? $"({zougen})" : "");
    }
}
