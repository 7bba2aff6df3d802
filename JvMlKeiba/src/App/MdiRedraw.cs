/*
 * Runs an action while a control is held back from drawing, then redraws it once at the end.
 * Freeze stops painting with WM_SETREDRAW only on Windows NT and always suspends layout. Its
 * finally block undoes both and invalidates the control with its children, so painting comes back
 * even if the action throws. Suspend finds the MDI client area of a parent form and freezes that.
 */
using System.Runtime.InteropServices;

namespace JvMlKeiba.App;

/// <summary>
/// 作り替えの間だけ再描画を止め、終わってから一度に描き直す (ちらつき防止)。
/// Windows では WM_SETREDRAW で止める。Mono (user32 が無い) ではレイアウトを止めるだけにする。
/// </summary>
public static class MdiRedraw
{
    private const int WM_SETREDRAW = 0x000B;
    private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary><paramref name="control"/> の再描画を止めて <paramref name="action"/> を行う。</summary>
    public static void Freeze(Control control, Action action)
    {
        // Without a handle there is nothing to stop, and reading Handle here would create one.
        if (!control.IsHandleCreated) { action(); return; }
        if (OnWindows) SendMessage(control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        control.SuspendLayout();
        try
        {
            action();
        }
        finally
        {
            control.ResumeLayout(true);
            if (OnWindows) SendMessage(control.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
            control.Invalidate(true);
        }
    }

    /// <summary>MDI の親の子領域 (MdiClient) を止めて <paramref name="action"/> を行う (最大化した子の入れ替えで親が瞬くのを防ぐ)。</summary>
    public static void Suspend(Form mdiParent, Action action)
    {
        var client = mdiParent.Controls.OfType<MdiClient>().FirstOrDefault();
        if (client is null) { action(); return; }
        Freeze(client, action);
    }
}
