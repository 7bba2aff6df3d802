/*
 * Turns a comment file into records. A zip is searched for .kd3 entries, an lzh or lha is unpacked
 * by an external tar program into a temporary folder, and any other extension is read as raw data.
 * Every path ends in Parse, which cuts the bytes into 3,010-byte records.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace JvMlKeiba.Extension.Kol;

/// <summary>
/// 競馬道の lzh を開くための類。
/// </summary>
/// <remarks>
/// lzh を解く確かな論がありません。Windows に標準で入っている
/// <c>tar.exe</c>（C:\Windows\System32）が読むので、それで解きます。
/// </remarks>
public static class KolArchive {
    /// <summary>
    /// 競馬道のコメントのファイルを読みます。lzh・zip・<c>.kd3</c> のどれでも。
    /// </summary>
    public static List<KolCommentRecord> Read(string path) {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Only the extension picks the reader, so an archive with any other extension is parsed as
        // raw records.
        return ext switch {
            ".zip" => ReadZip(path),
            ".lzh" or ".lha" => ReadLzh(path),
            _ => Parse(File.ReadAllBytes(path)),
        };
    }

    /// <summary>
    /// 3,010 バイトずつ読みます。末尾の改行がない最後の行も読みます。
    /// </summary>
    public static List<KolCommentRecord> Parse(byte[] bytes) {
        // One record needs 3,008 bytes without its CR LF; an empty or shorter file throws instead
        // of giving an empty list.
        if (bytes.Length < KolCommentRecord.Length - 2)
            throw new InvalidDataException($"行の長さが足りません（{bytes.Length} バイト。1行は {KolCommentRecord.Length} バイト）");

        var records = new List<KolCommentRecord>();
        // Each step moves 3,010 bytes but needs only 3,008 to remain. For 6,018 bytes, offsets 0
        // and 3,010 are read and the loop stops at 6,020; any tail shorter than 3,008 bytes is
        // dropped.
        for (var offset = 0; offset + KolCommentRecord.Length - 2 <= bytes.Length; offset += KolCommentRecord.Length)
            records.Add(KolCommentRecord.Parse(bytes, offset));
        return records;
    }

    private static List<KolCommentRecord> ReadZip(string path) {
        using var zip = ZipFile.OpenRead(path);
        var entries = zip.Entries
            .Where(e => e.FullName.EndsWith(".kd3", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (entries.Count == 0) throw new InvalidDataException("zip の中に .kd3 のファイルがありません");

        var records = new List<KolCommentRecord>();
        // Each entry is parsed on its own, so one entry under 3,008 bytes throws and fails the
        // whole archive.
        foreach (var entry in entries) {
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            records.AddRange(Parse(buffer.ToArray()));
        }
        return records;
    }

    private static List<KolCommentRecord> ReadLzh(string path) {
        var tar = Path.Combine(Environment.SystemDirectory, "tar.exe");
        if (!File.Exists(tar)) tar = "/usr/bin/bsdtar"; // Mono（Linux）: libarchive-tools の bsdtar が lzh を読みます
        if (!File.Exists(tar)) throw new InvalidDataException($"lzh を展開する tar.exe がありません（{tar}）");

        // A new folder per call keeps extracted files apart and lets the finally block delete
        // everything at once.
        var temp = Path.Combine(Path.GetTempPath(), "JvMlKeiba_kol_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try {
            var psi = new ProcessStartInfo(tar) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                WorkingDirectory = temp,
            };
            psi.ArgumentList.Add("-xf");
            // tar runs inside the temporary folder, so the archive path is made absolute first.
            psi.ArgumentList.Add(Path.GetFullPath(path));
            using var process = Process.Start(psi) ?? throw new InvalidDataException("tar.exe を起動できません");
            // Standard error is read to its end before waiting so tar cannot stall on a full error
            // pipe; the exit code is checked only after tar ends within 60 seconds.
            var error = process.StandardError.ReadToEnd();
            if (!process.WaitForExit(60000)) {
                process.Kill();
                throw new InvalidDataException("lzh の展開が終わりません");
            }
            if (process.ExitCode != 0)
                throw new InvalidDataException($"lzh を展開できません（{error.Trim()}）");

            // Ordinal sorting makes the record order independent of how the file system lists the
            // extracted files.
            var files = Directory.GetFiles(temp, "*.kd3", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            if (files.Count == 0) throw new InvalidDataException("lzh の中に .kd3 のファイルがありません");
            return files.SelectMany(f => Parse(File.ReadAllBytes(f))).ToList();
        } finally {
            // 展開したファイルは読み終えたら消します。
            try {
                Directory.Delete(temp, recursive: true);
            } catch (IOException) {
                // 消せなかったときはそのままにします。
            } catch (UnauthorizedAccessException) {
            }
        }
    }
}
