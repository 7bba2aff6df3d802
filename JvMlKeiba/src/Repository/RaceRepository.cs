/*
 * Reads RA race records from the raw data store by key or key prefix, parsing each and hiding
 * those whose data kind marks them deleted.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// RA（レース詳細）レコードのリポジトリ。
/// </summary>
public sealed class RaceRepository
{
    private readonly JvDataStore _store;

    public RaceRepository(JvDataStore store) => _store = store;

    /// <summary>取得キー（年月日JyoCD回次日目R）でレースを取得する。見つからなければ null。</summary>
    public Race? FindByRaceCode(RaceCode raceCode)
    {
        var data = _store.Get(RecordKinds.RA, raceCode.Value);
        if (data is null) { return null; }
        var race = JvRecords.ParseRA(data);
        // Deleted races come back as null, the same as a missing key.
        return race.DataKubun.IsDeleted ? null : race;
    }

    /// <summary>年でレースを取得する（年を接頭辞として走査）。</summary>
    public List<Race> FindByYear(int year) => FindByRaceDate(year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// 年月日（またはその接頭辞）でレースを取得する。削除済みのレースは除く。
    /// </summary>
    public List<Race> FindByRaceDate(string raceDate)
    {
        var races = new List<Race>();
        foreach (var data in _store.Scan(RecordKinds.RA, raceDate))
        {
            var race = JvRecords.ParseRA(data);
            if (!race.DataKubun.IsDeleted) { races.Add(race); }
        }
        return races;
    }

    /// <summary>
    /// 指定日の前後の 1 開催日の年月日（前 = false / 後 = true、無ければ null）。
    /// 返るのは隣接するキーの先頭 8 文字。
    /// </summary>
    public string? FindNeighborRaceDate(string raceDate, bool forward)
    {
        // 後は日付の末尾に '~' を付けて同日のキーを飛ばす
        var key = _store.NeighborKey(RecordKinds.RA, forward ? raceDate + "~" : raceDate, forward);
        // Keys begin with the eight-character date, so the first eight characters of the neighbour
        // are its date; e.g. forward from "20240106" searches past "20240106~", which in ordinal
        // order follows every key of that date continued by a digit or letter.
        return key is { Length: >= 8 } ? key[..8] : null;
    }
}
