/*
 * Maps PageRank scores between entities and fixed-width records in the computed store, keyed by
 * race code followed by horse code. Because of that key order, lookups by race, by race-code
 * prefix and by race date are all prefix scans on the same key. ToRecord writes both codes as
 * fixed ASCII, and ToEntity reads them back through the record's string accessors.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>
/// グラフ特徴量（PageRank スコア）のリポジトリ。
/// 派生データストア（ComputedStore）に置き、キーはレースコード＋馬コード。
/// </summary>
public sealed class GraphPagerankRepository
{
    private readonly ComputedStore _computed;

    public GraphPagerankRepository(ComputedStore computed) =>
        _computed = computed;

    /// <summary>
    /// Returns whatever count Put reports.
    /// </summary>
    public int Save(IEnumerable<GraphPagerank> list) =>
        _computed.GraphPagerank.Put(list.Select(ToRecord));

    /// <summary>指定レースの全行。</summary>
    public List<GraphPagerank> FindByRaceCode(RaceCode raceCode) =>
        _computed.GraphPagerank.Scan(raceCode.Value).Select(ToEntity).ToList();

    /// <summary>レースコードの先頭一致で引く。</summary>
    public List<GraphPagerank> FindByRaceCodePrefix(string prefix) =>
        _computed.GraphPagerank.Scan(prefix).Select(ToEntity).ToList();

    /// <summary>
    /// その日のレースのスコアを消す。
    /// </summary>
    public int DeleteByRaceDate(string raceDate) =>
        _computed.GraphPagerank.DeletePrefix(raceDate);

    // ---- 件数 / 読み取りの保持 ----

    /// <summary>レコード件数。</summary>
    public long Count() =>
        _computed.GraphPagerank.Count();

    /// <summary>読み取りを開いたままにする。Dispose するまで保持する。</summary>
    public IDisposable KeepOpen() =>
        _computed.GraphPagerank.KeepOpen();

    /// <summary>
    /// DeleteByRaceDate deletes by prefix, which relies on the race code written here starting with
    /// the race date.
    /// </summary>
    private static GraphPagerankRecord ToRecord(GraphPagerank e)
    {
        var r = new GraphPagerankRecord { Score = e.Score };
        FixedAscii.Write(r.RaceCode.AsSpan(), e.RaceCode.Value);
        FixedAscii.Write(r.UmaCode.AsSpan(), e.UmaCode);
        return r;
    }

    /// <summary>
    /// The race code is rebuilt from the stored string into a RaceCode, while the horse code stays
    /// a plain string.
    /// </summary>
    private static GraphPagerank ToEntity(GraphPagerankRecord r) =>
        new()
        {
            RaceCode = new RaceCode(r.RaceCodeS),
            UmaCode = r.UmaCodeS,
            Score = r.Score,
        };
}
