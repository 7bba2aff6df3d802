/*
 * Computes per-horse PageRank scores for each JRA race date, separately for turf and dirt, from a
 * graph of earlier finishing orders. Run walks race dates in order and keeps a sorted window of
 * loaded days, which it trims from the front and extends forward. For each date it either copies
 * scores from a seed, or groups up to 16 dates and scores their track groups in parallel. Rows
 * flow to a sink, which is either a buffered save with per-date deletion or an in-memory list.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Graph;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>対象日の出走馬について、730 日前から前日までのレース結果で作るグラフの PageRank。芝とダートのコース種類ごとに計算する。</summary>
public sealed class GraphPagerankService(
    RaceRepository raceRepository,
    RaceUmaRepository raceUmaRepository,
    GraphPagerankRepository repository,
    GraphPagerankSeedRepository? seedRepository = null)
{
    /// <summary>
    /// Length of the lookback in days, used by both BuildGraphResults and the truncation check in
    /// Run.
    /// </summary>
    public const int LookbackDays = 730;

    /// <summary>メモリと Save の 1 回の大きさを抑える上限。</summary>
    private const int SaveBatchSize = 5000;

    private readonly RaceRepository _raceRepository = raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository = raceUmaRepository;
    private readonly GraphPagerankRepository _repository = repository;
    private readonly GraphPagerankSeedRepository? _seedRepository = seedRepository;

    /// <summary>一度に読み込んでまとめて計算する開催日数の上限。</summary>
    private const int BatchDays = 16;

    /// <summary>
    /// Keyed by UmaCode with ordinal comparison; ToDictionary throws if the repository returns the
    /// same horse twice for a race.
    /// </summary>
    public Dictionary<string, GraphPagerank> GetByRaceCode(RaceCode raceCode) =>
        _repository.FindByRaceCode(raceCode).ToDictionary(e => e.UmaCode, StringComparer.Ordinal);

    public GraphPagerankSaveResult SaveByRaceDateRange(string startDate, string endDate,
        Action<string>? progress, Func<bool>? cancelled)
    {
        // The scope keeps the repository open across every delete and save of the range.
        using var scope = _repository.KeepOpen();
        var batch = new List<GraphPagerank>();
        // Rows are flushed once 5000 or more have built up, so one Save can exceed 5000 by up to
        // one sink call's rows; onDate deletes a date's stored rows before that date's rows reach
        // the buffer.
        var result = Run(startDate, endDate, list =>
        {
            batch.AddRange(list);
            if (batch.Count >= SaveBatchSize)
            {
                _repository.Save(batch);
                batch.Clear();
            }
        }, progress, cancelled, onDate: date => _repository.DeleteByRaceDate(date));
        // Flushes the remainder, which can be empty; this also runs after a cancelled Run, so rows
        // already computed are kept.
        _repository.Save(batch);
        return result;
    }

    public List<GraphPagerank> CalculateByRaceDateRange(string startDate, string endDate, string? dataStart = null)
    {
        var list = new List<GraphPagerank>();
        // No progress, cancellation or deletion; dataStart, when given, replaces the
        // first-data-date lookup that decides truncation.
        Run(startDate, endDate, list.AddRange, null, null, dataStart);
        return list;
    }

    /// <summary>指定コース種類の結果行。対象日より前 730 日だけから作る。</summary>
    public List<GraphResult> BuildGraphResults(string date, string trackType)
    {
        var from = Date8.AddDays(date, -LookbackDays);
        var list = new List<GraphResult>();
        // If the lookback date itself has no races, the scan starts at the next race date after
        // it.
        var d = _raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, true);
        // The comparison is strictly earlier than date, so the target day's own results never
        // enter the list; unlike Run, the start is not clamped to the first data date.
        while (d != null && string.CompareOrdinal(d, date) < 0)
        {
            list.AddRange(Load(d).Results.GetValueOrDefault(trackType) ?? []);
            d = _raceRepository.FindNeighborRaceDate(d, true);
        }
        return list;
    }

    /// <remarks>期間が最初のデータ日で切り詰められる日は、種子がその日を持てば計算せずコピーする。</remarks>
    private GraphPagerankSaveResult Run(string startDate, string endDate, Action<List<GraphPagerank>> sink,
        Action<string>? progress, Func<bool>? cancelled,
        string? dataStart = null, Action<string>? onDate = null)
    {
        var result = new GraphPagerankSaveResult();
        var seed = _seedRepository?.FindSeed();

        // If no JRA date with runners exists, every lookback falls before this sentinel, so every
        // date counts as truncated.
        var firstDate = dataStart ?? FindFirstJraDate() ?? "99999999";
        // Loaded days keyed by 8-digit date, so ordinal key order is calendar order; loaded
        // records the latest date read into the window.
        var window = new SortedDictionary<string, DayData>(StringComparer.Ordinal);
        string? loaded = null;

        var d = _raceRepository.FindByRaceDate(startDate).Count > 0 ? startDate : _raceRepository.FindNeighborRaceDate(startDate, true);
        while (d != null && string.CompareOrdinal(d, endDate) <= 0)
        {
            // Checked only between dates or batches, so a batch that has started runs to its end.
            if (cancelled != null && cancelled()) { result.Cancelled = true; break; }
            var (from, truncated) = FromDate(d);

            // Copy still runs so the window stays trimmed and filled through d for the dates
            // computed after it.
            if (truncated && seed != null && seed.Has(d))
            {
                Copy(from, d);
                onDate?.Invoke(d);
                var copied = seed.ReadDay(d);
                sink(copied);
                result.UmaCount += copied.Count;
                result.DateCount++;
                progress?.Invoke($"PageRank を同梱からコピーしています… {d}（{result.UmaCount:0} 頭）");
                d = _raceRepository.FindNeighborRaceDate(d, true);
                continue;
            }

            // 種子からコピーできる日で区切り、最大 BatchDays 日をまとめる。
            var batch = new List<string> { d };
            var next = _raceRepository.FindNeighborRaceDate(d, true);
            // A batch ends at 16 dates, at endDate, or just before a date that would be copied
            // from the seed; next then holds the first date left out.
            while (batch.Count < BatchDays && next != null && string.CompareOrdinal(next, endDate) <= 0)
            {
                if (FromDate(next).truncated && seed != null && seed.Has(next)) break;
                batch.Add(next);
                next = _raceRepository.FindNeighborRaceDate(next, true);
            }
            // Trimming by the first date's from covers the whole batch, since later dates have
            // later lookback starts, and loading through the last date brings in every batch
            // date's entries.
            Copy(from, batch[batch.Count - 1]);

            // One task per date and track type with entries, in batch order with dirt before
            // shiba, so a date's tasks sit next to each other.
            var tasks = batch.Where(window.ContainsKey).SelectMany(date => window[date].Entries
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => (key: date, trackType: kv.Key, entries: kv.Value, fromDate: FromDate(date).from))).ToList();

            // 各タスクはその日の期間の結果だけでグラフを作る。タスク同士は互いを読まないので並列に計算する。
            var scores = new Dictionary<string, double>[tasks.Count];
            using (StageTimer.Measure("pagerank: 計算"))
            {
                System.Threading.Tasks.Parallel.For(0, tasks.Count, k =>
                {
                    var t = tasks[k];
                    // Only days from fromDate up to but not including the task's date form the
                    // graph; tasks only read the window, and each writes just its own slot of
                    // scores.
                    var graph = window.Where(kv => string.CompareOrdinal(kv.Key, t.fromDate) >= 0 && string.CompareOrdinal(kv.Key, t.key) < 0)
                        .SelectMany(kv => kv.Value.Results.GetValueOrDefault(t.trackType) ?? []);
                    scores[k] = GraphPagerankCalculator.CalculateScores(graph);
                });
            }

            for (var k = 0; k < tasks.Count; k++)
            {
                var t = tasks[k];
                // onDate fires once per date, before that date's first rows are sunk.
                if (k == 0 || tasks[k - 1].key != t.key) onDate?.Invoke(t.key);
                // Horses without a score, such as those absent from the graph, get no row.
                var list = t.entries.Where(e => scores[k].ContainsKey(e.UmaCode))
                    .Select(e => new GraphPagerank { RaceCode = e.RaceCode, UmaCode = e.UmaCode, Score = scores[k][e.UmaCode] }).ToList();
                sink(list);
                result.UmaCount += list.Count;
            }

            // 計算対象のない日も onDate を呼ぶ。
            foreach (var date in batch.Where(d => tasks.All(t => t.key != d))) onDate?.Invoke(date);

            // Counts every batch date, including those that produced no rows.
            result.DateCount += batch.Count;
            progress?.Invoke($"PageRank を計算しています… {batch[batch.Count - 1]}（{result.UmaCount:0} 頭）");
            d = next;
        }
        return result;

        // 730 日前と最初のデータ日の遅い方と、切り詰めたかどうか。
        (string from, bool truncated) FromDate(string date)
        {
            // With firstDate 20230101 and a lookback landing in 2022, from becomes 20230101 and
            // truncated is true; otherwise from is the lookback date itself.
            var lookback = Date8.AddDays(date, -LookbackDays);
            var truncated = string.CompareOrdinal(lookback, firstDate) < 0;
            return (truncated ? firstDate : lookback, truncated);
        }

        // from より古い日を窓から外し、until までのまだ読んでいない日を読み込む。
        void Copy(string from, string until)
        {
            foreach (var key in window.Keys.Where(d => string.CompareOrdinal(d, from) < 0).ToList()) window.Remove(key);
            // Resumes after the last loaded date while that is still inside the range; otherwise
            // starts afresh at from, or at the next race date after it.
            var date = loaded == null || string.CompareOrdinal(loaded, from) < 0
                ? (_raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, true))
                : _raceRepository.FindNeighborRaceDate(loaded, true);
            while (date != null && string.CompareOrdinal(date, until) <= 0)
            {
                using (StageTimer.Measure("pagerank: 読み込み")) window[date] = Load(date);
                loaded = date;
                date = _raceRepository.FindNeighborRaceDate(date, true);
            }
        }
    }

    /// <summary>出走馬のいる JRA のレースがある最初の日。</summary>
    private string? FindFirstJraDate()
    {
        // Scans forward from the earliest race date; runners counted here include scratched ones,
        // and null means no such date exists.
        var d = _raceRepository.FindNeighborRaceDate("00000000", true);
        while (d != null && !_raceRepository.FindByRaceDate(d).Any(r =>
            r.RaceCode.Place.IsJra && _raceUmaRepository.FindByRaceCode(r.RaceCode).Count > 0)) d = _raceRepository.FindNeighborRaceDate(d, true);
        return d;
    }

    private DayData Load(string date)
    {
        var day = new DayData();
        foreach (var race in _raceRepository.FindByRaceDate(date).Where(r => r.RaceCode.Place.IsJra)
            .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal))
        {
            // Races whose track code maps to neither type are skipped entirely.
            var trackType = TrackType(race.Track.Code);
            if (trackType == null) continue;
            var umaList = _raceUmaRepository.FindByRaceCode(race.RaceCode).Where(e => !e.IsScratched).ToList();
            if (!day.Entries.TryGetValue(trackType, out var entries)) day.Entries[trackType] = entries = [];
            // Entries are added before the cancellation check, so runners of cancelled races still
            // get a row when they appear in the graph.
            entries.AddRange(umaList.Select(e => (race.RaceCode, e.UmaCode)));
            if (race.DataKubun.IsCancelled) continue;
            if (!day.Results.TryGetValue(trackType, out var results)) day.Results[trackType] = results = [];
            // Only positive finishing positions become results, ordered by finish and then by
            // horse number, so horses without a valid placing appear in entries but not in the
            // graph.
            results.AddRange(umaList.Select(e => new { e, chakujun = e.Chakujun.ToI })
                .Where(t => t.chakujun > 0).OrderBy(t => t.chakujun).ThenBy(t => t.e.Umaban.ToI)
                .Select(t => new GraphResult(race.RaceCode.Value, t.e.UmaCode, t.chakujun)));
        }
        return day;
    }

    /// <summary>1 日分のコース種類別の結果と出走馬。</summary>
    private sealed class DayData
    {
        public readonly Dictionary<string, List<GraphResult>> Results = new();
        /// <summary>取消を除く出走馬。中止のレースも含む。</summary>
        public readonly Dictionary<string, List<(RaceCode RaceCode, string UmaCode)>> Entries = new();
    }

    /// <summary>
    /// Ordinal string comparison on the code: for example "17" gives shiba, "24" gives dirt and
    /// "51" gives null.
    /// </summary>
    private static string? TrackType(string code) => string.CompareOrdinal(code, "10") >= 0 && string.CompareOrdinal(code, "22") <= 0 ? "shiba" :
        string.CompareOrdinal(code, "23") >= 0 && string.CompareOrdinal(code, "29") <= 0 ? "dirt" : null;
}
