/*
 * Reads course characteristic rows from the repository and groups them by course into a cache that
 * is built on first use. For a race, it picks the row with the latest base date on or before the
 * race date, falling back to the earliest row. The screen list merges three sets of courses: those
 * found by walking race dates forward from a fixed start date, those with saved rows, and those in
 * course info. Save and Delete write through the repository and then drop the row cache so the
 * next read reloads it. Descriptions and renovation dates come from course info rows matched by
 * place, zero-padded distance and track.
 */
using System.Linq;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// コース特性マスタの読み込み（最新レコード解決・一覧化）と、行単位の保存・削除を担う。
/// </summary>
public sealed class CourseCharacteristicsService
{
    private readonly CourseCharacteristicsRepository _repository;
    private readonly RaceRepository _raceRepository;
    private readonly CourseInfoRepository? _courseInfoRepository;
    /// <summary>
    /// A null value means stale; Rows() rebuilds it from the repository on the next read.
    /// </summary>
    private Dictionary<CourseKey, List<CourseCharacteristics>>? _byCourse;
    /// <summary>
    /// Filled on the first BuildCourseList call and kept afterwards; Save and Delete do not reset
    /// it, so later lists reuse the same collected courses.
    /// </summary>
    private List<CourseKey>? _raceCourses;

    public CourseCharacteristicsService(
        CourseCharacteristicsRepository repository,
        RaceRepository raceRepository,
        CourseInfoRepository courseInfoRepository)
    {
        _repository = repository;
        _raceRepository = raceRepository;
        _courseInfoRepository = courseInfoRepository;
    }

    /// <summary>
    /// 場・距離・トラックが一致するコース情報のうち、指定日以前で最新の改修日の説明文を返す。
    /// </summary>
    public string? GetDescription(CourseKey course, string? date)
    {
        if (string.IsNullOrEmpty(course.JyoCD) || string.IsNullOrEmpty(course.Kyori)) return null;
        if (_courseInfoRepository == null) return null;
        // The distance is padded to four digits before lookup, so "800" is queried as "0800".
        var rows = _courseInfoRepository.FindByPlaceAndKyori(course.JyoCD, course.Kyori.PadLeft(4, '0'));
        var matched = rows.Where(c => c.TrackCD == course.TrackCD).ToList();
        if (matched.Count == 0)
        {
            // If no row has the exact track code, rows with the same surface type and direction
            // are accepted instead.
            matched = rows.Where(c => c.Track.TypeName == course.Track.TypeName && c.Track.Direction == course.Track.Direction).ToList();
        }
        if (matched.Count == 0) return null;
        // A null date compares as "99999999", so the newest renovation wins. Example: renovations
        // 20100101 and 20200601 with date 20150301 give 20100101; with date 20050101 none qualify
        // and the next line takes the earliest, 20100101.
        CourseInfo? exact = matched.Where(c => string.CompareOrdinal(c.KaishuDate, date ?? "99999999") <= 0).MaxBy(c => c.KaishuDate, StringComparer.Ordinal);
        exact ??= matched.MinBy(c => c.KaishuDate, StringComparer.Ordinal);
        // A blank or whitespace-only description is reported as null.
        return string.IsNullOrWhiteSpace(exact?.Description) ? null : exact.Description;
    }

    public string? GetDescription(Race race)
    {
        return race == null ? null : GetDescription(CourseKey.Of(race), race.RaceCode.RaceDate);
    }

    /// <summary>コース特性マスタのファイルパス。</summary>
    public string FilePath => _repository.FilePath;

    /// <summary>
    /// レースの発走日・コース（場・トラック・距離）に該当する特性を解決する。
    /// 同一コースの行のうち基準日がレースの発走日に最も近い過去（発走日と同日を含む）の行を採用する
    /// （例：発走日 2026-05-31・基準日 2025-06-01 なら 2025-06-01 の特性）。
    /// 発走日より以前の行がない場合は、最も古い行にフォールバックする。
    /// </summary>
    public CourseCharacteristics? GetByRace(Race race)
    {
        return race == null ? null : GetByRaceDate(race.RaceCode.RaceDate, CourseKey.Of(race));
    }

    public CourseCharacteristics? GetByRaceDate(string raceDate, CourseKey course)
    {
        if (string.IsNullOrEmpty(raceDate)) return null;
        List<CourseCharacteristics>? rows = Rows().GetValueOrDefault(course);
        if (rows == null || rows.Count == 0) return null;
        // The ordinal string comparison orders dates correctly because base dates are eight-digit
        // YYYYMMDD. Example: base dates 20200101 and 20230601 with race 20220505 give 20200101;
        // with race 20190101 nothing qualifies and the earliest, 20200101, is returned.
        return rows.Where(e => string.CompareOrdinal(e.BaseDate, raceDate) <= 0).MaxBy(e => e.BaseDate, StringComparer.Ordinal)
            ?? rows.MinBy(e => e.BaseDate, StringComparer.Ordinal);
    }

    /// <summary>同一コースの全期間（基準日）の行。新しい基準日から順に返す。</summary>
    public List<CourseCharacteristics> GetAllByCourse(CourseKey course)
    {
        // An unknown course yields an empty list rather than null.
        return (Rows().GetValueOrDefault(course) ?? new List<CourseCharacteristics>()).OrderByDescending(e => e.BaseDate, StringComparer.Ordinal).ToList();
    }

    /// <summary>画面用の行一覧（コース × 基準日）を作る。</summary>
    public List<CourseCharacteristicsRow> BuildCourseList(Action<string>? progress = null, bool latestOnly = true)
    {
        _raceCourses ??= FindRaceCourses(progress);
        var rows = Rows();
        var lists = _raceCourses.Concat(rows.Keys)
            .Concat(_courseInfoRepository?.FindAll().Select(c => new CourseKey(c.JyoCD, c.TrackCD, c.Kyori)) ?? Enumerable.Empty<CourseKey>())
            .Distinct()
            .OrderBy(c => c.JyoCD, StringComparer.Ordinal)
            .ThenBy(c => c.TrackCD, StringComparer.Ordinal)
            .ThenBy(c => c.Kyori, StringComparer.Ordinal);
        return lists.SelectMany(c =>
        {
            var list = rows.GetValueOrDefault(c);
            // A course with no saved rows still appears, with a null entry, so it can be shown for
            // input.
            if (list == null || list.Count == 0) return new[] { new CourseCharacteristicsRow(c, null) };
            var ordered = list.OrderByDescending(e => e.BaseDate, StringComparer.Ordinal);
            // latestOnly gives one row per course; otherwise there is one row per base date,
            // newest first.
            return latestOnly ? new[] { new CourseCharacteristicsRow(c, ordered.First()) } : ordered.Select(e => new CourseCharacteristicsRow(c, e)).ToArray();
        }).ToList();
    }

    /// <summary>特定のコースの改修日を新しい順で返す。</summary>
    public List<string> GetKaishuDates(CourseKey course)
    {
        if (_courseInfoRepository != null && !string.IsNullOrEmpty(course.Kyori))
        {
            var rows = _courseInfoRepository.FindByPlaceAndKyori(course.JyoCD, course.Kyori.PadLeft(4, '0'));
            // Unlike GetDescription, there is no fallback on track type, so a track code mismatch
            // gives an empty list.
            return rows.Where(c => c.TrackCD == course.TrackCD).Select(c => c.KaishuDate).OrderByDescending(d => d, StringComparer.Ordinal).ToList();
        }
        return new List<string>();
    }

    /// <summary>行単位で保存する（同じ コース + 基準日 は置き換え）。</summary>
    public string? Save(CourseCharacteristics e)
    {
        string? error = Validate(e);
        if (error != null) return error;
        _repository.Save(e);
        // Dropping the cache makes the next read include the saved row.
        _byCourse = null;
        return null;
    }

    /// <summary>行単位で削除する。</summary>
    public bool Delete(CourseKey course, string baseDate)
    {
        bool changed = _repository.Delete(course, baseDate);
        _byCourse = null;
        return changed;
    }

    private static readonly string CourseListFrom = "20100101";

    private static string? Validate(CourseCharacteristics e)
    {
        // The length check comes first, so only eight-character strings are parsed.
        if (e.BaseDate.Length != 8 || !Date8.TryParse(e.BaseDate, out _)) return "基準日は YYYYMMDD の形で入力してください。";
        if (e.Course.JyoCD.Length != 2) return "競馬場コードが不正です。";
        if (e.Course.TrackCD.Length != 2) return "トラックコードが不正です。";
        if (e.Course.Kyori.Length != 4) return "距離が不正です。";
        if (e.Homestretch < 0) return "直線は負の値にできません。";
        if (e.FirstCornerKyori < 0) return "1角までは負の値にできません。";
        if (e.ShibaStartKyori < 0) return "芝スタートは負の値にできません。";
        return null;
    }

    private Dictionary<CourseKey, List<CourseCharacteristics>> Rows()
    {
        return _byCourse ??= _repository.FindAll()
            .GroupBy(e => e.Course)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    private List<CourseKey> FindRaceCourses(Action<string>? progress)
    {
        var set = new HashSet<CourseKey>();
        // Starts at the fixed date if it has races, otherwise at the next race date after it.
        string? date = _raceRepository.FindByRaceDate(CourseListFrom).Count > 0 ? CourseListFrom : _raceRepository.FindNeighborRaceDate(CourseListFrom, true);
        while (date != null)
        {
            foreach (Race race in _raceRepository.FindByRaceDate(date))
            {
                string jyoCd = race.RaceCode.Place.Code;
                string trackCd = race.Track.Code;
                // Place and track codes are compared as ordinal strings against "10" and "30", and
                // races without a distance are skipped.
                if (string.CompareOrdinal(jyoCd, "10") <= 0 && string.CompareOrdinal(trackCd, "30") <= 0 && race.Kyori.HasValue) set.Add(CourseKey.Of(race));
            }
            // Progress is sent only for dates ending in 01 or 15, which limits how many messages
            // are emitted.
            if (date.EndsWith("01", StringComparison.Ordinal) || date.EndsWith("15", StringComparison.Ordinal)) progress?.Invoke($"コースを収集しています… {date}");
            // The walk ends when the repository returns no later race date.
            date = _raceRepository.FindNeighborRaceDate(date, true);
        }
        return set.ToList();
    }
}

/// <summary>
/// Latest is null when the course has no saved characteristic rows.
/// </summary>
public sealed record CourseCharacteristicsRow(CourseKey Course, CourseCharacteristics? Latest);
