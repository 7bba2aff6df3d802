/*
 * Works out which requested bets IPAT accepted by matching them against two CSV exports. Receipt
 * rows timed at or after the start minute give receipt numbers. Result rows with those numbers
 * become tab-joined keys of race label, bet type, combination and amount. Each target then
 * consumes one matching key.
 */
namespace JvMlKeiba.Domain.Baken;

using System.Globalization;
using JvMlKeiba.Domain.Entities;

/// <summary>IPATで受け付けた買い目を確かめる</summary>
public static class IpatHistory
{
    public static List<(Baken Baken, int Amount)> FindAccepted(
        IReadOnlyList<(Baken Baken, int Amount)> targets,
        string receiptCsv,
        string resultCsv,
        DateTime startedAt)
    {
        // Seconds are dropped because receipt times are hh:mm, so a receipt in the same minute as
        // the start still counts.
        var since = new TimeSpan(startedAt.Hour, startedAt.Minute, 0);
        var receiptNos = Rows(receiptCsv)
            .Where(r => r.Length >= 3 &&
                        TimeSpan.TryParseExact(r[2], @"hh\:mm", CultureInfo.InvariantCulture, out var t) &&
                        t >= since)
            .Select(r => r[1])
            .ToHashSet(StringComparer.Ordinal);

        var sold = Rows(resultCsv)
            .Where(r => r.Length >= 7 && receiptNos.Contains(r[0]))
            .Select(r => Key(r[2], NormalizeType(r[3]), r[4], r[6]))
            .ToList();

        var accepted = new List<(Baken Baken, int Amount)>();
        foreach (var target in targets)
        {
            var key = Key(RaceLabel(target.Baken.RaceCode), target.Baken.Type.Name,
                IpatVote.Kumiban(target.Baken.Type, target.Baken.Combo),
                target.Amount.ToString(CultureInfo.InvariantCulture));
            // Remove consumes a single match, so two identical targets need two sold lines.
            if (sold.Remove(key))
            {
                accepted.Add(target);
            }
        }

        return accepted;
    }

    public static string RaceLabel(RaceCode raceCode)
    {
        var day = Date8.Parse(raceCode.RaceDate);
        // The place name, the weekday in full-width parentheses and a two-digit race number have
        // to match the race column text of the result CSV.
        return $"{raceCode.Place.ToS()}（{Youbi.Of(day)}）{raceCode.RaceNumber:00}R";
    }

    private static string NormalizeType(string type)
    {
        // Maps both "3連" and the full-width "３連" to "三連" so that types match BetType names.
        return type
            .Replace("3連", "三連", StringComparison.Ordinal)
            .Replace("３連", "三連", StringComparison.Ordinal);
    }

    private static string Key(params string[] parts)
    {
        return string.Join("\t", parts);
    }

    private static IEnumerable<string[]> Rows(string csv)
    {
        // Trimming each line also removes a trailing carriage return, and blank lines are skipped.
        return csv.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l != "")
            .Select(l => l.Split(',').Select(f => f.Trim()).ToArray());
    }
}
