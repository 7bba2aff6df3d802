/*
 * Caches image bytes per pattern string as files under one directory, so a pattern can be found
 * locally before it is fetched again. Save writes the bytes to a path derived from the pattern's
 * SHA-256 hash, and Find reads from that same path while the file's last write time is within
 * Expiry. I/O and permission errors never propagate: Find treats them as a miss and Save logs
 * them.
 */
namespace JvMlKeiba.Store;

/// <summary>勝負服の画像をパターンごとにファイルへ保存しておくキャッシュ。</summary>
public sealed class FukuImageCache
{
    private readonly string _dir;

    public FukuImageCache(string dir) => _dir = dir;

    /// <summary>保存済みで、保存期間が切れていないものを返す。</summary>
    public byte[]? Find(string pattern)
    {
        var path = PathOf(pattern);
        try
        {
            var fi = new FileInfo(path);
            // Age is counted from the last write, so saving a pattern again restarts its expiry
            // period.
            if (!fi.Exists || DateTime.UtcNow - fi.LastWriteTimeUtc > Expiry) return null;
            return File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Save(string pattern, byte[] bmp)
    {
        try
        {
            // The directory is created on first save, so constructing the cache touches no files.
            Directory.CreateDirectory(_dir);
            // An existing file for the same pattern is overwritten.
            File.WriteAllBytes(PathOf(pattern), bmp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            JvLog.Write($"勝負服のキャッシュに保存できませんでした: {ex.Message}");
        }
    }


    // パターンは日本語を含むためファイル名には使わず、ハッシュにして保存先のパスに変換する
    private string PathOf(string pattern) =>
        Path.Combine(_dir,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pattern))) + ".bmp");

    /// <summary>同じ勝負服を何度も取りに行かないようにするのが目的なので、不変扱いにはしない。</summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromDays(180);
}
