/*
 * Copies the bundled RiTable files, the pace table and race_level_table.json from the table
 * directory into a computed directory when they are missing there or older. Age is judged by
 * comparing the CreatedAt string in each JSON file. A Kind's seed file is opened only when its
 * TableCreatedAt equals the loaded table's CreatedAt.
 */
using System.IO;
using System.Text.Json;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// 指数テーブルと種ファイルの管理。
/// 同梱テーブル（Kind 別テーブル・ペース表・レースレベル表）を computed 直下へ配置し、
/// 種ファイル（{Key}_seed.bin）はテーブルの CreatedAt と照合して開く。
/// </summary>
public sealed class RiSeedRepository {
    private readonly string _tableDir;
    private readonly string _seedDir;

    /// <summary>tableDir/seedDir 省略時はアプリ配置先の既定フォルダ。</summary>
    public RiSeedRepository(string? tableDir = null, string? seedDir = null) {
        _tableDir = tableDir ?? DefaultTableDir;
        _seedDir = seedDir ?? DefaultSeedDir;
    }

    public static string DefaultTableDir => Path.Combine(AppContext.BaseDirectory, "tables", "ri");
    public static string DefaultSeedDir => Path.Combine(AppContext.BaseDirectory, "seeds", "ri");
    /// <summary>ペース表のファイル名。</summary>
    public const string PaceTableFile = "pace_table.json";

    /// <summary>種ファイル名（{Key}_seed.bin）。</summary>
    public static string SeedFile(RiKind kind) => RiKinds.Key(kind) + "_seed.bin";

    /// <summary>kind に対応する種を開く。種が無い・Kind が違う・TableCreatedAt が表の CreatedAt と一致しない場合は null。table が null でも null。</summary>
    public RiSeedFile? FindSeed(RiKind kind, RiTable? table) {
        if (table == null) return null;
        var seed = RiSeedFile.Open(Path.Combine(_seedDir, SeedFile(kind)));
        return seed != null && seed.Kind == kind && seed.TableCreatedAt == table.CreatedAt ? seed : null;
    }

    /// <summary>
    /// 同梱テーブルを computed 直下へ配置する（Kind 別テーブル・ペース表・レースレベル表）。
    /// computed に無いか、同梱側の CreatedAt が序数比較で新しい場合にコピーし、
    /// 差し替えたファイル名を返す。同一なら再コピーしない。
    /// </summary>
    public List<string> EnsureTables(string computedDir) {
        var replaced = new List<string>();
        foreach (var file in RiKinds.All.Select(RiKinds.TableFile).Append(PaceTableFile).Append("race_level_table.json")) {
            var dst = Path.Combine(computedDir, file);
            var src = Path.Combine(_tableDir, file);
            // The comparison is ordinal on the raw strings, so both files must write CreatedAt in
            // the same fixed-width format. A destination whose stamp reads "" is replaced by any
            // source with a stamp. A source whose stamp reads "" never replaces an existing file.
            if (File.Exists(src) && (!File.Exists(dst) || string.CompareOrdinal(CreatedAt(src), CreatedAt(dst)) > 0)) {
                // The directory is created only when a copy is due, so nothing is created when
                // every file is current.
                Directory.CreateDirectory(computedDir);
                File.Copy(src, dst, true);
                replaced.Add(file);
            }
        }
        return replaced;
    }

    /// <summary>
    /// Returns "" for a missing property, a null value, an unreadable file or invalid JSON, so that
    /// file sorts below any non-empty stamp.
    /// </summary>
    private static string CreatedAt(string path) {
        try {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("CreatedAt", out var e) ? e.GetString() ?? "" : "";
        } catch (Exception ex) when (ex is IOException or JsonException) {
            return "";
        }
    }
}
