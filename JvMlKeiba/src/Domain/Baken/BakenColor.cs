using System.Drawing;

namespace JvMlKeiba.Domain.Baken;

/// <summary>馬券画面の配色ルール。</summary>
public static class BakenColor
{
    /// <summary>セグメントで選んだ馬・枠の表示色（明るいテーマでは薄い青）。</summary>
    public static Color Picked => Theme.Pick(Color.FromArgb(204, 228, 247), Color.FromArgb(38, 79, 120));

    /// <summary>的中の馬券の表示色。</summary>
    public static Color Hit => Theme.Pick(Color.FromArgb(0, 122, 51), Theme.DarkGreen);

    /// <summary>収支に応じた表示色。プラスは青、マイナスは赤、0 は色なし。</summary>
    public static Color? Profit(long value) =>
        value > 0 ? Theme.Pick(Color.FromArgb(10, 88, 176), Color.FromArgb(122, 184, 255))
        : value < 0 ? Theme.Pick(Color.FromArgb(192, 0, 0), Theme.DarkRed)
        : null;
}
