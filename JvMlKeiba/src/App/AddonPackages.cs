/*
 * Looks up add-on packages in a packages.json manifest beside the app, decides whether one needs
 * installing by comparing the manifest Id with the Id written in the installed folder's .package
 * marker, and installs it. Install downloads the zip to the temp folder through
 * Updater.DownloadTo, then InstallZip checks its SHA-256 against the manifest. It extracts into a
 * sibling staging folder ending in .download, writes the marker there, and only then deletes the
 * old folder and moves staging into place. Failures come back as message strings rather than
 * exceptions, and TryDelete removes the temp zip and staging folder without letting a cleanup
 * error replace that result.
 */
using System.Net.Http;
using System.Text.Json;

namespace JvMlKeiba.App;

/// <summary>
/// アドオンのダウンロードと導入。
///
/// <para>
/// 配布物の一覧（packages.json）から更新版を引き、<see cref="Updater"/> の
/// ダウンロードの仕組みで取得して、SHA-256 を照合してから展開・入れ替えをする。
/// フォルダを指して呼べるかたちにしてある。
/// </para>
/// </summary>
public static class AddonPackages
{
    /// <summary>
    /// Add-on names. Find matches a name against a manifest entry's Name, and InstallZip uses that
    /// Name as the folder under the base directory.
    /// </summary>
    public const string Seeds = "seeds";

    public const string Models = "models";

    public const string Training = "training";

    /// <summary>どの更新版かを辿る目印。展開したフォルダに残す。</summary>
    public const string MarkerFile = ".package";

    private const string ManifestFile = "packages.json";

    /// <summary>
    /// Case-insensitive property names let the manifest's keys match Packages and the AddonPackage
    /// properties in any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private sealed class Manifest
    {
        public List<AddonPackage> Packages { get; set; } = [];
    }

    /// <summary>
    /// 配布物の一覧（packages.json）から指定名の更新を引く。見つからなければ null。
    /// 一覧はアプリと同じフォルダに置かれている。
    /// </summary>
    public static AddonPackage? Find(string name, string? baseDir = null)
    {
        var manifest = Path.Combine(baseDir ?? AppContext.BaseDirectory, ManifestFile);
        if (!File.Exists(manifest)) return null;
        try
        {
            var json = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifest), JsonOpts);
            // The name comparison is ordinal and case-sensitive, and with duplicate names the
            // first entry wins; a manifest that deserializes to null also yields null.
            return json?.Packages.FirstOrDefault(p => p.Name == name);
        }
        catch (JsonException)
        {
            // 壊れた一覧では何も判定しない。起動を妨げない。
            return null;
        }
    }

    /// <summary>
    /// アドオンを入れる必要があるか。一覧にあって、入っている版と違えば true
    /// （まだ入っていない場合も true）。一覧に無ければ false。
    /// </summary>
    public static bool IsNeeded(string name, string? baseDir = null)
    {
        var package = Find(name, baseDir);
        // A missing marker gives a null installed Id, so a folder without a marker counts as
        // needing an install.
        return package is not null && InstalledId(name, baseDir) != package.Id;
    }

    /// <summary>入っているアドオンの更新版の ID。無ければ・目印が無ければ null。</summary>
    public static string? InstalledId(string name, string? baseDir = null)
    {
        var marker = Path.Combine(baseDir ?? AppContext.BaseDirectory, name, MarkerFile);
        // Trim drops surrounding whitespace or a trailing newline, so a marker edited by hand
        // still matches the Id.
        return File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
    }

    /// <summary>アドオンの大きさの表示。MB 単位に丸め、1MB 未満は 1MB と出す（0MB と見えないように）。</summary>
    public static string SizeText(long bytes) => $"{Math.Max(1L, (bytes + 524_288L) / 1_048_576L)}MB";

    /// <summary>
    /// アドオンを取得して、フォルダへ入れ替える。戻り値は失敗の説明（成功なら null）。
    /// 中断した時も説明が返るので、呼び出し側は <paramref name="cancel"/> を見て
    /// 伝え方を変えること。
    /// </summary>
    public static string? Install(
        AddonPackage package,
        string manifestUrl,
        Action<long, long>? progress,
        CancellationToken cancel = default,
        string? baseDir = null)
    {
        baseDir ??= AppContext.BaseDirectory;
        // The zip is named after package.File in the temp folder and is removed in finally
        // whatever the outcome.
        var zipPath = Path.Combine(Path.GetTempPath(), package.File);
        try
        {
            // package.File resolves relative to the manifest URL, so with a manifest at
            // .../addons/packages.json a File of models.zip is fetched from .../addons/models.zip.
            Updater.DownloadTo(new Uri(new Uri(manifestUrl), package.File), zipPath, package.Size, progress, cancel);
            // Cancellation is checked here as well as caught as an exception, so a download that
            // returns after cancel is never installed.
            if (cancel.IsCancellationRequested) return "中止しました";
            return InstallZip(zipPath, package, baseDir);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or TaskCanceledException or OperationCanceledException)
        {
            // Only the listed exception types become messages; any other exception propagates to
            // the caller.
            return e.Message;
        }
        finally
        {
            TryDelete(() => File.Delete(zipPath));
        }
    }

    /// <summary>
    /// 取得済みの zip を検証して入れ替える。
    ///
    /// <para>
    /// 入れ替えは 3 段。1) 作業用のフォルダに展開する　2) 旧アドオンを消して置き換える
    /// 3) 作業用の残りを消す。1) の途中で落ちても、使っているアドオンは元のまま残る。
    /// </para>
    /// </summary>
    internal static string? InstallZip(string zipPath, AddonPackage package, string baseDir)
    {
        var target = Path.Combine(baseDir, package.Name);
        var staging = target + ".download";
        try
        {
            // The hash is checked before anything on disk changes, so a corrupt download leaves
            // the installed add-on as it was; the expected hash is trimmed and compared ignoring
            // letter case.
            if (!Updater.Sha256Of(zipPath).Equals(package.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return "ダウンロードしたファイルが壊れています（SHA-256 が一致しません）";
            // A staging folder left by an earlier failed run is removed first, because extracting
            // over existing files can fail.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, staging);
            // 目印をフォルダに残す。
            File.WriteAllText(Path.Combine(staging, MarkerFile), package.Id);
            // The old folder is deleted only once the new content and marker are complete in
            // staging, and Directory.Move needs the target to be absent.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return e.Message;
        }
        finally
        {
            // After a successful move staging no longer exists, so this only clears leftovers from
            // a failure.
            TryDelete(() => { if (Directory.Exists(staging)) Directory.Delete(staging, true); });
        }
    }

    /// <summary>
    /// 後始末の失敗で主の結果を壊さないための窓。
    /// <c>IOException</c> と <c>UnauthorizedAccessException</c> だけを握りつぶす。
    /// </summary>
    private static void TryDelete(Action delete)
    {
        try
        {
            delete();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
