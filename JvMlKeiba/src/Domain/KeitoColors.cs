/*
 * Stores colors per lineage ID and resolves a lineage's color by falling back to ancestor IDs. Set
 * stores colors as opaque, and Of trims the ID two characters at a time until a stored color is
 * found. The static helpers convert colors to and from "#RRGGBB" and choose black or white text
 * for a background.
 */
using System.Globalization;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// 系統色。
/// </summary>
public sealed class KeitoColors
{
    /// <summary>
    /// 系統色のパステルパレット。
    /// </summary>
    public static readonly IReadOnlyList<Color> PastelPalette =
    [
        Color.FromArgb(255, 214, 214), Color.FromArgb(255, 227, 196), Color.FromArgb(255, 244, 191), Color.FromArgb(223, 242, 194),
        Color.FromArgb(200, 238, 217), Color.FromArgb(198, 233, 245), Color.FromArgb(211, 220, 248), Color.FromArgb(234, 215, 245),
        Color.FromArgb(255, 179, 186), Color.FromArgb(255, 203, 154), Color.FromArgb(255, 232, 138), Color.FromArgb(195, 232, 141),
        Color.FromArgb(159, 224, 192), Color.FromArgb(157, 215, 238), Color.FromArgb(177, 193, 242), Color.FromArgb(218, 182, 238),
    ];

    /// <summary>
    /// Keys are compared ordinally, so lookups match IDs character for character.
    /// </summary>
    private readonly Dictionary<string, Color> _byKeitoId = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, Color> ByKeitoId => _byKeitoId;

    /// <summary>自分自身に付いた系統色。親の系統からは引かない。</summary>
    public Color? Own(string? keitoId) => keitoId != null && _byKeitoId.TryGetValue(keitoId, out var c) ? c : null;

    public void Set(string? keitoId, Color? color)
    {
        // A null or empty ID is ignored rather than stored.
        if (string.IsNullOrEmpty(keitoId)) return;
        if (color != null)
        {
            // 不透明にして保存する
            var c = color.Value;
            // The alpha channel is forced to 255, so a translucent input is saved opaque.
            _byKeitoId[keitoId] = Color.FromArgb(255, c.R, c.G, c.B);
        }
        else _byKeitoId.Remove(keitoId);
    }

    /// <summary>系統の色。なければ null。</summary>
    public Color? Of(Keito? keito) => keito == null ? null : Of(keito.KeitoId);

    /// <summary>
    /// 系統色。自分自身に色が無ければ、ID を 2 桁ずつ縮めて親の系統の色を引く。
    /// </summary>
    public Color? Of(string? keitoId)
    {
        var key = keitoId ?? "";
        // For example, "01010802" tries "01010802", then "010108", then "0101", then "01". A
        // one-character remainder ends the loop, so odd-length IDs never look up their last single
        // character.
        while (key.Length >= 2)
        {
            if (_byKeitoId.TryGetValue(key, out var c)) return c;
            key = key.Substring(0, key.Length - 2);
        }
        return null;
    }

    /// <summary>
    /// 背景色に対して読みやすい文字色（明るい背景なら黒、暗い背景なら白）
    /// </summary>
    public static Color TextColorOn(Color back) => Theme.IsLightBack(back) ? Color.Black : Color.White;

    /// <summary>
    /// Alpha is dropped from the output, matching the opaque colors that Set stores.
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>"#RRGGBB" 形式の色を読む。# は省略できる。読めなければ null。</summary>
    public static Color? ParseHex(string? s)
    {
        s = (s ?? "").Trim().TrimStart('#');
        // Exactly six hex digits are required after trimming, so "#1A2B3C" yields R=0x1A, G=0x2B,
        // B=0x3C, while "FFF" returns null.
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return null;
        return Color.FromArgb(255, v >> 16 & 0xFF, v >> 8 & 0xFF, v & 0xFF);
    }
}
