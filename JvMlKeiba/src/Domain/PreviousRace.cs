/*
 * Works on a horse's past runs, listed newest first. It picks the latest run, tells whether the
 * jockey or the track type changed from that run, and counts the days since the last real run.
 * CountsAsRan is the shared test: the horse was not scratched and the race was not cancelled. Ran,
 * FindLastRan and DaysSince all build on it.
 */
namespace JvMlKeiba.Domain;

using JvMlKeiba.Domain.Entities;

/// <summary>
/// 出走馬の前走に関する判定。
/// </summary>
public static class PreviousRace
{
    /// <summary>過去戦績（レース日の新しい順）の先頭。無ければ null</summary>
    public static RaceUma? Find(IReadOnlyList<RaceUma>? pastNewestFirst)
        => pastNewestFirst is { Count: > 0 } ? pastNewestFirst[0] : null;

    /// <summary>騎手が替わったか（どちらかの騎手コードが無ければ変更なしとする）</summary>
    public static bool IsKishuChanged(RaceUma current, RaceUma? previous)
        => current != null && previous != null
            && current.KishuCode != "" && previous.KishuCode != ""
            && current.KishuCode != previous.KishuCode;

    /// <summary>トラック種類が替わったか（芝 ↔ ダート）</summary>
    public static bool IsTrackChanged(Race? current, RaceUma? previous)
        => current != null && previous?.Race != null
            && current.Track.TypeShort != previous.Race.Track.TypeShort;

    /// <summary>
    /// 出走したとみなせるか（出走取消の馬と取消になったレースは除く）。
    /// </summary>
    public static bool CountsAsRan(RaceUma? raceUma, Race? race)
        => raceUma != null && race != null && !raceUma.IsScratched && !race.DataKubun.IsCancelled;

    /// <summary>出走したと確認できた走り（レース日の新しい順）</summary>
    public static List<RaceUma> Ran(IEnumerable<RaceUma>? pastNewestFirst)
        => pastNewestFirst?.Where(p => CountsAsRan(p, p.Race)).ToList() ?? [];

    /// <summary>出走したと確認できた最新の走り</summary>
    public static RaceUma? FindLastRan(IEnumerable<RaceUma>? pastNewestFirst)
    {
        if (pastNewestFirst == null)
            return null;
        // Returns the first run that passes CountsAsRan, so scratched runs and cancelled races at
        // the head are skipped; this equals the first item of Ran without building the list.
        foreach (var pastNewstFirst in pastNewestFirst)
        {
            if (CountsAsRan(pastNewstFirst, pastNewstFirst.Race))
                return pastNewstFirst;
        }
        // Null when the list is empty or no run counts.
        return null;
    }

    /// <summary>
    /// 直近の出走から今回のレースまでの日数（どちらかが無ければ null）
    /// </summary>
    public static int? DaysSince(RaceUma? lastRan, string? raceDate)
        => lastRan != null && raceDate != null ? DaysBetween(lastRan.RaceCode.RaceDate, raceDate) : null;

    /// <summary>日付（yyyyMMdd）の差（日）</summary>
    public static int DaysBetween(string from, string to)
        => (Date8.Parse(to) - Date8.Parse(from)).Days;
}
