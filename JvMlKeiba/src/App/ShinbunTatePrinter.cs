/*
 * Lays out one race card as a landscape A4, newspaper-style PDF page, with all sizes in
 * millimetres. SavePdf hands the card to ShinbunPdf.Save with Draw as the drawing callback. Draw
 * places the header, then the label column and a horizontal rule for each row of Rows, then one
 * column per runner going leftward, each filled by DrawUma. DrawUma picks each cell's content by
 * its row index in Rows, so the switch cases depend on the order of Rows. The last two rows take
 * the runner's first and second past races through DrawPast.
 */
using System.Drawing;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>
/// 出馬表を縦書きの競馬新聞風（A4 横）の紙面にして PDF に保存する。1 列が 1 頭で、右から馬番の順に並べ、
/// 右端の列に項目名を置く。馬名・血統・騎手・調教師は縦書き、数字と近走は横書き。
/// </summary>
internal static class ShinbunTatePrinter
{
    /// <summary>
    /// These are A4 landscape dimensions in mm (297 × 210) with an 8 mm margin on every side.
    /// </summary>
    private const float PageW = 297f, PageH = 210f, Margin = 8f;
    /// <summary>
    /// HeaderH is the space above the grid that DrawHeader fills. LabelW is the width of the
    /// item-name column at the right edge.
    /// </summary>
    private const float HeaderH = 20f, LabelW = 10f;
    /// <summary>列の幅を決めるときの最少の頭数。</summary>
    private const int MinCols = 12;

    /// <summary>段（項目名・高さ mm）。上から順に並べる。</summary>
    private static readonly (string Label, float Height)[] Rows =
    [
        ("枠", 5f), ("馬番", 7f), ("馬名", 34f), ("父", 22f), ("母父", 22f), ("性齢", 8f),
        ("騎手", 16f), ("調教師", 16f), ("体重", 6f), ("オッズ", 6f), ("前走", 16f), ("前々走", 16f),
    ];

    /// <summary>
    /// The single card is wrapped in a one-element collection because ShinbunPdf.Save takes a list
    /// of cards.
    /// </summary>
    public static void SavePdf(Denma denma, string path) =>
        ShinbunPdf.Save([denma], path, landscape: true, "競馬新聞（縦）", Draw);

    private static void Draw(ShinbunCanvas c, Denma denma)
    {
        var g = c.Graphics;
        ShinbunPrinter.DrawHeader(c, denma, Margin, Margin, PageW - Margin * 2);
        var top = Margin + HeaderH;
        // The row heights sum to 174 mm, so the grid runs from 28 mm to 202 mm, which is exactly
        // the page height minus the bottom margin.
        var bottom = top + Rows.Sum(r => r.Height);
        var right = PageW - Margin;
        // Dividing by at least MinCols keeps small fields from getting over-wide columns. The
        // space is 289 − 10 − 8 = 271 mm, giving about 22.6 mm per column for 12 or fewer runners
        // and about 15.1 mm for 18.
        var colW = (right - LabelW - Margin) / Math.Max(MinCols, denma.RaceUmaList.Count);
        using var pen = new Pen(Color.Black, 0.2f);

        // 項目名の列と段の罫線
        var y = top;
        foreach (var (label, height) in Rows)
        {
            c.VText(label, 7f, true, right - LabelW / 2, y + 1f, height - 2f);
            // Each rule spans MinCols or more columns whatever the field size. Its left end works
            // out to 289 − 10 − 271 = 8 mm, which is the margin, so it meets the bottom rule drawn
            // from Margin.
            g.DrawLine(pen, right - LabelW - colW * Math.Max(MinCols, denma.RaceUmaList.Count), y, right, y);
            y += height;
        }
        g.DrawLine(pen, Margin, bottom, right, bottom);
        g.DrawLine(pen, right, top, right, bottom);

        for (int i = 0; i < denma.RaceUmaList.Count; i++)
        {
            // Runner i fills the column whose right edge is i columns left of the label column, so
            // the first runner in the list sits next to the labels. The line at x is that column's
            // left border.
            var x = right - LabelW - colW * (i + 1);
            DrawUma(c, denma.RaceUmaList[i], x, top, colW);
            g.DrawLine(pen, x, top, x, bottom);
        }
        // This draws the border between the label column and the first runner's column. The grid's
        // right edge is drawn separately from right.
        g.DrawLine(pen, right - LabelW, top, right - LabelW, bottom);
    }

    /// <summary>1 頭の列を上の段から描く。</summary>
    private static void DrawUma(ShinbunCanvas c, RaceUma h, float x, float top, float w)
    {
        var cx = x + w / 2;
        var y = top;
        var past = h.PastRaces ?? [];
        // The row index doubles as the switch key, so adding or reordering entries in Rows changes
        // which content lands in which row.
        for (int row = 0; row < Rows.Length; row++)
        {
            var height = Rows[row].Height;
            var cell = new RectangleF(x + 0.5f, y, w - 1f, height);
            switch (row)
            {
                case 0:
                    // The frame colour fills the whole column width before the number is written,
                    // so the text sits on top of it.
                    using (var back = new SolidBrush(h.Wakuban.BackColor))
                        c.Graphics.FillRectangle(back, x, y, w, height);
                    c.Text(h.Wakuban.ToS(), 8f, true, cell, StringAlignment.Center, color: h.Wakuban.TextColor);
                    break;
                case 1: c.Text(ShinbunPdf.Circled(h.Umaban.ToI), 12f, true, cell, StringAlignment.Center); break;
                case 2: c.VText(h.UmaName, 10f, true, cx, y + 1f, height - 2f); break;
                case 3: c.VText(h.FName, 7f, false, cx, y + 1f, height - 2f); break;
                case 4: c.VText(h.MfName, 7f, false, cx, y + 1f, height - 2f, Color.DimGray); break;
                case 5:
                    // The sex-age row is split into two halves: SexAge on top and Kinryo below.
                    c.Text(h.SexAge, 7f, false, new RectangleF(cell.X, y, cell.Width, height / 2), StringAlignment.Center);
                    c.Text(h.Kinryo.ToS(), 7f, false, new RectangleF(cell.X, y + height / 2, cell.Width, height / 2), StringAlignment.Center);
                    break;
                case 6: c.VText(h.Kishu, 8f, true, cx, y + 1f, height - 2f); break;
                case 7: c.VText(h.Touzai.ToS() + h.Chokyoshi, 7f, false, cx, y + 1f, height - 2f); break;
                case 8: c.Text(ShinbunPdf.Bataiju(h), 6.5f, false, cell, StringAlignment.Center); break;
                case 9:
                    // The cell stays blank when Odds renders as empty. Otherwise it reads as odds
                    // followed by Ninki in parentheses.
                    var odds = h.Odds.ToS() is { Length: > 0 } o ? $"{o}({h.Ninki.ToS()})" : "";
                    c.Text(odds, 6.5f, false, cell, StringAlignment.Center);
                    break;
                default:
                    // Rows 10 and 11 map to past[0] and past[1]. A runner with fewer past races
                    // gets an empty cell there, and a null PastRaces counts as none.
                    var k = row - 10;
                    if (k < past.Count) DrawPast(c, past[k], cell);
                    break;
            }
            y += height;
        }
    }

    /// <summary>近走の 1 段（日付・場所／コースと着順／騎手）。</summary>
    private static void DrawPast(ShinbunCanvas c, RaceUma p, RectangleF cell)
    {
        // The cell is cut into three equal lines, about 5.33 mm each in a 16 mm row: date and
        // place, then course and finish, then jockey.
        var line = cell.Height / 3f;
        var race = p.Race;
        c.Text($"{ShinbunPdf.PastDate(p.RaceCode.RaceDate)}{p.RaceCode.Place.ToS()}", 5.5f, false,
            new RectangleF(cell.X, cell.Y, cell.Width, line), StringAlignment.Center);
        // With no Race attached the course text is empty. Otherwise it joins the short track type
        // and the distance with no space.
        var course = race == null ? "" : race.Track.TypeShort + race.Kyori.ToI;
        c.Text($"{course} {p.Chakujun.ToShort()}着", 6.5f, true, new RectangleF(cell.X, cell.Y + line, cell.Width, line),
            StringAlignment.Center, color: p.Chakujun.IsWin ? Color.Firebrick : null);
        c.Text(p.Kishu, 5.5f, false, new RectangleF(cell.X, cell.Y + line * 2, cell.Width, line), StringAlignment.Center);
    }
}
