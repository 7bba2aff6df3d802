/*
 * Searches stored races by a condition and hands them out in pages, newest date first.
 * RaceSearchService.Enumerate walks race dates backward through the repository. For each date it
 * yields the matching JRA races that are not cancelled, in race-code order, then a null marker,
 * and it reports each date it enters through a progress callback. RaceSearchCursor keeps that
 * enumerator between calls to Next, so each call resumes where the last one stopped. Next turns
 * the races into RaceResult rows in batches through BuildResults.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// レース検索。
///
/// 一致したレースを新しい日付から順にひとつずつ渡し、止めたければ止められるようにしてある。
/// 一致したレースが無い日を通ったことも走査の現在地として伝える。
/// </summary>
public sealed class RaceSearchService
{
    private readonly RaceRepository _raceRepository;
    private readonly KaisaiListService _kaisaiList;
    public RaceSearchService(RaceRepository raceRepository, KaisaiListService kaisaiList)
    {
        _raceRepository = raceRepository;
        _kaisaiList = kaisaiList;
    }

    /// <summary>条件を満たすレース。中止されたレースは無いものとして数えない。</summary>
    public RaceSearchCursor Search(RaceSearchCondition condition) => new(this, condition);

    // レースを新しい日付から古い日付へ流す。日付ごとにnullを挟み、一致したレースの
    // 無い日も走査の区切りとして呼び出し側へ届くようにする。
    internal IEnumerable<Race?> Enumerate(RaceSearchCondition c, Action<string>? progress)
    {
        // A given race code skips the date walk: at most one race is yielded, and any date range
        // is left to Matches.
        if (c.RaceCode is not "")
        {
            var race = _raceRepository.FindByRaceCode(new RaceCode(c.RaceCode));
            if (Shown(race) && c.Matches(race)) yield return race!;
            yield break;
        }

        // The walk starts from the newest date not above RaceDateTo; "~" sorts after digits in
        // ordinal order, so a date equal to RaceDateTo sorts below the key, and with no RaceDateTo
        // the key "99999999~" starts at the latest date.
        var date = _raceRepository.FindNeighborRaceDate((c.RaceDateTo != "" ? c.RaceDateTo : "99999999") + "~", false);
        // Dates are compared ordinally, so RaceDateFrom is inclusive; an empty RaceDateFrom lets
        // the walk run until the repository has no earlier date.
        while (date != null && (c.RaceDateFrom == "" || string.CompareOrdinal(date, c.RaceDateFrom) >= 0))
        {
            // This fires before the date's races are yielded, so the cursor knows the date of each
            // race before it receives the race.
            progress?.Invoke(date);
            foreach (var race in _raceRepository.FindByRaceDate(date)
                         .Where(r => Shown(r) && c.Matches(r))
                         .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal))
                yield return race;
            yield return null;

            date = _raceRepository.FindNeighborRaceDate(date, false);
        }
    }

    // 中止されたレースは数えず、JRAのレースに絞る。
    private static bool Shown(Race? race) => race is { RaceCode.Place.IsJra: true, DataKubun.IsCancelled: false };

    // 結果行の組み立ては KaisaiListService.BuildRaceResults へ委譲する。
    internal List<RaceResult> BuildResults(IReadOnlyList<Race> races) => _kaisaiList.BuildRaceResults(races);
}

/// <summary>
/// <see cref="RaceSearchService"/> の走査位置。
///
/// <see cref="Next"/> を呼ぶたびに、前回の続きから条件を満たすレースを新しい日付から順に
/// 走査する。
/// </summary>
public sealed class RaceSearchCursor
{
    public const int PageSize = 100;

    private readonly RaceSearchService _service;
    private readonly RaceSearchCondition _condition;
    private IEnumerator<Race?>? _races;
    private string _currentDate = "";

    /// <summary>まだ走査の続きがあるか。</summary>
    public bool HasMore { get; private set; } = true;

    internal RaceSearchCursor(RaceSearchService service, RaceSearchCondition condition)
    {
        _service = service;
        _condition = condition;
    }

    /// <summary>
    /// 条件を満たすレースを最大 <paramref name="count"/> 件まで走査して返す。
    /// <paramref name="found"/> を渡すと、見つかった分を途中でもまとめて渡す。
    /// </summary>
    public List<RaceResult> Next(
        int count,
        Func<bool>? cancel = null,
        Action<string>? progress = null,
        Action<List<RaceResult>>? found = null)
    {
        var results = new List<RaceResult>();
        if (!HasMore) return results;

        var scanned = 0;
        var pending = new SearchRowsBuffer<Race>(
            races =>
            {
                var batch = _service.BuildResults(races);
                results.AddRange(batch);
                found?.Invoke(batch);
            }, 200);
        // The enumerator is created once and kept, so later calls resume it; the progress lambda
        // keeps _currentDate on the date being scanned.
        _races ??= _service.Enumerate(_condition, d => _currentDate = d).GetEnumerator();
        string? reported = null;

        while (scanned < count)
        {
            // Cancelling leaves HasMore true and the enumerator open, so the next call continues
            // from the same point.
            if (cancel != null && cancel()) break;
            if (!_races.MoveNext())
            {
                HasMore = false;
                _races.Dispose(); // 走り終えた走査を、開かれたカーソルごと解放する
                break;
            }
            // 日付が変わったときだけ報告する。
            if (_currentDate != reported && progress != null) progress(reported = _currentDate);
            // Null date markers do not count toward count; with count 100 the loop stops after the
            // 100th race, possibly partway through a date.
            if (_races.Current != null)
            {
                scanned++;
                pending.Add(_races.Current);
            }
            // found を渡したときは、溜まった分を途中でも渡す。
            if (found != null) pending.Tick();
        }
        // Rows still held in the buffer are built and added here, so results holds every race
        // counted in this call.
        pending.Flush();
        return results;
    }
}
