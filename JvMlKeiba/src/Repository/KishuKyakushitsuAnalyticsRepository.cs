/*
 * Maps jockey running-style analytics entities to fixed-width records in the computed store and
 * back, keyed by the race date followed by the jockey code. Save converts each entity with
 * ToRecord and passes the lazy sequence to Put. Lookups rebuild entities with ToEntity.
 */
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;
using JvMlKeiba.Domain.Entities;
using System.Runtime.CompilerServices;

namespace JvMlKeiba.Repository;

/// <summary>騎手別脚質分析キャッシュを
/// <see cref="ComputedStore.KishuKyakushitsuAnalytics"/> 経由で読み書きするリポジトリ (キー=日付+騎手コード)。</summary>
public sealed class KishuKyakushitsuAnalyticsRepository
{
    private readonly ComputedStore _computed;

    public KishuKyakushitsuAnalyticsRepository(ComputedStore computed)
    {
        _computed = computed;
    }

    public int Save(IEnumerable<KishuKyakushitsuAnalytics> list) =>
        _computed.KishuKyakushitsuAnalytics.Put(list.Select(ToRecord));

    /// <summary>
    /// The key is plain concatenation, so raceDate and kishuCode must have the widths that ToRecord
    /// writes into RaceDate and KishuCode.
    /// </summary>
    public KishuKyakushitsuAnalytics? FindByRaceDateAndKishuCode(string raceDate, string kishuCode) =>
        _computed.KishuKyakushitsuAnalytics.Find(raceDate + kishuCode) is { } r
            ? ToEntity(r)
            : null;

    public long Count() => _computed.KishuKyakushitsuAnalytics.Count();

    public IDisposable KeepOpen() => _computed.KishuKyakushitsuAnalytics.KeepOpen();

    private static KishuKyakushitsuAnalyticsRecord ToRecord(KishuKyakushitsuAnalytics e)
    {
        var r = new KishuKyakushitsuAnalyticsRecord();
        FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
        FixedAscii.Write(r.KishuCode.AsSpan(), e.KishuCode);
        // CopyTo throws if e.Values is longer than the record's Values buffer.
        e.Values.AsSpan().CopyTo(r.Values.AsSpan());
        return r;
    }

    private static KishuKyakushitsuAnalytics ToEntity(in KishuKyakushitsuAnalyticsRecord r)
    {
        var e = new KishuKyakushitsuAnalytics { RaceDate = r.RaceDateS, KishuCode = r.KishuCodeS };
        ((ReadOnlySpan<int>)r.Values.AsSpan()).CopyTo(e.Values);
        return e;
    }
}
