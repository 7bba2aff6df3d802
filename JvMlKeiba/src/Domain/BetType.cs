/*
 * Defines the eight bet kinds as fixed instances of a value type, each holding a display name,
 * back and text colors, whether horse order matters, whether one horse number identifies a bet,
 * and the per-set odds byte count. Takeout is derived from the name, and FromName finds an
 * instance by searching All.
 */
using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 式別（8種）: 名称・色・賭け方式を束ねた値。
/// </summary>
public readonly struct BetType
{
    /// <summary>
    /// These colors must stay declared above the instances, because static initializers run in
    /// textual order; moved below, each instance would capture default colors.
    /// </summary>
    private static readonly Color Ao = Color.FromArgb(0, 0, 192), Aka = Color.FromArgb(197, 1, 2),
        Midori = Color.FromArgb(0, 204, 0), Momo = Color.FromArgb(195, 0, 194),
        Ki = Color.FromArgb(229, 238, 0), Mizu = Color.FromArgb(4, 198, 197),
        Aozumi = Color.FromArgb(0, 0, 243), Daidai = Color.FromArgb(250, 100, 5);

    public static readonly BetType Tansho = new("単勝", Ao, Color.White, false, true, 4);
    public static readonly BetType Fukusho = new("複勝", Aka, Color.White, false, true, 4);
    public static readonly BetType Wakuren = new("枠連", Midori, Color.Black, false, false, 5);
    public static readonly BetType Umaren = new("馬連", Momo, Color.White, false, false, 6);
    public static readonly BetType Umatan = new("馬単", Ki, Color.Black, true, false, 6);
    public static readonly BetType Wide = new("ワイド", Mizu, Color.Black, false, false, 5);
    public static readonly BetType Sanrenpuku = new("三連複", Aozumi, Color.White, false, false, 6);
    public static readonly BetType Sanrentan = new("三連単", Daidai, Color.White, true, false, 7);

    /// <summary>
    /// All must follow the eight fields it lists for the same reason, and its order is the order
    /// FromName searches.
    /// </summary>
    public static readonly BetType[] All = [Tansho, Fukusho, Wakuren, Umaren, Umatan, Wide, Sanrenpuku, Sanrentan];

    private readonly string _name;

    private BetType(string name, Color back, Color text, bool ordered, bool byUmaban, int oddsBytes)
    {
        _name = name;
        BackColor = back;
        TextColor = text;
        Ordered = ordered;
        ByUmaban = byUmaban;
        OddsBytes = oddsBytes;
    }

    /// <summary>
    /// A default BetType has a null name, so Name yields an empty string and Takeout falls to the
    /// 0.225 branch.
    /// </summary>
    public string Name => _name ?? "";
    public Color BackColor { get; }
    public Color TextColor { get; }

    /// <summary>順序付きか（馬単・三連単）</summary>
    public bool Ordered { get; }

    /// <summary>馬番号1つで表せるか（単勝・複勝）</summary>
    public bool ByUmaban { get; }

    /// <summary>1セットのバッファバイト数（min値）</summary>
    public int OddsBytes { get; }

    /// <summary>オッズ表示の区切り長</summary>
    public int OddsWidth => OddsBytes + 1;

    /// <summary>控除率（単勝・複勝20%／馬単・三連複25%／三連単27.5%／他22.5%）</summary>
    public double Takeout => Name switch
    {
        "単勝" or "複勝" => 0.2,
        "馬単" or "三連複" => 0.25,
        "三連単" => 0.275,
        _ => 0.225
    };

    /// <summary>
    /// Any unmatched name, including null or empty, returns Tansho, so a Tansho result does not
    /// prove the name matched.
    /// </summary>
    public static BetType FromName(string name)
    {
        foreach (var t in All)
            if (t.Name == name) return t;
        return Tansho;
    }
}
