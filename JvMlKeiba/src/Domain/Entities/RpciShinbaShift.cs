/*
 * One row of rpci_shinba.csv: the RPCI baseline shift for debut races, per track and distance.
 * Parse reads the split columns in Header order and ToCsvLine writes them back in that order, with
 * an empty distance field for a whole-track row. Sorted orders rows by track, puts the whole-track
 * row first, then sorts by rising distance.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Entities;

/// <summary>新馬戦の RPCI 基準のずれ（rpci_shinba.csv の行）。距離が null の行は芝・ダートごとの全体。</summary>
public sealed class RpciShinbaShift
{
    public const string Header = "type,kyori,races,shift";

    /// <summary>トラック（0 = 芝, 1 = ダート）。</summary>
    public int TrackType;

    /// <summary>距離（m）。null は芝ダ全体。</summary>
    public int? Kyori;

    public int Races;

    /// <summary>基準に足すずれ。</summary>
    public double Shift;

    /// <summary>
    /// Identifies a row by track and distance, e.g. "0|1600", or "1|" for the whole dirt track.
    /// </summary>
    public string Key => $"{TrackType}|{Kyori}";

    public string ToCsvLine()
        => string.Join(",", TrackType.ToString(CultureInfo.InvariantCulture), Kyori?.ToString(CultureInfo.InvariantCulture) ?? "",
            Races.ToString(CultureInfo.InvariantCulture), RpciKijunRow.N(Shift));

    /// <summary>CSV の 1 行。型・距離・ずれが読めなければ null。</summary>
    public static RpciShinbaShift? Parse(string[] c)
    {
        var ci = CultureInfo.InvariantCulture;
        if (c.Length < 4 || !int.TryParse(c[0], NumberStyles.Integer, ci, out var type)
            || !double.TryParse(c[3], NumberStyles.Float, ci, out var shift))
            return null;
        int? kyori = null;
        // An empty distance column marks a whole-track row. Any other text that does not parse
        // rejects the whole row.
        if (c[1] != "")
        {
            if (!int.TryParse(c[1], NumberStyles.Integer, ci, out var k)) return null;
            kyori = k;
        }
        // The race count is read leniently: unreadable text leaves it at 0 and still keeps the
        // row.
        int.TryParse(c[2], NumberStyles.Integer, ci, out var races);
        return new RpciShinbaShift { TrackType = type, Kyori = kyori, Races = races, Shift = shift };
    }

    /// <summary>トラック・距離の順（全体の行はトラックごとの先頭）。</summary>
    public static List<RpciShinbaShift> Sorted(IEnumerable<RpciShinbaShift> rows)
        => rows.OrderBy(r => r.TrackType).ThenBy(r => r.Kyori.HasValue ? 1 : 0).ThenBy(r => r.Kyori ?? 0).ToList();
}
