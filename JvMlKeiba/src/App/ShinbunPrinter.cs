/*
 * Lays out one race card on a landscape A4 page in millimetres and passes Draw to ShinbunPdf.Save
 * as the page painter. Draw prints the header, then one row per horse, and draws the vertical
 * rules last. Each row has fixed-width horse columns on the left, with the remaining width split
 * evenly among up to four past runs. DrawHeader and Conditions are internal so that other layouts
 * can call them.
 */
using System.Drawing;
using System.Globalization;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>
/// 出馬表を競馬新聞風（横書き・A4 横）の紙面にして PDF に保存する。1 行が 1 頭で、左に馬の欄、右に近 4 走を並べる。
/// 印刷は <see cref="ShinbunPdf"/>、描画は <see cref="ShinbunCanvas"/>（座標は mm）。
/// </summary>
internal static class ShinbunPrinter
{
    private const float PageW = 297f, PageH = 210f, Margin = 8f;
    private const float HeaderH = 20f;
    private const int PastCount = 4;
    /// <summary>行の高さを決めるときの最少の頭数（少頭数でも行が間延びしないように）。</summary>
    private const int MinRows = 12;

    // 欄の幅（mm）: 枠・馬番・馬名・騎手・調教師、残りを近走に等分する
    private const float WakuW = 6f, BanW = 8f, NameW = 48f, KishuW = 30f, StableW = 28f;

    public static void SavePdf(Denma denma, string path) =>
        ShinbunPdf.Save([denma], path, landscape: true, "競馬新聞", Draw);

    private static void Draw(ShinbunCanvas c, Denma denma)
    {
        var g = c.Graphics;
        DrawHeader(c, denma, Margin, Margin, PageW - Margin * 2);
        var top = Margin + HeaderH;
        // Rows share the space below the header, dividing by at least 12. For example, 16 horses
        // give (210 - 8 - 28) / 16 = 10.875 mm per row, while 8 horses get 174 / 12 = 14.5 mm and
        // leave the foot of the page empty.
        var rowH = (PageH - Margin - top) / Math.Max(MinRows, denma.RaceUmaList.Count);
        var pastX = Margin + WakuW + BanW + NameW + KishuW + StableW;
        // Past runs start at 8 + 6 + 8 + 48 + 30 + 28 = 128 mm, and each one gets (297 - 8 - 128)
        // / 4 = 40.25 mm.
        var pastW = (PageW - Margin - pastX) / PastCount;
        using var pen = new Pen(Color.Black, 0.2f);
        using var thick = new Pen(Color.Black, 0.5f);
        g.DrawLine(thick, Margin, top, PageW - Margin, top);
        for (int i = 0; i < denma.RaceUmaList.Count; i++)
        {
            var h = denma.RaceUmaList[i];
            var y = top + rowH * i;
            DrawUma(c, h, y, rowH);
            for (int k = 0; k < PastCount; k++)
            {
                var x = pastX + pastW * k;
                // Runs are taken in list order up to four, inset 1 mm on each side; a horse with
                // fewer runs or none keeps blank cells but still gets every divider.
                if (h.PastRaces is { } past && k < past.Count) DrawPast(c, past[k], x + 1f, y, pastW - 2f, rowH);
                g.DrawLine(pen, x, y, x, y + rowH);
            }
            g.DrawLine(pen, Margin, y + rowH, PageW - Margin, y + rowH);
        }
        var bottom = top + rowH * denma.RaceUmaList.Count;
        // These rules span all rows at once; the one at pastX is drawn per row by the k = 0
        // divider above, so it is not in this list.
        foreach (var x in new[] { Margin, Margin + WakuW, Margin + WakuW + BanW, Margin + WakuW + BanW + NameW, Margin + WakuW + BanW + NameW + KishuW, PageW - Margin })
            g.DrawLine(pen, x, top, x, bottom);
    }

    /// <summary>見出し（開催日・場所・レース番号・レース名と、条件の 1 行）。縦書きの紙面でも使う。</summary>
    internal static void DrawHeader(ShinbunCanvas c, Denma denma, float x, float y, float width)
    {
        var race = denma.Race;
        var code = denma.RaceCode;
        // The last two characters of the race code become the race number without leading zeros,
        // so a code ending in 05 prints 5R.
        var place = $"{ShinbunPdf.HeaderDate(code.RaceDate)}　{code.Place.ToS()} {code.Value[^2..].TrimStart('0')}R";
        c.Text(place, 11f, true, new RectangleF(x, y, width * 0.3f, 9f));
        // Without race data, only the date, place and number are printed.
        if (race == null) return;
        // An empty Hondai falls back to the condition text.
        var name = race.Hondai != "" ? race.Hondai : race.Joken.ToS();
        c.Text(name, 18f, true, new RectangleF(x + width * 0.3f, y, width * 0.4f, 9f), StringAlignment.Center);
        c.Text(Conditions(race, denma.RaceUmaList.Count), 9f, false, new RectangleF(x, y + 10f, width, 7f));
    }

    /// <summary>条件の 1 行（トラック・距離・コース・種別・重量・馬場・発走・頭数）。</summary>
    internal static string Conditions(Race race, int count)
    {
        var baba = ShinbunPdf.BabaShort(race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba);
        // Empty parts are removed before joining with a full-width space, so a missing going or
        // start time leaves no gap; CourseKubun is appended to the distance only when it has a
        // value.
        return string.Join("　", new[]
        {
            $"{race.Track.ToS()}{race.Kyori.ToI}m" + (race.CourseKubun.HasValue ? race.CourseKubun.ToS() : ""),
            race.Joken.ToS(), race.Shubetsu.ToS(), race.Juryo.ToS(),
            baba != "" ? "馬場 " + baba : "",
            race.HassoTime.ToS() is { Length: > 0 } hasso ? "発走 " + hasso : "",
            $"{count} 頭",
        }.Where(s => s != ""));
    }

    /// <summary>馬の欄（枠・馬番・馬名と血統・騎手・調教師）。</summary>
    private static void DrawUma(ShinbunCanvas c, RaceUma h, float y, float rowH)
    {
        var x = Margin;
        // Each row holds three text lines of equal height.
        var line = rowH / 3f;
        // The first cell is filled with Wakuban's BackColor, and its text uses Wakuban's
        // TextColor.
        using (var back = new SolidBrush(h.Wakuban.BackColor))
            c.Graphics.FillRectangle(back, x, y, WakuW, rowH);
        c.Text(h.Wakuban.ToS(), 9f, true, new RectangleF(x, y, WakuW, rowH), StringAlignment.Center, color: h.Wakuban.TextColor);
        x += WakuW;
        c.Text(ShinbunPdf.Circled(h.Umaban.ToI), 12f, true, new RectangleF(x, y, BanW, rowH), StringAlignment.Center);
        x += BanW;
        c.Text("父 " + h.FName, 6.5f, false, new RectangleF(x + 1f, y, NameW - 2f, line));
        c.Text(h.UmaName, 11f, true, new RectangleF(x + 1f, y + line, NameW - 2f, line));
        c.Text("母父 " + h.MfName, 6.5f, false, new RectangleF(x + 1f, y + line * 2, NameW - 2f, line));
        x += NameW;
        c.Text($"{h.SexAge}　{h.Kinryo.ToS()}", 8f, false, new RectangleF(x + 1f, y, KishuW - 2f, line));
        c.Text(h.Kishu, 9f, true, new RectangleF(x + 1f, y + line, KishuW - 2f, line));
        // Odds and popularity appear only when the odds text is non-empty.
        var odds = h.Odds.ToS() is { Length: > 0 } o ? $"{o} 倍 {h.Ninki.ToS()} 人気" : "";
        c.Text(odds, 7f, false, new RectangleF(x + 1f, y + line * 2, KishuW - 2f, line));
        x += KishuW;
        c.Text($"{h.Touzai.ToS()} {h.Chokyoshi}", 8f, false, new RectangleF(x + 1f, y, StableW - 2f, line));
        c.Text(ShinbunPdf.Bataiju(h), 8f, false, new RectangleF(x + 1f, y + line, StableW - 2f, line));
        c.Text(ShinbunPdf.Interval(h), 7f, false, new RectangleF(x + 1f, y + line * 2, StableW - 2f, line));
    }

    /// <summary>近走の 1 欄（日付・場所・レース名／コース・馬場・着順／タイム・上り・騎手）。</summary>
    private static void DrawPast(ShinbunCanvas c, RaceUma p, float x, float y, float w, float rowH)
    {
        var line = rowH / 3f;
        var race = p.Race;
        c.Text($"{ShinbunPdf.PastDate(p.RaceCode.RaceDate)} {p.RaceCode.Place.ToS()} {ShinbunPdf.PastRaceName(race)}", 6.5f, false,
            new RectangleF(x, y, w, line));
        var course = race == null ? "" :
            $"{race.Track.TypeShort}{race.Kyori.ToI} {ShinbunPdf.BabaShort(race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba)}";
        c.Text(course, 7f, false, new RectangleF(x, y + line, w * 0.5f, line));
        // The field size after the slash comes from TorokuTosu and is left out when it is 0 or
        // when there is no race.
        var tosu = race is { TorokuTosu: > 0 } ? "/" + race.TorokuTosu.ToString(CultureInfo.InvariantCulture) : "";
        c.Text($"{p.Chakujun.ToShort()}着{tosu} {p.Ninki.ToS()}人", 9f, true, new RectangleF(x + w * 0.5f, y + line, w * 0.5f, line),
            StringAlignment.Far, color: p.Chakujun.IsWin ? Color.Firebrick : null);
        c.Text($"{p.Time.ToS()} 上{p.Agari.ToS()} {p.Kishu} {p.Kinryo.ToS()}", 6.5f, false, new RectangleF(x, y + line * 2, w, line));
    }
}
