/*
 * Formats and parses the two progress lines exchanged with the export child process: a per-day
 * line with date, race count and row count, and a final done line with totals, both
 * space-separated after a fixed prefix and written in invariant culture.
 */
using System.Globalization;

namespace JvMlKeiba.Services;

/// <summary>学習用データ書き出しの進捗行プロトコル。別プロセスとの行ストリームなので、書く側と読む側で同じ形を保つ。</summary>
public static class TrainingDataExportProgress
{
    private const string DayPrefix = "@@day ";
    private const string DonePrefix = "@@done ";

    public static string FormatDay(string date, int races, int rows) => string.Create(CultureInfo.InvariantCulture, $"{DayPrefix}{date} {races} {rows}");

    public static string FormatDone(long races, long rows) => string.Create(CultureInfo.InvariantCulture, $"{DonePrefix}{races} {rows}");

    public static bool TryParseDay(string line, out string? date, out int races, out int rows)
    {
        date = null;
        races = rows = 0;
        if (line == null || !line.StartsWith(DayPrefix, StringComparison.Ordinal)) return false;
        // Exactly three space-separated fields are accepted, so the date text may not contain a
        // space; e.g. "@@day D 12 180" gives races 12, rows 180.
        var parts = line[DayPrefix.Length..].Split(' ');
        if (parts.Length != 3) return false;
        date = parts[0];
        return int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out races)
            && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out rows);
    }

    public static bool TryParseDone(string line, out int races, out int rows)
    {
        races = rows = 0;
        if (line == null || !line.StartsWith(DonePrefix, StringComparison.Ordinal)) return false;
        var parts = line[DonePrefix.Length..].Split(' ');
        // Extra or missing fields or non-integer counts return false.
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out races)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out rows);
    }
}
