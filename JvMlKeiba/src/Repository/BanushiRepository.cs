/*
 * Reads raw BN records from the data store, either one by banushi code or all by full scan, and
 * parses them into BanushiMaster objects.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>banushi テーブル（生用・検索条件: banushi_code）。</summary>
public sealed class BanushiRepository {
    private readonly JvDataStore _store;

    public BanushiRepository(JvDataStore store) => _store = store;

    public BanushiMaster? FindByBanushiCode(string banushiCode) =>
        string.IsNullOrWhiteSpace(banushiCode) ? null : SeisekiMasterParser.ParseBN(_store.Get(RecordKinds.BN, banushiCode));

    /// <summary>
    /// Records that ParseBN returns as null are dropped, so the list can be shorter than the stored
    /// BN count.
    /// </summary>
    public List<BanushiMaster> FindAll() =>
        _store.Scan(RecordKinds.BN).Select(SeisekiMasterParser.ParseBN).Where(e => e is not null).ToList()!;
}
