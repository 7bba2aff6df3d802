/*
 * Computes per-jockey statistics for each JRA race date in a range, as of the moment before that
 * day's races. It produces a yearly snapshot over the configured groups and a recent snapshot
 * split by period and track. Run walks race dates forward from 365 days before the range start.
 * ReadDay turns each day into window entries plus the set of riding jockeys. Snapshot and
 * RecentSnapshot unpack the windows' flat counts for each jockey into entities, which Run passes
 * to a sink before the day itself is added. SaveByRaceDateRange buffers the sink output and saves
 * both tables in step, while the Calculate methods only collect the output.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 騎手統計 <c>kishu_analytics</c> / <c>kishu_recent_analytics</c> — 1 日分を計算して保存しておくサービス
/// （出馬表で毎回計算すると少し時間がかかる）。過去窓は
/// 対象日の 365 日前から前日までを持ち越して作る。年間成績と直近成績は
/// 同じ 1 本の流れから取る。JRA のレースの騎手だけが対象。
/// </summary>
public sealed class KishuAnalyticsService
{
    /// <summary>過去窓の日数</summary>
    public const int WindowDays = 365;

    /// <summary>
    /// The flush test looks only at the yearly batch; the recent batch is always flushed at the
    /// same moment, so both tables are written for the same set of days.
    /// </summary>
    private const int SaveBatchSize = 2000;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly KishuAnalyticsRepository _kishuAnalyticsRepository;
    private readonly KishuRecentAnalyticsRepository _kishuRecentAnalyticsRepository;

    public KishuAnalyticsService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository,
        KishuAnalyticsRepository kishuAnalyticsRepository, KishuRecentAnalyticsRepository kishuRecentAnalyticsRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _kishuAnalyticsRepository = kishuAnalyticsRepository;
        _kishuRecentAnalyticsRepository = kishuRecentAnalyticsRepository;
    }

    public KishuAnalytics? GetByRaceDateAndKishuCode(string raceDate, string kishuCode)
        => _kishuAnalyticsRepository.FindByRaceDateAndKishuCode(raceDate, kishuCode);

    /// <summary>
    /// この日付、この騎手の直近成績の統計（なければ null）。
    /// </summary>
    public KishuRecentAnalytics? GetRecentByRaceDateAndKishuCode(string raceDate, string kishuCode)
        => _kishuRecentAnalyticsRepository.FindByRaceDateAndKishuCode(raceDate, kishuCode);

    /// <summary>
    /// 開催日の範囲 [<paramref name="startDate"/>, <paramref name="endDate"/>]（両端含む、yyyyMMdd）の
    /// 統計を計算して保存する。過去窓は範囲の始まりの 365 日前から走査して持ち越すので、
    /// 範囲の始まりの日の統計も過去窓の満たされた状態で計算される。
    /// 保存はバッチごとに行うので、途中でキャンセルしても保存済みの分は残る。
    /// </summary>
    /// <param name="progress">進捗 1 件ごとに状態表示の文言を渡す（null でもよい）。</param>
    /// <param name="cancelled">キャンセル中なら true を返す（null なら最後まで走る）。true になった時点で保存済みまで。</param>
    public KishuAnalyticsSaveResult SaveByRaceDateRange(string startDate, string endDate,
        Action<string>? progress, Func<bool>? cancelled)
    {
        // The handles from KeepOpen are held until the method returns, so they cover every batch
        // save inside the sink and the final flush after Run.
        using var dayConnection = _kishuAnalyticsRepository.KeepOpen();
        using var recentConnection = _kishuRecentAnalyticsRepository.KeepOpen();
        var batch = new List<KishuAnalytics>();
        var recentBatch = new List<KishuRecentAnalytics>();
        var saved = 0;
        // Each sink call adds one entity per jockey to both lists, so the batches grow by the same
        // count. A whole day is appended before the threshold is checked, so a save can exceed
        // 2000 rows: going from 1950 to 2040 saves all 2040 at once.
        var result = Run(startDate, endDate, (list, recent) =>
        {
            batch.AddRange(list);
            recentBatch.AddRange(recent);
            if (batch.Count >= SaveBatchSize)
            {
                // SavedCount is built only from this Save's return value; the recent save's count
                // is not included.
                saved += _kishuAnalyticsRepository.Save(batch);
                _kishuRecentAnalyticsRepository.Save(recentBatch);
                batch.Clear();
                recentBatch.Clear();
            }
        }, progress, cancelled);
        if (batch.Count > 0)
        {
            // Rows left over after Run finishes are saved here, including after a cancellation,
            // because Run returns normally when it breaks out of the loop.
            saved += _kishuAnalyticsRepository.Save(batch);
            _kishuRecentAnalyticsRepository.Save(recentBatch);
        }

        result.SavedCount = saved;
        return result;
    }

    /// <summary>
    /// 開催日の範囲の統計を、保存せずに計算して返す。
    /// </summary>
    public List<KishuAnalytics> CalculateByRaceDateRange(string startDate, string endDate)
    {
        var all = new List<KishuAnalytics>();
        // Both kinds of window are still computed in full; only the recent list is dropped, and
        // with null progress and cancel delegates the loop runs to endDate.
        Run(startDate, endDate, (list, _) => all.AddRange(list), null, null);
        return all;
    }

    /// <summary>
    /// 開催日の範囲の直近成績を、保存せずに計算して返す。
    /// </summary>
    public List<KishuRecentAnalytics> CalculateRecentByRaceDateRange(string startDate, string endDate)
    {
        var all = new List<KishuRecentAnalytics>();
        Run(startDate, endDate, (_, recent) => all.AddRange(recent), null, null);
        return all;
    }

    /// <summary>
    /// 直近窓で出走を積む集計グループの番号（0 は全体、1 芝、2 ダート、3 障害）。
    /// それ以外の馬場は積まない。
    /// </summary>
    private static int[] RecentGroups(string trackType) => trackType switch
    {
        "shiba" => [0, 1],
        "dirt" => [0, 2],
        "shougai" => [0, 3],
        _ => [],
    };

    // 対象範囲の 365 日前から開催日を順に走査し、その日の出走を年間窓と直近窓に積む。
    // 対象範囲内の日は、積む前の時点の集計から、その日に騎乗する騎手ごとの統計を作って渡す。
    private KishuAnalyticsSaveResult Run(string startDate, string endDate,
        Action<List<KishuAnalytics>, List<KishuRecentAnalytics>> sink, Action<string>? progress, Func<bool>? cancelled)
    {
        var result = new KishuAnalyticsSaveResult();
        // One window covers AnalyticsGroups.Count groups; the recent windows, one per entry in
        // KishuRecentAnalytics.Periods, each have 4 groups, matching the indices 0 to 3 that
        // RecentGroups returns.
        var year = new AnalyticsWindow(WindowDays, AnalyticsGroups.Count, false);
        var recents = KishuRecentAnalytics.Periods
            .Select(days => new AnalyticsWindow(days, 4, false))
            .ToArray();
        // 過去窓が 365 日ぶん満たされるように、対象範囲の 365 日前から集計に取る
        var date = FirstRaceDate(Date8.AddDays(startDate, -WindowDays));
        // Ordinal comparison orders fixed-width yyyyMMdd strings by date, for example "20240105"
        // before "20241231". A null from the neighbour lookup ends the walk.
        while (date != null && string.CompareOrdinal(date, endDate) <= 0)
        {
            // Cancellation is checked once per date before any reading, so a day's snapshots are
            // either passed to the sink in full or not at all.
            if (cancelled != null && cancelled())
            {
                result.Cancelled = true;
                break;
            }
            var (yearEntries, trackEntries, shukubaMembers) = ReadDay(date);
            // Dates before startDate only warm up the windows. A date in range that has no jockeys
            // produces no snapshot, and this includes days with only non-JRA races, because
            // ReadDay skips those races entirely.
            var snapshotDates = string.CompareOrdinal(date, startDate) >= 0 && shukubaMembers.Count > 0;
            if (snapshotDates)
            {
                // The windows are moved to the day only on snapshot days, and always before Of is
                // read.
                year.MoveTo(date);
                foreach (var recent in recents)
                {
                    recent.MoveTo(date);
                }

                // Sorting once and building both lists from the same sequence means that index i
                // in both sink lists is the same jockey, in a fixed order.
                var shukubaCodes = shukubaMembers.OrderBy(c => c, StringComparer.Ordinal).ToList();
                sink([.. shukubaCodes.Select(kishuCode => Snapshot(date, kishuCode, year.Of(kishuCode)))],
                    [.. shukubaCodes.Select(kishuCode => RecentSnapshot(date, kishuCode, recents))]);
                // DateCount counts only days that produced snapshots, not warm-up days.
                result.DateCount++;
                progress?.Invoke($"騎手統計を計算しています… {date}（{result.DateCount:0} 日）");
            }

            // Adding after the sink keeps a day's own results out of that day's statistics; moving
            // this above the snapshot would include them.
            year.Add(date, yearEntries);
            foreach (var recent in recents)
            {
                recent.Add(date, trackEntries);
            }

            // The loop only ever visits dates returned by the race repository, so dates without
            // races are skipped.
            date = _raceRepository.FindNeighborRaceDate(date, true);
        }

        return result;
    }

    /// <summary>
    /// その日付に開催があればその日付、なければ隣の開催日。
    /// </summary>
    private string? FirstRaceDate(string date)
        => _raceRepository.FindByRaceDate(date).Count > 0 ? date : _raceRepository.FindNeighborRaceDate(date, true);

    /// <summary>
    /// 1 日分の JRA のレースの出走。年間の集計に積む出走と、直近の集計に積む出走（取消・除外以外）、
    /// その日に騎乗する騎手。
    /// </summary>
    private (List<AnalyticsEntry> yearEntries, List<AnalyticsEntry> trackEntries, HashSet<string> shukubaMembers)
        ReadDay(string date)
    {
        var yearEntries = new List<AnalyticsEntry>();
        var trackEntries = new List<AnalyticsEntry>();
        var shukubaMembers = new HashSet<string>(StringComparer.Ordinal);
        // indices is reused for every entry; it is cleared before each Match and copied into the
        // entry with [.. indices], so entries never share the list.
        var indices = new List<int>();
        foreach (var race in _raceRepository.FindByRaceDate(date))
        {
            if (!race.RaceCode.Place.IsJra)
            {
                continue;
            }

            var track = race.Track.Code.Trim();
            // Computed once per race, and the same array instance is given to every recent entry
            // for that race.
            var trackGroups = RecentGroups(AnalyticsGroups.TrackType(track));
            foreach (var r in _raceUmaRepository.FindByRaceCode(race.RaceCode))
            {
                if (r.KishuCode == "")
                {
                    continue;
                }

                // A jockey is recorded as riding before the cancellation checks, so riders of
                // cancelled or scratched runs still get a snapshot for the day, even though the
                // run is not counted.
                shukubaMembers.Add(r.KishuCode);

                if (race.DataKubun.IsCancelled || r.IsScratched || r.DataKubun.IsCancelled)
                {
                    continue;
                }

                var chakujun = AnalyticsWindow.ResultOf(r.Chakujun);
                indices.Clear();
                // Match appends to indices the number of every group that this race and post
                // position fall into; the yearly entry counts towards each of them.
                AnalyticsGroups.Match(new AnalyticsSource(
                    TrackCD: track,
                    JyoCD: race.RaceCode.Place.Code,
                    JyokenCD5: race.Joken.JokenCode.Trim(),
                    GradeCD: race.Joken.GradeCode.Trim(),
                    Wakuban: r.Wakuban.Code.Trim()), indices);
                yearEntries.Add(new AnalyticsEntry(r.KishuCode, [.. indices], chakujun));
                // When the track type maps to no recent group, the run goes into the yearly window
                // only.
                if (trackGroups.Length > 0)
                {
                    trackEntries.Add(new AnalyticsEntry(r.KishuCode, trackGroups, chakujun));
                }
            }
        }

        return (yearEntries, trackEntries, shukubaMembers);
    }

    // 集計の現在の積もり方から作る（グループごとに 5 つずつ）。
    // その騎手の集計が無ければ、日付と騎手だけの空の統計。
    private static KishuAnalytics Snapshot(string date, string kishuCode, int[]? c)
    {
        var entity = new KishuAnalytics { RaceDate = date, KishuCode = kishuCode };
        // A null value means the window holds nothing for this jockey; the entity is returned with
        // only its date and jockey code.
        if (c == null)
        {
            return entity;
        }

        for (var i = 0; i < AnalyticsGroups.Count; i++)
        {
            // The counts are stored in 5-value blocks per group: group 2 reads c[10] to c[14].
            entity.Groups[i] = new ChakuCount(c[i * 5], c[i * 5 + 1], c[i * 5 + 2], c[i * 5 + 3], c[i * 5 + 4]);
        }

        return entity;
    }

    // 直近窓の各期間のその時点の積もり方から作る（期間ごとに 4 馬場。その騎手の
    // 集計が無い期間は空のまま）。
    private static KishuRecentAnalytics RecentSnapshot(string date, string kishuCode, AnalyticsWindow[] recents)
    {
        var entity = new KishuRecentAnalytics { RaceDate = date, KishuCode = kishuCode };
        for (var p = 0; p < recents.Length; p++)
        {
            // Each period's window is looked up separately, so a jockey can have values for a long
            // period but none for a shorter one.
            var values = recents[p].Of(kishuCode);
            if (values == null)
            {
                continue;
            }

            for (var t = 0; t < 4; t++)
            {
                // The entity stores 4 track groups per period: period 1 with dirt (t = 2) goes to
                // Groups[6], built from values[10] to values[14].
                entity.Groups[p * 4 + t] = new ChakuCount(
                    values[t * 5], values[t * 5 + 1], values[t * 5 + 2], values[t * 5 + 3], values[t * 5 + 4]);
            }
        }

        return entity;
    }
}
