/*
 * Fetches WH, TC, CC and O1 records by exact race code, and AV, JC and WE records by key prefix
 * scan. Each record is parsed through JvRecords only after Live drops records whose DataKubunOf is
 * "0".
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>速報系（馬体重 WH・発走時刻変更 TC・コース変更 CC・単複オッズ O1・出走取消 AV・騎手変更 JC・天候馬場状態 WE）の取得。</summary>
public sealed class SokuhouRepository {
    private readonly JvDataStore _store;

    public SokuhouRepository(JvDataStore store) => _store = store;

    public BataijuAnnouncement? FindBataiju(RaceCode raceCode) {
        // A missing record and a record with data kubun "0" both come back as null, so callers
        // cannot tell them apart.
        var raw = Live(_store.Get(RecordKinds.WH, raceCode.Value));
        return raw == null ? null : JvRecords.ParseWH(raw);
    }

    public PostTimeChange? FindPostTimeChange(RaceCode raceCode) {
        var raw = Live(_store.Get(RecordKinds.TC, raceCode.Value));
        return raw == null ? null : JvRecords.ParseTC(raw);
    }

    public CourseChange? FindCourseChange(RaceCode raceCode) {
        var raw = Live(_store.Get(RecordKinds.CC, raceCode.Value));
        return raw == null ? null : JvRecords.ParseCC(raw);
    }

    public O1Snapshot? FindTanpukuOdds(RaceCode raceCode) {
        var raw = Live(_store.Get(RecordKinds.O1, raceCode.Value));
        return raw == null ? null : JvRecords.ParseO1(raw);
    }

    /// <summary>
    /// Filtering runs on raw bytes before parsing, so records with data kubun "0" never reach
    /// ParseAV.
    /// </summary>
    public List<Scratch> FindScratches(RaceCode raceCode) =>
        _store.Scan(RecordKinds.AV, raceCode.Value).Where(r => Live(r) != null).Select(JvRecords.ParseAV).ToList();

    /// <summary>
    /// Several JC records can match the race code prefix; every one that survives Live is returned
    /// in scan order.
    /// </summary>
    public List<KishuChange> FindKishuChanges(RaceCode raceCode) =>
        _store.Scan(RecordKinds.JC, raceCode.Value).Where(r => Live(r) != null).Select(JvRecords.ParseJC).ToList();

    /// <summary>WE は開催単位なのでレースコード先頭 14 桁の前方一致で取る。</summary>
    public List<WeatherInfo> FindWeathers(RaceCode raceCode) =>
        _store.Scan(RecordKinds.WE, raceCode.Value[..14]).Where(r => Live(r) != null).Select(JvRecords.ParseWE).ToList();

    /// <summary>データ区分 0（削除）のレコードは無いものとして扱う。</summary>
    private static byte[]? Live(byte[]? raw) =>
        raw == null || JvRecords.DataKubunOf(raw) == "0" ? null : raw;
}
