/*
 * Chooses colours for light or dark mode. IsDark follows Application.ColorMode unless a per-thread
 * flag forces light. ForLight sets that flag around one callback and restores the saved value even
 * if the callback throws, so nested calls unwind in order. The Pick-based properties are evaluated
 * on each read, so they follow both the current mode and the flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.Domain;

/// <summary>
/// アプリのライト/ダークをここで束ねる。
/// パレットの既定は <see cref="Application.ColorMode"/> に従う。
/// </summary>
public static class Theme
{
    public static readonly Color DarkRed = Color.FromArgb(255, 110, 110);
    public static readonly Color DarkBlue = Color.FromArgb(127, 176, 255);
    public static readonly Color DarkGreen = Color.FromArgb(110, 208, 110);

    /// <summary>
    /// ThreadStatic keeps forcing on one thread from changing colours picked on others; each thread
    /// starts at false.
    /// </summary>
    [ThreadStatic]
    private static bool _forceLight;

    public static bool IsDark => !_forceLight && Application.ColorMode == SystemColorMode.Dark;

    /// <summary>このスレッドでライトの配色を強制したまま <paramref name="pick"/> を評価する。</summary>
    public static T ForLight<T>(Func<T> pick)
    {
        var saved = _forceLight;
        _forceLight = true;
        try
        {
            return pick();
        }
        finally
        {
            _forceLight = saved;
        }
    }

    public static Color Pick(Color light, Color dark) => IsDark ? dark : light;

    /// <summary>
    /// 前景色だけを変える ── 地は乗らない。
    /// </summary>
    public static Color Warn => WarnOn(SystemColors.Window);

    public static Color RowHighlight => Pick(Color.FromArgb(230, 216, 245), Color.FromArgb(70, 56, 94));

    public static Color BandMark => Pick(Color.FromArgb(74, 127, 193), Color.FromArgb(110, 159, 224));

    public static Color GroupLine => Pick(Color.FromArgb(96, 96, 96), Color.FromArgb(80, 80, 80));

    public static Color GroupLineOnHeader => Color.FromArgb(235, 235, 235);

    /// <summary>
    /// The first argument is alpha, so both are faint overlays rather than solid fills.
    /// </summary>
    public static Color ColumnTint => Pick(Color.FromArgb(24, 0, 64, 144), Color.FromArgb(26, 255, 255, 255));

    public static Color WarnOn(Color back) => IsLightBack(back) ? Color.FromArgb(197, 1, 2) : DarkRed;

    /// <summary>
    /// ライト/ダーク判定。輝度が140以上ならライトの地とみなす。
    /// </summary>
    public static bool IsLightBack(Color back) =>
            back.R * 0.299 + back.G * 0.587 + back.B * 0.114 >= 140.0;
}
