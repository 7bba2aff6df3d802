/*
 * Stores and reads breeding-line analytics, with a separate store for each HanshokuKind taken from
 * ComputedStore. Point lookups use raceDate followed by hanshokuNum as the key, and FindByRaceDate
 * scans by the date alone. The latest-date search goes through the ByHanshoku index. ToRecord and
 * ToEntity copy the strings into fixed ASCII fields, and copy the group counts and distance sums
 * between entity arrays and record spans.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

public sealed class HanshokuAnalyticsRepository
{
    private readonly ComputedStore _computed;

    public HanshokuAnalyticsRepository(ComputedStore computed) { _computed = computed; }

    public int Save(HanshokuKind kind, IEnumerable<HanshokuAnalytics> list) =>
        _computed.HanshokuAnalytics(kind).Put(list.Select(ToRecord));

    public List<HanshokuAnalytics> FindByRaceDate(HanshokuKind kind, string raceDate) =>
        _computed.HanshokuAnalytics(kind).Scan(raceDate).Select(ToEntity).ToList();

    public HanshokuAnalytics? FindByRaceDateAndHanshokuNum(HanshokuKind kind, string raceDate, string hanshokuNum)
    {
        var r = _computed.HanshokuAnalytics(kind).Find(raceDate + hanshokuNum);
        return r.HasValue ? ToEntity(r.Value) : null;
    }

    /// <summary>
    /// Takes the 8-character date at offset 10 of each index key and keeps the last one that is not
    /// after raceDate, compared ordinally. With keys in ascending order holding 20240101, 20240301
    /// and 20240601, raceDate 20240401 gives 20240301. It returns null when no key qualifies.
    /// </summary>
    public string? FindLatestRaceDate(HanshokuKind kind, string hanshokuNum, string raceDate) =>
        _computed.HanshokuAnalytics(kind).ScanKeysBy("ByHanshoku", hanshokuNum)
            .Where(k => k.Length >= 18) // ByHanshoku複合キーは hanshokuNum(10)+raceDate(8) で始まる。短いキーは読み飛ばす
            .Select(k => k.Substring(10, 8))
            .LastOrDefault(d => string.CompareOrdinal(d, raceDate) <= 0);

    public long Count(HanshokuKind kind) => _computed.HanshokuAnalytics(kind).Count();

    /// <summary>
    /// Keeps this kind's store open until the returned handle is disposed.
    /// </summary>
    public IDisposable KeepOpen(HanshokuKind kind) => _computed.HanshokuAnalytics(kind).KeepOpen();

    private static HanshokuAnalyticsRecord ToRecord(HanshokuAnalytics e)
    {
        var r = new HanshokuAnalyticsRecord();
        FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
        FixedAscii.Write(r.HanshokuNum.AsSpan(), e.HanshokuNum);
        CountsCopy.Write(e.Groups, r.Counts.AsSpan());
        // Span CopyTo throws if the record's KyoriSums span is shorter than the entity array.
        e.KyoriSums.AsSpan().CopyTo(r.KyoriSums.AsSpan());
        return r;
    }

    private static HanshokuAnalytics ToEntity(HanshokuAnalyticsRecord r)
    {
        var e = new HanshokuAnalytics { RaceDate = r.RaceDateS, HanshokuNum = r.HanshokuNumS };
        CountsCopy.Read(r.Counts.AsSpan(), e.Groups);
        ((ReadOnlySpan<int>)r.KyoriSums.AsSpan()).CopyTo(e.KyoriSums);
        return e;
    }
}
