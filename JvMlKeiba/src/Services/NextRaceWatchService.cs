/*
 * Builds the list of next-race signals for one finished race. The race, its runners, and its
 * derived, comment, RI and race-level rows are loaded once. The rows are attached to each
 * non-scratched runner in horse-number order, and InputOf turns each runner into a signal input
 * for NextRaceSignal.Evaluate. Only runners with at least one hit are kept. InputOf is static and
 * reads the rows attached to the runner, so callers must set those first.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 結果の出たレースの各馬について、次走の狙い目・注意のサイン（<see cref="NextRaceSignal"/>）を判定する。
/// 入力は着順・タイム差・4角の位置（派生データ）・陣営コメントの不利・レースレベル・RI と走る前の力の差。
/// </summary>
public sealed class NextRaceWatchService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaDerivedRepository _derivedRepository;
    private readonly RaceUmaCommentRepository _commentRepository;
    private readonly RaceLevelRepository _levelRepository;
    private readonly RaceUmaRiRepository _riRepository;

    public NextRaceWatchService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, RaceUmaDerivedRepository derivedRepository,
        RaceUmaCommentRepository commentRepository, RaceLevelRepository levelRepository, RaceUmaRiRepository riRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _derivedRepository = derivedRepository;
        _commentRepository = commentRepository;
        _levelRepository = levelRepository;
        _riRepository = riRepository;
    }

    /// <summary>1 レースの、サインの出た馬（馬番の順）。レースが無いか結果が無ければ null。</summary>
    public NextRaceWatchRace? BuildByRaceCode(RaceCode raceCode)
    {
        var race = _raceRepository.FindByRaceCode(raceCode);
        // A race with no result, or a cancelled race, has nothing to judge.
        if (race == null || !race.DataKubun.HasResult || race.DataKubun.IsCancelled) return null;
        var umas = _raceUmaRepository.FindByRaceCode(raceCode);
        // GroupBy followed by First keeps one row per horse, so a repeated horse code cannot make
        // ToDictionary throw. The two lines below do the same.
        var derived = _derivedRepository.FindByRaceCode(raceCode).GroupBy(d => d.UmaCode).ToDictionary(g => g.Key, g => g.First());
        var comments = _commentRepository.FindByRaceCode(raceCode).GroupBy(c => c.UmaCode).ToDictionary(g => g.Key, g => g.First());
        // RI rows are fetched by race-code prefix rather than by exact code, then reduced to one
        // row per horse.
        var ris = _riRepository.FindByRaceCodePrefix(raceCode.Value).GroupBy(r => r.UmaCode).ToDictionary(g => g.Key, g => g.First());
        var level = _levelRepository.FindByRaceCode(raceCode);

        var rows = new List<NextRaceWatchUma>();
        foreach (var h in umas.Where(h => !h.IsScratched).OrderBy(h => h.Umaban.ToI))
        {
            // These properties must be set before InputOf, which reads Derived, Ri and the comment
            // flags from the runner.
            h.Race = race;
            h.Derived = derived.GetValueOrDefault(h.UmaCode);
            h.Comment = comments.GetValueOrDefault(h.UmaCode);
            h.Ri = ris.GetValueOrDefault(h.UmaCode);
            var input = InputOf(h, level);
            // Each signal's detail text is built from the same input that triggered it.
            var hits = NextRaceSignal.Evaluate(input).Select(s => new NextRaceWatchHit(s, s.Detail(input))).ToList();
            if (hits.Count > 0) rows.Add(new NextRaceWatchUma(h, hits));
        }
        // derived.Count > 0 tells the view whether the race had any derived corner data.
        return new NextRaceWatchRace(race, level, derived.Count > 0, rows);
    }

    /// <summary>1 頭のサインの入力。</summary>
    public static NextRaceSignalInput InputOf(RaceUma h, RaceLevel? level)
    {
        var flags = h.CommentFlags;
        return new NextRaceSignalInput
        {
            Chakujun = h.Chakujun.OrderOrNull ?? 0,
            TimeDiff = h.TimeDiff.ToF,
            Corner4InnerOrder = h.Derived?.Corner4InnerOrder,
            Corner4AbreastCount = h.Derived?.Corner4AbreastCount,
            Disadvantage = flags is { } f && (f.StartDisadvantage || f.Disadvantage),
            MemberLevel = level?.MemberLevel,
            ResultLevel = level?.ResultLevel,
            WinnerLevel = level?.WinnerLevel,
            RiOverAbility = h.Ri is { Before.Runs: > 0 } ri ? ri.Ri - ri.Before.Ability : null,
        };
    }
}
