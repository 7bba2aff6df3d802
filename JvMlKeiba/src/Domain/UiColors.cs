/*
 * Holds the application's screen colours. Properties call Theme.Pick on every read, so they follow
 * the current mode and any light forced by Theme.ForLight. The readonly fields are fixed once and
 * look the same in both modes: header bands, sort markers, item-kind strips, MDI window chrome and
 * the splash screen. To make a fixed colour follow the mode, it must become a property using
 * Theme.Pick.
 */
using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 画面で使う色。ライト/ダークで変わるものは <see cref="Theme.Pick"/> で選ぶ。
/// </summary>
public static class UiColors
{
    /// <summary>色付きの地の上の白。</summary>
    public static Color OnFill => Color.White;

    /// <summary>
    /// Row headers are a step darker than the stripe colour in light mode and a step lighter in
    /// dark mode, so they stand apart from the rows.
    /// </summary>
    public static Color GridRowHeaderBack => Theme.Pick(Color.FromArgb(208, 208, 208), Color.FromArgb(64, 64, 64));

    public static Color GridRowHeaderText => Theme.Pick(Color.FromArgb(32, 32, 32), Color.FromArgb(224, 224, 224));

    public static Color GridStripeBack => Theme.Pick(Color.FromArgb(244, 244, 244), Color.FromArgb(58, 58, 58));

    /// <summary>
    /// In light mode this takes the system control colour rather than a fixed RGB, so it follows
    /// the OS palette.
    /// </summary>
    public static Color GridLine => Theme.Pick(SystemColors.ControlLight, Color.FromArgb(80, 80, 80));

    public static Color TreeNodeBack => Theme.Pick(Color.FromArgb(244, 246, 248), Color.FromArgb(42, 46, 51));
    /// <summary>
    /// 個数を示すバッジの地。
    /// </summary>
    public static readonly Color CountBadgeFill = Color.FromArgb(28, 111, 200);

    /// <summary>
    /// The dark value reuses Theme.DarkGreen so it matches the shared dark palette.
    /// </summary>
    public static Color StepDone => Theme.Pick(Color.FromArgb(59, 109, 17), Theme.DarkGreen);

    /// <summary>
    /// 列ヘッダー帯の濃い灰。ライト／ダークを通して同じ。
    /// </summary>
    public static readonly Color GridHeaderBack = Color.FromArgb(88, 88, 88);

    /// <summary>
    /// White text on the fixed dark grey band stays readable in either mode.
    /// </summary>
    public static readonly Color GridHeaderText = Color.White;

    public static readonly Color GridHeaderLine = Color.FromArgb(128, 128, 128);

    /// <summary>現在行の左端の帯。</summary>
    public static readonly Color GridCurrentRowLine = Color.FromArgb(240, 120, 20);

    /// <summary>
    /// 列クリックでの降順／昇順の色。
    /// </summary>
    public static readonly Color SortDescendingBack = Color.FromArgb(31, 95, 168);
    /// <summary>
    /// Orange for ascending contrasts with the blue used for descending.
    /// </summary>
    public static readonly Color SortAscendingBack = Color.FromArgb(196, 98, 0);

    /// <summary>
    /// 項目の種類を示す左の色帯。ルール＝オレンジ／特徴＝青／列＝灰。
    /// </summary>
    public static readonly Color ItemKindRule = Color.FromArgb(176, 90, 0);
    /// <summary>
    /// Blue and grey complete the three kind strips, one colour per kind.
    /// </summary>
    public static readonly Color ItemKindFeature = Color.FromArgb(47, 111, 179);
    public static readonly Color ItemKindColumn = Color.FromArgb(107, 107, 107);

    public static readonly Color DarkChromeLine = Color.FromArgb(90, 90, 90);

    public static readonly Color MdiCaptionActive = Color.FromArgb(32, 32, 32);

    /// <summary>
    /// The inactive caption is slightly lighter than the active one, and its text is dimmer.
    /// </summary>
    public static readonly Color MdiCaptionInactive = Color.FromArgb(43, 43, 43);

    public static readonly Color MdiFrameLine = Color.FromArgb(90, 90, 90);

    public static readonly Color MdiCaptionText = Color.FromArgb(240, 240, 240);

    public static readonly Color MdiCaptionTextInactive = Color.FromArgb(150, 150, 150);

    public static readonly Color MdiButtonHot = Color.FromArgb(62, 62, 62);

    public static readonly Color MdiButtonPressed = Color.FromArgb(80, 80, 80);

    /// <summary>
    /// The pressed state is a darker red than the hover state, giving visible feedback on click.
    /// </summary>
    public static readonly Color MdiCloseButtonHot = Color.FromArgb(196, 43, 28);

    public static readonly Color MdiCloseButtonPressed = Color.FromArgb(150, 35, 25);

    public static readonly Color SplashBack = Color.FromArgb(6, 10, 22);

    public static readonly Color SplashText = Color.FromArgb(245, 248, 252);

    public static readonly Color SplashAccent = Color.FromArgb(216, 190, 130);

    public static readonly Color SplashMuted = Color.FromArgb(160, 175, 195);

    public static readonly Color SplashLine = Color.FromArgb(60, 90, 140);

    /// <summary>
    /// Alpha 170 makes this a translucent black, so the content behind it shows through.
    /// </summary>
    public static readonly Color SplashShadow = Color.FromArgb(170, 0, 0, 0);
}
