/*
 * Builds window captions as "screen - target", or the screen alone when the target is blank. Race
 * captions use the race code's display text, plus the race name when a race is given and its name
 * is not empty.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

internal static class WindowTitle
{
    public static string Of(string screen, string target) =>
        string.IsNullOrWhiteSpace(target) ? screen : $"{screen} - {target.Trim()}";

    public static string RaceOf(RaceCode raceCode, Race? race) =>
        race == null || race.RaceName == ""
            ? raceCode.ToDisplay()
            : $"{raceCode.ToDisplay()} {race.RaceName}";

    public static string Race(string screen, RaceCode raceCode, Race? race) =>
        Of(screen, RaceOf(raceCode, race));
}
