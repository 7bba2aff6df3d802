/*
 * Works out the minutes until a race starts and turns them into chip text and colours. MinutesOf
 * returns null for any race that should show nothing; the other methods take its non-null result.
 * The chip is "soon" below SoonMinutes, and its colours come from Theme.Pick.
 */
using System;
using System.Drawing;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// 発走までの表示。結果の出たレース・中止・発走時刻の無いレース・発走済みのレースは表示しない。
/// </summary>
public static class ToPost
{
    /// <summary>これ未満の残り分数を「発走間近」とする。</summary>
    public const double SoonMinutes = 30;

    /// <summary>描き換え周期。</summary>
    public const int TickMilliseconds = 15000;

    /// <summary>
    /// 残りの分数。表示しないレースは null。
    /// </summary>
    public static double? MinutesOf(Race? race, DateTime now)
    {
        // The null check on race comes first, so DataKubun is only read on a real race.
        if (race is null || race.DataKubun!.HasResult || race.DataKubun.IsCancelled || !race.HassoTime.HasValue) return null;

        var start = race.HassoAsDateTime;
        // A default DateTime is treated the same as a missing start time.
        if (start == default) return null;

        double minutes = (start - now).TotalMinutes;
        // Exactly 0 still counts as upcoming; only a negative value means the race has started.
        return minutes < 0 ? null : minutes;     // 発走済み
    }

    /// <summary>60分未満は分だけ。それ以上は時間（端数があれば分も添える）。</summary>
    public static string Text(double minutes)
    {
        // Rounding comes first, so 59.6 shows as 1時間 rather than 60分, and 125 becomes 2時間5分.
        int total = (int)Math.Round(minutes);
        if (total < 60) return $"{total}分";

        int hours = total / 60, rest = total % 60;
        return rest is 0 ? $"{hours}時間" : $"{hours}時間{rest}分";
    }

    public static string ChipText(double minutes) => "発走まで " + Text(minutes);

    public static bool IsSoon(double minutes) => minutes < SoonMinutes;

    public static Color ChipBackColor(double minutes) =>
            IsSoon(minutes) ? Theme.Pick(Color.FromArgb(255, 236, 236),Color.FromArgb(90, 36, 36)) : ChipColors.Neutral;

    /// <summary>
    /// Color.Empty when not soon leaves the text colour to whoever draws the chip.
    /// </summary>
    public static Color ChipTextColor(double minutes) =>
            IsSoon(minutes) ? Theme.Pick(Color.FromArgb(197, 1, 2),Color.FromArgb(255, 176, 176)) : Color.Empty;
}
