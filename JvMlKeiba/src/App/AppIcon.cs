/*
 * Loads the app icon from an embedded resource on first use and sets it on forms; the _tried flag
 * caches a missing resource as null as well, so the lookup is never repeated.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.App;

/// <summary>
/// アプリのアイコン。埋め込みリソースから読み、ウィンドウに貼る。
/// </summary>
internal static class AppIcon
{
    private const string ResourceName = "JvMlKeiba.app.ico";

    private static Icon? _icon;
    private static bool _tried;

    /// <summary>リソースが無ければ null。読むのは最初の 1 回だけ。</summary>
    public static Icon? Value
    {
        get
        {
            if (!_tried)
            {
                // The flag is set before loading, so if the Icon constructor throws, later calls
                // return null without retrying.
                _tried = true;
                using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream(ResourceName);
                if (stream is not null) _icon = new Icon(stream);
            }
            return _icon;
        }
    }

    /// <summary>出来たばかりのウィンドウに貼る。</summary>
    public static void Apply(Form form)
    {
        if (Value is { } icon) form.Icon = icon;
    }
}
