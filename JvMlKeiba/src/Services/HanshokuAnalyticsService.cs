/*
 * Computes race results for each sire and each broodmare sire over a sliding window of about three
 * years of race days, then saves them in batches or returns them. Run starts WindowDays before the
 * start date and walks race dates up to the end date. For each day, ReadDay looks up every JRA
 * runner's sire and broodmare sire through a cached horse-master lookup. From the start date on,
 * both windows move to that day and are snapshotted for each lineage running that day before the
 * day's own results are added, so a snapshot covers only earlier days. The other two methods read
 * saved rows back.
 */
using System.Data;
using System.Data.Common;
using LightningDB;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>血統（父・母父）ごとの成績の集計。</summary>
/// <remarks>
/// 父（F）・母父（Mf）をキーに、その産駒の成績を窓ごとに数える。
/// 父・母父は Race_Uma ではなく UM（競走馬マスタ）から引く。
/// </remarks>
public sealed class HanshokuAnalyticsService
{
    /// <summary>集計の窓の日数（約 3 年）。</summary>
    public const int WindowDays = 1095;

    /// <summary>保存をまとめて行う件数。</summary>
    private const int SaveBatchSize = 2000;

    private readonly RaceRepository raceRepository;
    private readonly RaceUmaRepository raceUmaRepository;
    private readonly UmaRepository umaRepository;
    private readonly HanshokuAnalyticsRepository repository;

    public HanshokuAnalyticsService(
        RaceRepository raceRepository,
        RaceUmaRepository raceUmaRepository,
        UmaRepository umaRepository,
        HanshokuAnalyticsRepository repository)
    {
        this.raceRepository = raceRepository;
        this.raceUmaRepository = raceUmaRepository;
        this.umaRepository = umaRepository;
        this.repository = repository;
    }

    /// <summary>その日に保存されている行から、父・母父ごとの統計を出す。</summary>
    public Dictionary<string, HanshokuGroupStats[]> BuildStatsByRaceDate(HanshokuKind kind, string raceDate)
    {
        // HanshokuStats.Calculate groups all rows saved on that date by lineage code.
        return HanshokuStats.Calculate(kind, repository.FindByRaceDate(kind, raceDate));
    }

    /// <summary>その血統が最後に保存されている日付の行で集計する。</summary>
    public HanshokuGroupStats[] BuildLatestStats(HanshokuKind kind, string hanshokuNum, string raceDate, IEnumerable<int>? groups = null)
    {
        if (string.IsNullOrEmpty(hanshokuNum))
        {
            return null;
        }
        // If no saved date is found for this code, the result is null. Otherwise every row of that
        // date is grouped, optionally limited to the given groups, and only this code's entry is
        // returned, which is null when the code is absent.
        var latestRaceDate = repository.FindLatestRaceDate(kind, hanshokuNum, raceDate);
        return latestRaceDate is null
            ? null
            : HanshokuStats.Calculate(kind, repository.FindByRaceDate(kind, latestRaceDate), groups)
                .GetValueOrDefault(hanshokuNum);
    }

    /// <summary>日付の範囲を集計して保存する。</summary>
    public HanshokuAnalyticsSaveResult SaveByRaceDateRange(string startDate, string endDate, Action<string>? progress, Func<bool>? cancelled)
    {
        var sire = new List<Domain.Entities.HanshokuAnalytics>();
        var bms = new List<Domain.Entities.HanshokuAnalytics>();
        // Both scopes stay open across every batch save and the final flush.
        using (repository.KeepOpen(HanshokuKind.Sire))
        using (repository.KeepOpen(HanshokuKind.Bms))
        {
            // 父の行が SaveBatchSize 件に達するまで溜めてから書く。
            var result = Run(startDate, endDate, (s, b) =>
            {
                sire.AddRange(s);
                bms.AddRange(b);
                // Only the sire count sets the threshold, and the broodmare-sire rows are flushed
                // with it. For example, two days adding 1200 sire rows each reach 2400, and all
                // 2400 are saved in one go.
                if (sire.Count >= SaveBatchSize)
                {
                    repository.Save(HanshokuKind.Sire, sire);
                    repository.Save(HanshokuKind.Bms, bms);
                    sire.Clear();
                    bms.Clear();
                }
            }, progress, cancelled);
            // Flushes whatever is left under the threshold, possibly nothing. This also runs after
            // cancellation, because Run returns normally when cancelled.
            repository.Save(HanshokuKind.Sire, sire);
            repository.Save(HanshokuKind.Bms, bms);
            return result;
        }
    }

    /// <summary>集計の計算だけ。DB には保存しない。</summary>
    public List<Domain.Entities.HanshokuAnalytics> CalculateByRaceDateRange(HanshokuKind kind, string startDate, string endDate)
    {
        var all = new List<Domain.Entities.HanshokuAnalytics>();
        // Run still reads both kinds, but the sink keeps only the requested list, with no progress
        // reporting and no cancellation.
        Run(startDate, endDate, (s, b) => all.AddRange(kind == HanshokuKind.Sire ? s : b), null, null);
        return all;
    }

    /// <summary>日付を進めながら窓を動かし、対象期間に入った日のスナップショットを渡す。</summary>
    HanshokuAnalyticsSaveResult Run(string startDate, string endDate, Action<List<Domain.Entities.HanshokuAnalytics>, List<Domain.Entities.HanshokuAnalytics>> sink, Action<string>? progress, Func<bool>? cancelled)
    {
        var result = new HanshokuAnalyticsSaveResult();
        // Distance sums are tracked too, which gives the eight ints per group that Snapshot reads.
        var sire = new AnalyticsWindow(WindowDays, HanshokuGroups.Count, withKyori: true);
        var bms = new AnalyticsWindow(WindowDays, HanshokuGroups.Count, withKyori: true);
        // 馬ごとの血統を覚えておく。
        var pedigree = new Dictionary<string, (string F, string Mf)?>(StringComparer.Ordinal);

        // Starting WindowDays early fills the windows before the first snapshot. If no race date
        // follows, the loop never runs.
        var date = FirstRaceDate(Date8.AddDays(startDate, -WindowDays));
        while (date is not null && string.CompareOrdinal(date, endDate) <= 0)
        {
            // Cancellation is checked once per day. Days already passed to the sink stay counted.
            if (cancelled?.Invoke() == true)
            {
                result.Cancelled = true;
                break;
            }
            var day = ReadDay(date, pedigree);
            // その日より前を数え終えてから書く。
            if (string.CompareOrdinal(date, startDate) >= 0 && day.SireOfDay.Count > 0)
            {
                sire.MoveTo(date);
                bms.MoveTo(date);
                // Codes are sorted with ordinal ordering so the output order does not depend on
                // the set's order.
                var s = day.SireOfDay.OrderBy(c => c, StringComparer.Ordinal).Select(c => Snapshot(date, c, sire.Of(c))).ToList();
                var b = day.BmsOfDay.OrderBy(c => c, StringComparer.Ordinal).Select(c => Snapshot(date, c, bms.Of(c))).ToList();
                sink(s, b);
                result.DateCount++;
                result.SireCount += s.Count;
                result.BmsCount += b.Count;
                progress?.Invoke($"父・母父の統計を計算しています… {date}（{result.DateCount:0} 日）");
            }
            // Adding after the snapshot means a day's own results count only from the next race
            // date onward.
            sire.Add(date, day.Sire);
            bms.Add(date, day.Bms);
            date = raceRepository.FindNeighborRaceDate(date, true);
        }
        return result;
    }

    /// <summary>
    /// Each group takes eight ints: five go into ChakuCount and three into KyoriSums. For example,
    /// group 2 reads c[16..20] as counts and c[21..23] into KyoriSums[6..8]. A null c gives a row
    /// with only the date and code.
    /// </summary>
    static Domain.Entities.HanshokuAnalytics Snapshot(string date, string code, int[]? c)
    {
        var row = new Domain.Entities.HanshokuAnalytics { RaceDate = date, HanshokuNum = code };
        if (c is null)
        {
            return row;
        }
        for (var g = 0; g < HanshokuGroups.Count; g++)
        {
            var i = g * 8;
            row.Groups[g] = new ChakuCount(c[i], c[i + 1], c[i + 2], c[i + 3], c[i + 4]);
            row.KyoriSums[g * 3] = c[i + 5];
            row.KyoriSums[g * 3 + 1] = c[i + 6];
            row.KyoriSums[g * 3 + 2] = c[i + 7];
        }
        return row;
    }

    /// <summary>その日にレースが無ければ、次の開催日を返す。</summary>
    string? FirstRaceDate(string date)
    {
        return raceRepository.FindByRaceDate(date).Count > 0
            ? date
            : raceRepository.FindNeighborRaceDate(date, true);
    }

    (string F, string Mf)? PedigreeOf(string umaCode, Dictionary<string, (string F, string Mf)?> cache)
    {
        // A cached null also counts as a hit, so a missing horse is not queried again.
        if (cache.TryGetValue(umaCode, out var cached))
        {
            return cached;
        }
        var uma = umaRepository.FindByUmaCode(umaCode);
        cache[umaCode] = uma is null ? null : (uma.FCode, uma.MfCode);
        return cache[umaCode];
    }

    Day ReadDay(string date, Dictionary<string, (string F, string Mf)?> pedigree)
    {
        var result = new Day();
        var b = new List<int>();
        foreach (var race in raceRepository.FindByRaceDate(date))
        {
            if (!race.RaceCode.Place.IsJra)
            {
                continue;
            }
            var track = race.Track.Code.Trim();
            // After Trim, NumberStyles.None rejects signs and separators. Any failed parse gives a
            // distance of 0.
            var distance = int.TryParse(race.Kyori.Code.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var km) ? km : 0;
            foreach (var horse in raceUmaRepository.FindByRaceCode(race.RaceCode))
            {
                var p = PedigreeOf(horse.UmaCode, pedigree);
                if (p is null)
                {
                    continue;
                }
                var (f, mf) = p.Value;
                // An empty code skips only that kind, and the other kind is still counted.
                if (f != "")
                {
                    result.SireOfDay.Add(f);
                }
                if (mf != "")
                {
                    result.BmsOfDay.Add(mf);
                }
                // A cancelled race or horse still marks its lineages as running that day, so they
                // get a snapshot, but it adds no result.
                if (race.DataKubun.IsCancelled || horse.DataKubun.IsCancelled)
                {
                    continue;
                }
                var chaku = AnalyticsWindow.ResultOf(horse.Chakujun);
                // ResultOf returning 0 means the finish is not counted.
                if (chaku == 0)
                {
                    continue;
                }
                // The buffer is reused for each horse and then copied, so the sire and
                // broodmare-sire entries share one array that later horses cannot change.
                b.Clear();
                HanshokuGroups.Match(track, race.RaceCode.Place.Code, race.Joken.JokenCode.Trim(), race.Joken.GradeCode.Trim(), b);
                var groups = b.ToArray();
                if (f != "")
                {
                    result.Sire.Add(new AnalyticsEntry(f, groups, chaku, distance, null));
                }
                if (mf != "")
                {
                    result.Bms.Add(new AnalyticsEntry(mf, groups, chaku, distance, null));
                }
            }
        }
        return result;
    }

    /// <summary>一日分の読み取り結果。</summary>
    sealed class Day
    {
        /// <summary>
        /// Entries that are added to the windows after the day's snapshots.
        /// </summary>
        public List<AnalyticsEntry> Sire = new();
        public List<AnalyticsEntry> Bms = new();
        /// <summary>
        /// Codes that ran that day, used to choose which snapshots to take.
        /// </summary>
        public HashSet<string> SireOfDay = new(StringComparer.Ordinal);
        public HashSet<string> BmsOfDay = new(StringComparer.Ordinal);
    }
}
