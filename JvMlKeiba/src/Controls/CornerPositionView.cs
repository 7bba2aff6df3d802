/*
 * Draws the position charts for each corner and finds the runner under the mouse for the tooltip.
 * SetData stores the panels, track and runner lookup, sizes the scroll area from PreferredViewSize
 * and repaints. Every dimension derives from Font.Height: Marker is the circle diameter, Gap the
 * spacing, and a lead of CornerPosition.DiffMin lengths equals one Marker width. OnPaint and
 * OnMouseMove both walk Strips and MarkerBounds in unscrolled coordinates, so the drawn circles
 * and the hover areas match.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Controls;

/// <summary>
/// コーナーごとの位置取りの図。1 コーナーを 1 枚の帯にして上から並べる。
/// 帯の中は左が先頭で、横は先頭からの馬身差、縦は内から何頭目（上が内）。
/// 馬は馬番を書いた丸で、色は着順（1〜3 着）。指すと馬名と着順を出す。
/// </summary>
public sealed class CornerPositionView : ScrollableControl
{
    /// <summary>1 コーナー分（見出しと、順位文字列を解いた位置）。</summary>
    public sealed record Panel(string Title, IReadOnlyList<CornerPoint> Points);

    /// <summary>目盛りの線を引く間隔（馬身）。</summary>
    private const double GridLengths = 2;

    private IReadOnlyList<Panel> _panels = [];
    private Track _track;
    /// <summary>
    /// This is a placeholder until SetData: an empty name and finish 0 for any number.
    /// </summary>
    private Func<int, (string Name, int Chakujun)> _uma = _ => ("", 0);
    private readonly ToolTip _tip = new();
    private string _tipText = "";

    public CornerPositionView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw, true);
        AutoScroll = true;
        BackColor = SystemColors.Window;
    }

    /// <summary>帯と馬場、馬番から (馬名, 着順。未確定は 0) を引く関数を置く。</summary>
    public void SetData(IReadOnlyList<Panel> panels, Track track, Func<int, (string Name, int Chakujun)> uma)
    {
        _panels = panels;
        _track = track;
        _uma = uma;
        AutoScrollMinSize = PreferredViewSize();
        Invalidate();
    }

    /// <summary>
    /// For a Font.Height of 16, Marker is 24, Gap is 8 and TitleHeight is 24.
    /// </summary>
    private int Marker => Font.Height * 3 / 2;
    private int Gap => Font.Height / 2;
    private int TitleHeight => Font.Height + Gap;
    private double PxPerLength => Marker / CornerPosition.DiffMin;
    /// <summary>
    /// This is the largest lead across all panels, and 0 when there are no points.
    /// </summary>
    private double MaxDiff => _panels.SelectMany(p => p.Points).Select(p => p.Diff).DefaultIfEmpty(0).Max();
    /// <summary>
    /// There is at least one lane even for a panel with no points, so an empty strip still has
    /// height.
    /// </summary>
    private int Lanes(Panel panel) => Math.Max(1, panel.Points.Select(p => p.InnerOrder).DefaultIfEmpty(1).Max());
    /// <summary>
    /// The width comes from the largest lead over all panels, so every strip has the same width.
    /// One extra Marker fits the last circle, and Gap is added on both sides.
    /// </summary>
    private int FieldWidth => (int)Math.Ceiling(MaxDiff * PxPerLength) + Marker + Gap * 2;
    private int FieldHeight(Panel panel) => Lanes(panel) * Marker + Gap * 2;

    /// <summary>すべての帯がスクロールなしで見える大きさ。</summary>
    public Size PreferredViewSize()
    {
        // Each panel adds its title, field and a gap, plus one gap at the top. With no panels, the
        // height is TitleHeight, which holds the "no data" message.
        var height = _panels.Sum(p => TitleHeight + FieldHeight(p) + Gap) + Gap;
        return new Size(FieldWidth + Gap * 2, Math.Max(height, TitleHeight));
    }

    /// <summary>帯ごとの (帯, 地の四角)。スクロール前の座標。</summary>
    private IEnumerable<(Panel Panel, Rectangle Field)> Strips()
    {
        var y = Gap;
        foreach (var panel in _panels)
        {
            var field = new Rectangle(Gap, y + TitleHeight, FieldWidth, FieldHeight(panel));
            yield return (panel, field);
            // The next title starts Gap below this field. MarkerBounds and OnPaint depend on this
            // stacking.
            y = field.Bottom + Gap;
        }
    }

    /// <summary>
    /// The circle's left edge is shifted by Diff × PxPerLength, and its row by InnerOrder − 1. With
    /// Marker 24, a runner 3rd from the inside sits 48 px below the first lane.
    /// </summary>
    private Rectangle MarkerBounds(Rectangle field, CornerPoint p)
        => new(field.X + Gap + (int)Math.Round(p.Diff * PxPerLength), field.Y + Gap + (p.InnerOrder - 1) * Marker, Marker, Marker);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // Shifting by the scroll offset lets the unscrolled rectangles from Strips be drawn as
        // they are.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (_panels.Count == 0)
        {
            TextRenderer.DrawText(g, "位置取りのデータがありません", Font, new Point(Gap, Gap), SystemColors.GrayText);
            return;
        }
        using var field = new SolidBrush(CornerPosition.FieldColor(_track));
        using var grid = new Pen(CornerPosition.GridColor(_track));
        using var edge = new Pen(Color.DimGray);
        var bold = App.FontCache.Of(Font, FontStyle.Bold);
        foreach (var (panel, bounds) in Strips())
        {
            TextRenderer.DrawText(g, panel.Title, bold, new Point(bounds.X, bounds.Y - TitleHeight), ForeColor, TextFormatFlags.NoPrefix);
            g.FillRectangle(field, bounds);
            // Lines fall every 2 lengths, from 2 up to MaxDiff + DiffMin. The Marker / 2 offset
            // puts each line through the centre of a circle at that lead. Lines past the field's
            // right edge are skipped.
            for (var d = GridLengths; d <= MaxDiff + CornerPosition.DiffMin; d += GridLengths)
            {
                var x = bounds.X + Gap + Marker / 2 + (int)Math.Round(d * PxPerLength);
                if (x < bounds.Right)
                    g.DrawLine(grid, x, bounds.Top, x, bounds.Bottom - 1);
            }
            foreach (var p in panel.Points)
            {
                var r = MarkerBounds(bounds, p);
                // The circle colour comes from the finish the lookup returns, and 0 means not yet
                // known.
                var (_, chakujun) = _uma(p.Umaban);
                using (var back = new SolidBrush(CornerPosition.MarkerColor(chakujun)))
                    g.FillEllipse(back, r);
                g.DrawEllipse(edge, r);
                TextRenderer.DrawText(g, p.Umaban.ToString(System.Globalization.CultureInfo.InvariantCulture), bold, r,
                    CornerPosition.MarkerInk, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Removing the scroll offset puts the mouse point in the same unscrolled coordinates as
        // MarkerBounds.
        var at = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
        var text = "";
        // If circles overlap, the last match in the loop sets the text. The text stays empty when
        // the mouse is over no circle.
        foreach (var (panel, bounds) in Strips())
            foreach (var p in panel.Points)
                if (MarkerBounds(bounds, p).Contains(at))
                {
                    var (name, chakujun) = _uma(p.Umaban);
                    text = $"{p.Umaban}番 {name}" + (chakujun > 0 ? $"（{chakujun}着）" : "")
                           + $"  先頭から {p.Diff:0.#} 馬身・内から {p.InnerOrder} 頭目";
                }
        // The tooltip is only reset when its text changes, so small moves over the same circle
        // leave it alone.
        if (text == _tipText)
            return;
        _tipText = text;
        _tip.SetToolTip(this, text);
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not a child control, so it has to be disposed here.
        if (disposing)
            _tip.Dispose();
        base.Dispose(disposing);
    }
}
