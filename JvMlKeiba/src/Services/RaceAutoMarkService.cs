/*
 * Marks a day's races for exclusion. SaveByRaceDate loads the day's existing race comments, skips
 * races that already carry a non-empty one, asks CalculateRejectReason about the rest, and saves
 * one batch of new comments with the mark "除外" and the reason as text. The returned
 * RaceAutoMarkResult counts skipped and eligible races and lists the newly marked codes.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>自動除外処理の結果。</summary>
public sealed class RaceAutoMarkResult
{
    /// <summary>
    /// KeptCount counts races left alone because of an existing comment, EligibleCount those with
    /// no reject reason, and Marked holds the races given a new exclusion comment.
    /// </summary>
    public int KeptCount;
    public int EligibleCount;
    public List<RaceCode> Marked = new();
}

/// <summary>その日の JRA のレースに除外の印を自動で付ける。コメントのあるレースは残し、判定は YosouEligibility に委ねる。</summary>
public sealed class RaceAutoMarkService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceCommentRepository _commentRepository;

    public RaceAutoMarkService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, RaceCommentRepository commentRepository)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _commentRepository = commentRepository;
    }

    public RaceAutoMarkResult SaveByRaceDate(string raceDate, YosouEligibilityRule rule)
    {
        var result = new RaceAutoMarkResult();
        // Comments are fetched with the race date as a code prefix and keyed by the full code;
        // ToDictionary throws if two comments share a code.
        var existing = _commentRepository.FindByRaceCodePrefix(raceDate)
            .ToDictionary(e => e.RaceCode.Value, StringComparer.Ordinal);
        var toSave = new List<RaceComment>();

        foreach (var race in _raceRepository.FindByRaceDate(raceDate).Where(r => r.RaceCode.Place.IsJra))
        {
            // A comment that exists but IsEmpty does not count as kept, so the race is judged
            // again.
            if (existing.TryGetValue(race.RaceCode.Value, out var current) && !current.IsEmpty)
            {
                result.KeptCount++;
                continue;
            }

            var reason = CalculateRejectReason(race, rule);
            if (reason == null)
            {
                result.EligibleCount++;
                continue;
            }
            toSave.Add(new RaceComment { RaceCode = race.RaceCode, Mark = "除外", Comment = reason });
            result.Marked.Add(race.RaceCode);
        }

        if (toSave.Count > 0)
        {
            _commentRepository.Save(toSave);
        }
        return result;
    }

    /// <summary>除外対象の場合は理由、対象外は null。出走馬のそれまでの出走数も見て判定する。</summary>
    public string CalculateRejectReason(Race race, YosouEligibilityRule rule)
    {
        var uma = _raceUmaRepository.FindByRaceCode(race.RaceCode)
            .Where(e => !e.IsScratched)
            .ToList();
        var raceDate = race.RaceCode.RaceDate;
        // Past runs are counted for each non-scratched runner from its entries dated strictly
        // before this race, one FindByUmaCode query per runner, then summed and passed on with the
        // field size.
        var pastRaceCount = uma.Sum(e =>
            YosouEligibility.PastRaceCountOf(_raceUmaRepository.FindByUmaCode(e.UmaCode)
                .Where(p => string.CompareOrdinal(p.RaceCode.RaceDate, raceDate) < 0)));
        return YosouEligibility.RejectReason(rule, race, uma.Count, pastRaceCount);
    }
}
