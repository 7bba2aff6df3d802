/*
 * Shows a save dialog that starts in the given folder or in the output folder from AppConfig, and
 * passes the chosen path to the caller's write delegate. Cancel returns null without calling
 * write. I/O and access errors from write show a warning that names the viewer and also return
 * null, while other exceptions propagate.
 */
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 出力物（CSV・Excel など）を保存ダイアログで出すときの共通形。
/// 初期フォルダは指定がなければ <c>出力/</c>（<see cref="AppConfig.EnsureOutputRoot"/>）。
/// 初期ファイル名は各呼び出し側で組む。
/// </summary>
internal static class OutputFileSave
{
    /// <summary>保存先を選び、そのパスを <paramref name="write"/> に渡す。戻り値は保存したファイル
    /// （キャンセル時・書けなかったとき null）。書けないときは理由を出して null（落ちない）。</summary>
    public static string? Run(Form owner, string title, string filter, string viewer, string fileName, Action<string> write, string? initialDirectory = null)
    {
        using var sfd = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = fileName,
            InitialDirectory = initialDirectory ?? AppConfig.Instance.EnsureOutputRoot() ?? "",
        };
        if (sfd.ShowDialog(owner) != DialogResult.OK) return null;
        try
        {
            // The wait cursor is cleared in finally, so it is reset even when write throws.
            owner.UseWaitCursor = true;
            write(sfd.FileName);
            return sfd.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, $"保存できませんでした（{viewer} で開いたままなら閉じてください）。\n{sfd.FileName}\n\n{ex.Message}", owner.Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        finally { owner.UseWaitCursor = false; }
    }
}
