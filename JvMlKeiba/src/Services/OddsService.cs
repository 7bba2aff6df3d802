/*
 * Assembles one race's odds view. It loads the race, loads the runners sorted by horse number,
 * and, when the race exists, links each runner to it and applies the pre-race bulletin. It then
 * reads the payouts and each odds table with its own repository call. FindJikuOdds reads just one
 * of three tables for the axis-and-partner list.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>オッズの画面・馬券・読み物で使う、1レースのオッズ一式（単複枠・馬連・ワイド・馬単・3連複・3連単）と払戻。</summary>
public sealed class OddsService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly HaraimodoshiRepository _haraimodoshiRepository;
    private readonly OddsRepository _oddsRepository;
    private readonly SokuhouService? _sokuhou;

    public OddsService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository, HaraimodoshiRepository haraimodoshiRepository,
        OddsRepository oddsRepository, SokuhouService? sokuhou)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _haraimodoshiRepository = haraimodoshiRepository;
        _oddsRepository = oddsRepository;
        _sokuhou = sokuhou;
    }

    /// <summary>レースのオッズ一式。出走馬は馬番の順で、レース前なら速報（馬体重・取消・騎手変更・単複オッズ）を反映する。</summary>
    public OddsView Build(RaceCode raceCode)
    {
        var view = new OddsView { RaceCode = raceCode, Race = _raceRepository.FindByRaceCode(raceCode) };
        view.RaceUmaList = _raceUmaRepository.FindByRaceCode(raceCode)
            .OrderBy(h => h.Umaban.HasValue ? h.Umaban.ToI : int.MaxValue).ToList();
        // With no race row, the runners are still listed, but they are not linked and no bulletin
        // is applied.
        if (view.Race != null)
        {
            // Runners are linked to the race before Apply, which receives the race and the runner
            // list together.
            foreach (var h in view.RaceUmaList) h.Race = view.Race;
            _sokuhou?.Apply(view.Race, view.RaceUmaList);
        }
        view.Haraimodoshi = _haraimodoshiRepository.FindByRaceCode(raceCode);
        view.TanpukuWakuren = _oddsRepository.FindTanpukuWakuren(raceCode);
        view.Umaren = _oddsRepository.FindUmaren(raceCode);
        view.Wide = _oddsRepository.FindWide(raceCode);
        view.Umatan = _oddsRepository.FindUmatan(raceCode);
        view.Sanrenpuku = _oddsRepository.FindSanrenpuku(raceCode);
        view.Sanrentan = _oddsRepository.FindSanrentan(raceCode);
        return view;
    }

    /// <summary>軸相手一覧の券種のオッズだけを読む。</summary>
    public JikuOddsSource FindJikuOdds(RaceCode raceCode, JikuOddsKind kind)
    {
        var source = new JikuOddsSource();
        // Any kind other than Umatan or Wide reads Umaren. The other two fields of source stay
        // unset.
        if (kind == JikuOddsKind.Umatan) source.Umatan = _oddsRepository.FindUmatan(raceCode);
        else if (kind == JikuOddsKind.Wide) source.Wide = _oddsRepository.FindWide(raceCode);
        else source.Umaren = _oddsRepository.FindUmaren(raceCode);
        return source;
    }
}
