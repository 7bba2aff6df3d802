/*
 * Builds the race card (Denma) for one race code. It loads the race and its runners, orders them
 * by horse number and applies live odds. It then attaches pedigree, jockey, trainer, past-run,
 * breeding, lap, rating, index, comment, training and pagerank data to each runner, and derives
 * race-level predictions and features from them. Build runs its stages in a fixed order because
 * later stages read fields that earlier ones set; for example, AttachPastRaces fills PastRaces,
 * which the rating, index, comment and course stages then walk. The rating, index and race-level
 * tables are held in Lazy fields, so each loads on first use and is then reused by later builds.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Rating;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;
/// <summary>
/// レースが指定されたら、枠順、オッズ、それに関わる馬、つまり騎手、調教師、父の情報を取り込む
/// </summary>
public sealed class DenmaService
{
    //情報源
    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly UmaRepository _umaRepository;
    /// <summary>
    /// Optional. When null, Build leaves FKeito and MfKeito null and sets MRecord to an empty
    /// string.
    /// </summary>
    public KettoService Ketto { get; set; }
    /// <summary>
    /// Optional. When null, flop factors get a null exclusion lookup and JogaiTosu is not set.
    /// </summary>
    public JogaiRepository Jogais { get; set; }
    /// <summary>
    /// Optional. When null, PredictedPace is set to null.
    /// </summary>
    public PacePredictionService PacePrediction { get; set; }
    private readonly HaraimodoshiRepository _haraimodoshiRepository;
    private readonly RaceUmaDerivedRepository _derivedRepository;
    private readonly KishuAnalyticsRepository _kishuAnalyticsRepository;
    private readonly KishuRecentAnalyticsRepository _kishuRecentAnalyticsRepository;
    private readonly ChokyoshiAnalyticsRepository _chokyoshiRepository;
    private readonly ChokyoshiKishuAnalyticsRepository _chokyoshiKishuRepository;
    private readonly ChokyoshiDerivedAnalyticsRepository _chokyoshiDerivedRepository;
    private readonly HanshokuAnalyticsRepository _hanshokuRepository;
    private readonly KishuKyakushitsuAnalyticsRepository _kishuKyakushitsuRepository;
    private readonly RaceUmaLapRepository _lapRepository;
    private readonly UmaRatingRepository _ratingRepository;
    private readonly GraphPagerankRepository _pagerankRepository;
    private readonly CourseCharacteristicsService _courseCharacteristics;
    private readonly RaceUmaCommentRepository _commentRepository;
    private readonly ChokyoService _chokyo;
    private readonly CourseAnalyticsService _courseAnalytics;
    private readonly SokuhouService _sokuhou;
    /// <summary>
    /// Updates odds in place on a card that is already built, without reloading anything else.
    /// Internal odds are applied first and external odds second.
    /// </summary>
    public void RefreshOdds(Denma denma)
    {
        _sokuhou.ApplyOdds(denma.Race, denma.RaceUmaList);
        // 外部オッズも最新化する
        _sokuhou.ApplyExternalOdds(denma.Race, denma.RaceUmaList);
    }

    /// <summary>
    /// Lighter build that only loads the race and its ordered runners and links each runner back to
    /// the race. It applies no odds, attaches no analytics and loads no payouts.
    /// </summary>
    public Denma BuildChihouKaigaiRace(RaceCode raceCode)
    {
        var race = _raceRepository.FindByRaceCode(raceCode);
        // Runners without a horse number sort last via int.MaxValue, and ties are broken by horse
        // name; for example, numbers 3, none and 1 come out as 1, 3, none.
        var raceUmaList = _raceUmaRepository.FindByRaceCode(raceCode)
            .OrderBy(e => e.Umaban.HasValue ? e.Umaban.ToI : int.MaxValue)
            .ThenBy(e => e.UmaName)
            .ToList();
        foreach (var raceUma in raceUmaList)
        {
            raceUma.Race = race;
        }

        return new Denma()
        {
            RaceCode = raceCode,
            Race = race,
            RaceUmaList = raceUmaList
        };
    }
    /// <summary>
    /// Created from the constructor's delegate but not loaded there. The delegate runs on the first
    /// Build whose race is non-null.
    /// </summary>
    private readonly Lazy<RatingTable> _ratingTable;
    /// <summary>
    /// Optional. When null, a runner with no earlier rating row gets a null PreRaceRating.
    /// </summary>
    private readonly UmaRatingSeedRepository? _ratingSeedRepository;
    private RaceLevelRepository? _raceLevels;

    public IReadOnlyList<RaceUmaRiRepository> RiRepositories
    {
        // Returns a fresh list of the repositories on each call.
        get => [.. _ri.Select(r => r.Repository)];
        // Each repository gets its own Lazy table, so a kind whose table is never read is never
        // loaded. Assigning null yields an empty list, and reassigning discards tables already
        // loaded.
        set => _ri = [.. (value ?? []).Select(r => (r, new Lazy<RiTable?>(() => r.FindTable())))];
    }
    // 指数テーブルは使うときに遅延読込する。
    private List<(RaceUmaRiRepository Repository, Lazy<RiTable?> Table)> _ri = [];
    // レース水準テーブルは遅延読込する。
    public RaceLevelRepository? RaceLevels
    {
        get => _raceLevels;
        set
        {
            _raceLevels = value;
            // Recreates the Lazy so that the table comes from the newly assigned repository. A
            // null value yields a Lazy that returns null.
            _raceLevelTable = new Lazy<RaceLevelTable?>(() => value?.FindTable());
        }
    }
    /// <summary>
    /// Defaults to returning null, so MemberLevelOf is skipped through ?. until RaceLevels is
    /// assigned.
    /// </summary>
    private Lazy<RaceLevelTable?> _raceLevelTable = new(() => null);
    public DenmaService(RaceRepository raceRepository,
        RaceUmaRepository raceUmaRepository,
        UmaRepository umaRepository,
        HaraimodoshiRepository haraimodoshiRepository,
        RaceUmaDerivedRepository derivedRepository,
        KishuAnalyticsRepository kishuAnalyticsRepository,
        KishuRecentAnalyticsRepository kishuRecentAnalyticsRepository,
        ChokyoshiAnalyticsRepository chokyoshiRepository,
        ChokyoshiKishuAnalyticsRepository chokyoshiKishuRepository,
        ChokyoshiDerivedAnalyticsRepository chokyoshiDerivedRepository,
        HanshokuAnalyticsRepository hanshokuRepository,
        KishuKyakushitsuAnalyticsRepository kishuKyakushitsuRepository,
        RaceUmaLapRepository lapRepository,
        UmaRatingRepository ratingRepository,
        GraphPagerankRepository pagerankRepository,
        CourseCharacteristicsService courseCharacteristics,
        RaceUmaCommentRepository commentRepository,
        ChokyoService chokyo,
        CourseAnalyticsService courseAnalytics,
        SokuhouService sokuhou,
        Func<RatingTable> loadRatingTable,
        UmaRatingSeedRepository? ratingSeedRepository = null)
    {
        _sokuhou = sokuhou;
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _umaRepository = umaRepository;
        _haraimodoshiRepository = haraimodoshiRepository;
        _derivedRepository = derivedRepository;
        _kishuAnalyticsRepository = kishuAnalyticsRepository;
        _kishuRecentAnalyticsRepository = kishuRecentAnalyticsRepository;
        _chokyoshiRepository = chokyoshiRepository;
        _chokyoshiKishuRepository = chokyoshiKishuRepository;
        _chokyoshiDerivedRepository = chokyoshiDerivedRepository;
        _hanshokuRepository = hanshokuRepository;
        _kishuKyakushitsuRepository = kishuKyakushitsuRepository;
        _lapRepository = lapRepository;
        _ratingRepository = ratingRepository;
        _pagerankRepository = pagerankRepository;
        _courseCharacteristics = courseCharacteristics;
        _commentRepository = commentRepository;
        _chokyo = chokyo;
        _courseAnalytics = courseAnalytics;
        // Only wraps the loader; nothing is read from it yet.
        _ratingTable = new Lazy<RatingTable>(loadRatingTable);
        _ratingSeedRepository = ratingSeedRepository;
    }


    /// <summary>指定レースの出馬表を、各馬の情報を付与して組み立てる</summary>
    public Denma Build(RaceCode raceCode)
    {
        // The timer covers loading the race, the runners and the pedigree. It is disposed by hand
        // so that the same variable can time later stages.
        var raceTimer = StageTimer.Measure("race+uma");
        // The race may be null; every later race-level assignment is guarded by a null check.
        var race = _raceRepository.FindByRaceCode(raceCode);
        var raceUmaList = _raceUmaRepository.FindByRaceCode(raceCode).OrderBy(e => e.Umaban.HasValue ? e.Umaban.ToI : int.MaxValue).ThenBy(e => e.UmaName).ToList();
        // Applied before any runner data is attached.
        _sokuhou.Apply(race, raceUmaList);
        // One finder is created and reused for all runners.
        var keitoFinder = Ketto?.CreateKeitoFinder();
        foreach (var raceUma in raceUmaList)
        {
            raceUma.Race = race;
            // When the horse is not found, this runner's pedigree fields are not set here.
            var uma = _umaRepository.FindByUmaCode(raceUma.UmaCode);
            if (uma != null)
            {
                raceUma.FCode = uma.FCode;
                raceUma.MfCode = uma.MfCode;
                raceUma.FKeito = keitoFinder?.Find(uma.FCode);
                raceUma.MfKeito = keitoFinder?.Find(uma.MfCode);
                raceUma.FName = uma.FName;
                raceUma.MName = uma.MName;
                // Falls back to an empty string when Ketto is null or BuildMareRecord returns
                // null.
                raceUma.MRecord = Ketto?.BuildMareRecord(uma.MCode)?.ToS() ?? "";
                raceUma.MfName = uma.MfName;
            }
        }
        raceTimer.Dispose();

        // This order is required: AttachHanshoku reads FCode and MfCode set above, and
        // AttachPastRaces must run before the rating, index, comment and course stages, which
        // iterate PastRaces.
        using (StageTimer.Measure("derived+kishu")) AttachDerivedAndKishu(raceCode, raceUmaList);
        using (StageTimer.Measure("chokyoshi")) AttachChokyoshi(raceCode, raceUmaList);
        using (StageTimer.Measure("past-races")) AttachPastRaces(raceCode, raceUmaList);
        using (StageTimer.Measure("hanshoku")) AttachHanshoku(raceCode, raceUmaList);

        raceTimer = StageTimer.Measure("lap");
        // ラップ削除レース等でラップが無くても null表示にして継続する
        var laps = _lapRepository.FindByRaceCode(raceCode).ToDictionary(e => e.UmaCode);
        foreach (var raceUma in raceUmaList)
        {
            raceUma.Lap = laps.GetValueOrDefault(raceUma.UmaCode);
        }
        raceTimer.Dispose();

        // 出走馬のレーティングを属性付きで解決
        using (StageTimer.Measure("rating")) AttachRating(raceCode, raceUmaList);
        using (StageTimer.Measure("ri")) AttachRi(raceCode, raceUmaList);
        if (race != null)
        {
            race.PredictedPace = PacePrediction?.Predict(race, raceUmaList);
            race.PredictedZenhan3f = JvMlKeiba.Domain.Ri.Zenhan3fPrediction.Predict(race, raceUmaList);
            // Scratched runners are excluded from the field's ability.
            race.PreRaceAbility = RaceLevelTable.MemberAbilityOf(raceUmaList.Where(e => !e.IsScratched).Select(e => e.PreRaceRi));
            race.PreRaceMemberLevel = _raceLevelTable.Value?.MemberLevelOf(race, race.PreRaceAbility);
            race.TopAptitudeRi = TopAptitudeRi.Of(raceUmaList);
        }

        // 人気落ち要因（情報の取込後に算出）
        using (StageTimer.Measure("flop-factors"))
            foreach (var (kv, factors) in FlopRisk.FactorsOfRace(race, raceUmaList, Jogais == null ? null : Jogais.FindByUmaCode))
                kv.FlopFactors = factors;
        if (race != null)
        {
            race.PredictedPosition = PositionPrediction.Predict(raceUmaList);
        }
        using (StageTimer.Measure("comments")) AttachComments(raceUmaList);

        raceTimer = StageTimer.Measure("hanro");
        // Training features for all runners are fetched in one call, keyed by horse code and
        // evaluated at the race date.
        var hanroFeatures = _chokyo.BuildChokyoFeatures(raceUmaList.Select(e => e.UmaCode), raceCode.RaceDate);
        raceTimer.Dispose();
        foreach (var raceUma in raceUmaList)
        {
            var features = hanroFeatures.GetValueOrDefault(raceUma.UmaCode);
            raceUma.HanroChokyo = features.Item1;
            raceUma.HanroOikiri = features.Item2;
            raceUma.WoodOikiri = features.Item3;
        }

        raceTimer = StageTimer.Measure("pagerank+rating-table");
        // Runners without a pagerank row get null.
        var pageranks = _pagerankRepository.FindByRaceCode(raceCode).ToDictionary(e => e.UmaCode);
        foreach (var raceUma in raceUmaList)
        {
            raceUma.GraphPagerank = pageranks.GetValueOrDefault(raceUma.UmaCode);
        }
        if (race != null)
        {
            // The first access here runs the rating-table loader passed to the constructor.
            race.RatingPercentiles = _ratingTable.Value.Find(race);
        }
        raceTimer.Dispose();
        if (race != null && Jogais != null)
        {
            // Counts the excluded horses recorded for this race code.
            race.JogaiTosu = Jogai.CountJogaiTosu(Jogais.FindByRaceCode(raceCode));
        }
        // コースの特性テキストと説明
        raceTimer = StageTimer.Measure("course-characteristics");
        if (race != null)
        {
            race.CourseCharacteristics = _courseCharacteristics.GetByRace(race);
            race.CourseDescription      = _courseCharacteristics.GetDescription(race);
        }
        raceTimer.Dispose();

        // 今走と直近6走のレースにコース分析を付与
        using (StageTimer.Measure("course-analytics"))
        using (_courseAnalytics.KeepOpen())
        {
            if (race != null) race.CourseAnalytics = _courseAnalytics.GetByRace(race);
            // AttachPastRaces caches races by code and hands the same Race object to every runner
            // that ran in that race, so Distinct stops each shared race from being analysed more
            // than once.
            foreach (var past in raceUmaList.Where(e => e.PastRaces != null)
                                            .SelectMany(e => e.PastRaces.Take(6)).Select(p => p.Race)
                                            .Where(r => r != null).Distinct())
                past.CourseAnalytics = _courseAnalytics.GetByRace(past);
        }

        // 過去走レースにもコース特性を付与
        using (StageTimer.Measure("past-course-characteristics"))
        {
            // Unlike the course analytics above, this covers every past run, not just the latest
            // six.
            foreach (var past in raceUmaList.Where(e => e.PastRaces != null)
                                           .SelectMany(e => e.PastRaces).Select(p => p.Race)
                                           .Where(r => r != null).Distinct())
            {
                past.CourseCharacteristics = _courseCharacteristics.GetByRace(past);
            }
        }

        // 特徴量を算出
        using (StageTimer.Measure("features"))
        {
            // Runs last among the attach steps because it reads the data attached above. The
            // percentiles are null when the race is null.
            FeatureCalculator.BuildForRace(race, raceUmaList, race?.RatingPercentiles);
        }

        // 外部オッズを反映
        _sokuhou.ApplyExternalOdds(race, raceUmaList);

        return new Denma()
        {
            RaceCode = raceCode,
            Race = race,
            RaceUmaList = raceUmaList,
            Haraimodoshi = _haraimodoshiRepository.FindByRaceCode(raceCode),
        };
    }

    /// <summary>各馬の派生統計と、騎手の分析値を付与する</summary>
    private void AttachDerivedAndKishu(RaceCode raceCode, List<RaceUma> raceUmaList)
    {
        // Derived stats for the current race, keyed by horse code; runners without a row get null.
        var derivedMap =
            _derivedRepository.FindByRaceCode(raceCode).ToDictionary(e => e.UmaCode);
        foreach (var raceUma in raceUmaList)
        {
            raceUma.Derived = derivedMap.GetValueOrDefault(raceUma.UmaCode);
        }

        var raceDate = raceCode.RaceDate;
        // Runners with an empty jockey code are skipped by all three jockey lookups, so their
        // jockey analytics are not set.
        var kishuRaceUmaList = raceUmaList.Where(e => e.KishuCode != "").ToList();

        using (_kishuAnalyticsRepository.KeepOpen())
        {
            foreach (var raceUma in kishuRaceUmaList)
            {
                // Uses the latest analytics as of the race date. The past-run lookup in
                // AttachPastRaces calls a different query, FindByRaceDateAndKishuCode.
                raceUma.KishuAnalytics = _kishuAnalyticsRepository.FindLatestByKishuCode(raceUma.KishuCode, raceDate);
            }
        }

        // 騎手 × 脚質の分析値
        using (_kishuKyakushitsuRepository.KeepOpen())
        {
            foreach (var raceUma in kishuRaceUmaList)
            {
                raceUma.KishuKyakushitsuAnalytics = _kishuKyakushitsuRepository.FindByRaceDateAndKishuCode(raceDate, raceUma.KishuCode);
            }
        }

        using (_kishuRecentAnalyticsRepository.KeepOpen())
        {
            foreach (var raceUma in kishuRaceUmaList)
            {
                // Each repository stays open only for its own loop, so the three sources are read
                // one after another.
                raceUma.KishuRecentAnalytics = _kishuRecentAnalyticsRepository.FindByRaceDateAndKishuCode(raceDate, raceUma.KishuCode);
            }
        }
    }

    private void AttachPastRaces(RaceCode raceCode, List<RaceUma> raceUmaList)
    {
        var raceDate = raceCode.RaceDate;
        var raceCache = new Dictionary<string, Race?>();

        foreach (var raceUma in raceUmaList)
        {
            // Keeps only runs that have a result and fall strictly before the race date, which
            // excludes same-day runs. The dates are compared as ordinal strings, and the runs are
            // sorted newest first.
            raceUma.PastRaces = _raceUmaRepository.FindByUmaCode(raceUma.UmaCode)
                .Where(e => e.HasResult)
                .Where(e => string.CompareOrdinal(e.RaceCode.RaceDate, raceDate) < 0)
                .OrderByDescending(e => e.RaceCode.RaceDate, StringComparer.Ordinal)
                .ToList();
            foreach (var past in raceUma.PastRaces)
            {
                // The cache is shared across all runners, so a race that several horses ran in is
                // fetched once.
                string key = past.RaceCode.Value;
                if (!raceCache.TryGetValue(key, out var foundRace))
                {
                    // Null results are cached too, so a race that is not found is not queried
                    // again.
                    raceCache[key] = foundRace = _raceRepository.FindByRaceCode(past.RaceCode);
                }

                past.Race = foundRace;
            }
        }

        // 過去走にも騎手分析・派生統計を付与
        var pastRaceUmaList = raceUmaList.Where(e => e.PastRaces.Count > 0).ToList();
        using (_kishuAnalyticsRepository.KeepOpen())
        {
            // Each past run is looked up at its own race date, using the jockey who rode that run.
            foreach (var past in pastRaceUmaList.SelectMany(e => e.PastRaces).Where(p => p.KishuCode != ""))
            {
                past.KishuAnalytics = _kishuAnalyticsRepository.FindByRaceDateAndKishuCode(past.RaceCode.RaceDate, past.KishuCode);
            }
        }
        using (_derivedRepository.KeepOpen())
        {
            foreach (var raceUma in pastRaceUmaList)
            {
                // 馬ごとに派生統計をまとめて引く
                var derivedMap = _derivedRepository.FindByUmaCode(raceUma.UmaCode).ToDictionary(e => e.RaceCode.Value);
                foreach (var past in raceUma.PastRaces)
                {
                    past.Derived = derivedMap.GetValueOrDefault(past.RaceCode.Value);
                }
            }
        }
        // JRAの過去走レースにレース水準を付与
        if (_raceLevels != null)
        {
            using (_raceLevels.KeepOpen())
            {
                // Only cached races that were found and run at JRA venues get a level. Because the
                // Race objects are shared, each level is set once for every runner that ran in
                // that race.
                foreach (var race in raceCache.Values.Where(r => r != null && r.RaceCode.Place.IsJra))
                {
                    race.Level = _raceLevels.FindByRaceCode(race.RaceCode);
                }
            }
        }
    }
    private void AttachRi(RaceCode raceCode, List<RaceUma> raceUmaList)
    {
        foreach (var (repository, tableLazy) in _ri)
        {
            // Touching Value loads the table on first use. A repository whose table is null is
            // skipped entirely, so its kind sets nothing on any runner.
            var table = tableLazy.Value;
            if (table == null) continue;
            var kind = repository.Kind;
            using (repository.KeepOpen())
            {
                foreach (var raceUma in raceUmaList)
                {
                    // The horse's full index history is fetched once and reused for the pre-race
                    // estimate, the current race and the past runs.
                    var list = repository.FindByUmaCode(raceUma.UmaCode);
                    // 予測は対象レースより前の指数だけで出す
                    var preRaceRi = RiService.PreRace(table, list, raceCode);
                    var (preRaceRank, preRacePerformance) = RiService.Expected(table, preRaceRi, raceUma, raceCode);
                    raceUma.SetPreRace(kind, preRaceRi, preRaceRank, preRacePerformance);
                    var byRaceUmaRiCode = list.ToDictionary(e => e.RaceCode.Value);
                    // Sets this race's own index if the horse has a row for it, and null
                    // otherwise.
                    raceUma.SetRi(kind, byRaceUmaRiCode.GetValueOrDefault(raceCode.Value));
                    // 過去走のRi
                    if (raceUma.PastRaces != null)
                        foreach (var past in raceUma.PastRaces)
                            past.SetRi(kind, byRaceUmaRiCode.GetValueOrDefault(past.RaceCode.Value));
                }
            }
        }
    }

    /// <summary>出走各馬について、指定レース開催時点のレーティングと、過去走の属性付きレーティングを付与する</summary>
    private void AttachRating(RaceCode raceCode, List<RaceUma> raceUmaList)
    {
        using (_ratingRepository.KeepOpen())
        {
            foreach (var raceUma in raceUmaList)
            {
                var ratings = _ratingRepository.FindByUmaCode(raceUma.UmaCode);
                // 指定レースより前の最新のレーティング（＝指定レース開催時点の値）
                // 無ければ種レーティングを使う
                raceUma.PreRaceRating = ratings.LastOrDefault(e => string.CompareOrdinal(e.RaceCode.Value, raceCode.Value) < 0)
                                        ?? _ratingSeedRepository?.FindBefore(raceUma.UmaCode, raceCode);
                if (raceUma.PastRaces != null)
                {
                    // Maps each past run to the rating recorded for that exact race code, or null
                    // when there is none.
                    var byRace = ratings.ToDictionary(e => e.RaceCode.Value);
                    foreach (var past in raceUma.PastRaces)
                    {
                        past.Rating = byRace.GetValueOrDefault(past.RaceCode.Value);
                    }
                }
            }
        }
    }

    /// <summary>各馬の陣営コメントと過去走の陣営コメントを付与する</summary>
    private void AttachComments(List<RaceUma> raceUmaList)
    {
        using (_commentRepository.KeepOpen())
        {
            foreach (var raceUma in raceUmaList)
            {
                // One query per horse, keyed by race code. The runner's own race and its past runs
                // are then read from the same map.
                var byRace = _commentRepository.FindByUmaCode(raceUma.UmaCode)
                    .ToDictionary(c => c.RaceCode.Value);
                raceUma.Comment = byRace.GetValueOrDefault(raceUma.RaceCode.Value);
                if (raceUma.PastRaces != null)
                    foreach (var past in raceUma.PastRaces)
                        past.Comment = byRace.GetValueOrDefault(past.RaceCode.Value);
            }
        }
    }

    private void AttachHanshoku(RaceCode raceCode, List<RaceUma> raceUmaList)
    {
        var raceDate = raceCode.RaceDate;

        // The repository is opened per breeding kind: sires are looked up by FCode and broodmare
        // sires by MfCode.
        using (_hanshokuRepository.KeepOpen(HanshokuKind.Sire))
        {
            foreach (var x in raceUmaList.Where(e => e.FCode != ""))
            {
                x.SireAnalytics = _hanshokuRepository.FindByRaceDateAndHanshokuNum(HanshokuKind.Sire, raceDate, x.FCode);
            }
        }

        using (_hanshokuRepository.KeepOpen(HanshokuKind.Bms))
        {
            // Runners with an empty MfCode keep no BMS analytics.
            foreach (var x in raceUmaList.Where(e => e.MfCode != ""))
            {
                x.BmsAnalytics = _hanshokuRepository.FindByRaceDateAndHanshokuNum(HanshokuKind.Bms, raceDate, x.MfCode);
            }
        }
    }

    private void AttachChokyoshi(RaceCode raceCode, List<RaceUma> raceUmaList)
    {
        var raceDate = raceCode.RaceDate;
        // Runners with an empty trainer code are skipped by all three trainer lookups.
        var chokyoshiUmaList = raceUmaList.Where(e => e.ChokyoshiCode != "").ToList();

        using (_chokyoshiRepository.KeepOpen())
        {
            foreach (var raceUma in chokyoshiUmaList)
            {
                raceUma.ChokyoshiAnalytics = _chokyoshiRepository.FindByRaceDateAndChokyoshiCode(raceDate, raceUma.ChokyoshiCode);
            }
        }

        // 調教師の派生分析値
        using (_chokyoshiDerivedRepository.KeepOpen())
        {
            foreach (var raceUma in chokyoshiUmaList)
            {
                raceUma.ChokyoshiDerivedAnalytics = _chokyoshiDerivedRepository.FindByRaceDateAndChokyoshiCode(raceDate, raceUma.ChokyoshiCode);
            }
        }

        // 騎手×調教師（組み合わせ）
        using (_chokyoshiKishuRepository.KeepOpen())
        {
            // The trainer-jockey combination is looked up only when both codes are present.
            foreach (var raceUma in chokyoshiUmaList.Where(e => e.KishuCode != ""))
            {
                raceUma.ChokyoshiKishuAnalytics = _chokyoshiKishuRepository.FindByRaceDateAndKumi(raceDate, raceUma.ChokyoshiCode, raceUma.KishuCode);
            }
        }
    }
}
