/*
 * Loads the six odds record kinds, O1 to O6, for a race from the raw store and parses each with
 * its JvRecords parser. Every lookup goes through Live, so a missing record and one whose data
 * division is "0" both return null without the parser being called.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

public sealed class OddsRepository
{
    private readonly JvDataStore _store;

    public OddsRepository(JvDataStore store)
    {
        _store = store;
    }

    public O1Snapshot? FindTanpukuWakuren(RaceCode raceCode)
    {
        var raw = Live(RecordKinds.O1, raceCode);
        return raw == null ? null : JvRecords.ParseO1(raw);
    }

    public O2Snapshot? FindUmaren(RaceCode raceCode)
    {
        var raw = Live(RecordKinds.O2, raceCode);
        return raw == null ? null : JvRecords.ParseO2(raw);
    }

    public O3Snapshot? FindWide(RaceCode raceCode)
    {
        var raw = Live(RecordKinds.O3, raceCode);
        return raw == null ? null : JvRecords.ParseO3(raw);
    }

    public O4Snapshot? FindUmatan(RaceCode raceCode)
    {
        var raw = Live(RecordKinds.O4, raceCode);
        return raw == null ? null : JvRecords.ParseO4(raw);
    }

    public SanrenSnapshot? FindSanrenpuku(RaceCode raceCode)
    {
        var raw = Live(RecordKinds.O5, raceCode);
        return raw == null ? null : JvRecords.ParseO5(raw);
    }

    public SanrenSnapshot? FindSanrentan(RaceCode raceCode)
    {
        var raw = Live(RecordKinds.O6, raceCode);
        return raw == null ? null : JvRecords.ParseO6(raw);
    }

    private byte[]? Live(RecordKind kind, RaceCode raceCode)
    {
        var raw = _store.Get(kind, raceCode.Value);
        // Only the division value "0" is rejected; any other value read by DataKubunOf sends the
        // raw bytes on to the parser.
        return raw != null && JvRecords.DataKubunOf(raw) != "0" ? raw : null;
    }
}
