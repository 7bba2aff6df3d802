/*
 * Builds per-course statistics from race results, where a course is a place, track and distance
 * code, over a window of WindowDays days before each race date. Run walks race dates forward from
 * WindowDays before the start date. For each JRA course run on a date, it takes a snapshot from
 * the window and only then adds that date's results, so a snapshot sees only earlier dates.
 * Snapshots go to a sink that either batches saves to the repository or collects a list. GetByRace
 * reads saved rows through a bounded cache, which a save clears.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

public sealed class CourseAnalyticsService
{
    /// <summary>
    /// Also how far before startDate Run begins reading, so the first snapshot already has a full
    /// window behind it.
    /// </summary>
    public const int WindowDays = 1095;
    /// <summary>
    /// Caps the runner rows behind the number, style and gate counters in one snapshot; position
    /// counts are not capped.
    /// </summary>
    public const int RowLimit = 10000;
    /// <summary>
    /// A save happens once at least this many rows have collected, so one save may hold more than
    /// this.
    /// </summary>
    private const int SaveBatchSize = 2000;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly CourseAnalyticsRepository _repository;
    /// <summary>
    /// Keyed by the same trimmed codes used for lookup; access is guarded by locking the dictionary
    /// itself.
    /// </summary>
    private readonly Dictionary<(string Date, string Jyo, string Track, string Kyori), CourseAnalytics> _cache = new();
    /// <summary>
    /// When full, the whole cache is cleared rather than single entries evicted.
    /// </summary>
    private const int CacheSize = 3000;

    public CourseAnalyticsService(
        RaceRepository raceRepository,
        RaceUmaRepository raceUmaRepository,
        CourseAnalyticsRepository repository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _repository = repository;
    }

    public IDisposable KeepOpen() => _repository.KeepOpen();

    public CourseAnalytics GetByRace(Race race)
    {
        var key = (Date: race.RaceCode.RaceDate, Jyo: race.RaceCode.Place.Code, Track: race.Track.Code.Trim(), Kyori: race.Kyori.Code.Trim());
        lock (_cache)
        {
            if (_cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        // The read happens outside the lock, so two threads missing on one key both read and the
        // later write replaces the entry.
        var value = _repository.FindByCourse(key.Date, key.Jyo, key.Track, key.Kyori);
        lock (_cache)
        {
            if (_cache.Count >= CacheSize)
            {
                _cache.Clear();
            }
            _cache[key] = value;
        }

        return value;
    }

    /// <summary>
    /// Returns null when no race matches the code; otherwise it pairs the race with its statistics,
    /// read inside a KeepOpen scope.
    /// </summary>
    public (Race Race, CourseAnalytics Analytics)? BuildRaceCourseStats(RaceCode raceCode)
    {
        var race = _raceRepository.FindByRaceCode(raceCode);
        if (race is null)
        {
            return null;
        }

        using var open = KeepOpen();
        return (race, GetByRace(race));
    }

    public CourseAnalyticsSaveResult SaveByRaceDateRange(
        string startDate,
        string endDate,
        Action<string>? progress,
        Func<bool>? cancelled)
    {
        // Cached rows may be replaced by this save, so they are dropped first.
        lock (_cache)
        {
            _cache.Clear();
        }

        using var open = _repository.KeepOpen();
        var batch = new List<CourseAnalytics>();
        // The sink saves once the batch reaches SaveBatchSize; the remainder is saved after Run
        // returns, also after cancellation.
        var result = Run(startDate, endDate, list =>
        {
            batch.AddRange(list);
            if (batch.Count < SaveBatchSize)
            {
                return;
            }

            _repository.Save(batch);
            batch.Clear();
        }, progress, cancelled);
        _repository.Save(batch);
        return result;
    }

    public List<CourseAnalytics> CalculateByRaceDateRange(string startDate, string endDate)
    {
        var list = new List<CourseAnalytics>();
        // Collects every snapshot in memory with no progress, cancellation or saving.
        Run(startDate, endDate, list.AddRange, null, null);
        return list;
    }

    private CourseAnalyticsSaveResult Run(
        string startDate,
        string endDate,
        Action<List<CourseAnalytics>> sink,
        Action<string>? progress,
        Func<bool>? cancelled)
    {
        var result = new CourseAnalyticsSaveResult();
        var window = new Dictionary<string, List<CourseDay>>(StringComparer.Ordinal);
        // If the window start has no races, the walk begins at the neighbouring race date instead;
        // dates before startDate only fill the window.
        var date = FirstRaceDate(Date8.AddDays(startDate, -WindowDays));
        while (date is not null && string.CompareOrdinal(date, endDate) <= 0)
        {
            // Checked once per date; the result keeps the counts for the dates already finished.
            if (cancelled?.Invoke() == true)
            {
                result.Cancelled = true;
                break;
            }

            var races = _raceRepository.FindByRaceDate(date).Where(r => r.RaceCode.Place.IsJra).ToList();
            // The snapshot is taken before today's rows are added below, so it holds earlier dates
            // only.
            if (string.CompareOrdinal(date, startDate) >= 0 && races.Count > 0)
            {
                var oldest = Date8.AddDays(date, -WindowDays);
                // One row per distinct course run today, in ordinal key order; a course with no
                // history gets an empty list and so zero counts.
                var rows = races.Select(CourseKey).Distinct().OrderBy(k => k, StringComparer.Ordinal)
                    .Select(k => Snapshot(date, k, Trim(window.GetValueOrDefault(k), oldest))).ToList();
                sink(rows);
                result.DateCount++;
                result.CourseCount += rows.Count;
                progress?.Invoke($"コース別統計を計算しています… {date}（{result.DateCount:0} 日）");
            }

            // Dates arrive in order, so each course list stays oldest first, which Trim and
            // Snapshot rely on.
            foreach (var (key, day) in ReadDay(date, races))
            {
                if (!window.TryGetValue(key, out var list))
                {
                    window[key] = list = [];
                }
                list.Add(day);
            }

            // A null neighbour ends the loop.
            date = _raceRepository.FindNeighborRaceDate(date, true);
        }

        return result;
    }

    /// <summary>
    /// Removes leading days dated before oldest from the list held in the window, so they stay gone
    /// for later dates; a day dated exactly oldest is kept. A null list yields a new empty list
    /// that is not stored.
    /// </summary>
    private static List<CourseDay> Trim(List<CourseDay>? days, string oldest)
    {
        if (days is null)
        {
            return [];
        }

        var start = 0;
        while (start < days.Count && string.CompareOrdinal(days[start].Date, oldest) < 0)
        {
            start++;
        }
        if (start > 0)
        {
            days.RemoveRange(0, start);
        }

        return days;
    }

    /// <summary>
    /// Snapshot splits this key back as two characters, two characters, then the rest.
    /// </summary>
    private static string CourseKey(Race race) =>
        race.RaceCode.Place.Code + race.Track.Code.Trim() + race.Kyori.Code.Trim();

    private static CourseAnalytics Snapshot(string date, string key, List<CourseDay> days)
    {
        var row = new CourseAnalytics
        {
            RaceDate = date,
            JyoCD = key[..2],
            TrackCD = key.Substring(2, 2),
            Kyori = key[4..],
        };

        var umaban = new Counter<int>();
        var kyakushitsu = new Counter<int>();
        var gateKyakushitsu = new Counter<(string Gate, int Kyakushitsu)>();
        var rows = 0;
        // Walks days newest first until RowLimit rows are taken; if the cap cuts into a day, lower
        // Umaban rows are kept because ReadDay sorted them.
        for (var i = days.Count - 1; i >= 0 && rows < RowLimit; i--)
        {
            foreach (var r in days[i].Rows)
            {
                if (rows++ >= RowLimit) break;
                umaban.Add(r.Umaban, r.Result);
                // Rows with no style category skip both style counters; an empty gate code skips
                // only the gate-and-style counter.
                if (r.Kyakushitsu is { } k) { kyakushitsu.Add(k, r.Result); if (r.Wakuban != "") gateKyakushitsu.Add((r.Wakuban, k), r.Result); }
            }
        }

        // Numbers are formatted to two digits, e.g. 3 becomes "03".
        row.Umaban = umaban.Items.Select(x => (x.Key.ToString("00", System.Globalization.CultureInfo.InvariantCulture), x.Count)).ToList();
        row.Kyakushitsu = kyakushitsu.Items.Select(x => (x.Key, x.Count)).ToList();
        row.WakubanKyakushitsu = gateKyakushitsu.Items.Select(x => (x.Key.Gate, x.Key.Kyakushitsu, x.Count)).ToList();

        // Five slots per position group, filled by AddResult; unlike the counters above, this uses
        // every day in the window.
        var pos = new int[CoursePositionGroups.Names.Count * 5];
        var fields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var day in days)
        {
            foreach (var row2 in day.PositionRows)
            {
                // Distinct race codes with at least one position row give CornerPositionRaceCount.
                fields.Add(row2.RaceCode);
                // A fourth-corner position is counted in each group that Of returns for it.
                foreach (var g in CoursePositionGroups.Of(row2.Corner4))
                {
                    AddResult(pos, g * 5, row2.Result);
                }
            }
        }
        for (var i = 0; i < row.CornerPosition.Length; i++)
        {
            row.CornerPosition[i] = new ChakuCount(pos[i * 5], pos[i * 5 + 1], pos[i * 5 + 2], pos[i * 5 + 3], pos[i * 5 + 4]);
        }
        row.CornerPositionRaceCount = fields.Count;

        return row;
    }

    /// <summary>
    /// Slot o is the total; results 1 to 4 also increment slot o plus result, e.g. result 2 at
    /// offset 10 increments c[10] and c[12]; result 0 counts only in the total.
    /// </summary>
    private static void AddResult(int[] c, int o, int result)
    {
        c[o]++;
        if (result is >= 1 and <= 4)
        {
            c[o + result]++;
        }
    }

    private string? FirstRaceDate(string date) =>
        _raceRepository.FindByRaceDate(date).Count == 0
            ? _raceRepository.FindNeighborRaceDate(date, true)
            : date;
    /// <summary>
    /// A missing order maps to 0, counted only in totals; an order of 0 maps to slot 4; other
    /// orders pass through.
    /// </summary>
    private static int ResultOf(Chakujun c) => c.ChakudosuOrder is { } o ? (o == 0 ? 4 : o) : 0;

    private Dictionary<string, CourseDay> ReadDay(string date, List<Race> races)
    {
        var days = new Dictionary<string, CourseDay>(StringComparer.Ordinal);
        foreach (var race in races)
        {
            var key = CourseKey(race);
            if (!days.TryGetValue(key, out var day))
            {
                day = new CourseDay { Date = date };
                days[key] = day;
            }

            // Only races with data code "7" can feed position rows.
            var keibaCourse = race.DataKubun.Code == "7";
            foreach (var uma in _raceUmaRepository.FindByRaceCode(race.RaceCode))
            {
                var _ = uma.Chakujun.KakuteiCode.Trim();
                // Runner rows need an entry that is not cancelled, whose data code is not "0" and
                // whose finish counts.
                if (!uma.DataKubun.IsCancelled && uma.DataKubun.Code != "0" && uma.Chakujun.CountsInChakudosu)
                {
                    // The style category comes from corners, finishing order and field size; a
                    // null category still keeps the row.
                    var kyaku = JvMlKeiba.Domain.Kyakushitsu.Create(uma.Corner, uma.Chakujun.OrderOrNull, race.ShussoTosu);
                    day.Rows.Add(new Row(race.RaceCode.Value, uma.Umaban.ToI, uma.Wakuban.Code.Trim(), kyaku?.CategoryId, ResultOf(uma.Chakujun)));
                }
                var c4 = uma.Corner.Code(4);
                // Position rows also need the runner's data code "7" and a fourth-corner code
                // other than "00".
                if (keibaCourse && uma.DataKubun.Code == "7" && c4 != "00" && uma.Chakujun.CountsInChakudosu)
                {
                    day.PositionRows.Add(new PositionRow(race.RaceCode.Value, MySqlUnsigned(c4), ResultOf(uma.Chakujun)));
                }
            }
        }

        foreach (var day in days.Values)
        {
            // Ordering by Umaban then race code fixes which rows Snapshot keeps when RowLimit cuts
            // a day.
            day.Rows.Sort((x, y) =>
            {
                var c = x.Umaban.CompareTo(y.Umaban);
                return c == 0 ? string.CompareOrdinal(x.RaceCode, y.RaceCode) : c;
            });
        }
        return days;
    }

    /// <summary>
    /// Reads leading ASCII digits and stops at the first other character: "05" gives 5, "1a" gives
    /// 1, and an empty or non-numeric string gives 0.
    /// </summary>
    private static int MySqlUnsigned(string s)
    {
        var n = 0;
        foreach (var ch in s)
        {
            if (ch is < '0' or > '9') break;
            n = n * 10 + (ch - '0');
        }
        return n;
    }

    private readonly record struct Row(
        string RaceCode,
        int Umaban,
        string Wakuban,
        int? Kyakushitsu,
        int Result);

    private readonly record struct PositionRow(string RaceCode, int Corner4, int Result);

    private sealed class CourseDay
    {
        public string Date = "";
        public List<Row> Rows = [];
        public List<PositionRow> PositionRows = [];
    }

    /// <summary>
    /// Counts results per key in first-seen order: the dictionary maps a key to its slot in the
    /// list, and each slot holds a total and counts for results 1 to 4.
    /// </summary>
    private sealed class Counter<TKey> where TKey : notnull
    {
        private readonly Dictionary<TKey, int> _index = new();
        private readonly List<(TKey Key, int[] Counts)> _items = [];

        public void Add(TKey key, int result)
        {
            if (!_index.TryGetValue(key, out var index))
            {
                index = _items.Count;
                _index[key] = index;
                _items.Add((key, new int[5]));
            }

            AddResult(_items[index].Counts, 0, result);
        }

        public IEnumerable<(TKey Key, ChakuCount Count)> Items =>
            _items.Select(x => (x.Key, new ChakuCount(x.Counts[0], x.Counts[1], x.Counts[2], x.Counts[3], x.Counts[4])));
    }
}
