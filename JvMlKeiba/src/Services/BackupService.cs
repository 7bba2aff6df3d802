/*
 * Gathers every file under the listed data folders plus the settings file and streams them into a
 * zip. The zip is written to a ".tmp" path next to the target and moved into place only after
 * every entry is written. Create drives the sequence: EnumerateFiles builds the list with sizes,
 * WriteText adds a README entry first, then WriteFiles copies each file while reporting progress
 * in whole megabytes and polling the cancel callback. The temporary file is deleted in a finally
 * block, so a cancelled or failed run does not replace the target.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace JvMlKeiba.Services;

/// <summary>バックアップ。
/// ブックマーク（`comments`）・投票（`bets`）・ロジック（`logic`）などと設定を zip に固める。
/// JV-Data・計算データ・調教・モデル・学習データは入れない（取得・計算・学習で再作成できる）。</summary>
public sealed class BackupService
{
    /// <summary>バックアップするデータフォルダ。</summary>
    public static readonly IReadOnlyList<string> Folders =
        ["comments", "bets", "logic", "master", "external_odds", "plugins", "ipat"];

    private readonly string _dataRoot;
    private readonly string _settingsPath;

    public BackupService(string dataRoot, string settingsPath)
    {
        _dataRoot = dataRoot;
        _settingsPath = settingsPath;
    }

    /// <summary>書きかけの zip を残さない。
    /// 途中でキャンセルしたら作りかけを消し、null を返す。</summary>
    public BackupResult? Create(string zipPath, string appVersion, Action<string, int, int> report, Func<bool> cancelled)
    {
        var files = EnumerateFiles();
        // The total is the byte count measured during enumeration. It feeds the README and the
        // progress bar and is not measured again if files grow while they are copied.
        var total = files.Sum(f => f.Length);

        var temp = zipPath + ".tmp";
        bool completed;
        try
        {
            // Both usings must close before the move: disposing ZipArchive writes the zip's
            // central directory, and moving a file that is still open would fail.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                WriteText(zip, "README.txt", BuildReadme(appVersion, files.Count, total));
                completed = WriteFiles(zip, files, total, report, cancelled);
            }
            // An existing backup at zipPath is replaced.
            if (completed) File.Move(temp, zipPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only removes a
            // partial file from a cancel or an exception.
            TryDelete(temp);
        }

        if (!completed) return null;
        report("バックアップしました", ToMb(total), ToMb(total));
        // Holds the file count, the uncompressed byte total and the size of the compressed zip on
        // disk.
        return new BackupResult(files.Count, total, new FileInfo(zipPath).Length);
    }

    private static bool WriteFiles(ZipArchive zip, List<SourceFile> files, long total,
        Action<string, int, int> report, Func<bool> cancelled)
    {
        var totalMb = ToMb(total);
        long done = 0;
        // The 1,048,576-byte buffer is reused across all files.
        var buffer = new byte[1 << 20];

        foreach (var file in files)
        {
            if (cancelled()) return false;
            report($"バックアップしています… {file.EntryName}", ToMb(done), totalMb);

            var entry = zip.CreateEntry(file.EntryName, CompressionLevel.Optimal);
            entry.LastWriteTime = File.GetLastWriteTime(file.Path);

            // ReadWrite and Delete sharing let the app keep using these files while they are read.
            using var src = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dst = entry.Open();
            int read;
            long sinceReport = 0;
            while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                dst.Write(buffer, 0, read);
                done += read;
                sinceReport += read;
                // 16 << 20 is 16 MB, so a 40 MB file read in 1 MB chunks reports again after 16 MB
                // and 32 MB. Returning false leaves a half-written entry, which Create then
                // discards along with the temp file.
                if (sinceReport >= 16 << 20)
                {
                    sinceReport = 0;
                    if (cancelled()) return false;
                    report($"バックアップしています… {file.EntryName}", ToMb(done), totalMb);
                }
            }
        }
        return true;
    }

    /// <summary>無いフォルダは飛ばす。取得していないフォルダのためにバックアップを失敗させない。</summary>
    private List<SourceFile> EnumerateFiles()
    {
        var files = new List<SourceFile>();
        foreach (var folder in Folders)
        {
            var path = Path.Combine(_dataRoot, folder);
            if (!Directory.Exists(path)) continue;
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // LMDB lock files are skipped.
                if (file.EndsWith(".lmdb-lock", StringComparison.OrdinalIgnoreCase)) continue;
                // Entry names keep the folder and use forward slashes on every OS. For example,
                // dataRoot\comments\a\b.json becomes "data/comments/a/b.json".
                var relative = Path.GetRelativePath(_dataRoot, file).Replace('\\', '/');
                files.Add(new SourceFile(file, "data/" + relative, new FileInfo(file).Length));
            }
        }
        // The settings file sits at the zip root under its own file name, outside "data/".
        if (File.Exists(_settingsPath))
            files.Add(new SourceFile(_settingsPath, Path.GetFileName(_settingsPath), new FileInfo(_settingsPath).Length));
        return files;
    }

    private string BuildReadme(string appVersion, int fileCount, long total)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Jv ML Keiba のバックアップ");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"作成日時: {DateTime.Now:yyyy/MM/dd HH:mm:ss}");
        sb.AppendLine($"バージョン: {appVersion}");
        sb.AppendLine($"データフォルダ: {_dataRoot}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"ファイル: {fileCount:0} 個（{JvMlKeiba.Domain.NumberText.Mb(total, 1)} MB）");
        sb.AppendLine();
        sb.AppendLine("含むもの: " + string.Join("・", Folders) + "・設定（JvMlKeiba.json）");
        sb.AppendLine("含まないもの: JV-Data・計算データ・調教・モデル・学習データ（取得・計算・学習で再作成できます）");
        sb.AppendLine();
        sb.AppendLine("復元方法: アプリの [ファイル] - [復元] でこの zip を選択します。");
        return sb.ToString();
    }

    private static void WriteText(ZipArchive zip, string name, string text)
    {
        var entry = zip.CreateEntry(name);
        // The README is written with a UTF-8 BOM.
        using var stream = new StreamWriter(entry.Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        // Converting \n to \r\n also turns existing \r\n into \r\r\n, so the second replace
        // collapses those. For example, "a\r\nb\n" → "a\r\r\nb\r\n" → "a\r\nb\r\n".
        stream.Write(text.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
    }

    /// <summary>
    /// Shifting by 20 floors the value to whole MiB, so 3,500,000 bytes gives 3. The result is
    /// clamped to fit an int.
    /// </summary>
    private static int ToMb(long bytes) => (int)Math.Min(int.MaxValue, bytes >> 20);

    /// <summary>
    /// Only I/O and permission errors are swallowed. Any other exception still propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record SourceFile(string Path, string EntryName, long Length);
}
