/*
 * Shows a race's split times, lap line and corner passing orders as labelled badges that wrap to
 * new rows by width. SetRace rebuilds the label/value lists from a Race and signals a content
 * change. NeededHeight and painting both run LayoutBadges, which only measures when given no
 * Graphics, so the reported height matches what is drawn.
 */
using System.Drawing;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Controls;

/// <summary>
/// 色付きバッジ+値で、前半/後半のタイム・ラップ・コーナー通過順を見せる行。
/// ラップはハロン値だけを「-」区切りで一行に並べる。
/// 前半/後半のタイムかラップがあるときは前半3F・前半4F・後半3F・後半4Fの4項目を出し、
/// 値の無い項目は「---」にする。</summary>
public sealed class RaceTimeBar : BadgeBar
{
    /// <summary>
    /// Each pair is (badge label, value text); _lap is the already-joined lap line, empty when no
    /// lap is known.
    /// </summary>
    private readonly System.Collections.Generic.List<ValueTuple<string, string>> _times = new();
    private readonly System.Collections.Generic.List<ValueTuple<string, string>> _corners = new();
    private string _lap = "";

    public void SetRace(Race race)
    {
        _times.Clear();
        _corners.Clear();
        // All state is reset first, so a null race leaves the bar empty and NeededHeight returns
        // 0.
        _lap = "";
        if (race != null)
        {
            string Or(Haron h) => h.HasValue ? h.ToS() : "---";
            // Laps without a value are dropped before joining; three laps with the second missing
            // give the first and third values joined by a single hyphen.
            _lap = string.Join("-", race.LapTimes.Select(c => new Haron(c)).Where(h => h.HasValue).Select(h => h.ToS()));
            bool haveTimes = new[] { race.HaronS3, race.HaronS4, race.HaronL3, race.HaronL4 }.Any(h => h.HasValue);
            // The four split items appear together, and any one without a value shows as three
            // hyphens via Or.
            if (haveTimes || _lap != "")
            {
                _times.Add(("前半3F", Or(race.HaronS3)));
                _times.Add(("前半4F", Or(race.HaronS4)));
                _times.Add(("後半3F", Or(race.HaronL3)));
                _times.Add(("後半4F", Or(race.HaronL4)));
            }

            _corners.AddRange(race.CornerOrders.Select(c => (c.Label, c.ToS())));
        }

        ContentChanged();
    }

    /// <summary>
    /// Returns zero when nothing is shown, otherwise runs a measuring pass with a width of at least
    /// 200. A lap is only set alongside the four split items, so checking _times also covers it.
    /// </summary>
    public override int NeededHeight(int width)
        => _times.Count > 0 || _corners.Count > 0 ? LayoutBadges(Math.Max(width, 200), null) : 0;

    protected override int LayoutBadges(int width, Graphics paint)
    {
        int x = Scaled(8), left = x, y = Scaled(5);
        // With only corners, y starts at 5 − (lineH + 4) scaled, and the first corner row adds
        // lineH + 4 back. That corner row therefore lands at the same top offset a times row
        // would.
        int lineH = LineHeight;
        // タイムの行が無いときはコーナー行が先頭に来るので1行ぶん上げる
        if (_times.Count == 0) y -= lineH + Scaled(4);

        using var bold = new Font(Font, FontStyle.Bold);
        void Item(string label, string value, Font font)
        {
            int bw = BadgeWidth(label), vw = TextWidth(value, font);
            int itemW = bw + Scaled(6) + vw;
            // An item wraps only when it is not first on its row, so an item wider than the row
            // stays on the current row instead of leaving an empty one.
            if (x > left && x + itemW > width - left)
            {
                x = left;
                y += lineH + Scaled(4);
            }

            // paint is null during measuring: positions still advance but nothing is drawn.
            if (paint != null)
            {
                DrawBadge(paint, new Rectangle(x, y, bw, lineH), label, ChipColors.Neutral, ForeColor);
                DrawValue(paint, value, font, x + bw + Scaled(6), y, vw, lineH);
            }

            x += itemW + Scaled(16);
        }

        foreach (var (label, value) in _times)
        {
            Item(label, value, bold);
        }

        if (_lap != "")
        {
            Item("", _lap, Font);
        }

        if (_corners.Count > 0)
        {
            // バッジ幅は全コーナーの最大に揃える。「○周目」があり2列が収まるときは2列に並べる
            int cornerW = _corners.Max(c => BadgeWidth(c.Item1));
            // Even-indexed corners go in the first column and odd ones in the second, so each
            // column's value width is the widest of its own entries. DefaultIfEmpty covers the
            // case of a single corner.
            int valueW1 = _corners.Where((c, i) => i % 2 == 0).Select(c => TextWidth(c.Item2, Font)).DefaultIfEmpty(0).Max();
            int valueW2 = _corners.Where((c, i) => i % 2 == 1).Select(c => TextWidth(c.Item2, Font)).DefaultIfEmpty(0).Max();
            int column2X = left + cornerW + Scaled(6) + valueW1 + Scaled(16);
            bool twoCols = _corners.Any(c => c.Item1.Contains("周目", StringComparison.Ordinal))
                && column2X + cornerW + Scaled(6) + valueW2 <= width - left;
            for (int i = 0; i < _corners.Count; i++)
            {
                // In two-column mode an odd index shares the row of the preceding even one. Every
                // other corner starts a new row, which also puts the first corner below the times.
                bool col2 = twoCols && i % 2 == 1;
                if (!col2)
                {
                    y += lineH + Scaled(4);
                }

                int bx = col2 ? column2X : left;
                if (paint != null)
                {
                    DrawBadge(paint, new Rectangle(bx, y, cornerW, lineH), _corners[i].Item1, ChipColors.Neutral, ForeColor);
                    DrawValue(paint, _corners[i].Item2, Font, bx + cornerW + Scaled(6), y, TextWidth(_corners[i].Item2, Font), lineH);
                }
            }
        }

        // Height is the bottom of the last row plus a scaled bottom margin.
        return y + lineH + Scaled(5);
    }
}
