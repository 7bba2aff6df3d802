/*
 * Scans every TK record, parses it with TokubetsuParser, and keeps records that parse, are not
 * deleted, and whose RaceDate string is ordinally at or after raceDate. Because the comparison
 * works on raw strings, raceDate must use the same format as RaceDate.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// 特別登録（TK）の生データ取得。データ区分 "0"（削除）と解析できないレコードを除く。
/// </summary>
public sealed class TokubetsuRepository {
    private readonly JvDataStore _store;

    public TokubetsuRepository(JvDataStore store) => _store = store;

    /// <summary>レースの開催日が raceDate 以降の特別登録（格納順）。</summary>
    public List<TokubetsuRace> FindFromRaceDate(string raceDate) =>
        _store.Scan(RecordKinds.TK).Select(TokubetsuParser.ParseTK)
            .Where(r => r != null && r.DataKubun != "0"
                        && string.CompareOrdinal(r.Race.RaceCode.RaceDate, raceDate) >= 0)
            .ToList()!;
}
