/*
 * Loads per-course rating percentiles from rating.csv into a dictionary keyed by four text fields.
 * Find builds the same four-part key from a race's place, track, condition code and grade, and
 * returns the matching row. A table only holds what Load put in, so a table created with new stays
 * empty.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Rating;

/// <summary>コースごとの基準RA表</summary>
public sealed class RatingTable
{
    /// <summary>本番データの既定の場所（実行ファイルの下の <c>tables/rating/</c>）</summary>
    public static string DefaultDir => Path.Combine(AppContext.BaseDirectory, "tables", "rating");

    /// <summary>
    /// Keys are compared as exact trimmed strings, so CSV columns must match the text Find builds:
    /// "0" or "1" for place and track, and an empty grade outside condition 999.
    /// </summary>
    private readonly Dictionary<(string Omote, string Track, string Jyoken, string Grade), RatingPercentiles> _rows = new();

    /// <summary>読み込む。ファイルが無ければ空</summary>
    public static RatingTable Load(string? dir = null)
    {
        var t = new RatingTable();
        var path = Path.Combine(dir ?? DefaultDir, "rating.csv");
        // A missing file is not an error; the empty table makes every Find return null.
        if (!File.Exists(path)) return t;
        foreach (var line in File.ReadLines(path))
        {
            // This is a plain comma split with no quoting. Lines with fewer than seven columns or
            // a non-numeric percentile, such as a header row, are skipped. A later line with the
            // same key overwrites the earlier one.
            var c = line.Split(',');
            if (c.Length >= 7 && TryParse(c[4], out var p80) && TryParse(c[5], out var p50) && TryParse(c[6], out var p20))
                t._rows[(c[0].Trim(), c[1].Trim(), c[2].Trim(), c[3].Trim())] = new RatingPercentiles(p80, p50, p20);
        }
        return t;
    }

    /// <summary>空じゃない数字だけを受け取る</summary>
    private static bool TryParse(string s, out double v)
        => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>レースから基準RAを引く。条件外 / 表に無ければ null</summary>
    public RatingPercentiles? Find(Entities.Race? race)
    {
        if (race is null || race.Joken.JokenCode.Length == 0) return null;
        // Only turf maps to "0" and dirt to "1"; any other track builds no key and returns null.
        var track = race.Track.IsShiba ? "0" : race.Track.IsDirt ? "1" : null;
        if (track is null) return null;
        var jyoken = race.Joken.JokenCode;          // 002/005/010/016/999
        var grade  = race.Joken.GradeCode;          // A..E
        var omote  = race.RaceCode.Place.IsOmote ? "0" : "1";
        // 条件 999 でグレードが A/B/C のときだけグレードで分ける
        string grade7;
        // Example: condition 999 with grade B looks up grade "B", while condition 010 with grade B
        // looks up "" because grade is ignored there.
        if (jyoken == "999" && grade == "A") grade7 = "A";
        else if (jyoken == "999" && grade == "B") grade7 = "B";
        else if (jyoken == "999" && grade == "C") grade7 = "C";
        else grade7 = "";

        return _rows.TryGetValue((omote, track, jyoken, grade7), out var s) ? s : null;
    }
}
