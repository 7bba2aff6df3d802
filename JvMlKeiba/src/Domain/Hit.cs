using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 的中状況の装飾色。
/// </summary>
public static class Hit
{
    /// <summary>的中の背景色（ライトは薄緑、ダークは暗緑）。</summary>
    public static Color BackColor => Theme.Pick(Color.FromArgb(0xB8, 0xEE, 0xB8), Color.FromArgb(0x2E, 0x5A, 0x36));
}
