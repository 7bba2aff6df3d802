/*
 * Converts recent-form jockey analytics between entities and fixed-width store records keyed by
 * race date plus jockey code. Each of the KishuRecentAnalytics.Names groups is packed into five
 * consecutive slots of Counts. ToRecord and ToEntity must agree on that layout for the values to
 * round-trip.
 */
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;
using System.Runtime.CompilerServices;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Repository;

/// <summary>騎手別分析(直近)の読み書き。<see cref="ComputedStore.KishuRecentAnalytics"/> 経由。
/// キーは<b>日付+騎手コード</b>。</summary>
public sealed class KishuRecentAnalyticsRepository
{
    private readonly ComputedStore _computed;

    public KishuRecentAnalyticsRepository(ComputedStore computed)
    {
        _computed = computed;
    }

    /// <summary>リストを全件保存する。</summary>
    public int Save(IEnumerable<KishuRecentAnalytics> list) =>
        _computed.KishuRecentAnalytics.Put(list.Select(ToRecord));

    /// <summary>騎手指標を (日付, 騎手コード) で取得する (無ければ null)。</summary>
    public KishuRecentAnalytics? FindByRaceDateAndKishuCode(string raceDate, string kishuCode) =>
        _computed.KishuRecentAnalytics.Find(raceDate + kishuCode) is { } r ? ToEntity(r) : null;

    public long Count() => _computed.KishuRecentAnalytics.Count();

    public IDisposable KeepOpen() => _computed.KishuRecentAnalytics.KeepOpen();

    private static KishuRecentAnalyticsRecord ToRecord(KishuRecentAnalytics e)
    {
        var r = new KishuRecentAnalyticsRecord();
        FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
        FixedAscii.Write(r.KishuCode.AsSpan(), e.KishuCode);
        // Group g occupies Counts[g*5] through Counts[g*5+4] in the order total, first, second,
        // third, unplaced. For example, g = 2 uses indices 10 to 14.
        for (int g = 0; g < KishuRecentAnalytics.Names.Length; g++)
        {
            var c = e.Groups[g];
            // The ushort casts hold only 0 to 65535, and in the default unchecked context a larger
            // count wraps.
            r.Counts[g * 5] = (ushort)c.Total;
            r.Counts[g * 5 + 1] = (ushort)c.Chaku1;
            r.Counts[g * 5 + 2] = (ushort)c.Chaku2;
            r.Counts[g * 5 + 3] = (ushort)c.Chaku3;
            r.Counts[g * 5 + 4] = (ushort)c.Chakugai;
        }
        return r;
    }

    private static KishuRecentAnalytics ToEntity(in KishuRecentAnalyticsRecord r)
    {
        // Groups is filled by index, so the entity must already provide one slot per name.
        var e = new KishuRecentAnalytics { RaceDate = r.RaceDateS, KishuCode = r.KishuCodeS };
        for (int g = 0; g < KishuRecentAnalytics.Names.Length; g++)
            e.Groups[g] = new ChakuCount(r.Counts[g * 5], r.Counts[g * 5 + 1], r.Counts[g * 5 + 2],
                                         r.Counts[g * 5 + 3], r.Counts[g * 5 + 4]);
        return e;
    }
}
