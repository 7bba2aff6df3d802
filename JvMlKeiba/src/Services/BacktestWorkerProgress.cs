/*
 * Builds and reads the progress lines that a backtest worker writes to its output stream: "@@race
 * n" for races done so far, and "@@done n". Both sides use the invariant culture, so the digits
 * written and parsed always agree.
 */
using System.Globalization;

namespace JvMlKeiba.Services;

/// <summary>バックテストのワーカーの進捗行。別プロセスとの行ストリームなので、書く側と読む側で同じ形を保つ。</summary>
public static class BacktestWorkerProgress
{
    private const string RacePrefix = "@@race ";
    private const string DonePrefix = "@@done ";

    /// <summary>渡されたレースのうち <paramref name="count"/> 件目まで済んだ。</summary>
    public static string FormatRace(int count) => FormattableString.Invariant($"{RacePrefix}{count}");

    public static string FormatDone(int count) => FormattableString.Invariant($"{DonePrefix}{count}");

    public static bool TryParseRace(string? line, out int count) => TryParse(line, RacePrefix, out count);

    public static bool TryParseDone(string? line, out int count) => TryParse(line, DonePrefix, out count);

    private static bool TryParse(string? line, string prefix, out int count)
    {
        // count is set first, so a null line returns false with 0.
        count = 0;
        // The prefix match is ordinal and case-sensitive. "@@race 12" gives true and 12; "@@race
        // x" gives false, and int.TryParse leaves count at 0.
        return line != null && line.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(line[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
    }
}
