/*
 * Computes a level for each race over a range of race dates and either stores it or uses it to fit
 * the reference table. SaveByRaceDateRange adjusts each level with the stored table and writes
 * them in batches. FitTable gathers levels with their keys from whole years, fits a new table and
 * saves it. Both go through Measure, which walks race dates in order. For each date it loads that
 * day's horses and RI rows, then hands every measurable race to a callback. Progress and
 * cancellation are checked once per date.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 指数設計_レースレベル.md「実装計画」のサービス。
/// レースレベルの計算・保存と、その基準の表の作成を受け持つ。
/// </summary>
public sealed class RaceLevelService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaRiRepository _riRepository;
    private readonly RaceLevelRepository _repository;

    public RaceLevelService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, RaceUmaRiRepository riRepository, RaceLevelRepository repository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _riRepository = riRepository;
        _repository = repository;
    }

    /// <summary>今の基準の表。</summary>
    public RaceLevelTable GetTable()
        => _repository.FindTable();

    /// <summary>検証タブの説明の 1 行目に載せる（指数設計_レースレベル.md「実装計画」）。</summary>
    public RaceLevel? GetByRaceCode(RaceCode raceCode)
        => _repository.FindByRaceCode(raceCode);

    /// <summary>
    /// [from, to] の各日の全レースのレースレベルを計算して保存する。指数設計_レースレベル.md「実装計画」
    /// </summary>
    public RaceLevelSaveResult SaveByRaceDateRange(string from, string to, Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        // The table must exist before any race is processed; otherwise this throws and nothing is
        // saved.
        var table = _repository.FindTable() ?? throw new InvalidOperationException("レースレベルの基準の表がありません。アプリを再インストールしてください。");
        var batch = new List<RaceLevel>();
        var result = Measure(from, to, (race, level) =>
        {
            table.Apply(level, race);
            batch.Add(level);
            // Flushing every 2000 levels keeps the pending list bounded. The remainder is written
            // after the walk, including when the walk was cancelled, so levels already measured
            // are kept.
            if (batch.Count >= 2000)
            {
                _repository.Save(batch);
                batch.Clear();
            }
        }, progress, cancelled);

        if (batch.Count > 0)
            _repository.Save(batch);
        return result;
    }

    /// <summary>
    /// 指定した年の範囲から基準の表を作り直して保存する（指数設計_レースレベル.md）。
    /// 中断されたときは null を返し、表は保存しない。
    /// </summary>
    public RaceLevelTable FitTable(int fromYear, int toYear, Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        var levels = new List<(string Key, string AgeKey, RaceLevel Level)>();
        // Years become yyyyMMdd bounds, e.g. 2015 to 2016 gives "20150101" to "20161231".
        var result = Measure($"{fromYear:D4}0101", $"{toYear:D4}1231", (race, level) =>
        {
            // KeyOf cannot be null here, because Measure drops races whose key is null before
            // calling back.
            levels.Add((RaceLevelTable.KeyOf(race)!, RaceLevelTable.AgeKeyOf(race), level));
        }, progress, cancelled);
        if (result.Cancelled)
            return null!;

        var table = RaceLevelTable.Fit(levels);
        table.FromYear = fromYear;
        table.ToYear = toYear;
        // The time is local, written with the invariant culture so the text does not depend on the
        // machine's locale.
        table.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        _repository.SaveTable(table);
        return table;
    }

    /// <summary>
    /// [from, to] の開催日を順にたどり、結果の出たレースごとに出走馬と RI からレースレベルを測って onRace に渡す。
    /// レースのない日は飛ばす。
    /// </summary>
    private RaceLevelSaveResult Measure(string from, string to, Action<Race, RaceLevel> onRace, Action<string>? progress, Func<bool>? cancelled)
    {
        var result = new RaceLevelSaveResult();
        // The RI repository stays open for the whole walk and is released when Measure returns.
        using (_riRepository.KeepOpen())
        {
            // Starts at from if it has races, otherwise at the neighbouring race date after it.
            var date = _raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, forward: true);
            // Comparing ordinally gives date order only because dates are fixed-width yyyyMMdd,
            // e.g. "20240105" < "20240110".
            while (date != null && string.CompareOrdinal(date, to) <= 0)
            {
                // Checked once per date, so a cancel takes effect between days and never leaves a
                // day half done.
                if (cancelled != null && cancelled())
                {
                    result.Cancelled = true;
                    break;
                }
                // Slices the date for display, e.g. "20240105" becomes "2024/01/05". This needs at
                // least 8 characters.
                progress?.Invoke($"レースレベルを計算しています… {date[..4]}/{date[4..6]}/{date[6..8]}（{result.RaceCount:0} レース）");

                // Races that are cancelled, have no result yet or have no table key are never
                // measured.
                var courseKeys = _raceRepository.FindByRaceDate(date)
                    .Where(r => !r.DataKubun.IsCancelled && r.DataKubun.HasResult && RaceLevelTable.KeyOf(r) != null)
                    .ToList();
                if (courseKeys.Count == 0)
                {
                    date = _raceRepository.FindNeighborRaceDate(date, forward: true);
                    continue;
                }

                var horsesByRace = _raceUmaRepository.FindByRaceDate(date, null).GroupBy(h => h.RaceCode.Value).ToDictionary(g => g.Key, g => g.ToList());
                // Nests RI rows as race code, then UmaCode. ToDictionary throws if a race has two
                // rows with the same UmaCode.
                var riByRace = _riRepository.FindByRaceCodePrefix(date).GroupBy(e => e.RaceCode.Value).ToDictionary(g => g.Key, g => (IReadOnlyDictionary<string, RaceUmaRi>)g.ToDictionary(e => e.UmaCode));

                foreach (var race in courseKeys)
                {
                    // A race lacking either its horses or its RI rows is skipped and not counted.
                    if (!horsesByRace.TryGetValue(race.RaceCode.Value, out var umaRows) || !riByRace.TryGetValue(race.RaceCode.Value, out var riByUma))
                        continue;
                    var level = RaceLevelTable.Measure(race, umaRows, riByUma);
                    // When no level can be measured, the race is skipped and does not add to
                    // RaceCount.
                    if (level == null)
                        continue;
                    onRace(race, level);
                    result.RaceCount++;
                }

                date = _raceRepository.FindNeighborRaceDate(date, forward: true);
            }
            return result;
        }
    }
}
