/*
 * Computes one of RI, FI or LI, depending on the repository's kind, across a date range. Turf and
 * dirt races are walked in date order, then by race code. Each runner's prior comes from its
 * latest posterior: first from this run, then from stored rows before the race, then from the
 * seed. RiCalculator.Race then solves the race. Results are written in batches. PreRace and
 * Expected are static helpers that give a horse's pre-race ability and its adjusted expectation
 * from a table.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// RI・FI・LI（<see cref="RaceUmaRiRepository.Kind"/>）の計算と保存。
/// レースを日付の順にたどり、各馬の前走までの力を事前分布にして <see cref="RiCalculator.Race"/> で解く。
/// </summary>
public sealed class RiService
{
    /// <summary>
    /// Batches are flushed only after a whole date, so one save can exceed this size by up to a
    /// day's rows.
    /// </summary>
    private const int SaveBatchSize = 5000;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaRiRepository _repository;
    private readonly RiSeedRepository _seedRepository;

    public RiService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, RaceUmaRiRepository repository, RiSeedRepository seedRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _repository = repository;
        _seedRepository = seedRepository;
    }

    public RiKind Kind => _repository.Kind;

    /// <summary>今の表。無ければ null。</summary>
    public RiTable? GetTable() => _repository.FindTable();

    /// <summary>
    /// <paramref name="raceCode"/> の前の時点の力。<paramref name="past"/> のうちそのレースより前の最後の走りの事後分布を、
    /// 日数ぶん広げて返す。前の走りが無ければ表の初期値（走った回数 0）。
    /// </summary>
    public static RiState? PreRace(RiTable table, IEnumerable<RaceUmaRi> past, RaceCode raceCode)
    {
        // With no table there is no prior.
        if (table == null) return null;
        RaceUmaRi? last = null;
        foreach (var e in past)
        {
            // Only runs with a race code ordinally before the target count. The loop keeps the
            // largest such code, which is the latest run.
            if (string.CompareOrdinal(e.RaceCode.Value, raceCode.Value) >= 0) continue;
            if (last == null || string.CompareOrdinal(e.RaceCode.Value, last.RaceCode.Value) > 0) last = e;
        }
        // A horse with no earlier run gets the table's initial prior, with zero days.
        if (last == null) return RiCalculator.Prior(table, null, 0);
        // If the day gap cannot be worked out, 0 is used and the prior is not widened.
        var days = Date8.TryDays(last.RaceCode.RaceDate, raceCode.RaceDate) ?? 0;
        return RiCalculator.Prior(table, last.After, days);
    }

    /// <summary>
    /// レース前の力に、そのレースの年齢季節・牝馬・斤量の効果を足した見込み（補正後の値, 補正の量）。
    /// 力が分からない（未出走）か斤量が無ければ (null, null)。
    /// </summary>
    public static (double? Expected, double? Offset) Expected(RiTable table, RiState? preRace, RaceUma raceUma, RaceCode raceCode)
    {
        if (table == null || RiState.KnownAbility(preRace) is not double ability) return (null, null);
        if (!raceUma.Kinryo.HasValue) return (null, null);
        // Only the table adjustment is used here, so the course key is empty and y is 0.
        var run = new RiRun(raceUma.UmaCode, "", RiRun.AgeSeasonOf(raceUma.Barei.ToI, raceCode.RaceDate), raceUma.Sex.IsHinba, raceUma.Kinryo.ToF, 0.0);
        // The offset is ScaleFactor × Adjustment. For example, 0.5 × 2.0 adds 1.0 to the ability.
        var offset = table.ScaleFactor * table.Adjustment(in run);
        return (ability + offset, offset);
    }

    /// <summary>
    /// [from, to] の中央の芝・ダートのレースを日付の順に解いて保存する。
    /// 各馬の事前分布は、この計算の中で出た直前の結果、無ければ保存済みの from より前の結果、無ければ種ファイルの最終状態。
    /// </summary>
    public RiSaveResult SaveByRaceDateRange(string from, string to, Action<string>? progress, Func<bool>? cancelled)
    {
        var result = new RiSaveResult();
        var table = GetTable() ?? throw new InvalidOperationException($"{Kind.Name()} の表がありません。アプリを再インストールしてください。");
        var seed = _seedRepository.FindSeed(Kind, table);
        // Holds each horse's newest posterior and its date from this computation. It takes
        // priority over stored rows, so a race solved earlier in the loop feeds later races before
        // anything is saved.
        var latest = new Dictionary<string, (RiState State, string Date)>(StringComparer.Ordinal);
        var batch = new List<RaceUmaRi>();
        // The repository stays open across the whole loop, including the final save.
        using (_repository.KeepOpen())
        {
            (RiState State, string Date)? Last(string umaCode, RaceCode raceCode)
            {
                if (latest.TryGetValue(umaCode, out var v)) return v;
                // Falls back to the last returned stored row whose race code is before the current
                // race.
                var stored = _repository.FindByUmaCode(umaCode)
                    .LastOrDefault(e => string.CompareOrdinal(e.RaceCode.Value, raceCode.Value) < 0);
                if (stored != null) return (stored.After, stored.RaceCode.RaceDate);
                // The seed state is used only if its date is before the race date.
                return seed?.FindLast(umaCode) is { } s && string.CompareOrdinal(s.Date, raceCode.RaceDate) < 0 ? s : null;
            }

            // If from has no races, the walk starts at the next race date.
            var date = _raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, forward: true);
            while (date != null && string.CompareOrdinal(date, to) <= 0)
            {
                // Cancellation is checked once per date, so a date is either fully solved or not
                // started.
                if (cancelled != null && cancelled())
                {
                    result.Cancelled = true;
                    break;
                }
                // The date is shown as yyyy/MM/dd, taken by slicing the 8-digit string.
                progress?.Invoke($"{Kind.Name()} を計算しています… {date[..4]}/{date[4..6]}/{date[6..8]}（{result.RaceCount:0} レース）");

                var races = _raceRepository.FindByRaceDate(date)
                    .Where(r => r.IsJraShibaDirtResult && !r.DataKubun.IsCancelled && r.Kyori.HasValue)
                    .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal)
                    .ToList();
                if (races.Count > 0)
                {
                    // Runners are loaded once for the whole date and grouped by race code.
                    var umasByRace = _raceUmaRepository.FindByRaceDate(date).GroupBy(h => h.RaceCode.Value).ToDictionary(g => g.Key, g => g.ToList());
                    foreach (var race in races)
                    {
                        // A race with no runner rows is skipped.
                        if (!umasByRace.TryGetValue(race.RaceCode.Value, out var umas)) continue;
                        var runs = RunsOf(race, umas, Kind);
                        var solved = RiCalculator.Race(table, runs, uma =>
                        {
                            var last = Last(uma, race.RaceCode);
                            var days = last is { } l ? Date8.TryDays(l.Date, race.RaceCode.RaceDate) ?? 0 : 0;
                            return RiCalculator.Prior(table, last?.State, days);
                        });
                        // A race with nothing solved is not counted.
                        if (solved.Count == 0) continue;
                        foreach (var r in solved)
                        {
                            // Updating latest right away lets later races on the same date use
                            // this result as their prior.
                            latest[r.UmaCode] = (r.After, date);
                            batch.Add(new RaceUmaRi { RaceCode = race.RaceCode, UmaCode = r.UmaCode, Ri = r.Ri, RaceEffect = r.RaceEffect, Before = r.Before, After = r.After });
                        }
                        result.RaceCount++;
                        result.UmaCount += solved.Count;
                    }
                    if (batch.Count >= SaveBatchSize)
                    {
                        _repository.Save(batch);
                        batch.Clear();
                    }
                }
                date = _raceRepository.FindNeighborRaceDate(date, forward: true);
            }
            // 中断しても計算済みの分は残す
            if (batch.Count > 0) _repository.Save(batch);
        }
        return result;
    }

    /// <summary>着順の付いた（取消・除外・中止を除く）各馬の 1 走の入力。</summary>
    public static List<RiRun> RunsOf(Race race, IEnumerable<RaceUma> umas, RiKind kind)
    {
        var runs = new List<RiRun>();
        foreach (var h in umas)
        {
            // Only runners with a finishing order and a weight carried are used. Scratched and
            // abnormal results are excluded.
            if (h.Chakujun.OrderOrNull is null || h.Chakujun.IsScratchedIjo || !h.Kinryo.HasValue) continue;
            if (SecondsOf(h, kind) is not double sec) continue;
            // y is the negated time, so a faster run gets a larger value. For example, 95.2 s
            // gives -95.2.
            runs.Add(RunOf(h, race, -sec));
        }
        return runs;
    }

    /// <summary>コースキー（場・トラック・距離・馬場状態）。</summary>
    public static string CourseKeyOf(Race race)
    {
        // The going code is taken from the dirt going for dirt tracks and from the turf going
        // otherwise.
        var baba = race.Track.IsDirt ? race.DirtBaba.Code : race.ShibaBaba.Code;
        // The distance is padded to four digits, so 800 m becomes "0800" and keys of the same
        // length stay aligned.
        return $"{race.RaceCode.Place.Code}{race.Track.TypeCode}{race.Kyori.ToI:0000}{baba}";
    }

    /// <summary>
    /// 指標で使う秒数。RI は走破タイム、FI は残り 600m までの時計（走破タイム − 上がり3F）、LI は上がり3F。
    /// 無ければ null。
    /// </summary>
    public static double? SecondsOf(RaceUma h, RiKind kind)
    {
        if (!h.Time.HasValue) return null;
        if (kind == RiKind.Ri) return h.Time.ToSec;
        if (!h.Agari.HasValue) return null;
        // FI is the time minus the final 3F. For example, 96.0 − 35.0 gives 61.0.
        return kind == RiKind.Li ? h.Agari.ToSec : h.Time.ToSec - h.Agari.ToSec;
    }

    /// <summary>レースの条件と馬から 1 走の入力を作る（Y なしなら 0）。</summary>
    public static RiRun RunOf(RaceUma h, Race race, double y)
        => new(h.UmaCode, CourseKeyOf(race), RiRun.AgeSeasonOf(h.Barei.ToI, race.RaceCode.RaceDate), h.Sex.IsHinba, h.Kinryo.ToF, y);
}
