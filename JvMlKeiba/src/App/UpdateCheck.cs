/*
 * Checks for and installs application updates from a JSON manifest. Fetch reads the manifest and
 * IsNewer compares versions. Download streams the setup file through DownloadTo and verifies it
 * against the manifest's SHA-256, deleting it on any failure. RunSetup then starts it. All network
 * calls are run synchronously through Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JvMlKeiba.App;

/// <summary>
/// version.json のマニフェスト。
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Setup { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Released { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>Setup の URL。相対パスならマニフェストの URL を基準に直す</summary>
    public Uri SetupUri(string manifestUrl) => new Uri(new Uri(manifestUrl), Setup);
}

/// <summary>自動アップデートの判定と取得</summary>
public static class Updater
{
    private const string UserAgent = "JvMlKeiba";

    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys such as version or sha256 bind to these
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // マニフェスト取得の時間切れ。届かなければ null を返す
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);

    /// <summary>マニフェストを取る。失敗は null（オフライン・404・壊れた JSON）</summary>
    public static UpdateInfo? Fetch(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = FetchTimeout };
            http.DefaultRequestHeaders.Add("User-Agent", UserAgent);
            var body = Run(http.GetStringAsync(url));
            var info = JsonSerializer.Deserialize<UpdateInfo>(body, JsonOpts);
            // A manifest without a version is treated the same as a failed fetch.
            return info != null && info.Version != "" ? info : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>マニフェストの版が実行中の版より新しいか</summary>
    public static bool IsNewer(string latest, string current) => TryParse(latest, out var a) && TryParse(current, out var b) && a > b;

    private static bool TryParse(string s, out Version? v)
    {
        v = null;
        s = (s ?? "").Trim();
        if (s == "") return false;
        var plus = s.IndexOf('+');
        if (plus > 0) s = s.Substring(0, plus); // + 以降のビルド情報は比べない
        var dots = s.Split('.').Length;
        if (dots < 4) s += string.Concat(Enumerable.Repeat(".0", 4 - dots)); // 4桁に揃える
        return Version.TryParse(s, out v);
    }

    /// <summary>
    /// Setup を落として sha256 を照合する。false なら不完全なファイルを残さない。
    /// </summary>
    public static bool Download(UpdateInfo info, string manifestUrl, string savePath,
        Action<long, long> progress, CancellationToken cancel)
    {
        try
        {
            DownloadTo(info.SetupUri(manifestUrl), savePath, 0, progress, cancel);
            // DownloadTo can stop quietly on cancellation, so a partly written file is removed
            // here.
            if (cancel.IsCancellationRequested)
            {
                Delete(savePath);
                return false;
            }
            // A missing hash counts as a mismatch. The comparison ignores case and surrounding
            // spaces of the manifest value.
            if (string.IsNullOrWhiteSpace(info.Sha256) ||
                !Sha256Of(savePath).Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Delete(savePath);
                return false;
            }
            return true;
        }
        // 通信失敗（HttpRequestException）も含めて false にする
        catch (Exception) { Delete(savePath); return false; }
    }

    /// <summary>
    /// 本体の取得。HttpClient の Timeout は取得全体に掛かり、ダウンロードの途中でも切れるので無期限にして、
    /// キャンセルは cancel で行う。
    /// </summary>
    internal static void DownloadTo(Uri uri, string savePath, long fallbackTotal,
        Action<long, long> progress, CancellationToken cancel)
    {
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // instead of being buffered whole.
        using var resp = Run(http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel));
        resp.EnsureSuccessStatusCode();
        // Without Content-Length the caller's fallback is reported as the total; Download passes
        // 0.
        var total = resp.Content.Headers.ContentLength ?? fallbackTotal;
        using var src = Run(resp.Content.ReadAsStreamAsync(CancellationToken.None));
        using var dst = File.Create(savePath);
        var buf = new byte[64 * 1024];
        long done = 0;
        while (!cancel.IsCancellationRequested)
        {
            // Each chunk is written and then reported as cumulative bytes, so progress is reported
            // after every chunk up to 64 KiB.
            var n = Run(src.ReadAsync(buf, 0, buf.Length, cancel));
            if (n <= 0) break;
            dst.Write(buf, 0, n);
            done += n;
            progress?.Invoke(done, total);
        }
    }

    /// <summary>Setup を静かに起動する</summary>
    public static void RunSetup(string setupPath)
        => Process.Start(new ProcessStartInfo(setupPath) { Arguments = "/SILENT /NORESTART", UseShellExecute = true });

    public static string Sha256Of(string path)
    {
        using var sha = SHA256.Create();
        using var f = File.OpenRead(path);
        // Lowercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(sha.ComputeHash(f)).ToLowerInvariant();
    }

    private static void Delete(string path)
    {
        // Cleanup failures are swallowed so that a failed delete never replaces the false result.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Blocks on the task. ConfigureAwait(false) keeps the continuation off the UI synchronization
    /// context, so blocking from the UI thread does not deadlock.
    /// </summary>
    private static T Run<T>(Task<T> task) => task.ConfigureAwait(false).GetAwaiter().GetResult();
}
