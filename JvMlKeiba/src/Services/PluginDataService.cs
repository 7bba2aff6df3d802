/*
 * Gathers race-card data for plugins by delegating to the race, runner, comment, external-odds,
 * mark and check stores passed to the constructor. Race dates are walked one neighbour at a time
 * from a fixed starting key, and a day's races are sorted by ordinal race code. A horse's previous
 * run is the highest ordinal race code among its entries that have a result, are not scratched and
 * are dated strictly before the given date, or null when none qualifies.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>プラグインへ渡す出馬表データで、アプリ側のサービス層が組み立てるもの（Plugin.md）。</summary>
public sealed class PluginDataService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaCommentService _comments;
    private readonly ExternalOddsRepository _externalOdds;
    private readonly UmaMarkService _marks;
    private readonly CheckService _checks;

    public PluginDataService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, RaceUmaCommentService comments,
        ExternalOddsRepository externalOdds, UmaMarkService marks, CheckService checks)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _comments = comments;
        _externalOdds = externalOdds;
        _marks = marks;
        _checks = checks;
    }

    /// <summary>新しい順に最大 count 日。出馬表（Race テーブル）にある日付だけ。</summary>
    public List<string> GetRaceDates(int count)
    {
        var dates = new List<string>();
        // Starts from "99999999" and feeds each returned date back into FindNeighborRaceDate with
        // false, stopping at null or once count dates are collected; a count of zero or less still
        // makes the first lookup but returns an empty list.
        var date = _raceRepository.FindNeighborRaceDate("99999999", false);
        while (date != null && dates.Count < count)
        {
            dates.Add(date);
            date = _raceRepository.FindNeighborRaceDate(date, false);
        }
        return dates;
    }

    /// <summary>その日のレース（レースコード順）。</summary>
    public List<Race> GetRaces(string raceDate) =>
        _raceRepository.FindByRaceDate(raceDate).OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal).ToList();

    /// <summary>レースの出走馬。</summary>
    public List<RaceUma> GetEntries(RaceCode raceCode) => _raceUmaRepository.FindByRaceCode(raceCode);

    /// <summary>その日より前に走った最新のレースコード。</summary>
    public RaceCode? FindPreviousRaceCode(string umaCode, string beforeDate) =>
        _raceUmaRepository.FindByUmaCode(umaCode)
            .Where(e => e.HasResult && string.CompareOrdinal(e.RaceCode.RaceDate, beforeDate) < 0 && !e.IsScratched)
            .Select(e => (RaceCode?)e.RaceCode)
            .OrderByDescending(c => c!.Value.Value, StringComparer.Ordinal).FirstOrDefault();

    public RaceUmaComment GetComment(RaceCode raceCode, string umaCode) => _comments.GetOrEmpty(raceCode, umaCode);
    public void SaveComment(RaceUmaComment comment) => _comments.Save(comment);
    public void SaveExternalOdds(ExternalOdds odds) => _externalOdds.Save(odds);

    /// <summary>レースの印（馬個別印）。</summary>
    public Dictionary<string, string> GetUmaMarks(RaceCode raceCode) => _marks.GetByRaceCode(raceCode);

    /// <summary>馬の注目チェック。無い馬は null。</summary>
    public CheckMark? FindUmaCheck(string umaCode) => _checks.Find(CheckKind.Uma, umaCode);

    /// <summary>馬の注目チェックに短評を保存する。既存の名前と色はそのまま残す。</summary>
    public void SaveUmaCheckComment(string umaCode, string umaName, string comment)
    {
        // Read first so a non-empty stored name and the stored colour survive; with no existing
        // check the name falls back to umaName, or an empty string when that is null, and the
        // colour is null.
        var existing = _checks.Find(CheckKind.Uma, umaCode);
        // A whole new CheckMark is saved, so the comment replaces any earlier one, and a null
        // comment is stored as an empty string.
        _checks.Save(new CheckMark
        {
            Kind = CheckKind.Uma, Code = umaCode,
            Name = existing?.Name is { Length: > 0 } n ? n : umaName ?? "",
            Color = existing?.Color,
            Comment = comment ?? "",
        });
    }
}
