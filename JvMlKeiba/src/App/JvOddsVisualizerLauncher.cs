/*
 * Starts the separate odds viewer whose path comes from AppConfig and passes the race as "--race
 * <code>", with the working directory set to the viewer's folder. A message box warns the user
 * when the file is missing or the process cannot be started.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 別 exe のオッズビューア (JvOddsVisualizer.exe) を、表示中のレースを --race で渡して起動する。
/// </summary>
internal static class JvOddsVisualizerLauncher
{
    public static bool IsAvailable
    {
        get
        {
            string path = AppConfig.Instance.JvOddsVisualizerPath;
            // Null, empty, or a path whose file does not exist all count as unavailable.
            return path != null && path.Length > 0 && File.Exists(path);
        }
    }

    public static void Open(IWin32Window? owner, RaceCode raceCode)
    {
        string exePath = AppConfig.Instance.JvOddsVisualizerPath;
        if (!File.Exists(exePath))
        {
            MessageBox.Show(owner,
                "JvOddsVisualizer.exe が見つかりません。"
                + "[設定] - [オプション] の「Jv Odds Visualizer」で場所を指定してください",
                "Jv Odds Visualizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // 作業ディレクトリはビューアの exe の場所にする。
        var start = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
        };
        // ArgumentList quotes each entry separately, so the race code reaches the viewer as a
        // single argument.
        start.ArgumentList.Add("--race");
        start.ArgumentList.Add(raceCode.Value);
        try
        {
            // Dispose only releases this process handle; the viewer keeps running, and Start can
            // return null.
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            MessageBox.Show(owner,
                $"Jv Odds Visualizer を起動できませんでした。\n\n{ex.Message}",
                "Jv Odds Visualizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
