/*
 * Disposes a menu built on the fly once it has closed, delaying the disposal until the application
 * next goes idle.
 */
namespace JvMlKeiba.App;

/// <summary>その場で作って出す右クリックメニューの後始末。</summary>
public static class ContextMenuDisposal
{
    /// <summary>
    /// 閉じたら破棄する。品目の Click は閉じた後に届くので、破棄は次のアイドルまで待つ。
    /// </summary>
    public static void DisposeWhenClosed(this ContextMenuStrip menu)
    {
        menu.Closed += (_, _) =>
        {
            EventHandler? idle = null;
            idle = (_, _) =>
            {
                // The handler unsubscribes before it disposes, so it runs once and the menu is not
                // kept alive by Application.Idle.
                Application.Idle -= idle;
                menu.Dispose();
            };
            Application.Idle += idle;
        };
    }
}
