/*
 * Loads races for display and finds neighbouring race dates. Races read by code or by date pass
 * through SokuhouService.ApplyToRace before they are returned. The private Races helper used by
 * the date checks reads the repository without that step.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

public sealed class RaceService
{
    // 前後の開催日を探すときに飛ばす日付の上限。
    public const int MaxSkipDays = 400;

    private readonly RaceRepository _raceRepository;
    private readonly SokuhouService _sokuhou;

    public RaceService(RaceRepository raceRepository, SokuhouService sokuhou)
    {
        _raceRepository = raceRepository;
        _sokuhou = sokuhou;
    }

    public Race? GetByRaceCode(RaceCode raceCode)
    {
        var race = _raceRepository.FindByRaceCode(raceCode);
        _sokuhou.ApplyToRace(race);
        return race;
    }

    public List<Race> GetByRaceDate(string raceDate, bool jraOnly)
    {
        var races = _raceRepository.FindByRaceDate(raceDate);
        if (jraOnly) races = races.Where(r => r.RaceCode.Place.IsJra).ToList();
        foreach (var race in races) _sokuhou.ApplyToRace(race);
        return races;
    }

    /// <summary>
    /// 日付のレース一覧が出馬表（確定前）だけで成り立っているか。
    /// </summary>
    public bool IsEntryListOnly(string raceDate, bool jraOnly) =>
        IsEntryListOnly(Races(raceDate, jraOnly));

    /// <summary>
    /// An empty list gives false, so a date with no races never counts as entry-list-only.
    /// </summary>
    private static bool IsEntryListOnly(List<Race> races) =>
        races.Count > 0 && races.All(r => r.DataKubun.IsEntryList);

    private List<Race> Races(string raceDate, bool jraOnly) =>
        _raceRepository.FindByRaceDate(raceDate)
            .Where(r => !jraOnly || r.RaceCode.Place.IsJra)
            .ToList();

    /// <summary>
    /// Steps from raceDate one stored date at a time, at most MaxSkipDays times. It returns the
    /// first date that still has races after the JRA filter and, when skipEntryListOnly is set, has
    /// more than entry lists; with jraOnly, for example, a date holding only non-JRA races is
    /// passed over. It returns null when no further date exists or the limit is reached.
    /// </summary>
    public string? GetNeighborRaceDate(string raceDate, bool forward, bool jraOnly, bool skipEntryListOnly = false)
    {
        var current = raceDate;
        for (var i = 0; i < MaxSkipDays; i++)
        {
            var d = _raceRepository.FindNeighborRaceDate(current, forward);
            if (d == null) return null;
            var races = Races(d, jraOnly);
            if (races.Count > 0 && (!skipEntryListOnly || !IsEntryListOnly(races))) return d;
            current = d;
        }
        return null;
    }
}
