/*
 * Stores per-race level figures as fixed-size records in the computed store, keyed by race code.
 * The separate level standard table is kept as JSON in the computed directory. Nullable doubles on
 * the entity are stored as NaN, so the two D overloads must stay inverse for missing values to
 * survive a round trip.
 */
using System.IO;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>レースレベル (<see cref="RaceLevel"/>) と
/// 標準表 (<c>computed/race_level_table.json</c>) への読み書き。</summary>
public sealed class RaceLevelRepository
{
    public const string TableFile = "race_level_table.json";
    private readonly ComputedStore _computed;

    public RaceLevelRepository(ComputedStore computed)
    {
        _computed = computed;
    }

    public string TablePath => Path.Combine(_computed.Dir, TableFile);

    public RaceLevelTable? FindTable() => RaceLevelTable.Load(TablePath);

    public void SaveTable(RaceLevelTable table) => table.Save(TablePath);

    public int Save(IEnumerable<RaceLevel> list) =>
        _computed.RaceLevel.Put(list.Select(ToRecord));

    /// <summary>
    /// Returns the first record of a prefix scan on the race code, or null if the scan yields
    /// nothing.
    /// </summary>
    public RaceLevel? FindByRaceCode(RaceCode raceCode) =>
        _computed.RaceLevel.Scan(raceCode.Value).Select(ToEntity).FirstOrDefault();

    public List<RaceLevel> FindByRaceCodePrefix(string prefix) =>
        _computed.RaceLevel.Scan(prefix).Select(ToEntity).ToList();

    public long Count() => _computed.RaceLevel.Count();

    public IDisposable KeepOpen() => _computed.RaceLevel.KeepOpen();

    // null <-> NaN センチネル
    private static double D(double? v) => v ?? double.NaN;
    /// <summary>
    /// NaN maps back to null, so a genuine NaN on an entity cannot be told apart from a missing
    /// value: D(null) gives NaN and D(NaN) gives null.
    /// </summary>
    private static double? D(double v) => double.IsNaN(v) ? null : v;

    private static RaceLevelRecord ToRecord(RaceLevel e)
    {
        var r = new RaceLevelRecord
        {
            WinnerRi = D(e.WinnerRi),
            Top3Ri = D(e.Top3Ri),
            MemberAbility = D(e.MemberAbility),
            WinnerLevel = D(e.WinnerLevel),
            Top3Level = D(e.Top3Level),
            MemberLevel = D(e.MemberLevel),
            ResultRi = D(e.ResultRi),
            ResultLevel = D(e.ResultLevel),
        };
        // Only the race code is written with FixedAscii, so it must fit the width of the record's
        // RaceCode buffer.
        FixedAscii.Write(r.RaceCode.AsSpan(), e.RaceCode.Value);
        return r;
    }

    private static RaceLevel ToEntity(RaceLevelRecord r) => new()
    {
        RaceCode = new RaceCode(r.RaceCodeS),
        WinnerRi = D(r.WinnerRi),
        Top3Ri = D(r.Top3Ri),
        MemberAbility = D(r.MemberAbility),
        WinnerLevel = D(r.WinnerLevel),
        Top3Level = D(r.Top3Level),
        MemberLevel = D(r.MemberLevel),
        ResultRi = D(r.ResultRi),
        ResultLevel = D(r.ResultLevel),
    };
}
