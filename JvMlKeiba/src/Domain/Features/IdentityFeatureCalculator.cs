/*
 * Writes each runner's identity and result columns into the feature row at the same index: codes,
 * race date parts, umaban, finishing order, popularity, odds, corner positions and pace values.
 * Race-level values come from the shared race.
 */
using System.Globalization;
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

public static class IdentityFeatureCalculator
{
    public static IEnumerable<string> Names() =>
        ["uma_code", "race_code", "race_date", "race_year", "race_month",
            "umaban", "umaban_ratio", "track",
            "chakujun", "chakujun_ratio", "ninki", "odds", "time_diff",
            "corner1", "corner2", "corner3", "corner4",
            "kishu_code", "chokyoshi_code", "banushi_code", "pci", "pci3", "rpci"];

    public static void Calculate(
        IReadOnlyList<RaceUma> rows, Race race, IReadOnlyList<RaceUmaFeatures> features)
    {
        if (race is null) return;
        var n = rows.Count;
        var raceDate = race.RaceCode.RaceDate;
        for (var i = 0; i < n; i++)
        {
            var h = rows[i];
            var f = features[i];
            f.Set("uma_code", Number(h.UmaCode));
            f.Set("race_code", Number(race.RaceCode.Value));
            f.Set("race_date", Number(raceDate));
            // The year is the first four characters of the race date, and the month is the next
            // two.
            f.Set("race_year", Number(raceDate[..4]));
            f.Set("race_month", Number(raceDate.Substring(4, 2)));
            // A non-positive umaban is stored as null; ratios divide by the row count, so umaban 5
            // in 10 rows gives 0.5.
            var umaban = h.Umaban.ToI > 0 ? h.Umaban.ToI : (int?)null;
            f.Set("umaban", umaban);
            f.Set("umaban_ratio", umaban is { } u ? (double)u / n : null);
            f.Set("track", race.Track.TypeCode);
            var chakujun = ChakujunOf(h);
            f.Set("chakujun", chakujun);
            f.Set("chakujun_ratio", chakujun is { } c ? (double)c / n : null);
            f.Set("ninki", NinkiOf(h));
            f.Set("odds", OddsOf(h));
            f.Set("time_diff", h.TimeDiff.ToF);
            f.Set("corner1", PastRaceFeatureCalculator.CornerOf(h.Corner, 1));
            f.Set("corner2", PastRaceFeatureCalculator.CornerOf(h.Corner, 2));
            f.Set("corner3", PastRaceFeatureCalculator.CornerOf(h.Corner, 3));
            f.Set("corner4", PastRaceFeatureCalculator.CornerOf(h.Corner, 4));
            f.Set("kishu_code", Number(h.KishuCode));
            // A non-numeric chokyoshi code becomes 0 here, whereas a non-numeric kishu or banushi
            // code stays null.
            f.Set("chokyoshi_code", Number(h.ChokyoshiCode) ?? 0);
            f.Set("banushi_code", h.BanushiCode == "" ? null : Number(h.BanushiCode));
            f.Set("pci", PciOf(h));
            f.Set("pci3", h.Derived?.Pci3);
            f.Set("rpci", h.Derived?.Rpci);
        }
    }

    internal static double? Number(string? s)
    {
        // Null and blank input give null; for example, " 0123 " trims to "0123" and parses to 123.
        s = (s ?? "").Trim();
        return s != "" && VoText.IsDigits(s)
            ? double.Parse(s, CultureInfo.InvariantCulture)
            : null;
    }

    internal static int? ChakujunOf(RaceUma h) => h.Chakujun.OrderOrNull;

    internal static int? NinkiOf(RaceUma h)
    {
        var s = h.Ninki.Code.Trim();
        // Only a positive digit string counts as a popularity; zero gives null.
        return VoText.IsDigits(s) && VoText.ToInt(s) > 0 ? VoText.ToInt(s) : null;
    }

    /// <summary>確定オッズ。値が無ければ null。</summary>
    internal static double? OddsOf(RaceUma h) => h.Odds.HasValue ? h.Odds.ToF : null;

    /// <summary>
    /// Uses the precomputed Pci when there is one; otherwise it computes the value from the race
    /// distance and the agari and time in seconds, but only when the runner's Race is set.
    /// </summary>
    internal static double? PciOf(RaceUma h) =>
        h.Derived?.Pci
        ?? (h.Race is { } race
            ? KeibaWebRules.CalcPci(race.Kyori.ToI, h.Agari.ToSec, h.Time.ToSec)
            : null);
}
