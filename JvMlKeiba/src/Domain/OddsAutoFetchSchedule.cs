/*
 * Decides when each race's odds should next be fetched, with shorter intervals as post time nears.
 * IntervalSeconds places the time left before post into one of five TierMinutes tiers, or the slot
 * beyond them, and picks the matching entry of a six-slot seconds array that Normalize checks
 * first. Each instance keeps an in-memory map from race code to next due time. MarkFetched writes
 * that map, and Due and NextDue read it to choose which races to fetch now and when to check
 * again. IsTarget and IsAwaitingResult drop races with results or cancellations, and differ only
 * in how long after post they keep a race.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// オッズ自動取得の間隔制御。発走までの残り時間に応じて、レースごとの次回取得時刻を決める。
/// </summary>
public sealed class OddsAutoFetchSchedule
{
    /// <summary>間隔の段（発走までの残り分）。</summary>
    private static readonly int[] TierMinutes = [30, 60, 120, 180, 480];

    /// <summary>間隔の下限（秒）。</summary>
    public const int MinSeconds = 15;

    /// <summary>設定値を検証する（要素数が違えば既定値、各値は下限・上限に収める）</summary>
    public static int[] Normalize(int[] seconds)
        => seconds != null && seconds.Length == DefaultSeconds.Length
            ? [.. seconds.Select(s => Math.Clamp(s, MinSeconds, MaxSeconds))]
            : [.. DefaultSeconds];

    /// <summary>秒数を「分秒」表記にする</summary>
    public static string DescribeSeconds(int seconds)
        => seconds >= 60 && seconds % 60 != 0
            ? $"{seconds / 60}分{seconds % 60}秒"
            : seconds >= 60 ? $"{seconds / 60}分" : $"{seconds}秒";

    /// <summary>間隔の上限（秒）。</summary>
    public const int MaxSeconds = 7200;

    /// <summary>発走からこの時間（分）が過ぎたら取得対象から外す。</summary>
    public const int AfterPostMinutes = 10;

    /// <summary>発走から結果待ちとして扱う時間（分）。</summary>
    public const int ResultWaitMinutes = 120;

    /// <summary>TierMinutes の各段に対応する間隔（秒）。要素数は TierMinutes + 1（最後が「それより先」）。</summary>
    public static readonly int[] DefaultSeconds = [300, 300, 900, 900, 900, 1800];

    /// <summary>
    /// Display names for the six interval slots, in the same order as DefaultSeconds.
    /// </summary>
    public static readonly IReadOnlyList<string> TierNames =
    [
        "発走まで 30分以内",
        "発走まで 1時間以内",
        "発走まで 2時間以内",
        "発走まで 3時間以内",
        "発走まで 8時間以内",
        "それより先",
    ];

    /// <param name="seconds">間隔（秒）の取得元。呼ぶたびに読む</param>
    public OddsAutoFetchSchedule(Func<int[]>? seconds = null) => _seconds = seconds ?? (() => DefaultSeconds);
    /// <summary>
    /// Invoked on every MarkFetched, so changed settings apply from the next fetch.
    /// </summary>
    private readonly Func<int[]> _seconds;

    /// <summary>
    /// 発走時刻までの残りに応じた間隔。発走時刻が無いか既に過ぎていれば最短の段の間隔。
    /// </summary>
    public static int IntervalSeconds(DateTime? post, DateTime now, int[]? seconds = null)
    {
        // A wrong-length array falls back to the defaults, and each value is held within 15 to
        // 7200 seconds.
        seconds = Normalize(seconds ?? DefaultSeconds);
        if (post is not { } p || p <= now) return seconds[0];
        var minutes = (p - now).TotalMinutes;
        // Bounds are inclusive and checked from the smallest: exactly 30 minutes left gives
        // seconds[0], and 45 minutes gives seconds[1].
        for (var i = 0; i < TierMinutes.Length; i++)
            if (minutes <= TierMinutes[i]) return seconds[i];
        // More than 480 minutes left, e.g. 600, takes the last slot, 1800 seconds by default.
        return seconds[^1];
    }

    /// <summary>発走予定時刻（発走時刻 + レースコードの日付。取れなければ null）</summary>
    public static DateTime? PostOf(Entities.Race race)
        => race.HassoTime.HasValue ? race.HassoTime.ToDateTime(race.RaceCode.RaceDate) : null;

    /// <summary>
    /// レースを取得の対象にするか。結果が出たレースと取消のレースは外す。
    /// 発走 + AfterPostMinutes までは対象、発走時刻が無いレースは対象に残す。
    /// </summary>
    public static bool IsTarget(Entities.Race race, DateTime now)
    {
        if (race.DataKubun.HasResult || race.DataKubun.IsCancelled)
            return false;
        return PostOf(race) is not { } p || now <= p.AddMinutes(AfterPostMinutes);
    }

    /// <summary>
    /// 結果待ちか。結果が出たレースと取消のレースは外す。
    /// 発走 + ResultWaitMinutes までは結果待ち、発走時刻が無いレースも結果待ちとする。
    /// </summary>
    public static bool IsAwaitingResult(Entities.Race race, DateTime now)
    {
        if (race.DataKubun.HasResult || race.DataKubun.IsCancelled)
            return false;
        // Same test as IsTarget but with a 120-minute window, so a race stays awaiting its result
        // well after it stops being fetched.
        return PostOf(race) is not { } p || now <= p.AddMinutes(ResultWaitMinutes);
    }

    /// <summary>
    /// A race is due if it was never marked or its time has passed; ordering is by post time, races
    /// without one last, then by race code.
    /// </summary>
    public List<Entities.Race> Due(IEnumerable<Entities.Race> targets, DateTime now)
        => [.. targets
            .Where(r => !_nextDue.TryGetValue(r.RaceCode.Value, out var d) || d <= now)
            .OrderBy(r => PostOf(r) ?? DateTime.MaxValue)
            .ThenBy(r => r.RaceCode.Value, StringComparer.Ordinal)];

    /// <summary>
    /// Overwrites any earlier entry; the tier comes from the time left now, so repeated fetches
    /// move to shorter intervals as post nears.
    /// </summary>
    public void MarkFetched(Entities.Race race, DateTime now)
        => _nextDue[race.RaceCode.Value] = now.AddSeconds(IntervalSeconds(PostOf(race), now, _seconds()));

    public DateTime? NextDue(IEnumerable<Entities.Race> targets, DateTime now)
    {
        DateTime? due = null;
        foreach (var r in targets)
        {
            // An unmarked race counts as due now; the result is null only when targets is empty.
            var d = _nextDue.TryGetValue(r.RaceCode.Value, out var dd) ? dd : now;
            if (due == null || d < due) due = d;
        }
        return due;
    }

    // 次に取る予定（メモリのみ）
    private readonly Dictionary<string, DateTime> _nextDue = new(StringComparer.Ordinal);
}
