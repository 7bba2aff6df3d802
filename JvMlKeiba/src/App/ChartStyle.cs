/*
 * Shared look for ScottPlot charts: fixed series colors, font sizes and two setup calls. Apply
 * sets the font and sizes on a Plot, and only under the dark theme it also recolors the
 * backgrounds, axes, grid and legend from Windows system colors. LocalizeMenu replaces a
 * FormsPlot's right-click menu with Japanese items.
 */
using JvMlKeiba.Domain;
using ScottPlot;
using ScottPlot.WinForms;
using Color = ScottPlot.Color;

namespace JvMlKeiba.App;

// グラフの表示規律
// 文字は読めてなんぼ。目盛・凡例で13px、軸ラベルで14px、タイトルで15px。
// 字体は Fonts.Detect で日本語を描ける書体を選ぶ。
internal static class ChartStyle
{
    // 配色
    public static readonly Color Primary = new Color(13, 110, 253);
    public static readonly Color Ideal = new Color(173, 181, 189);
    public static readonly Color Bar = new Color(32, 201, 151);
    public static readonly Color Ri = new Color(42, 120, 214);
    public static readonly Color Ability = new Color(137, 135, 129);
    public static readonly Color Fi = new Color(235, 104, 52);
    public static readonly Color Li = new Color(27, 175, 122);
    public static readonly Color Elv = new Color(98, 80, 214);
    public static readonly Color Rlv = new Color(232, 123, 164);
    public static readonly Color Zero = new Color(195, 194, 183);
    public static readonly Color Drawdown = new Color(226, 75, 74, 48);
    public static readonly Color Cursor = new Color(137, 135, 129);

    // 文字の大きさ
    public const float TickFontSize = 13;
    public const float LabelFontSize = 14;
    public const float TitleFontSize = 15;

    // 字体・文字の大きさと、ダーク時の配色
    public static void Apply(Plot plot)
    {
        // The font is set for the whole plot first; the lines below only change the sizes of
        // individual text elements.
        plot.Font.Set(Fonts.Detect("予測確率"), FontWeight.Normal, FontSlant.Upright, FontSpacing.Normal);

        plot.Axes.Bottom.TickLabelStyle.FontSize = TickFontSize;
        plot.Axes.Left.TickLabelStyle.FontSize = TickFontSize;
        plot.Axes.Bottom.Label.FontSize = LabelFontSize;
        plot.Axes.Left.Label.FontSize = LabelFontSize;
        plot.Axes.Title.Label.FontSize = TitleFontSize;
        plot.Legend.FontSize = TickFontSize;

        // In the light theme the plot keeps ScottPlot's default colors and returns here.
        if (!Theme.IsDark) return;
        // ダーク時はシステム色に合わせる
        plot.DataBackground.Color = ToPlot(System.Drawing.SystemColors.Window);
        plot.FigureBackground.Color = ToPlot(System.Drawing.SystemColors.Control);
        plot.Axes.Color(ToPlot(System.Drawing.SystemColors.WindowText));
        // The grid and the legend outline use fixed grays because there is no system color for
        // them.
        plot.Grid.MajorLineColor = new Color(72, 72, 72);
        plot.Legend.BackgroundColor = ToPlot(System.Drawing.SystemColors.Control);
        plot.Legend.FontColor = ToPlot(System.Drawing.SystemColors.WindowText);
        plot.Legend.OutlineColor = new Color(96, 96, 96);
    }

    // 右クリックメニューを日本語にする
    public static void LocalizeMenu(FormsPlot control)
    {
        // A control whose menu is of another type keeps its default menu unchanged.
        if (control.Menu is not FormsPlotMenu menu) return;
        // Clearing removes the built-in items, so only the three items added below remain.
        menu.Clear();
        menu.Add("画像を保存...", p => menu.OpenSaveImageDialog(p));
        menu.Add("クリップボードにコピー", p => menu.CopyImageToClipboard(p));
        menu.AddSeparator();
        menu.Add("全体を表示", p => menu.Autoscale(p));
    }

    /// <summary>
    /// Alpha is dropped, so every converted color is opaque; for example,
    /// System.Drawing.Color.Transparent becomes opaque white.
    /// </summary>
    public static Color ToPlot(System.Drawing.Color c) => new(c.R, c.G, c.B);
}
