/*
 * Returns the market-sale (HS) records for one horse code, parsed with ParseHS; a blank code gives
 * an empty list.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// 競走馬市場取引情報(HSレコード)を引くDAO。詳細はEntities/UmaSale.cs。
/// </summary>
public sealed class UmaSaleRepository
{
    // 馬コードで引き、その馬のHSレコードだけを返す。
    private readonly JvDataStore _store;

    public UmaSaleRepository(JvDataStore store)
    {
        _store = store;
    }

    public List<UmaSale> FindByUmaCode(string umaCode)
    {
        return string.IsNullOrWhiteSpace(umaCode)
            ? new List<UmaSale>()
            : _store.Scan(RecordKinds.HS, umaCode).Select(UmaSaleParser.ParseHS).Where(e => e != null && e.UmaCode == umaCode).ToList();
    }
}
