/*
 * Auto-sized label drawn as a coloured chip, with inner padding and a right margin that spaces
 * chips in a row. Course builds a chip for a race's course, taking its text and colours from
 * CourseBadge.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Controls;

public sealed class Chip : Label
{
    public const int PadX = 6;
    public const int PadY = 2;
    public const int GapX = 6;

    private Color _fill = Color.Empty;

    public Chip()
    {
        AutoSize = true;
        // Turns off mnemonics so an ampersand in the text is shown as written.
        UseMnemonic = false;
        TextAlign = ContentAlignment.MiddleCenter;
        Padding = new Padding(PadX, PadY, PadX, PadY);
        Margin = new Padding(0, 3, GapX, 3);
        Anchor = AnchorStyles.Left;
    }

    /// <summary>
    /// Fill also sets BackColor and is left out of designer serialization.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Fill
    {
        get => _fill;
        set
        {
            _fill = value;
            BackColor = value;
        }
    }

    public static Chip Course(Race race, Font font) => new()
    {
        Text = CourseBadge.Text(race),
        Fill = CourseBadge.Back(race.Track),
        ForeColor = CourseBadge.Fore(race.Track),
        Font = font
    };
}
