/*
 * Entries that fail to parse or have an empty KeitoId are dropped before sorting. Every caller
 * gets the same cached List instance, so changing it changes what later calls see until
 * DataChanged clears it.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>系統情報 (BT)。全件を系統ID順にメモ化する (データ更新で失効)。</summary>
public sealed class KeitoRepository
{
    private readonly JvDataStore _store;
    private List<Keito>? _all;

    public KeitoRepository(JvDataStore store)
    {
        _store = store;
        _store.DataChanged += () => _all = null;
    }

    public List<Keito> FindAll() =>
        _all ??= _store.Scan(RecordKinds.BT, "").Select(HanshokuParser.ParseBT)
            .Where(e => e is not null && e.KeitoId != "")
            .Select(e => e!)
            .OrderBy(e => e.KeitoId, StringComparer.Ordinal)
            .ToList();
}
