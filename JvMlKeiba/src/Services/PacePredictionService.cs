/*
 * Predicts how fierce the early battle for position will be from each runner's latest pre-race
 * ability values, and fits and scores the coefficient table behind that prediction. Predict drops
 * scratched horses and unknown abilities, then passes the remaining values and the race's RPCI
 * baseline to the stored PaceTable. FitTable and BuildAccuracy both consume ReadRaces, which
 * yields one sample per usable JRA turf or dirt race. Both tables load lazily on first use, and
 * the pace table is not reloaded after FitTable saves a new one.
 */
using System.Globalization;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Domain.Speed;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>展開予想（レース全体の先行争いの激しさを出走表から推定する）の業務ロジック。</summary>
public sealed class PacePredictionService
{
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRiRepository _fiRepository;
    private readonly RaceUmaDerivedRepository _derivedRepository;
    private readonly PaceTableRepository _repository;
    /// <summary>
    /// Read once on first access; a null value makes Predict return null.
    /// </summary>
    private readonly Lazy<PaceTable?> _table;
    private readonly Lazy<RpciTable?> _rpciTable;

    public PacePredictionService(
        RaceRepository raceRepository,
        RaceUmaRiRepository fiRepository,
        RaceUmaDerivedRepository derivedRepository,
        PaceTableRepository repository,
        Func<RpciTable?> loadRpciTable)
    {
        _raceRepository = raceRepository;
        _fiRepository = fiRepository;
        _derivedRepository = derivedRepository;
        _repository = repository;
        // The loader runs only on first access to Value, so races without a baseline never trigger
        // it.
        _rpciTable = new Lazy<RpciTable?>(loadRpciTable);
        _table = new Lazy<PaceTable?>(() => repository.FindTable());
    }

    // 現行RPCIのキジュン（集計済みである確証がある条件だけ）。基準RPCIと同じ「現行」側の枠。
    // 芝の新馬戦にだけ現行側のキジュンが存在しない（算出対象外の確認済み除外条件に掛かっている）ので
    // RpciTableの近傍引きに寄せている。決まらないレースには予測を出さない。
    private RpciKijun? KijunOf(Race? race)
    {
        if (race == null || !race.RaceCode.Place.IsJra || !race.Kyori.HasValue) return null;
        // The baseline is looked up by venue code, track, distance and whether the race is a
        // newcomer race.
        return _rpciTable.Value!.Find(
            race.RaceCode.Place.Code, race.Track, race.Kyori.ToI,
            race.Joken.JokenCode.Trim() == ShinbaJoukenCode);
    }

    // 新馬戦の条件名称コード。RES_RAPTIME側に値が無く、LAPTIMEから条件を組むときは除外する。
    private const string ShinbaJoukenCode = "701";

    /// <summary>出走表の各馬の直近の能力指数から、展開を予想する。能力指数が足りない場合は null。</summary>
    public PacePrediction? Predict(Race? race, IEnumerable<RaceUma> rows)
    {
        var table = _table.Value;
        if (table == null) return null;
        // Only horses that run and have a known ability contribute, so the table may receive fewer
        // values than there are runners.
        return table.Predict(rows.Where(h => !h.IsScratched)
            .Select(h => RiState.KnownAbility(h.PreRaceFi))
            .Where(v => v.HasValue).Select(v => v!.Value), KijunOf(race));
    }

    /// <summary>学習区間で係数を当て直して保存する。芝ダートの中央競馬だけを使う（地方は速報RPCIの枠が別物）。</summary>
    /// <param name="fromYear">学習区間の開始年。RES_RPCIの整備開始（2009年）が下限。</param>
    /// <param name="toYear">学習区間の終了年。</param>
    public PaceTable FitTable(int fromYear, int toYear, Action<string>? progress = null)
    {
        var features = new List<double[]>();
        var deltas = new List<double>();
        foreach (var (f, delta, kijun) in ReadRaces(fromYear, toYear, progress))
        {
            features.Add(f);
            // The target is the deviation from the baseline median; for example, an RPCI of 52.0
            // against a median of 50.5 gives 1.5.
            deltas.Add(delta - kijun.Median);
        }
        var trained = PaceTable.Fit(features, deltas);
        trained.FromYear = fromYear;
        trained.ToYear = toYear;
        // Invariant culture keeps the stored timestamp in the same format whatever the machine
        // locale.
        trained.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        _repository.SaveTable(trained);
        return trained;
    }

    /// <summary>保存済みの係数で学習区間を当てた結果を返す。</summary>
    public List<(PaceLevel predicted, PaceLevel actual, double diff, double delta)> BuildAccuracy(int fromYear, int toYear)
    {
        var rows = new List<(PaceLevel, PaceLevel, double, double)>();
        foreach (var (f, delta, kijun) in ReadRaces(fromYear, toYear, null))
        {
            var diff = _table.Value!.DiffOf(f);
            // Predicted level comes from the table's score, actual level from the baseline judging
            // the raw RPCI; the last item is the same deviation FitTable trains on.
            rows.Add((_table.Value!.LevelOf(diff), kijun.Judge(delta), diff, delta - kijun.Median));
        }
        return rows;
    }

    /// <summary>係数を当てる判定列と当てられた側の結果。学習（FitTable）と当たり具合（BuildAccuracy）の両方が使う。</summary>
    private IEnumerable<(double[] features, double delta, RpciKijun kijun)> ReadRaces(int fromYear, int toYear, Action<string>? progress)
    {
        // Held for the whole iteration; being inside an iterator, it is released when enumeration
        // finishes or the caller stops early.
        using var keep = _fiRepository.KeepOpen();
        var processedTarget = 0;
        for (var year = fromYear; year <= toYear; year++)
        {
            var prefix = year.ToString(CultureInfo.InvariantCulture);
            // The count is cumulative over years and is reported before each year is read.
            progress?.Invoke($"展開予想の材料を読み込んでいます… {prefix}（{processedTarget:0} レース）");

            // 芝ダート以外とRPCIの無いレースはここで除く。
            var races = _raceRepository.FindByYear(year).Where(r => r.IsJraShibaDirtResult)
                .ToDictionary(r => r.RaceCode.Value);
            // Only the first RPCI per race code is kept, because several rows can share a race
            // code.
            var paces = _derivedRepository.FindByRaceCodePrefix(prefix).Where(d => d.Rpci.HasValue)
                .GroupBy(d => d.RaceCode.Value).ToDictionary(g => g.Key, g => g.First().Rpci!.Value);
            var rows = _fiRepository.FindByRaceCodePrefix(prefix);
            foreach (var group in rows.GroupBy(e => e.RaceCode.Value))
            {
                // Here delta holds the raw RPCI; a race missing from either lookup is skipped.
                if (!races.TryGetValue(group.Key, out var race) || !paces.TryGetValue(group.Key, out var delta)) continue;
                var kijun = KijunOf(race);
                if (kijun == null) continue;
                // Horses with no previous runs are left out, and a null feature set skips the
                // race.
                var features = PaceTable.FeaturesOf(group.Where(e => e.Before.Runs > 0).Select(e => e.Before.Ability));
                if (features == null) continue;
                // Counted only after every check passes, so progress shows usable races only.
                processedTarget++;
                yield return (features, delta, kijun.Value);
            }
        }
    }
}
