/*
 * Imports JVLink data into JvDataStore by running JvLinkClient fetches and passing each raw record
 * to the store's Put. The accumulated paths are Setup, Backfill, Refetch and Update. Setup,
 * Refetch and Update group the selected kinds by data spec with IdsBySpec, then go through Run,
 * which brackets each spec with BeginImport/EndImport and saves the returned timestamp as that
 * spec's next difference start. The realtime paths reset the client's Cancelled flag, call
 * PutRealtime for each spec and key, and count stored records per record kind for the summary
 * text. The client's Cancelled flag is checked after each step to stop the remaining work.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv;

/// <summary>
/// JVLinkから取得したレコードをストアへ保存する（JVLink→ストアの本体）。
/// <see cref="JvLinkClient"/>が渡した生レコードをそのまま<see cref="JvDataStore.Put"/>へ流し入れる。
///
/// <para>蓄積系（初回セットアップ・差分更新・再取得）と速報系（当日情報・オッズ）の取得がある。
/// 各データ種別の取得は<see cref="JvDataStore.BeginImport"/>と<see cref="JvDataStore.EndImport"/>で囲む。</para>
/// </summary>
public sealed class JvImporter
{
    /// <summary>年ごとに区切らず、指定時刻から一度に取得するデータ種別。</summary>
    private static readonly HashSet<string> NoEndTimeSpecs =
        new(StringComparer.Ordinal) { "TOKU", "DIFF", "DIFN", "HOSE", "HOSN", "HOYU", "COMM" };

    /// <summary>データ区分0B15=レース情報（速報）。</summary>
    public const string SpecRaceDay = "0B15";
    /// <summary>
    /// Shared by every method: the client's Cancelled flag is read after each fetch to decide
    /// whether to go on, and the store's State holds the per-spec resume timestamps.
    /// </summary>
    private readonly JvLinkClient _client;
    private readonly JvDataStore _store;

    /// <summary>特別登録（TOKU）のセットアップで取得する日数。</summary>
    private const int TokuFirstDays = 14;

    public JvImporter(JvLinkClient client, JvDataStore store)
    {
        _client = client;
        _store = store;
    }

    /// <summary>取得中の段階名の通知。</summary>
    public Action<string>? OnStage { get; set; }

    /// <summary>取得中のデータ種別の通知。</summary>
    public Action<string>? OnSpec { get; set; }

    /// <summary>
    /// A spec counts as set up once a non-empty last timestamp is stored for it; Update uses this
    /// to choose between a difference fetch and a first fetch.
    /// </summary>
    public bool IsSetUp(string dataSpec) => _store.State.LastTimestamp(dataSpec) != "";

    /// <summary>選択した種別の取得に要るデータ種別。</summary>
    public static IReadOnlyList<string> SetupSpecs(IEnumerable<RecordKind> kinds) =>
        IdsBySpec(kinds).Keys.ToList();

    /// <summary>選択した種別の初回ダウンロード。</summary>
    public string Setup(IEnumerable<RecordKind> kinds, DateTime from)
    {
        // The Date8 date plus "000000" gives a yyyyMMddHHmmss start at midnight of the chosen day;
        // SetupByYear reads the year from its first four characters.
        var fromTime = Date8.ToDate8(from) + "000000";
        var ids = IdsBySpec(kinds);
        // Only specs that have at least one selected non-realtime kind are run, and each closure
        // passes just that spec's selected kind IDs.
        return Run(ids.Keys, spec => FirstFetch(spec, fromTime, ids[spec]));
    }

    /// <summary>
    /// データ種別の初回取得。特別登録（TOKU）は今日から<see cref="TokuFirstDays"/>日前以降に限って取得する。
    /// </summary>
    private string FirstFetch(string spec, string fromTime, string[] ids)
    {
        // Every spec except TOKU goes through the year-by-year setup from fromTime; TOKU ignores
        // fromTime and uses a normal-option fetch.
        if (spec != "TOKU")
        {
            // Kinds are marked backfilled only when the fetch was not cancelled, and only those in
            // RecordKinds.Backfill whose ID was part of this fetch.
            var result = SetupByYear(spec, fromTime, ids);
            // 中止でなければ、この種別は取得済み。
            if (!_client.Cancelled)
                foreach (var k in RecordKinds.Backfill.Where(k => ids.Contains(k.Id)))
                    _store.State.MarkBackfilled(k.Id);
            return result;
        }
        // The start is midnight of the day TokuFirstDays (14) days before today.
        var from = Date8.ToDate8(DateTime.Today.AddDays(-TokuFirstDays)) + "000000";
        return _client.FetchAccumulated(spec, from, ids, Put);
    }

    /// <summary>
    /// <paramref name="fromTime"/>から現在までを暦年ごとに区切ってセットアップ取得する。中止ならそこで止める。
    /// 最後に取得できた時刻を返す。
    /// </summary>
    private string SetupByYear(string spec, string fromTime, string[] ids)
    {
        // These specs get one setup call with only a start time and no end, so they are never
        // split by year.
        if (NoEndTimeSpecs.Contains(spec))
            return _client.SetupAccumulated(spec, fromTime, ids, Put);
        // The loop begins at the calendar year of fromTime and advances one year per pass.
        int year = int.Parse(fromTime[..4], CultureInfo.InvariantCulture);
        string from = fromTime, last = "";
        while (true)
        {
            // When the current year is reached, the range is just the start, so the last call runs
            // open-ended up to now.
            bool ended = year >= DateTime.Today.Year;
            // For a start in year Y, the range is "start-(Y+1)0101000000". The next pass starts at
            // (Y+1)0101000000, so the ranges meet at each year boundary without a gap.
            string range = ended ? from : $"{from}-{year + 1}0101000000";
            var timestamp = _client.SetupAccumulated(spec, range, ids, Put);
            // On cancellation, an empty string is returned and any timestamps from earlier years
            // are dropped, so the caller gets no resume point.
            if (_client.Cancelled)
                return "";
            // A year that returns no data keeps the previous year's timestamp as the result.
            if (timestamp != "")
                last = timestamp;
            if (ended)
                return last;
            // 年の境界は暦年で切る。
            from = $"{year + 1}0101000000";
            year++;
        }
    }

    /// <summary>
    /// 選択された種別を、届けるデータ種別ごとにまとめる（データ種別 → 種別IDs）。速報系の種別は除く。
    /// </summary>
    private static Dictionary<string, string[]> IdsBySpec(IEnumerable<RecordKind> kinds)
    {
        // Realtime kinds are dropped here because they are fetched through JVRTOpen, not through
        // accumulated specs.
        var selected = kinds.Where(k => !k.IsRealtime).ToList();
        var ids = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var spec in RecordKinds.DataSpecs)
        {
            // A kind delivered by more than one spec appears under each of them, so it is fetched
            // once per spec.
            var entries = selected.Where(k => RecordKinds.IsDeliveredBy(k, spec)).Select(k => k.Id).ToArray();
            // Specs with no selected kinds get no entry, so Run and SetupSpecs skip them.
            if (entries.Length > 0)
                ids[spec] = entries;
        }
        return ids;
    }

    /// <summary>1種別だけを<paramref name="from"/>から取得し、中止でなければ取得済みにする。</summary>
    public string Backfill(RecordKind kind, DateTime from)
    {
        var fromTime = Date8.ToDate8(from) + "000000";
        OnStage?.Invoke(kind.Name);
        OnSpec?.Invoke(kind.Id);
        // Backfill brackets the import itself because it does not go through Run. The timestamp
        // returned by SetupByYear is discarded, so the spec's difference start is left unchanged.
        _store.BeginImport();
        try
        {
            SetupByYear(kind.DataSpec, fromTime, [kind.Id]);
        }
        finally
        {
            _store.EndImport();
        }
        // Stats is read after EndImport, so it reflects the whole import.
        var summary = $"{kind.Name}: {_store.Stats}";
        if (_client.Cancelled)
            return summary + Environment.NewLine + "取得を中止しました";
        _store.State.MarkBackfilled(kind.Id);
        return summary;
    }

    /// <summary>選択した種別を<paramref name="from"/>から取り直す。</summary>
    public string Refetch(IEnumerable<RecordKind> kinds, DateTime from)
    {
        var fromTime = Date8.ToDate8(from) + "000000";
        var ids = IdsBySpec(kinds);
        return Run(ids.Keys, spec =>
        {
            // The spec is fetched again with the normal option from the chosen start, for only the
            // selected kinds of that spec.
            var result = _client.FetchAccumulated(spec, fromTime, ids[spec], Put);
            // 差分の起点を巻き戻さない。
            var stored = _store.State.LastTimestamp(spec);
            // Both values are fixed-width digit timestamps, so an ordinal compare orders them by
            // time. An earlier result, or an empty one (cancelled or no data), keeps the stored
            // value, and Run writes that back unchanged.
            return string.CompareOrdinal(result, stored) < 0 ? stored : result;
        });
    }

    /// <summary>差分取得。<paramref name="firstDate"/>は未セットアップの種別の取得開始日（yyyyMMdd）。</summary>
    public string Update(string firstDate)
    {
        // If no spec has a stored timestamp yet, nothing is fetched and only the message is
        // returned.
        if (!RecordKinds.DataSpecs.Any(IsSetUp))
            return "セットアップしていないため、差分取得はできません";
        var fromTime = firstDate + "000000";
        // Every data spec is run with all of its kind IDs. Set-up specs resume from their stored
        // timestamp, and the rest get a first fetch starting at firstDate.
        return Run(RecordKinds.DataSpecs, spec =>
            IsSetUp(spec)
                ? _client.FetchAccumulated(spec, _store.State.LastTimestamp(spec), RecordKinds.IdsOf(spec), Put)
                : FirstFetch(spec, fromTime, RecordKinds.IdsOf(spec)));
    }

    /// <summary>当日の速報（レース情報など）と発走前レースのオッズを取得する。</summary>
    public string FetchSokuhou(DateTime day)
    {
        // Realtime fetches do not pass through the client's accumulated open, which clears the
        // flag, so an earlier cancellation is cleared here.
        _client.Cancelled = false;
        var saved = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Race-day data is imported before odds because ImportOdds finds its races by scanning the
        // RA records stored for the day.
        ImportRaceDay(day, saved);
        var odds = ImportOdds(day, saved);
        var lines = new List<string> { $"{day:yyyy/MM/dd} の速報", SavedText(saved), odds };
        if (_client.Cancelled)
            lines.Add("取得を中止しました");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>当日の速報（オッズを除く）を取得する。</summary>
    public string FetchRaceDayInfo(DateTime day)
    {
        _client.Cancelled = false;
        var saved = new SortedDictionary<string, int>(StringComparer.Ordinal);
        ImportRaceDay(day, saved);
        var lines = new List<string> { $"{day:yyyy/MM/dd} の速報", SavedText(saved) };
        if (_client.Cancelled)
            lines.Add("取得を中止しました");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>当日の発走前レースのオッズだけを取得する。</summary>
    public string FetchOddsDay(DateTime day)
    {
        _client.Cancelled = false;
        var saved = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var lines = new List<string> { $"{day:yyyy/MM/dd} のオッズ", ImportOdds(day, saved) };
        if (_client.Cancelled)
            lines.Add("取得を中止しました");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// All five realtime specs are keyed by the date and imported inside a single
    /// BeginImport/EndImport bracket.
    /// </summary>
    private void ImportRaceDay(DateTime day, IDictionary<string, int> saved)
    {
        var date = Date8.ToDate8(day);
        _store.BeginImport();
        try
        {
            PutRealtime(SpecRaceDay, date, saved);
            PutRealtime("0B11", date, saved);
            PutRealtime("0B14", date, saved);
            PutRealtime("0B13", date, saved);
            PutRealtime("0B17", date, saved);
        }
        finally
        {
            _store.EndImport();
        }
    }

    /// <summary>指定レースのオッズを取得する。戻り値はデータを得たレース数。</summary>
    public int FetchOddsRaces(IReadOnlyList<string> raceCodes)
    {
        _client.Cancelled = false;
        // An empty list returns 0 without opening an import.
        if (raceCodes.Count == 0)
            return 0;
        var saved = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var fetched = 0;
        _store.BeginImport();
        try
        {
            // The loop stops at the first cancellation. fetched counts races for which JVRTOpen
            // returned data, not the number of records stored.
            for (var i = 0; i < raceCodes.Count && !_client.Cancelled; i++)
            {
                if (PutRealtime("0B30", raceCodes[i], saved))
                    fetched++;
            }
        }
        finally
        {
            _store.EndImport();
        }
        return fetched;
    }

    /// <summary>保存済みのレース詳細から当日のJRA発走前レースを拾い、レースごとにオッズを取得する。</summary>
    private string ImportOdds(DateTime day, IDictionary<string, int> saved)
    {
        var date = Date8.ToDate8(day);
        var raceCodes = new List<string>();
        // Only stored RA records for the day are scanned, so races that were never imported are
        // not considered.
        foreach (var raw in _store.Scan(RecordKinds.RA, date))
        {
            var race = JvRecords.ParseRA(raw);
            // Only JRA races whose data kubun marks them as before the race are kept.
            if (race.RaceCode.Place.IsJra && race.DataKubun.IsBeforeRace)
                raceCodes.Add(race.RaceCode.Value);
        }
        if (raceCodes.Count == 0)
            return "オッズ: 発走前のレースがありません";
        var fetched = 0;
        _store.BeginImport();
        try
        {
            for (var i = 0; i < raceCodes.Count && !_client.Cancelled; i++)
            {
                // The text shows the 1-based race number, while the count reports i races done
                // before this one.
                _client.OnProgress?.Invoke($"オッズを取得しています… {i + 1} / {raceCodes.Count} レース");
                _client.OnProgressCount?.Invoke(i, raceCodes.Count);
                if (PutRealtime("0B30", raceCodes[i], saved))
                    fetched++;
            }
        }
        finally
        {
            _store.EndImport();
        }
        return $"オッズ: {fetched} / {raceCodes.Count} レース";
    }

    /// <summary>1レースの速報を取得する。戻り値は保存した種別ごとの件数。</summary>
    public string FetchSokuhouRace(string raceCode)
    {
        // The first eight characters of the race code are taken as the date. Race-day, odds, 0B13
        // and 0B17 are keyed by race code, while 0B11 and 0B14 are keyed by date.
        var date = raceCode.Substring(0, 8);
        var saved = new SortedDictionary<string, int>(StringComparer.Ordinal);
        _client.Cancelled = false;
        _store.BeginImport();
        try
        {
            PutRealtime(SpecRaceDay, raceCode, saved);
            PutRealtime("0B11", date, saved);
            PutRealtime("0B14", date, saved);
            PutRealtime("0B30", raceCode, saved);
            PutRealtime("0B13", raceCode, saved);
            PutRealtime("0B17", raceCode, saved);
        }
        finally
        {
            _store.EndImport();
        }
        return SavedText(saved);
    }

    private static string SavedText(IDictionary<string, int> saved)
    {
        if (saved.Count != 0)
            return string.Join(" / ", saved.Select(kv => $"{RecordKinds.Find(kv.Key)?.Name ?? kv.Key} {kv.Value:0} 件"));
        return "取り込んだレコードはありません";
    }

    /// <summary>速報データを取得して保存する。データがあれば<c>true</c>。</summary>
    private bool PutRealtime(string dataSpec, string key, IDictionary<string, int> saved)
    {
        var data = _client.FetchRealtime(dataSpec, key);
        // No data means nothing is stored and the spec does not count as fetched.
        if (data.Length == 0)
            return false;
        foreach (var raw in JvRecords.SplitRecords(data))
        {
            // Only records the store accepts are counted. The method still returns true when data
            // arrived but no record was accepted.
            if (_store.Put(raw))
            {
                var kind = JvRecords.RecordKind(raw);
                // Example: a second accepted record of a kind raises its count from 1 to 2.
                saved[kind] = saved.TryGetValue(kind, out var count) ? count + 1 : 1;
            }
        }
        return true;
    }

    /// <summary>データ種別ごとに取得し、戻ってきた時刻を次回の差分の起点として保存する。</summary>
    private string Run(IEnumerable<string> dataSpecs, Func<string, string> open)
    {
        var lines = new List<string>();
        var specs = dataSpecs.ToList();
        for (var i = 0; i < specs.Count; i++)
        {
            var spec = specs[i];
            OnStage?.Invoke($"{spec}（{i + 1} / {specs.Count}）");
            OnSpec?.Invoke(spec);
            _store.BeginImport();
            string timestamp;
            try
            {
                // If open throws, EndImport still runs but the exception propagates, so no
                // timestamp is written and the later specs are not run.
                timestamp = open(spec);
            }
            finally
            {
                _store.EndImport();
            }
            // The returned value is written even when it is empty, for example after a
            // cancellation or when there is no data.
            _store.State.SetLastTimestamp(spec, timestamp);
            lines.Add($"{spec}: {_store.Stats}");
            // On cancellation, the current spec's stats are still reported before the loop stops.
            if (_client.Cancelled)
            {
                lines.Add("取得を中止しました");
                break;
            }
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Adapts Put to Action&lt;byte[]&gt; for the client callbacks, discarding the store's accept
    /// result.
    /// </summary>
    private void Put(byte[] raw) => _store.Put(raw);
}
