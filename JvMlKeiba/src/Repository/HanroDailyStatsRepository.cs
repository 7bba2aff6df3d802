/*
 * Saves, lists and counts daily training-course statistics in a StructStore. Each entity becomes a
 * fixed-layout record with ASCII date and course fields, a sample count and a flat array of
 * doubles, and is rebuilt from it when read.
 */
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

public sealed class HanroDailyStatsRepository
{
    private readonly StructStore<HanroDailyStatsRecord> _store;

    public HanroDailyStatsRepository(StructStore<HanroDailyStatsRecord> store) { _store = store; }

    public int Save(IEnumerable<HanroDailyStats> list) => _store.Put(list.Select(ToRecord));

    public List<HanroDailyStats> FindAll() => _store.Scan("").Select(ToEntity).ToList();

    public long Count() => _store.Count();

    private static HanroDailyStatsRecord ToRecord(HanroDailyStats e)
    {
        var r = new HanroDailyStatsRecord { SampleCount = e.SampleCount };
        FixedAscii.Write(r.ChokyoDate.AsSpan(), e.ChokyoDate);
        FixedAscii.Write(r.TcKubun.AsSpan(), e.TcKubun);
        // Values holds three doubles per metric in the order Mean, Std, Min, so metric i fills
        // slots i*3 to i*3+2 (metric 2's Min is slot 8). A null statistic is stored as NaN, and a
        // Values span shorter than Stats.Length*3 makes the indexer throw.
        Span<double> v = r.Values.AsSpan();
        for (var i = 0; i < e.Stats.Length; i++)
        {
            v[i * 3] = e.Stats[i].Mean ?? double.NaN;
            v[i * 3 + 1] = e.Stats[i].Std ?? double.NaN;
            v[i * 3 + 2] = e.Stats[i].Min ?? double.NaN;
        }

        return r;
    }

    private static HanroDailyStats ToEntity(HanroDailyStatsRecord r)
    {
        // Turns NaN back into null, undoing ToRecord's encoding. A statistic that was really NaN
        // therefore reads back as missing.
        static double? N(double x) => double.IsNaN(x) ? null : x;
        var v = r.Values.AsSpan();
        var e = new HanroDailyStats { ChokyoDate = r.ChokyoDateS, TcKubun = r.TcKubunS, SampleCount = r.SampleCount };
        for (var i = 0; i < e.Stats.Length; i++)
            e.Stats[i] = new ChokyoMetricStats(N(v[i * 3]), N(v[i * 3 + 1]), N(v[i * 3 + 2]));
        return e;
    }
}
