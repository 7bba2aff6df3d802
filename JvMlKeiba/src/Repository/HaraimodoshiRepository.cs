/*
 * Fetches the raw HR payout record stored under the race code's value and parses it. Returns null
 * when the store has nothing for that race.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>払戻情報 (HR) は16桁レースコードで一意。</summary>
public sealed class HaraimodoshiRepository
{
    private readonly JvDataStore _store;

    public HaraimodoshiRepository(JvDataStore store) { _store = store; }

    public HaraimodoshiData? FindByRaceCode(RaceCode raceCode)
    {
        var raw = _store.Get(RecordKinds.HR, raceCode.Value);
        return raw is null ? null : JvRecords.ParseHR(raw);
    }
}
