/*
 * Looks up HN pedigree records in the JvDataStore in three ways: by registration number through
 * its short key, with an existence check, and with a name substring search. The search runs over a
 * cached list of number and name pairs, which the store's DataChanged event clears.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>血統登録情報 (HN)。血統名の部分一致検索は全件スキャン+名前メモ化 (データ更新で失効)。</summary>
public sealed class HanshokuRepository
{
    private readonly JvDataStore _store;
    private List<(string Num, string Name)>? _names;

    public HanshokuRepository(JvDataStore store)
    {
        _store = store;
        // Dropping the cache here makes the next FindNumsByName rebuild it from current data.
        _store.DataChanged += () => _names = null;
    }

    public List<string> FindNumsByName(string part)
    {
        // Filled on first use from every HN record, dropping unparsable entries and empty names.
        // Matching is an ordinal, case-sensitive substring test, so an empty part matches every
        // cached name.
        _names ??= _store.Scan(RecordKinds.HN, "").Select(HanshokuParser.ParseHN).Where(e => e is not null && e.Name != "")
            .Select(e => (e!.HanshokuNum, e.Name)).ToList();
        return _names.Where(e => e.Name.Contains(part, StringComparison.Ordinal)).Select(e => e.Num).ToList();
    }

    /// <summary>インポート済みの血統登録情報(HN)が1件でもあるか。</summary>
    public bool HasAny() => _store.Scan(RecordKinds.HN, "").Any();

    /// <summary>血統登録番号で血統情報を引く（短縮キーに変換できなければnull）。</summary>
    public Hanshoku? FindByHanshokuNum(string hanshokuNum)
    {
        var key = HanshokuNumCode.ToShort(hanshokuNum);
        return key is null ? null : HanshokuParser.ParseHN(_store.Get(RecordKinds.HN, key));
    }
}
