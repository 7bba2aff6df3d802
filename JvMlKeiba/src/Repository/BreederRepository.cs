/*
 * Parses raw BR records from the data store into BreederMaster objects, and links a breeder to uma
 * codes by scanning the UmByBreederCode index over UM records.
 */
using System.Text;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// breeder テーブル（生用。検索条件: breeder_code・名前の一部）と、生産者と生産馬の紐づけ
/// （UM の生産者コードによる索引で突合）。
/// </summary>
public sealed class BreederRepository {
    private readonly JvDataStore _store;

    public BreederRepository(JvDataStore store) => _store = store;

    public BreederMaster? FindByBreederCode(string breederCode) =>
        string.IsNullOrWhiteSpace(breederCode) ? null : SeisekiMasterParser.ParseBR(_store.Get(RecordKinds.BR, breederCode));

    /// <summary>name（部分一致）に合致する生産者コード。</summary>
    public List<string> FindCodesByName(string part) =>
        FindAll().Where(e => e.Name.Contains(part, StringComparison.Ordinal)).Select(e => e.Code).ToList();

    /// <summary>
    /// Records the parser returns as null are dropped; FindCodesByName runs this full scan and
    /// parse on every call.
    /// </summary>
    public List<BreederMaster> FindAll() =>
        _store.Scan(RecordKinds.BR).Select(SeisekiMasterParser.ParseBR).Where(e => e is not null).ToList()!;

    /// <summary>生産者に紐づく馬（UM に記録されている馬コード）。</summary>
    public HashSet<string> FindUmaCodes(string breederCode) {
        // The set is ordinal, so repeated keys count once; blank input returns it empty without
        // touching the store.
        var codes = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(breederCode)) return codes;
        // Each index hit is a raw UM record, and its key bytes are decoded as ASCII.
        foreach (var raw in _store.Scan(RecordKinds.UmByBreederCode, breederCode))
            codes.Add(Encoding.ASCII.GetString(RecordKinds.UM.KeyOf(raw)));
        return codes;
    }
}
