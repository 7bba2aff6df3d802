/*
 * Reads product name, description, version, company and metadata values from the running
 * assembly's attributes, each falling back to a default or empty string when the attribute is
 * absent, and opens related pages or the bundled licence file. Version and Commit both split
 * AssemblyInformationalVersion at the first plus sign: for 1.2.0+abcdef123456, Version is 1.2.0
 * and Commit is abcdef1, and VersionWithCommit joins them. Page openers go through BrowserLauncher
 * and show a warning box instead of failing when the launch throws Win32Exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace JvMlKeiba.App;

/// <summary>
/// アプリの製品情報（製品名・バージョン・製造元・メールアドレス）と、関連ページを開く操作。
///
/// <para>
/// 値はアセンブリの属性とメタデータから引く。ここを唯一の置き場にする。
/// </para>
/// </summary>
public static class AppInfo
{
    private const string AuthorId = "YOUR_AUTHOR_ID";
    private const string SoftId = "YOUR_SOFT_ID";
    private const string SoftName = "JvMlKeiba";

    /// <summary>オッズビジュアライザのページ。</summary>
    public const string OddsVisualizerUrl = "https://odds-visualizer.example/jv-odds-visualizer/index.html";

    // PayPal の寄附ページ。
    public const string DonationUrl = "https://www.paypal.com/paypalme/exampledev/1000JPY";

    /// <summary>製品名。属性が無ければ既定の名前。</summary>
    public static string Product =>
        Self.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "Jv ML Keiba";

    /// <summary>説明。</summary>
    public static string Description =>
        Self.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

    /// <summary>
    /// 表示用のバージョン。InformationalVersion から "+" 以降（コミットのハッシュ）を落とす。
    /// </summary>
    public static string Version
    {
        get
        {
            var informational = InformationalVersion;
            var plus = informational.IndexOf('+');
            // With no plus sign the whole string is returned, which is empty when the attribute is
            // missing.
            return plus < 0 ? informational : informational[..plus];
        }
    }

    /// <summary>ビルドしたソースのコミットのハッシュ（先頭 7 桁）。</summary>
    /// <remarks>
    /// <c>AssemblyInformationalVersion</c> の <c>+</c> 以降から取る。
    /// <c>+</c> が無いか後ろが空なら空文字で返す。
    /// </remarks>
    public static string Commit
    {
        get
        {
            var informational = InformationalVersion;
            var plus = informational.IndexOf('+');
            // A trailing plus with nothing after it, such as 1.2.0+, gives an empty commit.
            if (plus < 0 || plus + 1 >= informational.Length) return "";
            var metadata = informational[(plus + 1)..];
            return metadata.Length <= 7 ? metadata : metadata[..7];
        }
    }

    /// <summary>
    /// バージョン欄に出す形。コミットが取れていれば括弧で付く。
    /// </summary>
    public static string VersionWithCommit => Commit == "" ? Version : $"{Version}（{Commit}）";

    /// <summary>
    /// ビルドした日時。実行ファイルの最終更新日時を読む。
    /// </summary>
    /// <remarks>
    /// Environment.ProcessPath → Assembly.Location の順で決める。どちらも取れなければ「不明」。
    /// </remarks>
    public static string BuildTime
    {
        get
        {
            try
            {
                var exe = Environment.ProcessPath;
                // ProcessPath can be null or point at a missing file; the assembly location is
                // then tried, which is empty for single-file apps.
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) exe = Self.Location;
                // The local last-write time is formatted with a fixed year/month/day hour:minute
                // pattern that does not depend on the user's culture.
                return string.IsNullOrEmpty(exe) || !File.Exists(exe)
                    ? "不明"
                    : File.GetLastWriteTime(exe).ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // 日付が取れないことでアプリが止まる所ではない。
                return "不明";
            }
        }
    }

    /// <summary>ソフトウェアの識別子。V{ビット数}_{版} の形で版を付ける。</summary>
    public static string SoftwareId =>
        $"{AuthorId}/{SoftId}/{SoftName}/V{IntPtr.Size * 8}_{Version}";

    /// <summary>製造元。</summary>
    public static string Author =>
        Self.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";

    /// <summary>連絡先のメールアドレス（アセンブリのメタデータ）。</summary>
    public static string Email => Metadata("Email");

    /// <summary>ホームページ（アセンブリのメタデータ）。</summary>
    public static string Website => Metadata("Website");

    /// <summary>マニュアルのページ。Website が無ければ空。</summary>
    public static string ManualUrl => Website == "" ? "" : Website.TrimEnd('/') + "/start.html";

    /// <summary>
    /// オッズビジュアライザを開く。
    /// </summary>
    public static void OpenOddsVisualizer(IWin32Window owner) => Open(OddsVisualizerUrl, "Jv Odds Visualizer", owner);

    /// <summary>寄附の案内を開く（PayPal）。</summary>
    public static void OpenDonation(IWin32Window owner) => Open(DonationUrl, "寄附歓迎", owner);

    /// <summary>ホームページを開く。</summary>
    public static void OpenWebsite(IWin32Window owner) => Open(Website, "ホームページ", owner);

    /// <summary>マニュアルのページを開く。</summary>
    public static void OpenManual(IWin32Window owner) => Open(ManualUrl, "マニュアル", owner);

    /// <summary>同梱ライブラリのライセンス文の場所（アプリと同じフォルダ）。</summary>
    public static string ThirdPartyNoticesPath =>
        Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

    /// <summary>同梱ライブラリのライセンス文を既定のビューアで開く。</summary>
    public static void OpenThirdPartyNotices(IWin32Window owner)
    {
        try
        {
            // UseShellExecute lets the shell choose the viewer for the .txt file; a missing file
            // surfaces as Win32Exception and is reported in a message box.
            Process.Start(new ProcessStartInfo(ThirdPartyNoticesPath) { UseShellExecute = true });
        }
        catch (Win32Exception e)
        {
            MessageBox.Show(owner, $"ファイルを開けませんでした。\n\n{e.Message}", "ライブラリのライセンス", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// ブラウザで開く。クリックが無反応に見えないよう、開けなかった時は出す。
    /// </summary>
    private static void Open(string url, string title, IWin32Window owner)
    {
        // An empty URL, such as Website or ManualUrl without the metadata, is ignored without any
        // message.
        if (url == "") return;

        try
        {
            BrowserLauncher.Open(url);
        }
        catch (Win32Exception e)
        {
            MessageBox.Show(owner, $"ページを開けませんでした。\n\n{e.Message}", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// "Email" などの文字列メタデータ。AssemblyMetadata から引く。無ければ空。
    /// </summary>
    private static string Metadata(string key) =>
        Self.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? "";

    /// <summary>
    /// AssemblyInformationalVersion。+ 以降にコミットのハッシュを含むことがある。
    /// </summary>
    private static string InformationalVersion =>
        Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>
    /// Declared after the members that use it, but they are properties read only after type
    /// initialization, so the order does not matter.
    /// </summary>
    private static readonly Assembly Self = typeof(AppInfo).Assembly;
}
