/*
 * Validates a backup zip, extracts its data folders and settings file into a pending folder under
 * the data root, and applies them on a later call. Inspect only reads the archive. Prepare
 * extracts through Extract and writes a ready marker last. ApplyPending acts only when that marker
 * exists: it moves current folders into a before_restore_ folder named from the marker's
 * timestamp, moves the restored folders into place, then merges settings. Targets and FolderOf
 * pick the entries for every path, so inspection, extraction and size totals agree.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JvMlKeiba.Services;

/// <summary>バックアップ zip を読み、復元の予約までを担う。</summary>
public static class BackupRestore
{
    /// <summary>
    /// Holds an extracted backup between Prepare and ApplyPending; without the ready marker its
    /// contents count as an unfinished extraction.
    /// </summary>
    private const string PendingFolder = "restore_pending";
    private const string ReadyFile = "ready";
    private const string DataPrefix = "data/";
    private const string SettingsFile = "JvMlKeiba.json";

    /// <summary>zip の内容を調べる。壊れていれば InvalidDataException。</summary>
    public static BackupInfo Inspect(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var readmeEntry = zip.GetEntry("README.txt");
        // Only entries accepted by Targets count, so a zip with README.txt but no recognized data
        // files or settings file is rejected.
        var files = Targets(zip).ToList();
        if (readmeEntry == null || files.Count == 0)
            throw new InvalidDataException("Jv ML Keiba のバックアップではありません");

        var settings = zip.GetEntry(SettingsFile);
        // Settings are parsed here, so malformed JSON fails inspection rather than the later
        // apply.
        if (settings != null) CheckSettings(settings);

        string readme;
        using (var reader = new StreamReader(readmeEntry.Open(), Encoding.UTF8))
            readme = reader.ReadToEnd();

        // Folder names are deduplicated case-insensitively and ordered by their position in
        // BackupService.Folders, not by their order in the zip.
        var folders = files.Select(FolderOf).Where(f => f != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => IndexOfFolder(f!)).ToList();

        return new BackupInfo(
            ReadmeValue(readme, "作成日時"),
            ReadmeValue(readme, "バージョン"),
            folders!,
            settings != null,
            files.Sum(e => e.Length));
    }

    /// <summary>
    /// zip を予約フォルダへ展開する。進捗は report(見出し、完了 MB、全体 MB)、
    /// 中止はキャンセル済みの呼び出しまで待ち、false を返す。例外はそのまま出す。
    /// </summary>
    public static bool Prepare(string zipPath, string dataRoot,
        Action<string, int, int> report, Func<bool> cancelled)
    {
        var pending = Path.Combine(dataRoot, PendingFolder);
        // Leftovers from an earlier run are removed first; DeleteDirectory ignores failures, so
        // stale files may remain.
        DeleteDirectory(pending);
        var done = false;
        try
        {
            done = Extract(zipPath, pending, report, cancelled);
            // The marker is written only after every file is out, and its timestamp later names
            // the before_restore_ folder.
            if (done)
                File.WriteAllText(Path.Combine(pending, ReadyFile),
                    DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture));
        }
        finally
        {
            // Cancellation or any exception leaves done false, so partial output is removed while
            // the exception still propagates.
            if (!done) DeleteDirectory(pending);
        }
        return done;
    }

    private static bool Extract(string zipPath, string pending, Action<string, int, int> report, Func<bool> cancelled)
    {
        // The trailing separator keeps the prefix check below from accepting a sibling such as
        // restore_pending2 that merely starts with the same text.
        var root = Path.GetFullPath(pending) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        var files = Targets(zip).ToList();
        var total = ToMb(files.Sum(e => e.Length));
        long written = 0;
        var buffer = new byte[1 << 20];
        foreach (var entry in files)
        {
            if (cancelled()) return false;
            report("展開しています… " + entry.FullName, ToMb(written), total);

            var target = Path.GetFullPath(Path.Combine(root,
                entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // After resolving, an entry whose path leaves the pending folder, for example through
            // .. segments, stops extraction with an error.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("zip の中の名前が正しくありません: " + entry.FullName);

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var input = entry.Open())
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var n = 0;
                long sinceReport = 0;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, n);
                    written += n;
                    sinceReport += n;
                    // Cancellation and progress are checked after each 16 MB (1 << 24) of one
                    // entry, read in 1 MB chunks; the counter restarts for each entry.
                    if (sinceReport >= 1 << 24)
                    {
                        sinceReport = 0;
                        if (cancelled()) return false;
                        report("展開しています… " + entry.FullName, ToMb(written), total);
                    }
                }
            }
            File.SetLastWriteTime(target, entry.LastWriteTime.LocalDateTime);
        }
        return true;
    }

    /// <summary>予約された復元を適用する。再起動直後に 1 回だけ呼ぶ。報告する予約はない。</summary>
    public static RestoreOutcome? ApplyPending(string dataRoot, string settingsPath)
    {
        var pending = Path.Combine(dataRoot, PendingFolder);
        if (!Directory.Exists(pending)) return null;

        var ready = Path.Combine(pending, ReadyFile);
        // A pending folder without the marker comes from an interrupted Prepare, so it is
        // discarded.
        if (!File.Exists(ready)) { DeleteDirectory(pending); return null; }

        var before = Path.Combine(dataRoot, "before_restore_" + File.ReadAllText(ready).Trim());
        try
        {
            Directory.CreateDirectory(before);
            var data = Path.Combine(pending, "data");
            foreach (var folder in BackupService.Folders)
            {
                var source = Path.Combine(data, folder);
                if (!Directory.Exists(source)) continue; // 無い種類は触らない
                var live = Path.Combine(dataRoot, folder);
                // The live folder must be moved aside first because Directory.Move fails when the
                // destination exists; the old copy stays under before.
                if (Directory.Exists(live)) Directory.Move(live, Path.Combine(before, folder));
                Directory.Move(source, live);
            }

            var settings = Path.Combine(pending, SettingsFile);
            if (File.Exists(settings)) ApplySettings(settings, settingsPath, before);

            // Pending is removed only on success; on a caught error the outcome carries the
            // message together with before, where originals already moved now sit.
            Directory.Delete(pending, true);
            return new RestoreOutcome(before, null);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new RestoreOutcome(before, ex.Message);
        }
    }

    private static void ApplySettings(string restored, string settingsPath, string before)
    {
        var settings = JsonNode.Parse(File.ReadAllText(restored, Encoding.UTF8))?.AsObject()
            ?? throw new JsonException("設定を読み込めません");

        // The current DataRoot replaces the backup's value; without a current settings file it
        // becomes an empty string.
        var dataRoot = "";
        if (File.Exists(settingsPath))
        {
            // The current settings file is copied into before, next to the moved folders.
            File.Copy(settingsPath, Path.Combine(before, Path.GetFileName(settingsPath)), true);
            dataRoot = JsonNode.Parse(File.ReadAllText(settingsPath, Encoding.UTF8))?["DataRoot"]?.GetValue<string>() ?? "";
        }
        settings["DataRoot"] = dataRoot;
        File.WriteAllText(settingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        File.Delete(restored);
    }

    /// <summary>
    /// Directory entries are skipped; only the settings file at the zip root and files inside a
    /// recognized data/&lt;folder&gt;/ pass.
    /// </summary>
    private static IEnumerable<ZipArchiveEntry> Targets(ZipArchive zip)
        => zip.Entries.Where(e => !e.FullName.EndsWith('/')
            && (e.FullName == SettingsFile || FolderOf(e) != null));

    private static string? FolderOf(ZipArchiveEntry entry)
    {
        var name = entry.FullName;
        if (!name.StartsWith(DataPrefix, StringComparison.Ordinal)) return null;
        // For data/Foo/a.bin the slash found is the one after Foo, so folder is Foo; data/a.bin
        // has no second slash and yields null.
        var slash = name.IndexOf('/', DataPrefix.Length);
        if (slash < 0) return null;
        var folder = name[DataPrefix.Length..slash];
        return IndexOfFolder(folder) >= 0 ? folder : null;
    }

    /// <summary>
    /// Gives the case-insensitive position in BackupService.Folders, or -1, and serves as both
    /// filter and sort key.
    /// </summary>
    private static int IndexOfFolder(string folder)
        => BackupService.Folders.Select((f, i) =>
            string.Equals(f, folder, StringComparison.OrdinalIgnoreCase) ? i : -1).FirstOrDefault(i => i >= 0, -1);

    private static void CheckSettings(ZipArchiveEntry settings)
    {
        try
        {
            using var reader = new StreamReader(settings.Open(), Encoding.UTF8);
            // JSON that parses but is not an object, such as an array or null, is rejected as
            // well.
            _ = JsonNode.Parse(reader.ReadToEnd()) as JsonObject
                ?? throw new InvalidDataException("設定を読み込めません");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("設定を読み込めません: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes the text after "name: " on the first trimmed line that starts with it, or a
    /// placeholder when no line matches.
    /// </summary>
    private static string ReadmeValue(string readme, string name)
        => readme.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(name + ": ", StringComparison.Ordinal))?
            .Substring(name.Length + 2) ?? "不明";

    /// <summary>
    /// Shifting by 20 drops partial megabytes (3,500,000 bytes gives 3), and the result is clamped
    /// at int.MaxValue.
    /// </summary>
    private static int ToMb(long bytes) => (int)Math.Min(int.MaxValue, bytes >> 20);

    private static void DeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 消せない。次に残りを片付ける予約が消してから作り直す。
        }
    }
}

/// <summary>zip の内容。</summary>
public sealed record BackupInfo(string CreatedAt, string Version, IReadOnlyList<string> Folders, bool HasSettings, long TotalBytes);

/// <summary>予約した復元の結果。</summary>
public sealed record RestoreOutcome(string BeforeDir, string? Error);
