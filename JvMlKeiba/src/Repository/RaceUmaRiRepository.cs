/*
 * Converts RaceUmaRi entities to and from fixed-layout RaceUmaRiRecord structs in the
 * ComputedStore's store for one RiKind, and loads or saves that kind's RiTable file in the
 * computed directory. Reads go by race code prefix or through the "ByUma" index. KeepOpen lets a
 * batch of calls share one store opening.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>
/// RaceUmaRi（年指数）。Kind 別の計算済みストアを開く薄い包み。
/// TablePath / FindTable / SaveTable は Kind に対応するテーブルファイルの I/O。
/// </summary>
public sealed class RaceUmaRiRepository {
    private readonly ComputedStore _computed;

    public RaceUmaRiRepository(ComputedStore computed, RiKind kind = RiKind.Ri) {
        _computed = computed;
        Kind = kind;
    }

    public RiKind Kind { get; }

    /// <summary>Kind に対応するテーブルファイルのパス。</summary>
    public string TablePath => Path.Combine(_computed.Dir, RiKinds.TableFile(Kind));

    public RiTable FindTable() => RiTable.Load(TablePath);
    public void SaveTable(RiTable table) => table.Save(TablePath);

    /// <summary>
    /// Resolved from the ComputedStore on each access, always for the Kind fixed at construction.
    /// </summary>
    private StructStore<RaceUmaRiRecord> Store => _computed.RiStore(Kind);

    public int Save(IEnumerable<RaceUmaRi> list) => Store.Put(list.Select(ToRecord));
    public List<RaceUmaRi> FindByRaceCodePrefix(string prefix) => Store.Scan(prefix).Select(ToEntity).ToList();
    /// <summary>
    /// Results are sorted ordinally by race code, whatever order the index yields.
    /// </summary>
    public List<RaceUmaRi> FindByUmaCode(string umaCode) => Store.ScanBy("ByUma", umaCode).Select(ToEntity).OrderBy(e => e.RaceCode.Value, StringComparer.Ordinal).ToList();
    public long Count() => Store.Count();

    /// <summary>まとめて読み書きする区間の前後に置いて、ストアのオープンを一度きりにする。</summary>
    public IDisposable KeepOpen() => Store.KeepOpen();

    private static RaceUmaRiRecord ToRecord(RaceUmaRi e) {
        var r = new RaceUmaRiRecord {
            Ri = e.Ri,
            RaceEffect = e.RaceEffect,
            AbilityBefore = e.Before.Ability,
            SdBefore = e.Before.Sd,
            AbilityAfter = e.After.Ability,
            SdAfter = e.After.Sd,
            Runs = e.After.Runs
        };
        // Both codes are written as ASCII into fixed-width span fields, and ToEntity reads them
        // back through RaceCodeS and UmaCodeS.
        FixedAscii.Write(r.RaceCode.AsSpan(), e.RaceCode.Value);
        FixedAscii.Write(r.UmaCode.AsSpan(), e.UmaCode);
        return r;
    }

    /// <summary>
    /// Only Runs is stored, so Before is rebuilt as Runs - 1; a record with Runs 5 gives
    /// Before.Runs 4 and After.Runs 5.
    /// </summary>
    private static RaceUmaRi ToEntity(RaceUmaRiRecord r) => new() {
        RaceCode = new RaceCode(r.RaceCodeS),
        UmaCode = r.UmaCodeS,
        Ri = r.Ri,
        RaceEffect = r.RaceEffect,
        Before = new RiState(r.AbilityBefore, r.SdBefore, r.Runs - 1),
        After = new RiState(r.AbilityAfter, r.SdAfter, r.Runs)
    };
}
