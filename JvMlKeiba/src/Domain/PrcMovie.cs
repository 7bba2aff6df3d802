/*
 * Builds the video link for a race from its 16-digit race code and a video kind, and lists the
 * kinds with their display captions.
 */
using System.Globalization;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// PRC の動画 URL を組み立てる。
/// </summary>
public static class PrcMovie
{
    /// <summary>動画の種類と表示名</summary>
    public static readonly IReadOnlyList<(PrcMovieKind Kind, string Caption)> Kinds =
    [
        (PrcMovieKind.Normal, "通常"),
        (PrcMovieKind.Patrol, "パトロール"),
        (PrcMovieKind.Multi, "マルチ"),
        (PrcMovieKind.Paddock, "パドック"),
    ];

    /// <summary>
    /// Normal and any unlisted kind get no suffix.
    /// </summary>
    private static string Suffix(PrcMovieKind kind) => kind switch
    {
        PrcMovieKind.Patrol => "_a",
        PrcMovieKind.Multi => "_m",
        PrcMovieKind.Paddock => "_p",
        _ => "",
    };

    /// <summary>
    /// レースの動画 URL。target は '{年}/{年月日}/{年%100:00}{場 x}{回 x}{日 x}{R x}{種類の接尾辞}'。
    /// レースコードが 16 桁の数字でなければ null。
    /// </summary>
    public static string? BuildUrl(RaceCode raceCode, PrcMovieKind kind)
    {
        var code = raceCode.Value;
        // Reads a two-digit field of the code; it is only called after the length and digit check
        // below.
        int Part(int start) => int.Parse(code.Substring(start, 2), CultureInfo.InvariantCulture);
        if (code.Length != 16 || !VoUtil.IsAllDigits(code))
            return null;
        var date = code[..8];
        var year = int.Parse(code[..4], CultureInfo.InvariantCulture);
        // Each two-digit field from offset 8 is written in hex, so 11 becomes b and 05 becomes 5,
        // while the year keeps its last two digits, 2024 giving 24.
        var target = string.Create(CultureInfo.InvariantCulture,
            $"race/{year}/{date}/{year % 100:00}{Part(8):x}{Part(10):x}{Part(12):x}{Part(14):x}{Suffix(kind)}");
        return "https://regist.prc.jp/api/windowopen.aspx?target=" + target + "&quality=4&view=1";
    }
}
