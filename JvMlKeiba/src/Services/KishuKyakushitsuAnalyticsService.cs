/*
 * Computes per-jockey running-position statistics for each JRA race date in a range, using corner
 * positions from the previous 365 days. Run walks race dates forward from 365 days before the
 * range start. ReadDay turns each counted run into a 9-value vector and a list of group indices.
 * On in-range JRA days, each riding jockey's current totals are copied out with Snapshot before
 * that day's entries are added. SaveByRaceDateRange buffers the snapshots and saves them in
 * batches, while CalculateByRaceDateRange only collects them.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 騎手集計 <c>kishu_kyakushitsu_analytics</c> — 1 日分を計算して保存しておくサービス
/// （出馬表で毎回計算すると少し時間がかかる）。
/// 過去窓は対象日の 365 日前から前日までを持ち越して作る。JRA のレースの騎手だけが対象。
/// </summary>
public sealed class KishuKyakushitsuAnalyticsService
{
    /// <summary>過去窓の日数</summary>
    public const int WindowDays = 365;

    /// <summary>
    /// A whole day of snapshots is appended before this threshold is checked, so a single save can
    /// exceed 5000 rows.
    /// </summary>
    private const int SaveBatchSize = 5000;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly KishuKyakushitsuAnalyticsRepository _repository;

    public KishuKyakushitsuAnalyticsService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository,
        KishuKyakushitsuAnalyticsRepository repository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _repository = repository;
    }

    /// <summary>
    /// 開催日の範囲 [<paramref name="startDate"/>, <paramref name="endDate"/>]（両端含む、yyyyMMdd）の
    /// 脚質統計を計算して保存する。過去窓は範囲の始まりの 365 日前から走査して持ち越すので、
    /// 範囲の始まりの日の統計も過去窓の満たされた状態で計算される。
    /// </summary>
    /// <param name="progress">進捗 1 件ごとに状態表示の文言を渡す（null でもよい）。</param>
    /// <param name="cancelled">キャンセル中なら true を返す（null なら最後まで走る）。true になった時点で保存済みまで。</param>
    public KishuKyakushitsuAnalyticsSaveResult SaveByRaceDateRange(string startDate, string endDate,
        Action<string>? progress, Func<bool>? cancelled)
    {
        // The handle is held until the method returns, so it covers the batch saves in the sink
        // and the final save below.
        using var connection = _repository.KeepOpen();
        var batch = new List<KishuKyakushitsuAnalytics>();
        var result = Run(startDate, endDate, list =>
        {
            batch.AddRange(list);
            if (batch.Count >= SaveBatchSize)
            {
                _repository.Save(batch);
                batch.Clear();
            }
        }, progress, cancelled);
        // This Save runs unconditionally, so it is also called with an empty batch. After a
        // cancellation it writes the partial batch, because Run returns normally.
        _repository.Save(batch);
        return result;
    }

    /// <summary>
    /// 開催日の範囲の脚質統計を、保存せずに計算して返す。
    /// </summary>
    public List<KishuKyakushitsuAnalytics> CalculateByRaceDateRange(string startDate, string endDate)
    {
        var all = new List<KishuKyakushitsuAnalytics>();
        // The list's AddRange method group serves as the sink, and the null delegates let the loop
        // run to endDate.
        Run(startDate, endDate, all.AddRange, null, null);
        return all;
    }

    // 対象範囲の 365 日前から開催日を順に走査し、その日の出走を過去窓に積む。
    // JRA の開催がある対象範囲内の日は、積む前の時点の集計から、その日に騎乗する騎手ごとの統計を作って渡す。
    private KishuKyakushitsuAnalyticsSaveResult Run(string startDate, string endDate,
        Action<List<KishuKyakushitsuAnalytics>> sink, Action<string>? progress, Func<bool>? cancelled)
    {
        var result = new KishuKyakushitsuAnalyticsSaveResult();
        // The 9 equals the length of each entry's corner array built in ReadDay.
        var window = new AnalyticsWindow(WindowDays, KishuKyakushitsuAnalytics.Groups.Count, 9);
        // 過去窓が 365 日ぶん満たされるように、対象範囲の 365 日前から集計に取る
        var date = FirstRaceDate(Date8.AddDays(startDate, -WindowDays));
        // Ordinal comparison of fixed-width yyyyMMdd strings follows date order; a null neighbour
        // ends the walk.
        while (date != null && string.CompareOrdinal(date, endDate) <= 0)
        {
            if (cancelled != null && cancelled())
            {
                result.Cancelled = true;
                break;
            }
            var (entries, shukubaMembers, isJra) = ReadDay(date);
            // Only in-range days with JRA riders produce snapshots; earlier days only fill the
            // window.
            if (string.CompareOrdinal(date, startDate) >= 0 && isJra && shukubaMembers.Count > 0)
            {
                window.MoveTo(date);
                var shukubaCodes = shukubaMembers.OrderBy(c => c, StringComparer.Ordinal).ToList();
                var snapshot = shukubaCodes.Select(kishuCode => Snapshot(date, kishuCode, window.Of(kishuCode))).ToList();
                sink(snapshot);
                result.DateCount++;
                // KishuCount is a running total of jockeys across days, so a jockey who rides on 3
                // days counts 3 times.
                result.KishuCount += snapshot.Count;
                progress?.Invoke($"騎手の脚質統計を計算しています… {date}（{result.DateCount:0} 日）");
            }

            // The day is added after its snapshot, so a day's own corner positions never appear in
            // its statistics.
            window.Add(date, entries);
            date = _raceRepository.FindNeighborRaceDate(date, true);
        }

        return result;
    }

    /// <summary>
    /// その日付に開催があればその日付、なければ隣の開催日。
    /// </summary>
    private string? FirstRaceDate(string date)
        => _raceRepository.FindByRaceDate(date).Count > 0 ? date : _raceRepository.FindNeighborRaceDate(date, true);

    // 集計の現在の積もり方から作る（列順は KishuKyakushitsuAnalytics の定義どおり）。
    // その騎手の集計が無ければ値は 0 のまま。
    private static KishuKyakushitsuAnalytics Snapshot(string date, string kishuCode, int[]? values)
    {
        var entity = new KishuKyakushitsuAnalytics { RaceDate = date, KishuCode = kishuCode };
        if (values != null)
        {
            // Exactly entity.Values.Length elements are copied, so the window's array must be at
            // least that long; any extra elements are ignored.
            Array.Copy(values, entity.Values, entity.Values.Length);
        }

        return entity;
    }

    /// <summary>
    /// 1 日分の JRA のレースの取り消し以外の出走を、3・4 番目のコーナーの通過順位（1～18）で積む。
    /// 集計グループは全体（0）と馬場（1 芝・2 ダート・3 障害）、1～5 番人気なら 4 以降、
    /// 着順が <see cref="TopRatio"/> の上位に入れば 8 以降。その日に騎乗する騎手と、
    /// その日に JRA の開催があるかどうかも返す。
    /// </summary>
    private (List<AnalyticsEntry> entries, HashSet<string> shukubaMembers, bool isJra) ReadDay(string date)
    {
        var entries = new List<AnalyticsEntry>();
        var shukubaMembers = new HashSet<string>(StringComparer.Ordinal);
        // isJra becomes true when any race of the day is at a JRA place, even if none of its
        // runners end up being counted.
        var isJra = false;
        var indices = new List<int>();
        foreach (var race in _raceRepository.FindByRaceDate(date))
        {
            var jra = race.RaceCode.Place.IsJra;
            if (jra)
            {
                isJra = true;
            }

            // Track group 0 means none of the three track types applies; such runs feed only the
            // overall group and the group 4 and group 8 indices.
            var trackGroup = race.Track.IsShiba ? 1 : race.Track.IsDirt ? 2 : race.Track.IsShogai ? 3 : 0;
            foreach (var r in _raceUmaRepository.FindByRaceCode(race.RaceCode))
            {
                if (r.KishuCode == "")
                {
                    continue;
                }

                if (jra)
                {
                    // Riders are added before the cancellation check, so a cancelled JRA run still
                    // gives its jockey a snapshot for the day.
                    shukubaMembers.Add(r.KishuCode);
                }

                if (!jra || r.DataKubun.IsCancelled)
                {
                    continue;
                }

                // 集計の対象になるコーナーの通過順位
                var firstCorner = r.Corner.Positions[2];
                var gotaiCorner = r.Corner.Positions[3];
                // Only positions 1 to 18 count; anything else, such as 0, is treated as no
                // position for that corner.
                var fukashiFirst = firstCorner >= 1 && firstCorner <= 18;
                var fukashiGotai = gotaiCorner >= 1 && gotaiCorner <= 18;
                // A run is counted only if at least one of the two corners has a usable position.
                if (!fukashiFirst && !fukashiGotai)
                {
                    continue;
                }

                // Vector layout: [0] counts the run, [1] and [2] are the sum and count for the
                // first corner, and [3] and [4] the same for the second. [5] marks a first-corner
                // position of at most 2, and [6], [7] and [8] mark second-corner bands of 3–5,
                // 6–10 and 11 and over. For example, positions 2 and 7 give [1,2,1,7,1,1,0,1,0]; a
                // second-corner position of 1 or 2 sets none of the bands.
                var corner = new int[9];
                corner[0] = 1;
                if (fukashiFirst)
                {
                    corner[1] = firstCorner;
                    corner[2] = 1;
                    if (firstCorner <= 2)
                    {
                        corner[5] = 1;
                    }
                }

                if (fukashiGotai)
                {
                    corner[3] = gotaiCorner;
                    corner[4] = 1;
                    if (gotaiCorner >= 3 && gotaiCorner <= 5)
                    {
                        corner[6] = 1;
                    }
                    else if (gotaiCorner >= 6 && gotaiCorner <= 10)
                    {
                        corner[7] = 1;
                    }
                    else if (gotaiCorner >= 11)
                    {
                        corner[8] = 1;
                    }
                }

                indices.Clear();
                // Group 0 is always used, and the track groups are 1 to 3. Favourites ranked 1 to
                // 5 add 4 plus the track, and finishers within the top cutoff add 8 plus the
                // track. For example, the 3rd favourite on dirt who misses the cutoff gets [0, 2,
                // 4, 6].
                indices.Add(0);
                if (trackGroup > 0)
                {
                    indices.Add(trackGroup);
                }

                var popular = r.Ninki.ToI;
                if (popular >= 1 && popular <= 5)
                {
                    indices.Add(4);
                    if (trackGroup > 0)
                    {
                        indices.Add(4 + trackGroup);
                    }
                }

                var chakujun = r.Chakujun.ToI;
                // A zero finishing position or a zero runner count keeps the run out of group 8
                // before the TopRatio cutoff is checked.
                if (chakujun > 0 && race.ShussoTosu > 0 && chakujun <= TopRatio.Count(race.ShussoTosu))
                {
                    indices.Add(8);
                    if (trackGroup > 0)
                    {
                        indices.Add(8 + trackGroup);
                    }
                }

                // indices is copied into a new array, because the list is cleared and refilled for
                // the next runner.
                entries.Add(new AnalyticsEntry(r.KishuCode, [.. indices], 0, 0, corner));
            }
        }

        return (entries, shukubaMembers, isJra);
    }
}
