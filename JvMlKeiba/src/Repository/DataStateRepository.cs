/*
 * Wraps JvDataStore to expose its persisted state, its change event, the index rebuild operations
 * and the one-time fix markers. It also searches for the earliest stored race date at place codes
 * 01–10. MarkFixApplied is the only member here that saves state, and it does so only for a new
 * id.
 */
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// データストアの状態（画面の最終更新表示・索引の構築操作）。
/// </summary>
public sealed class DataStateRepository
{
    private readonly JvDataStore _store;

    public DataStateRepository(JvDataStore store) => _store = store;

    public DataState Get() => _store.State;

    /// <summary>
    /// These accessors forward subscriptions straight to the store's DataChanged event, so the
    /// store holds the handlers.
    /// </summary>
    public event Action Changed
    {
        add => _store.DataChanged += value;
        remove => _store.DataChanged -= value;
    }

    public ImportChange LastChange => _store.LastChange;

    // ---- 索引の構築操作 ----

    /// <summary>取り込み済みデータから索引を作り直す。</summary>
    public void RebuildIndex(Action<string>? progress) => _store.RebuildIndex(progress);

    /// <summary>欠けている副索引があるか。</summary>
    public bool HasMissingIndexes() => _store.MissingSecondaryIndexes().Count > 0;

    // ---- 1 回きりの修復の適用済み印 ----

    public bool IsFixApplied(string id) => _store.State.AppliedFixes.Contains(id);

    public void MarkFixApplied(string id)
    {
        var state = _store.State;
        // Returns early so that repeated calls do not save the state again.
        if (state.AppliedFixes.Contains(id))
        {
            return;
        }
        state.AppliedFixes.Add(id);
        state.Save();
    }

    /// <summary>
    /// 格納済みレースのうち、中央の開催場（場コード 01〜10）のレースがある最も古い開催日。
    /// RA のキーは先頭 8 桁が日付なので、小さいキーから日付単位で進めて探す。
    /// </summary>
    public string? FindOldestRaceDate()
    {
        // Starts from "!", which sorts before digits in ordinal order, to reach the first RA key.
        string? key = _store.NeighborKey(RecordKinds.RA, "!", forward: true);
        while (key is not null && key.Length >= 8)
        {
            string raceDate = key[..8];
            if (_store.Scan(RecordKinds.RA, raceDate).Any(raw => IsJraPlace(raw)))
            {
                return raceDate;
            }
            // Appending "~", which sorts after digits and letters, moves past every key of the
            // current date; for example, "20240106~" leads to the first key of a later date.
            key = _store.NeighborKey(RecordKinds.RA, raceDate + "~", forward: true);
        }
        return null;
    }

    private static bool IsJraPlace(byte[] raw)
    {
        // Bytes 19–20 hold the place code, and an ordinal compare of two-digit codes checks the
        // range; for example, "05" passes and "11" fails.
        string jyo = System.Text.Encoding.ASCII.GetString(raw, 19, 2);
        return string.CompareOrdinal(jyo, "01") >= 0 && string.CompareOrdinal(jyo, "10") <= 0;
    }

    /// <summary>
    /// 欠けている副索引だけを構築する。
    /// </summary>
    public int BuildMissingIndexes(Action<string>? progress) =>
        _store.BuildMissingSecondaryIndexes(progress);
}
