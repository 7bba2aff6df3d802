/*
 * Maps an expected value to a display color through bands with ascending upper bounds, and
 * converts colors to and from "#RRGGBB". ColorFor returns the first band whose bound exceeds the
 * value, or the first band with no bound. Normalize turns an edited band list into that shape.
 */
namespace JvMlKeiba.Domain.Baken;

using System.Globalization;
using System.Drawing;

/// <summary>期待値ごとに付ける色</summary>
public sealed class ExpectedValueBand
{
    /// <summary>期待値がこの値より小さいときに使う色（空なら最後のセル）</summary>
    public double? Upper { get; set; }
    /// <summary><c>#RRGGBB</c></summary>
    public string Color { get; set; } = "";
}

/// <summary>期待値ごとに付ける色のまとめ</summary>
public static class ExpectedValueColors
{
    /// <summary>既定の色</summary>
    public static List<ExpectedValueBand> Default() =>
    [
        new() { Upper = 0.8, Color = "#D7D7D7" },
        new() { Upper = 1.0, Color = "#E6E6E6" },
        new() { Upper = 1.2, Color = "#FFF6C2" },
        new() { Upper = 1.5, Color = "#D6EEFF" },
        new() { Upper = null, Color = "" },
    ];

    /// <summary>期待値に合う色</summary>
    public static Color ColorFor(
        IReadOnlyList<ExpectedValueBand>? bands, double ev)
    {
        foreach (var band in bands ?? Default())
        {
            // With the default bands, ev 1.1 skips 0.8 and 1.0 and stops at 1.2 ("#FFF6C2"). Ev
            // 2.0 reaches the bound-less band, whose empty color parses to Color.Empty.
            if (band.Upper is { } u && ev >= u) continue;
            return Parse(band.Color);
        }

        // Reached only when every band has an upper bound at or below ev.
        return Color.Empty;
    }

    /// <summary>色の文字列を色に直す</summary>
    public static Color Parse(string? hex) =>
        hex != null && hex.Length == 7 && hex[0] == '#'
            && int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? Color.FromArgb(v >> 16 & 0xFF, v >> 8 & 0xFF, v & 0xFF)
            : Color.Empty;

    /// <summary>色を設定の形に直す</summary>
    public static string ToHex(Color c) => c.IsEmpty ? "" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>上限のないセルを 1 つだけにする</summary>
    public static List<ExpectedValueBand> Normalize(IReadOnlyList<ExpectedValueBand>? bands)
    {
        // Null or empty input falls back to the default bands.
        if (bands is not { Count: > 0 }) return Default();
        var list = bands
            .Where(b => b.Upper is > 0)
            .OrderBy(b => b.Upper)
            .Select(b => new ExpectedValueBand { Upper = b.Upper, Color = b.Color ?? "" })
            .ToList();
        // Only the last bound-less band's color survives, so the result ends with exactly one
        // catch-all band.
        var last = bands.LastOrDefault(b => b.Upper == null);
        list.Add(new ExpectedValueBand { Upper = null, Color = last?.Color ?? "" });
        return list;
    }
}
