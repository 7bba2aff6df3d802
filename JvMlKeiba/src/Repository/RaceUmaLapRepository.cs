/*
 * Stores one horse's lap and time figures for a race as a fixed block of doubles in the computed
 * store, and loads them back. ToRecord packs the entity into 26 value slots and ToEntity unpacks
 * them. The Find methods scan by key prefix and convert each hit, and absent values travel as NaN.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>
/// LAP ラップタイムストア (キー: RaceCode+UmaCode) のリポジトリ。
/// 不在値はストア上で NaN として格納し、読み出し時に null へ戻す。
/// </summary>
public sealed class RaceUmaLapRepository
{
    /// <summary>
    /// The first 20 slots hold per-lap values, and the named slots follow at fixed positions.
    /// Example: Agari3f sits at index 24 and Time at 25.
    /// </summary>
    const int LapCount = 20;

    // RaceUmaLapValues (26スロット) の並び: Laps[20] / HoseiLap01-03 / HoseiZenhan3f / Agari3f / Time
    const int IdxHoseiLap01 = LapCount;
    const int IdxHoseiLap02 = LapCount + 1;
    const int IdxHoseiLap03 = LapCount + 2;
    const int IdxHoseiZenhan3f = LapCount + 3;
    const int IdxAgari3f = LapCount + 4;
    const int IdxTime = LapCount + 5;

    readonly ComputedStore _computed;

    public RaceUmaLapRepository(ComputedStore computed)
    {
        _computed = computed;
    }

    public int Save(IEnumerable<RaceUmaLap> list) =>
        _computed.RaceUmaLap.Put(list.Select(ToRecord));

    public List<RaceUmaLap> FindByRaceCode(RaceCode raceCode) =>
        _computed.RaceUmaLap.Scan(raceCode.Value).Select(ToEntity).ToList();

    /// <summary>
    /// The scan matches race code plus horse code as a prefix. FirstOrDefault takes the first
    /// record it yields, or returns null when none match. A horse code shorter than full width
    /// could match another horse.
    /// </summary>
    public RaceUmaLap? FindByRaceCodeAndUmaCode(RaceCode raceCode, string umaCode) =>
        _computed.RaceUmaLap.Scan(raceCode.Value + umaCode).Select(ToEntity).FirstOrDefault();

    public long Count() => _computed.RaceUmaLap.Count();

    public IDisposable KeepOpen() => _computed.RaceUmaLap.KeepOpen();

    static RaceUmaLapRecord ToRecord(RaceUmaLap e)
    {
        var rec = default(RaceUmaLapRecord);
        FixedAscii.Write(rec.RaceCode.AsSpan(), e.RaceCode.Value);
        FixedAscii.Write(rec.UmaCode.AsSpan(), e.UmaCode);
        Span<double> values = rec.Values.AsSpan();
        // Requires e.Laps to hold at least 20 entries; a null lap becomes NaN in its slot.
        for (var i = 0; i < LapCount; i++)
            values[i] = e.Laps[i] ?? double.NaN;
        values[IdxHoseiLap01] = e.HoseiLap01 ?? double.NaN;
        values[IdxHoseiLap02] = e.HoseiLap02 ?? double.NaN;
        values[IdxHoseiLap03] = e.HoseiLap03 ?? double.NaN;
        values[IdxHoseiZenhan3f] = e.HoseiZenhan3f ?? double.NaN;
        values[IdxAgari3f] = e.Agari3f ?? double.NaN;
        values[IdxTime] = e.Time ?? double.NaN;
        return rec;
    }

    static RaceUmaLap ToEntity(RaceUmaLapRecord r)
    {
        static double? N(double x) => double.IsNaN(x) ? null : x;
        ReadOnlySpan<double> values = r.Values.AsSpan();
        var lap = new RaceUmaLap
        {
            RaceCode = new RaceCode(r.RaceCodeS),
            UmaCode = r.UmaCodeS
        };
        // Writes into the entity's own Laps, so that array must already hold 20 entries; NaN slots
        // come back null.
        for (var i = 0; i < LapCount; i++)
            lap.Laps[i] = N(values[i]);
        lap.HoseiLap01 = N(values[IdxHoseiLap01]);
        lap.HoseiLap02 = N(values[IdxHoseiLap02]);
        lap.HoseiLap03 = N(values[IdxHoseiLap03]);
        lap.HoseiZenhan3f = N(values[IdxHoseiZenhan3f]);
        lap.Agari3f = N(values[IdxAgari3f]);
        lap.Time = N(values[IdxTime]);
        return lap;
    }
}
