/*
 * Reads SE records from the raw data store and drops deleted rows. When a race has both entry-list
 * and later-stage rows, only the later ones are kept. FindByUmaCode instead drops entry-list rows
 * judged withdrawn from the race's RA record. An optional raw byte filter runs before parsing, and
 * the stage check is made on the unfiltered bytes.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// SE (馬毎レース情報) のリポジトリ。
/// </summary>
public sealed class RaceUmaRepository
{
    readonly JvDataStore _store;

    public RaceUmaRepository(JvDataStore store)
    {
        _store = store;
    }

    /// <summary>
    /// raceCode で SE を走査する。rawFilter を指定した場合は生バイトで絞り込んでからパースする。
    /// 確定馬表のレコードがあれば出馬表 (IsEntryList) のレコードを除く。
    /// </summary>
    public List<RaceUma> FindByRaceCode(RaceCode raceCode, Func<byte[], bool>? rawFilter = null)
    {
        var records = _store.Scan(RecordKinds.SE, raceCode.Value);
        if (rawFilter is not null) return ParseFiltered(records, rawFilter);

        var parsed = Parse(records);
        // Example: 16 entry-list rows and 16 confirmed rows give the 16 confirmed; if only
        // entry-list rows exist, they are all returned.
        return parsed.Any(e => !e.DataKubun.IsEntryList)
            ? parsed.Where(e => !e.DataKubun.IsEntryList).ToList()
            : parsed;
    }

    /// <summary>
    /// レース日で SE を走査する。レースごとに、確定馬表のレコードがあれば出馬表のレコードを除く。
    /// </summary>
    public List<RaceUma> FindByRaceDate(string raceDate, Func<byte[], bool>? rawFilter = null)
    {
        var records = _store.Scan(RecordKinds.SE, raceDate);
        if (rawFilter is not null) return ParseFiltered(records, rawFilter);
        // Same preference as FindByRaceCode, decided separately for each race code found under the
        // date.
        return Parse(records)
            .GroupBy(e => e.RaceCode.Value)
            .SelectMany(g => g.Any(e => !e.DataKubun.IsEntryList)
                ? g.Where(e => !e.DataKubun.IsEntryList)
                : g)
            .ToList();
    }

    public List<RaceUma> FindByUmaCode(string umaCode) =>
        Parse(_store.Scan(RecordKinds.SeByUma, umaCode))
            .Where(e => !IsWithdrawn(e))
            .ToList();

    public RaceUma? FindByRaceCodeAndUmaCode(RaceCode raceCode, string umaCode)
    {
        // Exact key lookup, so no entry-list versus confirmed preference is applied here.
        var raw = _store.Get(RecordKinds.SE, raceCode.Value + umaCode);
        if (raw is null) return null;
        var e = RaceUmaParser.ParseSE(raw);
        return e.DataKubun.IsDeleted ? null : e;
    }

    /// <summary>
    /// Only entry-list rows can count as withdrawn. They do once the race's RA record exists with a
    /// data kubun other than "1"; with no RA record the row is kept.
    /// </summary>
    bool IsWithdrawn(RaceUma e)
    {
        if (!e.DataKubun.IsEntryList) return false;
        var ra = _store.Get(RecordKinds.RA, e.RaceCode.Value);
        return ra is not null && JvRecords.DataKubunOf(ra) != "1";
    }

    /// <summary>
    /// rawFilter で絞り込んでパースする。出馬表より先の段階のレコードがあるレースでは出馬表のレコードを除く。</summary>
    static List<RaceUma> ParseFiltered(List<byte[]> records, Func<byte[], bool> rawFilter)
    {
        // Stage is checked on every record before rawFilter runs. A race therefore stays marked as
        // past the entry list even if its later rows are filtered out.
        var beyond = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in records)
            if (RaceUmaRawFilter.IsBeyondEntryList(r))
                beyond.Add(RaceUmaRawFilter.RaceIdOf(r));
        return Parse(records.Where(rawFilter).ToList()).Where(e => !e.DataKubun.IsEntryList || !beyond.Contains(e.RaceCode.Value)).ToList();
    }

    /// <summary>
    /// SE をパースし、削除レコードを除く。</summary>
    static List<RaceUma> Parse(List<byte[]> records)
    {
        var list = new List<RaceUma>(records.Count);
        foreach (var raw in records)
        {
            var e = RaceUmaParser.ParseSE(raw);
            if (!e.DataKubun.IsDeleted) list.Add(e);
        }
        return list;
    }
}
