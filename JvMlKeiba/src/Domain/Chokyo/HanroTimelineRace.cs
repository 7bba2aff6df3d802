/*
 * Formats a race row inserted into a slope-training timeline: its background colour, a heading of
 * place, race number, title and conditions, and popularity and finishing-position labels.
 */
using System.Drawing;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Chokyo;

/// <summary>坂路調教の時系列に挟むレース行の表示。</summary>
public static class HanroTimelineRace
{
    /// <summary>
    /// Theme.Pick chooses one of the two colours; both are fixed RGB values.
    /// </summary>
    public static Color Back => Theme.Pick(Color.FromArgb(207, 244, 252), Color.FromArgb(3, 47, 57));

    /// <summary>「▶ 場名 nR 本題（条件）」の形のレース見出し。</summary>
    public static string Text(RaceUma raceUma)
    {
        var code = raceUma.RaceCode;
        // With no Race attached, the title and conditions become empty, and the heading falls back
        // to place and race number only.
        var hondai = raceUma.Race?.Hondai.Trim() ?? "";
        var joken = raceUma.Race?.Joken.ToS() ?? "";
        var text = $"▶ {code.Place.ToS()}{code.RaceNumber}R";
        if (hondai != "")
            text = text + " " + hondai;
        if (joken != "")
            text = text + "（" + joken + "）";
        return text;
    }

    public static string NinkiText(RaceUma raceUma)
    {
        if (!raceUma.Ninki.HasValue)
            return "";
        return raceUma.Ninki.ToS() + "人気";
    }

    public static string ChakujunText(RaceUma raceUma)
    {
        // An abnormal-result text takes priority over the numeric finish.
        if (raceUma.Chakujun.HasIjo)
            return raceUma.Chakujun.IjoLong;
        // A finish of 0 or less, such as an unfinished race, shows nothing.
        return raceUma.Chakujun.ToI <= 0 ? "" : $"{raceUma.Chakujun.ToI}着";
    }
}
