/*
 * Loads RPCI pace thresholds from two CSV files and judges a race's pace from its RPCI value. Load
 * fills one map keyed by place, track type, distance and uchiSoto, and a second map of shinba
 * shifts keyed by type and distance. Find chooses thresholds with fallbacks and shifts them for
 * shinba races, and Judge applies them to a value.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Speed;

public readonly record struct RpciKijun(double VeryHigh, double High, double Median, double Slow, double VerySlow)
{
    /// <summary>
    /// Lower RPCI is faster. The fast cutoffs are checked first, then the slow ones, so with High
    /// 45 and Slow 52 an rpci of 50 is Middle. Median is not used here.
    /// </summary>
    public PaceLevel Judge(double rpci) =>
        rpci <= VeryHigh ? PaceLevel.VeryHigh
        : rpci <= High ? PaceLevel.High
        : rpci >= VerySlow ? PaceLevel.VerySlow
        : rpci >= Slow ? PaceLevel.Slow
        : PaceLevel.Middle;

    /// <summary>
    /// Adds the same shift to every threshold, Median included.
    /// </summary>
    public RpciKijun Shifted(double shift) =>
        new(VeryHigh + shift, High + shift, Median + shift, Slow + shift, VerySlow + shift);
}

public sealed class RpciTable
{
    private readonly Dictionary<string, RpciKijun> _kijun = new();
    private readonly Dictionary<string, double> _shinbaShift = new();

    public static string DefaultDir => Path.Combine(AppContext.BaseDirectory, "tables", "speed");

    /// <summary>
    /// Rows with fewer than ten columns are skipped, and column 4 is never read. A later row with
    /// the same key replaces an earlier one.
    /// </summary>
    public static RpciTable Load(string dir = null)
    {
        dir ??= DefaultDir;
        var table = new RpciTable();

        foreach (var c in ReadCsv(Path.Combine(dir, "rpci.csv")))
            if (c.Length >= 10)
                table._kijun[Key(c[0], c[1], c[2], c[3])]
                    = new RpciKijun(F(c[5]), F(c[6]), F(c[7]), F(c[8]), F(c[9]));

        // The shift key is columns 0 and 1; column 2 is not read.
        foreach (var c in ReadCsv(Path.Combine(dir, "rpci_shinba.csv")))
            if (c.Length >= 4)
                table._shinbaShift[c[0] + "|" + c[1]] = F(c[3]);

        return table;
    }

    private static IEnumerable<string[]> ReadCsv(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("RPCI の基準表が見つかりません: " + path, path);
        // Not an iterator, so the missing-file check runs as soon as Load calls it. It skips the
        // header and empty lines and splits on bare commas with no quote handling.
        return File.ReadLines(path).Skip(1).Where(l => l.Length > 0)
            .Select(l => l.Trim().Split(','));
    }

    /// <summary>
    /// Invariant culture, so decimals must use a dot; a malformed field throws.
    /// </summary>
    private static double F(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string Key(string place, string type, string kyori, string uchiSoto)
        => $"{place}|{type}|{kyori}|{uchiSoto}";

    public RpciKijun? Find(string placeCode, Track track, int kyori, bool isShinba)
    {
        // Only turf or dirt tracks have thresholds.
        if (!track.IsShiba && !track.IsDirt) return null;

        string type = track.TypeCode.ToString(CultureInfo.InvariantCulture);
        string k = kyori.ToString(CultureInfo.InvariantCulture);

        // Tries the place-specific key first, then a generic key with empty place and uchiSoto.
        if (!_kijun.TryGetValue(Key(placeCode, type, k, track.UchiSoto.ToString(CultureInfo.InvariantCulture)), out var kijun)
            && !_kijun.TryGetValue(Key("", type, k, ""), out kijun))
            return null;
        if (!isShinba) return kijun;

        // Falls back to a type-only shift, then to zero.
        if (!_shinbaShift.TryGetValue(type + "|" + k, out double shift)
            && !_shinbaShift.TryGetValue(type + "|", out shift))
            shift = 0;
        return kijun.Shifted(shift);
    }

    public PaceLevel? Judge(string placeCode, Track track, int kyori, bool isShinba, double? rpci)
    {
        // Null when rpci is null or when no thresholds are found.
        if (rpci is not { } r) return null;
        return Find(placeCode, track, kyori, isShinba) is { } kijun ? kijun.Judge(r) : null;
    }
}
