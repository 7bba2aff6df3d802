/*
 * Passes a RecordKind straight to the data store's Count and does no parsing of its own.
 */
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>データベース画面用: 生データのレコード種別ごとの件数。</summary>
public sealed class RecordCountRepository {
    private readonly JvDataStore _store;

    public RecordCountRepository(JvDataStore store) => _store = store;

    public long Count(RecordKind kind) => _store.Count(kind);
}
