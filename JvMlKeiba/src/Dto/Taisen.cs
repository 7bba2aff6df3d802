/*
 * Builds a head-to-head table from the entries' past runs. Of groups every past run by race code
 * and keeps only races shared by at least two entries, ordered by descending race code. RecordOf
 * then counts wins, losses and draws between two entry indexes over whatever subset of those races
 * it is given.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>
/// 出走する各馬の過去走から組んだ直接対戦の対戦表。
///
/// <para>
/// 同じレースを走った馬どうしだけを比べる。対戦が組まれていない組は判断しない。
/// </para>
/// </summary>
public sealed class Taisen
{
    public List<RaceUma> Entries = [];
    public List<TaisenRace> Races = [];

    /// <summary>
    /// <paramref name="a"/> 対 <paramref name="b"/> の直接対戦を、渡されたレースだけから数える。
    /// </summary>
    public static TaisenRecord RecordOf(int a, int b, IEnumerable<TaisenRace> races)
    {
        var win = 0;
        var lose = 0;
        var draw = 0;
        foreach (var r in races)
        {
            if (!r.Runs.TryGetValue(a, out var ha) || !r.Runs.TryGetValue(b, out var hb))
                continue;
            var ca = ha.Chakujun.ToI;
            var cb = hb.Chakujun.ToI;
            // Positions of zero or below are skipped. Otherwise the smaller position wins, so 2
            // against 5 counts as a win for a.
            if (ca <= 0 || cb <= 0) continue;
            if (ca < cb) win++;
            else if (ca > cb) lose++;
            else draw++;
        }
        return new TaisenRecord(win, lose, draw);
    }

    public static Taisen Of(IReadOnlyList<RaceUma> entries)
    {
        var races = new Dictionary<string, TaisenRace>(StringComparer.Ordinal);
        for (var n = 0; n < entries.Count; n++)
        {
            foreach (var h in entries[n].PastRaces ?? [])
            {
                if (!races.TryGetValue(h.RaceCode.Value, out var r))
                    races[h.RaceCode.Value] = r = new TaisenRace {RaceCode = h.RaceCode, Race = h.Race};
                if (r.Race is null) r.Race = h.Race;
                // Runs is keyed by the entry's index, matching Entries. A race code repeated in
                // one horse's past runs overwrites that horse's earlier run.
                r.Runs[n] = h;
            }
        }
        return new Taisen
        {
            Entries = [.. entries],
            Races = [.. races.Values
                .Where(r => r.Runs.Count >= 2)
                .OrderByDescending(r => r.RaceCode.Value, StringComparer.Ordinal)],
        };
    }
}
