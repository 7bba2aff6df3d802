/*
 * Represents one row of an RPCI reference table, with five thresholds running from very high to
 * very slow. It reads and writes the row as comma-separated text in Header column order, using the
 * invariant culture. An empty PlaceCode marks a pooled row that is not tied to one place.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>RPCI 基準表の行。</summary>
public sealed class RpciKijunRow
{
    public const string Header = "place,type,kyori,uchisoto,races,very_high,high,median,slow,very_slow";

    public string PlaceCode = "";

    public int TrackType;

    public int Kyori;
    public int? UchiSoto;
    public int Races;

    public double VeryHigh;
    public double High;
    public double Median;
    public double Slow;
    public double VerySlow;

    public bool IsPooled => PlaceCode == "";

    /// <summary>
    /// Joins place, track type, distance and UchiSoto with '|'. A null UchiSoto leaves the last
    /// part empty.
    /// </summary>
    public string Key => $"{PlaceCode}|{TrackType}|{Kyori}|{UchiSoto}";

    public string ToCsvLine()
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        return string.Join(",", PlaceCode, TrackType.ToString(ci), Kyori.ToString(ci), UchiSoto?.ToString(ci) ?? "",
            Races.ToString(ci),  N(VeryHigh), N(High), N(Median), N(Slow), N(VerySlow));
    }

    /// <summary>
    /// Returns null when there are fewer than ten columns, or when the type, the distance, a
    /// non-empty UchiSoto or any threshold fails to parse. An unparsable race count becomes 0
    /// instead of failing.
    /// </summary>
    public static RpciKijunRow? Parse(string[] c)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        if (c.Length < 10 || !int.TryParse(c[1], System.Globalization.NumberStyles.Integer, ci, out var type)
            || !int.TryParse(c[2], System.Globalization.NumberStyles.Integer, ci, out var kyori))
            return null;
        int? uo = null;
        if (c[3] != "")
        {
            if (!int.TryParse(c[3], System.Globalization.NumberStyles.Integer, ci, out var u)) return null;
            uo = u;
        }
        int.TryParse(c[4], System.Globalization.NumberStyles.Integer, ci, out var races);
        var v = new double[5];
        for (var i = 0; i < 5; i++)
        {
            if (!double.TryParse(c[5 + i], System.Globalization.NumberStyles.Float, ci, out v[i])) return null;
        }
        return new RpciKijunRow
        {
            PlaceCode = c[0], TrackType = type, Kyori = kyori, UchiSoto = uo, Races = races,
            VeryHigh = v[0], High = v[1], Median = v[2], Slow = v[3], VerySlow = v[4],
        };
    }

    /// <summary>
    /// Pooled rows go last. Place codes sort ordinally, and a null UchiSoto sorts as 0.
    /// </summary>
    public static List<RpciKijunRow> Sorted(IEnumerable<RpciKijunRow> rows)
        => rows.OrderBy(r => r.IsPooled ? 1 : 0).ThenBy(r => r.PlaceCode, StringComparer.Ordinal)
            .ThenBy(r => r.TrackType).ThenBy(r => r.Kyori).ThenBy(r => r.UchiSoto ?? 0).ToList();

    internal static string N(double v)
        => NumberText.Setting(v);
}
