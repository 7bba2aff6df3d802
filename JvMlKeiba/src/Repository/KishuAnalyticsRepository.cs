/*
 * Maps jockey analytics between domain entities and fixed-size records in
 * ComputedStore.KishuAnalytics. Point lookups use raceDate + kishuCode as the key, date queries
 * scan by the date prefix, and jockey queries go through the ByKishu index. FindLatestByKishuCode
 * tries the exact date first. If that misses, it falls back to the last indexed record dated on or
 * before raceDate.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

public sealed class KishuAnalyticsRepository
{
    private readonly ComputedStore _computed;

    public KishuAnalyticsRepository(ComputedStore computed) { _computed = computed; }

    public int Save(IEnumerable<KishuAnalytics> list) =>
        _computed.KishuAnalytics.Put(list.Select(ToRecord));

    public KishuAnalytics? FindByRaceDateAndKishuCode(string raceDate, string kishuCode)
    {
        var r = _computed.KishuAnalytics.Find(raceDate + kishuCode);
        return r.HasValue ? ToEntity(r.Value) : null;
    }

    public KishuAnalytics? FindLatestByKishuCode(string kishuCode, string raceDate)
    {
        var exact = FindByRaceDateAndKishuCode(raceDate, kishuCode);
        if (exact is not null)
        {
            return exact;
        }

        // Keeps the last record whose date is not after raceDate, which is the latest one only if
        // the ByKishu scan yields ascending dates. With records dated 20240105 and 20240210 and
        // raceDate 20240201, it returns the 20240105 record.
        var past = _computed.KishuAnalytics.ScanBy("ByKishu", kishuCode)
            .Where(r => string.CompareOrdinal(r.RaceDateS, raceDate) <= 0)
            .ToList();
        return past.Count > 0 ? ToEntity(past[^1]) : null;
    }

    public List<KishuAnalytics> FindByRaceDate(string raceDate) =>
        _computed.KishuAnalytics.Scan(raceDate).Select(ToEntity).ToList();

    public List<KishuAnalytics> FindByKishuCode(string kishuCode) =>
        _computed.KishuAnalytics.ScanBy("ByKishu", kishuCode).Select(ToEntity).ToList();

    public long Count() => _computed.KishuAnalytics.Count();

    public IDisposable KeepOpen() => _computed.KishuAnalytics.KeepOpen();

    private static KishuAnalyticsRecord ToRecord(KishuAnalytics e)
    {
        var r = new KishuAnalyticsRecord();
        FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
        FixedAscii.Write(r.KishuCode.AsSpan(), e.KishuCode);
        // Each analytics group takes five ushort slots in the order Total, Chaku1, Chaku2, Chaku3,
        // Chakugai, so group 3 starts at slot 15. ToEntity reads them back in the same order.
        for (var i = 0; i < AnalyticsGroups.Count; i++)
        {
            var c = e.Groups[i];
            r.Counts[i * 5] = Clamp(c.Total);
            r.Counts[i * 5 + 1] = Clamp(c.Chaku1);
            r.Counts[i * 5 + 2] = Clamp(c.Chaku2);
            r.Counts[i * 5 + 3] = Clamp(c.Chaku3);
            r.Counts[i * 5 + 4] = Clamp(c.Chakugai);
        }

        return r;
    }

    // ushortに収まらない数は黙って切り詰めず例外にする。
    private static ushort Clamp(int v)
    {
        if (v < 0 || v > ushort.MaxValue)
            throw new OverflowException($"騎手統計の数が範囲外です: {v}");
        return (ushort)v;
    }

    private static KishuAnalytics ToEntity(KishuAnalyticsRecord r)
    {
        var e = new KishuAnalytics { RaceDate = r.RaceDateS, KishuCode = r.KishuCodeS };
        for (var i = 0; i < AnalyticsGroups.Count; i++)
        {
            e.Groups[i] = new ChakuCount(r.Counts[i * 5], r.Counts[i * 5 + 1], r.Counts[i * 5 + 2], r.Counts[i * 5 + 3], r.Counts[i * 5 + 4]);
        }

        return e;
    }
}
