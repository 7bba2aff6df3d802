/*
 * Turns date8 strings, parsed by Date8.TryParse, into a weekday character, a date with its
 * weekday, or a weekend text color chosen by theme.
 */
using System;
using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 日付と曜日の表示。
/// </summary>
public static class Youbi
{
    public static string Of(string date8) =>
        Date8.TryParse(date8, out var d) ? Of(d) : "";

    /// <summary>
    /// Indexes the seven-character string by DayOfWeek, where Sunday is 0.
    /// </summary>
    public static string Of(DateTime date) => "日月火水木金土"[(int)date.DayOfWeek].ToString();

    /// <summary>
    /// Unparseable input is returned unchanged instead of emptied.
    /// </summary>
    public static string WithDate(string date8) =>
        Date8.TryParse(date8, out var d) ? $"{d:yyyy/MM/dd}({Of(d)})" : date8;

    /// <summary>土曜・日曜の文字色（テーマ対応）。平日と不正な日付は null。</summary>
    public static Color? TextColor(string date8)
    {
        if (!Date8.TryParse(date8, out var d)) return null;
        return d.DayOfWeek switch
        {
            DayOfWeek.Saturday => Theme.Pick(Color.FromArgb(0, 51, 204), Color.FromArgb(127, 168, 255)),
            DayOfWeek.Sunday => Theme.Pick(Color.FromArgb(176, 16, 16), Color.FromArgb(255, 138, 138)),
            _ => null
        };
    }
}
