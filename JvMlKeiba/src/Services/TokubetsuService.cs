/*
 * Builds the per-horse rows for one special-registration race: each entry is filled in from the
 * horse master and its latest run, its finished runs before the race date get their race records
 * attached, and then each RI-style repository adds the pre-race ability, per-run values and
 * aptitude. Rows come back ordered by flat-race prize money, highest first.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>特別登録の一覧と、1レースの馬ごとの戦績表（RI/FI/LI のレース前評価を添える）。</summary>
public sealed class TokubetsuService
{
    private readonly TokubetsuRepository _repository;
    private readonly UmaRepository _umaRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceRepository _raceRepository;
    private readonly IReadOnlyList<RaceUmaRiRepository> _riRepositories;

    public TokubetsuService(TokubetsuRepository repository, UmaRepository umaRepository, RaceUmaRepository raceUmaRepository, RaceRepository raceRepository,
        IReadOnlyList<RaceUmaRiRepository> riRepositories)
    {
        _repository = repository;
        _umaRepository = umaRepository;
        _raceUmaRepository = raceUmaRepository;
        _raceRepository = raceRepository;
        _riRepositories = riRepositories;
    }

    /// <summary>この日から始まる特別登録レース。</summary>
    public List<TokubetsuRace> GetRaces(DateTime today) => _repository.FindFromRaceDate(Date8.ToDate8(today));

    public List<TokubetsuUmaRow> BuildUmaRows(TokubetsuRace race)
    {
        var raceCode = race.Race!.RaceCode;
        var result = new List<TokubetsuUmaRow>();

        // Caches race lookups across all horses, so a race shared by several entries is read once.
        var raceByCode = new Dictionary<string, Race>();
        var raceYear = int.Parse(raceCode.RaceDate.Substring(0, 4), CultureInfo.InvariantCulture);
        var pastMap = new Dictionary<string, List<RaceUma>>();
        foreach (var entry in race.Umas)
        {
            var uma = _umaRepository.FindByUmaCode(entry.UmaCode);
            var records = _raceUmaRepository.FindByUmaCode(entry.UmaCode);
            Complement(entry, uma, records.LastOrDefault());

            // このレースの開催日より前の着付きの過去走を集め、各走のレース情報を（同じレースは1回だけ）引いて付ける
            var past = records.Where(e => e.HasResult && string.CompareOrdinal(e.RaceCode!.RaceDate, raceCode.RaceDate) < 0).ToList();
            foreach (var p in past)
            {
                var key = p.RaceCode!.Value;
                if (!raceByCode.TryGetValue(key, out var r)) raceByCode[key] = r = _raceRepository.FindByRaceCode(p.RaceCode);
                p.Race = r;
            }

            // AttachAbilities looks past runs up by entry code, and they are the same objects as
            // LastRun, so values set there show on the row too.
            pastMap[entry.UmaCode] = past;
            // Age is the race year minus the birth year, so a horse born in year Y running in year
            // Y+3 is 3; a short, non-numeric or zero birth year leaves it null.
            result.Add(new TokubetsuUmaRow
            {
                Entry = entry,
                Uma = uma,
                LastRun = past.LastOrDefault(),
                Barei = uma is { BirthDate.Length: >= 4 } && int.TryParse(uma.BirthDate[..4], CultureInfo.InvariantCulture, out var by) && by > 0 ? raceYear - by : (int?)null
            });
        }

        AttachAbilities(race, result, pastMap);
        // Horses without a master record get -1 and sort last; equal prize money falls back to
        // entry number.
        return result.OrderByDescending(r => r.Uma?.HonshoukinHeichi.ToI ?? -1).ThenBy(r => r.Entry.Number).ToList();
    }

    /// <summary>特別登録の行に欠けている性別・馬記号・東西・調教師を、馬マスタ、次に直近の出走の行の値で補う。
    /// 0 だけの値は欠けとして扱う。</summary>
    private static void Complement(TokubetsuUma entry, Uma? uma, RaceUma? latest)
    {
        // "000" and "" count as missing, "001" does not.
        static bool Missing(string code) => code.Trim('0') == "";

        // Sex and Touzai try the master first, then the latest run, and end as an empty code when
        // neither has one; the horse mark comes only from the master.
        if (Missing(entry.Sex.Code)) entry.Sex = uma is not null && !Missing(uma.Sex.Code) ? uma.Sex : latest is not null && !Missing(latest.Sex.Code) ? latest.Sex : new Sex("");
        if (Missing(entry.UmaKigou.Code) && uma is not null) entry.UmaKigou = uma.UmaKigou;
        if (Missing(entry.Touzai.Code)) entry.Touzai = uma is not null && !Missing(uma.Touzai.Code) ? uma.Touzai : latest is not null && !Missing(latest.Touzai.Code) ? latest.Touzai : new Touzai("");
        if (Missing(entry.ChokyoshiCode))
        {
            // The trainer code is trimmed when taken from the master, and cleared to empty when no
            // source has one.
            if (uma is not null && !Missing(uma.ChokyoshiCode)) (entry.ChokyoshiCode, entry.Chokyoshi) = (uma.ChokyoshiCode.Trim(), uma.ChokyoshiName);
            else if (latest is not null && !Missing(latest.ChokyoshiCode)) (entry.ChokyoshiCode, entry.Chokyoshi) = (latest.ChokyoshiCode, latest.Chokyoshi);
            else entry.ChokyoshiCode = "";
        }
    }

    /// <summary>RI/FI/LI の各リポジトリで、このレースの前時点の能力を各行に載せる。
    /// RI では過去走にもその走の RI を付け、距離があり芝かダートのレースなら適性も求める。</summary>
    private void AttachAbilities(TokubetsuRace race, List<TokubetsuUmaRow> rows, Dictionary<string, List<RaceUma>> pastByUma)
    {
        var raceCode = race.Race!.RaceCode;
        foreach (var repo in _riRepositories)
        {
            var table = repo.FindTable();
            // A repository with no table is skipped, leaving its ability unset.
            if (table == null) continue;
            var kind = repo.Kind;
            // Keeps the repository open across every row's lookups instead of reopening per horse.
            using (repo.KeepOpen())
            {
                foreach (var row in rows)
                {
                    var past = repo.FindByUmaCode(row.Entry.UmaCode);
                    var ability = RiState.KnownAbility(RiService.PreRace(table, past, raceCode));
                    // Any kind other than Fi or Li is handled as RI.
                    if (kind == RiKind.Fi) row.FiAbility = ability;
                    else if (kind == RiKind.Li) row.LiAbility = ability;
                    else
                    {
                        row.RiAbility = ability;
                        var byCode = past.ToDictionary(e => e.RaceCode!.Value);
                        // Each past run gets the value recorded for that race, or the default when
                        // this repository has none for it.
                        foreach (var e in pastByUma[row.Entry.UmaCode]) e.SetRi(kind, byCode.GetValueOrDefault(e.RaceCode!.Value));

                        // Aptitude needs a known distance and a turf or dirt track; other races
                        // leave it unset.
                        if (race.Race.Kyori.HasValue && (race.Race.Track.IsShiba || race.Race.Track.IsDirt))
                            row.Aptitude = RiAptitude.Of(pastByUma[row.Entry.UmaCode], kind, race.Race.Kyori.ToI, race.Race.Track.IsShiba);
                    }
                }
            }
        }
    }
}
