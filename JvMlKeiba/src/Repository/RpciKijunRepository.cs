/*
 * Manages the two RPCI CSV files in the master folder under dataRoot. EnsureFiles copies bundled
 * files from the seed directory only where a master file is absent. ResetToSeed overwrites both,
 * and SaveAll rewrites both through a temporary file. Reads call EnsureFiles first, skip the
 * header and keep the first row for each key.
 */
using System.IO;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Repository;

/// <summary>
/// RPCI 基準値の素材 {dataRoot}\master\rpci.csv・rpci_shinba.csv の I/O。
/// 起動時に master 直下へ配置する（存在時は上書きしない）。
/// </summary>
public sealed class RpciKijunRepository {
    private const string KijunFile = "rpci.csv";
    private const string ShinbaFile = "rpci_shinba.csv";
    private readonly string _dir;
    private readonly string _seedDir;

    public RpciKijunRepository(string dataRoot, string? seedDir = null) {
        _dir = Path.Combine(dataRoot, "master");
        _seedDir = seedDir ?? Path.Combine(AppContext.BaseDirectory, "tables", "speed");
    }

    /// <summary>master 直下に無いファイルだけ同梱版をコピーし、master のパスを返す（存在時は上書きしない）。</summary>
    public string EnsureFiles() {
        foreach (var name in new[] { KijunFile, ShinbaFile }) {
            var dst = Path.Combine(_dir, name);
            var src = Path.Combine(_seedDir, name);
            // An existing master file is never overwritten here, so files written by SaveAll stay
            // in place across starts.
            if (!File.Exists(dst) && File.Exists(src)) {
                Directory.CreateDirectory(_dir);
                File.Copy(src, dst);
            }
        }
        return _dir;
    }

    /// <summary>master の rpci.csv・rpci_shinba.csv を同梱版で上書きする。</summary>
    public void ResetToSeed() {
        // Unlike EnsureFiles, this copy throws if a bundled file is absent from the seed
        // directory.
        Directory.CreateDirectory(_dir);
        foreach (var name in new[] { KijunFile, ShinbaFile })
            File.Copy(Path.Combine(_seedDir, name), Path.Combine(_dir, name), true);
    }

    public List<RpciKijunRow> FindKijun() =>
        RpciKijunRow.Sorted(Read(KijunFile, RpciKijunRow.Parse, r => r.Key));

    public List<RpciShinbaShift> FindShinbaShift() =>
        RpciShinbaShift.Sorted(Read(ShinbaFile, RpciShinbaShift.Parse, r => r.Key));

    private List<T> Read<T>(string name, Func<string[], T?> parse, Func<T, string> key) where T : class {
        var path = Path.Combine(EnsureFiles(), name);
        var list = new List<T>();
        if (!File.Exists(path)) return list;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Skip(1) drops the header row that SaveAll writes first.
        foreach (var line in File.ReadLines(path).Skip(1)) {
            // Only empty lines are skipped; a whitespace-only line is trimmed and handed to parse
            // as a single empty field.
            if (line.Length == 0) continue;
            var csv = parse(line.Trim().Split(','));
            // Rows that parse returns as null are dropped, and for a repeated key the first line
            // in the file wins. For example, two lines with the same key keep only the upper one.
            if (csv != null && seen.Add(key(csv))) list.Add(csv);
        }
        return list;
    }

    public void SaveAll(IEnumerable<RpciKijunRow> kijun, IEnumerable<RpciShinbaShift> shinbaShift) {
        Directory.CreateDirectory(_dir);
        // Each file gets its header first and then rows in sorted order, which is the layout Read
        // expects.
        Write(KijunFile,
            new[] { "place,type,kyori,uchisoto,races,very_high,high,median,slow,very_slow" }
                .Concat(RpciKijunRow.Sorted(kijun).Select(r => r.ToCsvLine())));
        Write(ShinbaFile,
            new[] { "type,kyori,races,shift" }
                .Concat(RpciShinbaShift.Sorted(shinbaShift).Select(r => r.ToCsvLine())));
    }

    private void Write(string name, IEnumerable<string> lines) {
        var path = Path.Combine(_dir, name);
        // Writing to a .tmp file and then moving it over the target replaces the CSV in one step,
        // so a failed write leaves the previous file in place.
        var tmp = path + ".tmp";
        File.WriteAllLines(tmp, lines);
        File.Move(tmp, path, overwrite: true);
    }
}
