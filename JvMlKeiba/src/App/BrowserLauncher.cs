/*
 * Opens URLs in Edge when its executable is found under the App Paths registry keys or the default
 * install folder, and otherwise through the shell's default handler. OpenPost turns a POST request
 * into a temporary self-submitting HTML form and opens that file the same way. OpenPopupAsync
 * launches Edge in app mode, snapshots the visible titled Edge windows before launch, and polls
 * until a new one appears. It then resizes that window for its DPI and centres it on the work area
 * of the owner's screen, or of the primary screen.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JvMlKeiba.App;

/// <summary>
/// ブラウザでページを開く。
///
/// <para>
/// Edge が見つかれば直接起動し、見つからなければ既定のブラウザ（シェル）に任せる。
/// </para>
/// </summary>
internal static class BrowserLauncher
{
    private const string EdgeProcess = "msedge";

    /// <summary>
    /// URL を Edge で開く。Edge が見つからなければシェルで開く。
    /// </summary>
    public static void Open(string url)
    {
        var exe = EdgeExe();
        if (exe is null) { OpenWithShell(url); return; }

        // ArgumentList passes the URL as a single quoted argument, so spaces or ampersands in it
        // are not split.
        Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            ArgumentList = { url },
        });
    }

    /// <summary>
    /// 値を POST で送るページを開く。値を埋め込んで自動送信する HTML を一時フォルダに書き、それを開く。
    /// </summary>
    public static void OpenPost(string url, IReadOnlyDictionary<string, string> fields)
    {
        var html = new StringBuilder();
        html.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>送信中</title></head>");
        html.Append("<body onload=\"document.forms[0].submit()\">");
        // Every value is HTML-encoded, so quotes or angle brackets in the URL or fields cannot
        // break out of the attribute.
        html.Append($"<form method=\"post\" accept-charset=\"UTF-8\" action=\"{WebUtility.HtmlEncode(url)}\">");
        foreach (var (name, value) in fields)
        {
            html.Append($"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(name)}\" value=\"{WebUtility.HtmlEncode(value)}\">");
        }
        // Without script the form waits for a manual click on this button.
        html.Append("<noscript><button type=\"submit\">送信</button></noscript></form></body></html>");

        var dir = Path.Combine(Path.GetTempPath(), "JvMlKeiba");
        Directory.CreateDirectory(dir);
        // The file name is fixed, so each call overwrites the previous form.
        var path = Path.Combine(dir, "post.html");
        // UTF-8 without a byte-order mark, matching the meta charset written above.
        File.WriteAllText(path, html.ToString(), new UTF8Encoding(false));
        Open(new Uri(path).AbsoluteUri);
    }

    private static void OpenWithShell(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Edge のアプリ窓として開き、新しく出た窓を指定の大きさで画面の中央に置く。
    /// Edge が見つからなければシェルで開く。
    /// </summary>
    public static async Task OpenPopupAsync(string url, int width, int height, IWin32Window? owner)
    {
        var exe = EdgeExe();
        if (exe is null) { OpenWithShell(url); return; }

        // Taken before launch, so a window that already existed is not mistaken for the new one.
        var before = WindowsOf(EdgeProcess);
        Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            ArgumentList = { $"--app={url}", $"--window-size={width},{height}" },
        });

        // Waits up to about ten seconds (50 polls of 200 ms).
        var window = await WaitNewWindowAsync(EdgeProcess, before);
        // If no new window shows up in time, the page stays open at Edge's own size and position.
        if (window != IntPtr.Zero) Place(window, width, height, owner);
    }

    /// <summary>指定した名前のプロセスが持つ、見えていてタイトルのある窓。</summary>
    private static HashSet<IntPtr> WindowsOf(string processName)
    {
        // Process ids are cast to uint to compare with the value GetWindowThreadProcessId gives
        // back.
        var pids = Process.GetProcessesByName(processName).Select(p => (uint)p.Id).ToHashSet();
        var result = new HashSet<IntPtr>();
        EnumWindows((hWnd, _) =>
        {
            // Hidden or untitled windows are skipped.
            if (IsWindowVisible(hWnd) && GetWindowTextLength(hWnd) > 0)
            {
                GetWindowThreadProcessId(hWnd, out var pid);
                if (pids.Contains(pid)) result.Add(hWnd);
            }
            // Returning true keeps the enumeration going over all top-level windows.
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// 新しい窓が出るのを待つ（200ms おきに最大 50 回）。出なければ IntPtr.Zero。
    /// </summary>
    private static async Task<IntPtr> WaitNewWindowAsync(string processName, HashSet<IntPtr> before)
    {
        for (var i = 0; i < 50; i++)
        {
            await Task.Delay(200);
            var fresh = WindowsOf(processName).Where(h => !before.Contains(h)).ToList();
            // If several new windows appear together, the first one found is taken.
            if (fresh.Count > 0) return fresh[0];
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// 窓の DPI に合わせて大きさを換算し、作業領域に収めて中央に置く。
    /// 所有者があればその画面、無ければ主画面を使う。
    /// </summary>
    private static void Place(IntPtr window, int width, int height, IWin32Window? owner)
    {
        // At 144 DPI the scale is 1.5, so 800x600 becomes 1200x900 before it is clipped to the
        // work area; a zero result resets the scale to 1.
        var scale = (GetDpiForWindow(window) / 96.0);
        if (scale <= 0) scale = 1.0;

        var area = owner is not null
            ? Screen.FromHandle(owner.Handle).WorkingArea
            : Screen.PrimaryScreen!.WorkingArea;
        var w = Math.Min((int)Math.Round(width * scale), area.Width);
        var h = Math.Min((int)Math.Round(height * scale), area.Height);
        // Halving the leftover space centres the window, measured from the work area's own origin.
        var x = area.Left + (area.Width - w) / 2;
        var y = area.Top + (area.Height - h) / 2;

        // SWP_NOZORDER keeps the stacking order and makes the IntPtr.Zero insert-after ignored,
        // and SWP_NOACTIVATE avoids taking focus.
        SetWindowPos(window, IntPtr.Zero, x, y, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>
    /// msedge.exe の場所。レジストリの App Paths を見て、無ければ既定のインストール先。見つからなければ null。
    /// </summary>
    private static string? EdgeExe()
    {
        // The per-user registration is checked before the machine-wide one.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
                // The key's default value holds the path, and a registered path whose file is gone
                // is skipped.
                if (key?.GetValue("") is string path && File.Exists(path)) return path;
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // 次へ行く。
            }
        }
        // As a last resort, the usual install location under Program Files (x86) is checked.
        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            @"Microsoft\Edge\Application\msedge.exe");
        return File.Exists(fallback) ? fallback : null;
    }

    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hWnd);

    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
}
