/*
 * Writes and reads a binary file of rating states for race days. Write groups rows by day and by
 * race and writes a header with placeholder offsets. It then writes one block per day and a final
 * block of each horse's last state, and seeks back to fill in the offsets. It writes to a
 * temporary file and renames it over the target. Open reads only the header and the day directory
 * into _offsets. ReadDay seeks straight to one day's block, and FindLast loads the final block on
 * its first call and caches it.
 */
using System.Globalization;
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.Store;

/// <summary>種レイティングファイル(JVRS*種別*.RA v2)の読み口</summary>
public sealed class RiSeedFile
{
    /// <summary>
    /// Open returns null unless both the 4 ASCII magic bytes and this version number match what
    /// Write emits.
    /// </summary>
    private const string Magic = "JVRS";
    private const int Version = 2;

    /// <summary>日付(YYYYMMDD) → その日のデータの開始位置</summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.Ordinal);
    private readonly string _path;
    /// <summary>
    /// Stream position of the final-state block, read from the header and used by FindLast.
    /// </summary>
    private long _lastAt;
    /// <summary>
    /// Null until the first FindLast call loads the whole final-state block; every later call reads
    /// from this map.
    /// </summary>
    private Dictionary<string, (RiState State, string Date)>? _last;

    private RiSeedFile(string path) { _path = path; }

    public RiKind Kind { get; private set; }
    public string TableCreatedAt { get; private set; } = "";
    public string EndDate { get; private set; } = "";
    public int DayCount => _offsets.Count;

    /// <summary>ファイルを開く。存在しないファイルならnull</summary>
    public static RiSeedFile? Open(string path)
    {
        // A missing file gives null, and so do a wrong magic, a wrong version or a kind name that
        // RiKind does not define.
        if (!File.Exists(path)) return null;
        var rs = new RiSeedFile(path);
        using var r = new BinaryReader(File.OpenRead(path), System.Text.Encoding.UTF8);
        if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic || r.ReadInt32() != Version) return null;
        if (!Enum.TryParse<RiKind>(r.ReadString(), out var kind)) return null;
        rs.Kind = kind;
        rs.TableCreatedAt = r.ReadString();
        rs.EndDate = r.ReadString();
        // Fields must be read in exactly the order Write emits them: magic, version, kind, table
        // creation, end date, final-block offset, day count, then the directory entries.
        rs._lastAt = r.ReadInt64();
        {
            var days = r.ReadInt32();
            for (var i = 0; i < days; i++)
            {
                // Dates are stored as int, so formatting to 8 digits restores the string key, e.g.
                // 20240105 becomes "20240105".
                var date = r.ReadInt32().ToString("00000000", CultureInfo.InvariantCulture);
                rs._offsets[date] = r.ReadInt64();
            }
        }
        return rs;
    }

    /// <summary>その日の全レース状態</summary>
    public Dictionary<string, RiState> ReadDay(string date)
    {
        var result = new Dictionary<string, RiState>(StringComparer.Ordinal);
        // An unknown date gives an empty dictionary rather than an error.
        if (!_offsets.TryGetValue(date, out var at)) return result;
        using var r = new BinaryReader(File.OpenRead(_path), System.Text.Encoding.UTF8);
        r.BaseStream.Position = at;
        var races = r.ReadInt32();
        for (var i = 0; i < races; i++)
        {
            // The race key was written with long.Parse, so padding to 16 digits restores any
            // leading zeros the number dropped.
            var race = r.ReadInt64().ToString("0000000000000000", CultureInfo.InvariantCulture);
            var n = r.ReadUInt16();
            for (var u = 0; u < n; u++)
            {
                var umaban = r.ReadInt64().ToString("0000000000", CultureInfo.InvariantCulture);
                // Each result key is the 16-char race key plus the 10-char number, 26 chars in
                // all. The two doubles and the int follow Write's order: Ability, Sd, Runs.
                result[race + umaban] = new RiState(r.ReadDouble(), r.ReadDouble(), r.ReadInt32());
            }
        }
        return result;
    }

    /// <summary>馬(10桁)の最終状態 (状態, 日付YYYYMMDD)</summary>
    public (RiState State, string Date)? FindLast(string umaCode)
    {
        if (_last == null)
        {
            var map = new Dictionary<string, (RiState, string)>(StringComparer.Ordinal);
            using var r = new BinaryReader(File.OpenRead(_path), System.Text.Encoding.UTF8);
            r.BaseStream.Position = _lastAt;
            var n = r.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var uma = r.ReadInt64().ToString("0000000000", CultureInfo.InvariantCulture);
                var st = new RiState(r.ReadDouble(), r.ReadDouble(), r.ReadInt32());
                var date = r.ReadInt32().ToString("00000000", CultureInfo.InvariantCulture);
                map[uma] = (st, date);
            }
            _last = map;
        }
        // Gives null when the code is not in the final-state block.
        return _last.TryGetValue(umaCode, out var v) ? v : null;
    }

    /// <summary>
    /// RiReader の出力をファイルに書く。rows は (RaceDate YYYYMMDD + RaceCode,
    /// Umaban, 走前, 結果)
    /// </summary>
    public static int Write(
        string path, RiKind kind, string tableCreatedAt,
        IReadOnlyList<(string DateKey, string Umaban, RiState Before, RiState After)> rows)
    {
        // For each Umaban this keeps the row with the greatest DateKey by ordinal order, which is
        // its latest race for same-length digit keys. The result is sorted by Umaban.
        var last = rows
            .GroupBy(x => x.Umaban)
            .Select(g => g.MaxBy(x => x.DateKey, StringComparer.Ordinal))
            .OrderBy(x => x.Umaban, StringComparer.Ordinal)
            .ToList();
        // Only rows with Before.Runs > 0 go into the day blocks. These are grouped by the first 8
        // chars of DateKey (the day), with days ascending, and then by the full DateKey (the
        // race). Runners with zero prior runs appear only in the final-state block.
        var all = rows
            .Where(x => x.Before.Runs > 0)
            .GroupBy(x => x.DateKey.Substring(0, 8))
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (
                Date: g.Key,
                Races: g.GroupBy(x => x.DateKey)
                    .OrderBy(r => r.Key, StringComparer.Ordinal)
                    .ToList()))
            .ToList();
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        // Writing to path + ".tmp" and moving it at the end means an existing file is replaced
        // only after the new one is complete.
        var tmp = path + ".tmp";
        // Counts runner records written into the day blocks, not races; this count is the return
        // value.
        var races = 0;
        {
            // These using declarations end at the enclosing brace, so the temporary file is
            // flushed and closed before File.Move runs.
            using var file = File.Create(tmp);
            using var w = new BinaryWriter(file, System.Text.Encoding.UTF8);
            w.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
            w.Write(Version);
            w.Write(kind.ToString());
            w.Write(tableCreatedAt ?? "");
            // Days are sorted ascending, so the last one is the end date; it is empty when no row
            // had prior runs.
            w.Write(all.Count > 0 ? all[^1].Date : "");
            var lastAtPos = w.BaseStream.Position;
            // This is a fixed 8-byte placeholder, overwritten at the seek-back below.
            w.Write(0L);           // 最終状態山の開始位置
            w.Write(all.Count);    // 日数
            var dirPos = w.BaseStream.Position;
            // Reserves 12 bytes per day (an int date and a long offset), filled in once the real
            // offsets are known.
            foreach (var d in all) { w.Write(0); w.Write(0L); }

            var offsets = new List<long>();
            foreach (var d in all)
            {
                offsets.Add(w.BaseStream.Position);
                w.Write(d.Races.Count);
                foreach (var race in d.Races)
                {
                    var us = race.OrderBy(x => x.Umaban, StringComparer.Ordinal).ToList();
                    // DateKey and Umaban must be all digits, or long.Parse throws FormatException.
                    w.Write(long.Parse(race.Key, CultureInfo.InvariantCulture));
                    // checked makes more than 65535 runners in one race throw OverflowException
                    // instead of wrapping.
                    w.Write(checked((ushort)us.Count));
                    foreach (var x in us)
                    {
                        w.Write(long.Parse(x.Umaban, CultureInfo.InvariantCulture));
                        w.Write(x.Before.Ability);
                        w.Write(x.Before.Sd);
                        w.Write(x.Before.Runs);
                        races++;
                    }
                }
            }

            var lastAt = w.BaseStream.Position;
            w.Write(last.Count);
            foreach (var x in last)
            {
                w.Write(long.Parse(x.Umaban, CultureInfo.InvariantCulture));
                w.Write(x.After.Ability);
                w.Write(x.After.Sd);
                w.Write(x.After.Runs);
                w.Write(int.Parse(x.DateKey[..8], CultureInfo.InvariantCulture));
            }

            // The placeholders have the same sizes as the real values, so overwriting them in
            // place shifts nothing after them.
            w.BaseStream.Position = lastAtPos;
            w.Write(lastAt);
            w.BaseStream.Position = dirPos;
            for (var i = 0; i < all.Count; i++)
            {
                w.Write(int.Parse(all[i].Date, CultureInfo.InvariantCulture));
                w.Write(offsets[i]);
            }
        }
        // overwrite: true replaces any existing file at path.
        File.Move(tmp, path, overwrite: true);
        return races;
    }
}
