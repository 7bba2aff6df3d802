/*
 * Looks up race-horse master (UM) records in JvDataStore by horse code as primary key, by key
 * prefix, or through secondary indexes keyed by parent, breeder, owner or trainer codes. The Find*
 * methods parse each hit with ParseUM and drop the nulls. The FindCodes* methods skip parsing and
 * only pull the horse-code key out of each indexed value. Blank codes short-circuit to null or an
 * empty collection without touching the store.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// 競走馬マスタ(UM, Entities/Uma.cs)を引くDAO。
///
/// ● 馬コード(プライマリ)のほか、父・母・母父などのコードの索引から引ける。
/// </summary>
public sealed class UmaRepository
{
    private readonly JvDataStore _store;

    public UmaRepository(JvDataStore store)
    {
        _store = store;
    }

    /// <summary>
    /// エントリなしのときはnull
    /// </summary>
    public Uma FindByUmaCode(string umaCode)
    {
        return string.IsNullOrWhiteSpace(umaCode)
            ? null
            : UmaParser.ParseUM(_store.Get(RecordKinds.UM, umaCode));
    }

    public List<Uma> FindByUmaCodePrefix(string prefix)
    {
        // A null prefix is scanned as the empty prefix rather than throwing.
        return _store.Scan(RecordKinds.UM, prefix ?? "")
            .Select(UmaParser.ParseUM)
            .Where(u => u != null)
            .ToList();
    }

    /// <summary>
    /// The search starts from '!' and '~', the lowest and highest non-space printable ASCII
    /// characters, so it finds the first and last keys made of printable ASCII.
    /// </summary>
    public (string Min, string Max) FindUmaCodeRange()
    {
        return (
            _store.NeighborKey(RecordKinds.UM, "!", forward: true),
            _store.NeighborKey(RecordKinds.UM, "~", forward: false)
        );
    }

    public List<Uma> FindByMCode(string mCode) => FindByIndex(RecordKinds.UmByMCode, mCode);

    public List<Uma> FindByFCode(string fCode) => FindByIndex(RecordKinds.UmByFCode, fCode);

    public List<Uma> FindByMfCode(string mfCode) => FindByIndex(RecordKinds.UmByMfCode, mfCode);

    public List<Uma> FindByMmCode(string mmCode) => FindByIndex(RecordKinds.UmByMmCode, mmCode);

    public List<Uma> FindByBreederCode(string breederCode) => FindByIndex(RecordKinds.UmByBreederCode, breederCode);

    public List<Uma> FindByBanushiCode(string banushiCode) => FindByIndex(RecordKinds.UmByBanushiCode, banushiCode);

    // --- 逆引き(コードだけが要る)。ParseUMを通さず、索引の値から
    // 馬コードのASCIIだけを拾う。

    public HashSet<string> FindCodesByFCode(string fCode) => FindCodes(RecordKinds.UmByFCode, fCode);

    public HashSet<string> FindCodesByMCode(string mCode) => FindCodes(RecordKinds.UmByMCode, mCode);

    public HashSet<string> FindCodesByMfCode(string mfCode) => FindCodes(RecordKinds.UmByMfCode, mfCode);

    public HashSet<string> FindCodesByChokyoshiCode(string chokyoshiCode) => FindCodes(RecordKinds.UmByChokyoshiCode, chokyoshiCode);

    private HashSet<string> FindCodes(SecondaryIndex idx, string code)
    {
        // Ordinal comparison, so duplicate codes from several index entries collapse into one.
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(code))
        {
            return result;
        }

        foreach (var val in _store.Scan(idx, code))
        {
            // KeyOf takes the UM key bytes from the stored value, and they are decoded as ASCII.
            result.Add(System.Text.Encoding.ASCII.GetString(RecordKinds.UM.KeyOf(val)));
        }

        return result;
    }

    private List<Uma> FindByIndex(SecondaryIndex idx, string code)
    {
        // A blank code returns a new empty list instead of scanning the whole index.
        return string.IsNullOrWhiteSpace(code)
            ? new List<Uma>()
            : _store.Scan(idx, code).Select(UmaParser.ParseUM).Where(u => u != null).ToList();
    }
}
