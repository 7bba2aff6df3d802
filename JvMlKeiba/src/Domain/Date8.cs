/*
 * Converts between yyyyMMdd strings and DateTime using the invariant culture, with throwing and
 * non-throwing variants. The day-difference and add helpers parse the string, do DateTime
 * arithmetic, and format back through ToDate8.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace JvMlKeiba.Domain;

/// <summary>8 桁日付文字列 `yyyyMMdd` と DateTime の相互変換。</summary>
public static class Date8
{
    private const string Format = "yyyyMMdd";

    /// <summary>厳密に解析する。</summary>
    public static DateTime Parse(string date8) => DateTime.ParseExact(date8, Format, CultureInfo.InvariantCulture);

    /// <summary>失敗時に <see langword="false"/> を返す解析(空や誤長の入力を値にしないため)。</summary>
    public static bool TryParse(string date8, out DateTime date)
        => DateTime.TryParseExact(date8, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>非例外送出の解析。解析できなければ <c>null</c>。</summary>
    public static DateTime? TryParse(string date8)
        => TryParse(date8, out var date) ? date : null;

    /// <summary>
    /// MM and dd are zero-padded and yyyy pads to four digits, so the output is eight characters
    /// and round-trips through Parse.
    /// </summary>
    public static string ToDate8(this DateTime date) => date.ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>日付差の日数(<paramref name="to"/> - <paramref name="from"/>。正規形の2日付を渡すこと)。</summary>
    public static int Days(string from, string to) => (Parse(to) - Parse(from)).Days;

    /// <summary>解析できない値を含めば <c>null</c>(非例外送出の差)。</summary>
    public static int? TryDays(string from, string to)
        => TryParse(from, out var d1) && TryParse(to, out var d2)
            ? (d2 - d1).Days
            : null;

    /// <summary>日付差の絶対値(日数)。並び順に依存しない。</summary>
    public static int? TryAbsDays(string a, string b)
        => TryDays(a, b) is { } d ? Math.Abs(d) : (int?)null;

    /// <summary>
    /// Parse throws on malformed input. Month and year boundaries are handled by DateTime, so
    /// adding 1 to the last day of a month gives the first day of the next month.
    /// </summary>
    public static string AddDays(string date8, int days) => Parse(date8).AddDays(days).ToDate8();

    /// <summary>年数の加算。</summary>
    public static string AddYears(string date8, int years) => Parse(date8).AddYears(years).ToDate8();
}
