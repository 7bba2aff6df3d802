/*
 * Draws a race's corner-by-corner positions: each corner order becomes a labelled panel of parsed
 * points, horses are looked up by number for their name and finishing order, and a bold line above
 * summarises the race. OnLoad then sizes the window to fit the view through the main form.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>位置取りを表示する画面</summary>
public sealed class FormCornerPosition : Form
{
    public RaceCode RaceCode { get; }

    private readonly FormMain _main;
    private readonly Controls.CornerPositionView _view = new() { Dock = DockStyle.Fill };
    private readonly Label _info = new()
    {
        Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false,
        Padding = new Padding(8, 6, 8, 4),
        Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11f, FontStyle.Bold),
    };

    public FormCornerPosition(FormMain main, Denma denma)
    {
        _main = main;
        RaceCode = denma.RaceCode;
        AppIcon.Apply(this);
        var race = denma.Race;
        Text = WindowTitle.Race("位置取り", denma.RaceCode, race);

        var orders = race?.CornerOrders ?? [];
        // A lap count below 1 is shown as 1, and corners with no parsed points are dropped.
        var panels = orders
            .Select(c => new Controls.CornerPositionView.Panel($"{Math.Max(c.Shukaisu, 1)}周目{c.Corner}コーナー", Domain.CornerPosition.Parse(c.Juni)))
            .Where(p => p.Points.Count > 0).ToList();
        // Entries without a number are skipped, and duplicate numbers keep their first entry, so
        // ToDictionary cannot throw.
        var umas = denma.RaceUmaList
            .Where(h => h.Umaban.HasValue)
            .GroupBy(h => h.Umaban.ToI).ToDictionary(g => g.Key, g => g.First());
        // An unknown number gives an empty name and order 0, and a missing finishing order also
        // gives 0.
        _view.SetData(panels, race?.Track ?? default, umaban => umas.TryGetValue(umaban, out var h)
            ? (h.UmaName, h.Chakujun.OrderOrNull ?? 0) : ("", 0));

        if (race is not null)
        {
            var dateText = race.RaceDateText;
            var name = race.RaceNameFull != "" ? race.RaceNameFull : race.RaceName;
            var track = race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba;
            _info.Text = string.Join("  ", new[]
                {
                    dateText,
                    $"{race.RaceCode.Place.ToS()}{race.RaceCode.RaceNumber}R",
                    name,
                    race.Joken.ToS(),
                    race.Tenko.HasValue ? "天候 " + race.Tenko.ToS() : "",
                    track.HasValue ? "馬場 " + track.ToS() : "",
                }
                .Where(s => !string.IsNullOrEmpty(s)));
        }
        Controls.Add(_view);
        // Added last so the top-docked label takes the top edge and the view fills the rest.
        Controls.Add(_info);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Frame sizes are added back because the view and label sizes are client-area sizes.
        var frame = Width - ClientSize.Width;
        var frameH = Height - ClientSize.Height;
        var view = _view.PreferredViewSize();
        _main.FitChild(this, view.Width + frame, view.Height + _info.Height + frameH);
    }
}
