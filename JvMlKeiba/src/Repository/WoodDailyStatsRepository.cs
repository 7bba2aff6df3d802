/*
 * Maps WoodDailyStats entities to and from fixed-layout records in ComputedStore's wood daily
 * stats table. Save converts each entity and writes them through Put, returning Put's count.
 * FindAll scans with an empty prefix and converts every row back. Missing statistics are stored as
 * NaN and read back as null.
 */
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>
/// 調教 日次列統計キャッシュのDAO (domain.chokyo.WoodDailyStats ⇔
/// computed/wood_daily_stats)。
/// </summary>
public sealed class WoodDailyStatsRepository
{
    private readonly ComputedStore _computed;

    public WoodDailyStatsRepository(ComputedStore computed)
    {
        _computed = computed;
    }

    /// <summary>
    /// 計算結果を書き込む
    /// </summary>
    public int Save(IEnumerable<WoodDailyStats> list)
    {
        // The Select is lazy, so the entities are converted only as Put enumerates them.
        return _computed.WoodDailyStats.Put(list.Select(ToRecord));
    }

    /// <summary>
    /// 全行を読む
    /// </summary>
    public List<WoodDailyStats> FindAll()
    {
        return _computed.WoodDailyStats.Scan("").Select(ToEntity).ToList();
    }

    public long Count()
    {
        return _computed.WoodDailyStats.Count();
    }

    /// <summary>
    /// domain.chokyo.WoodDailyStats → computed/wood_daily_stats。
    /// ChokyoMetricStatsの無い値(null)はNaNで持つ
    /// </summary>
    private static WoodDailyStatsRecord ToRecord(WoodDailyStats e)
    {
        var record = new WoodDailyStatsRecord { SampleCount = e.SampleCount };
        // Date, centre and course strings go into fixed-width ASCII fields of the record.
        FixedAscii.Write(record.ChokyoDate.AsSpan(), e.ChokyoDate);
        FixedAscii.Write(record.TcKubun.AsSpan(), e.TcKubun);
        FixedAscii.Write(record.Course.AsSpan(), e.Course);
        // The values are stored flat, three doubles per metric: mean, std, min. For example,
        // Stats[2] uses values[6], [7] and [8], so Values needs at least 3 × Stats.Length slots.
        Span<double> values = record.Values.AsSpan();
        for (var i = 0; i < e.Stats.Length; i++)
        {
            values[i * 3] = e.Stats[i].Mean ?? double.NaN;
            values[i * 3 + 1] = e.Stats[i].Std ?? double.NaN;
            values[i * 3 + 2] = e.Stats[i].Min ?? double.NaN;
        }

        return record;
    }

    /// <summary>
    /// computed/wood_daily_stats → domain.chokyo.WoodDailyStats
    /// </summary>
    private static WoodDailyStats ToEntity(WoodDailyStatsRecord r)
    {
        // NaN maps back to null, so a statistic that was itself NaN also reads back as null.
        static double? N(double x) => double.IsNaN(x) ? null : x;
        ReadOnlySpan<double> values = r.Values.AsSpan();
        var e = new WoodDailyStats
        {
            ChokyoDate = r.ChokyoDateS,
            TcKubun = r.TcKubunS,
            Course = r.CourseS,
            SampleCount = r.SampleCount
        };
        for (var i = 0; i < e.Stats.Length; i++)
        {
            // Uses the same index layout as ToRecord, so the metric order survives a round trip.
            e.Stats[i] = new ChokyoMetricStats(N(values[i * 3]), N(values[i * 3 + 1]), N(values[i * 3 + 2]));
        }

        return e;
    }
}
