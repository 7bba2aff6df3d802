/*
 * AnalyticsWindow keeps running per-key count arrays over a sliding range of dates. Add applies a
 * day's entries and queues them. MoveTo later subtracts every queued day older than the target
 * date minus the window length, so the arrays only hold recent days. AppServices.Create builds the
 * repositories over a raw JvDataStore and a ComputedStore and passes them to the services. A
 * private constructor takes the core services, then Create assigns the rest in dependency order
 * and cross-links them through settable properties. BacktestCache and BacktestRunResult are plain
 * mutable holders.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>連続着度数累積の窓。</summary>
internal sealed class AnalyticsWindow
{
    /// <summary>
    /// Result value meaning no finish is recorded; Apply then bumps only the total slot of each
    /// group, and ResultOf returns it for a null finish order.
    /// </summary>
    public const int ResultNone = 0;

    public const int OneYearDays = 365;

    /// <summary>
    /// Leap days are ignored, so a window of this length reaches exactly 1095 calendar days back
    /// from the MoveTo date.
    /// </summary>
    public const int ThreeYearsDays = 1095; // 3*365

    /// <summary>
    /// Window width in days; MoveTo evicts queued days strictly earlier than the target date minus
    /// this, so a day exactly on that limit stays counted.
    /// </summary>
    readonly int _days;

    /// <summary>
    /// Groups per key; every key array holds _groupCount * _slots ints, so each group index in an
    /// entry must be below this count.
    /// </summary>
    readonly int _groupCount;

    /// <summary>
    /// Stride of one group in a key array: slot 0 is the total, slot r counts entries whose Result
    /// is r, and the eight-slot layout adds Kyori sums at 5 to 7; with five slots, group 2 starts
    /// at index 10.
    /// </summary>
    readonly int _slots;

    /// <summary>
    /// Running sums per key, compared ordinally; an array is created on a key's first Apply and
    /// never removed, so a key whose days have all been evicted keeps an all-zero array.
    /// </summary>
    readonly Dictionary<string, int[]> _counts = new(StringComparer.Ordinal);

    /// <summary>
    /// Days in Add order; MoveTo only inspects the front, so eviction is correct only if Add is
    /// called with non-decreasing dates.
    /// </summary>
    readonly Queue<(string Date, List<AnalyticsEntry> Entries)> _queue = new();

    /// <summary>
    /// withKyori chooses the eight-slot layout that also sums Kyori for top-three finishes;
    /// otherwise only the five count slots are kept.
    /// </summary>
    public AnalyticsWindow(int days, int groupCount, bool withKyori = false)
    {
        _days = days;
        _groupCount = groupCount;
        _slots = withKyori ? 8 : 5;
    }

    /// <summary>
    /// Explicit slot count for entries that carry their own Values vectors, which need at least
    /// this many elements; entries without Values still write to slot Result, so Result must stay
    /// below slots.
    /// </summary>
    public AnalyticsWindow(int days, int groupCount, int slots)
    {
        _days = days;
        _groupCount = groupCount;
        _slots = slots;
    }

    /// <summary>
    /// Counts rise at once, and the same list object is queued so that MoveTo can subtract exactly
    /// what was added; changing the list after Add would make that subtraction differ.
    /// </summary>
    public void Add(string date, List<AnalyticsEntry> entries)
    {
        Apply(entries, 1);
        _queue.Enqueue((date, entries));
    }

    /// <summary>
    /// The limit is the target date shifted back by _days; 8-digit date strings sort ordinally in
    /// date order, so the loop stops at the first queued day not older than the limit.
    /// </summary>
    public void MoveTo(string date)
    {
        var limit = Domain.Date8.AddDays(date, -_days);
        while (_queue.Count > 0 && string.CompareOrdinal(_queue.Peek().Date, limit) < 0)
        {
            Apply(_queue.Dequeue().Entries, -1);
        }
    }

    /// <summary>
    /// Returns null for a key never added, which CountAt accepts; otherwise it returns the live
    /// internal array, so writes by the caller change the window's counts.
    /// </summary>
    public int[] Of(string key) => _counts.GetValueOrDefault(key);

    /// <summary>
    /// sign is +1 from Add and -1 from MoveTo, and both paths perform identical steps, so adding
    /// then evicting a day restores every touched slot to its previous value. An entry listing
    /// several groups contributes fully to each of them.
    /// </summary>
    void Apply(List<AnalyticsEntry> entries, int sign)
    {
        foreach (var e in entries)
        {
            if (!_counts.TryGetValue(e.Key, out var c))
            {
                _counts[e.Key] = c = new int[_groupCount * _slots];
            }

            foreach (var g in e.Groups)
            {
                var baseIndex = g * _slots;
                // A precomputed vector replaces the Result and Kyori logic: it is added slot by
                // slot, and continue moves on to the next group.
                if (e.Values != null)
                {
                    for (var i = 0; i < _slots; i++)
                    {
                        c[baseIndex + i] += sign * e.Values[i];
                    }

                    continue;
                }

                // Slot 0 counts every entry. With five slots, Result 2 in group 1 adds sign to
                // c[5] and c[7], while Result 0 touches only c[5].
                c[baseIndex] += sign;
                if (e.Result != ResultNone)
                {
                    c[baseIndex + e.Result] += sign;
                }

                // Kyori sums exist only in the eight-slot layout; in other layouts Kyori is
                // ignored.
                if (_slots == 8)
                {
                    // 直利は1〜3着のみ計上する
                    var order = e.Result;
                    // The sums are cumulative: a win adds Kyori to slots 5, 6 and 7, second place
                    // to 6 and 7, third place only to 7. Kyori 1600 with Result 2 adds 1600 to
                    // c[b+6] and c[b+7], and eviction subtracts the same amount.
                    if (order is >= 1 and <= 3)
                    {
                        var yori = sign * e.Kyori;
                        if (e.Result == 1)
                        {
                            c[baseIndex + 5] += yori;
                        }

                        if (e.Result <= 2)
                        {
                            c[baseIndex + 6] += yori;
                        }

                        c[baseIndex + 7] += yori;
                    }
                }
            }
        }
    }

    /// <summary>着順。未設定は0、0は4着扱い。</summary>
    public static int ResultOf(JvMlKeiba.Domain.Chakujun chakujun) => chakujun.ChakudosuOrder switch
    {
        null => 0,
        0 => 4,
        { } v => v,
    };

    /// <summary>
    /// Reads group g with a stride of five (total, then four result counts); a null array, such as
    /// Of on an unseen key, gives the default ChakuCount.
    /// </summary>
    public static ChakuCount CountAt(int[]? c, int g)
        => c is null ? default : new ChakuCount(c[g * 5], c[g * 5 + 1], c[g * 5 + 2], c[g * 5 + 3], c[g * 5 + 4]);
}

/// <summary>サービス一式をレポジトリから組み立てる。</summary>
public sealed class AppServices
{
    public RaceService Race { get; }

    public DenmaService Denma { get; }

    public UmaService Uma { get; }

    public RaceUmaDerivedService RaceUmaDerived { get; }

    public KishuAnalyticsService KishuAnalytics { get; }

    public ChokyoshiAnalyticsService ChokyoshiAnalytics { get; }

    public HanshokuAnalyticsService HanshokuAnalytics { get; }

    public CourseAnalyticsService CourseAnalytics { get; }

    public KishuKyakushitsuAnalyticsService KishuKyakushitsuAnalytics { get; }

    public RaceUmaLapService RaceUmaLap { get; }

    public UmaRatingService UmaRating { get; }

    public GraphPagerankService GraphPagerank { get; }

    public CourseCharacteristicsService CourseCharacteristics { get; }

    /// <summary>
    /// Properties with private set and a null! default are filled only by Create after
    /// construction; because the constructor is private, Create is the only way to obtain an
    /// instance.
    /// </summary>
    public RpciKijunService RpciKijun { get; private set; } = null!;

    public RaceUmaCommentService RaceUmaComment { get; }

    public ChokyoService Chokyo { get; }

    public ChokyoHistoryService ChokyoHistory { get; private set; } = null!;

    public ChokyoTrendService ChokyoTrend { get; private set; } = null!;

    public ChokyoListService ChokyoList { get; private set; } = null!;

    public ModelLocation ModelLocation { get; private set; } = null!;

    public ModelTrainingService ModelTraining { get; private set; } = null!;

    public FeatureDictionaryService FeatureDictionary { get; private set; } = null!;

    public BacktestService Backtest { get; private set; } = null!;

    public DecisionTreeService DecisionTree { get; private set; } = null!;

    public PredictionBreakdownService PredictionBreakdown { get; private set; } = null!;

    public RaceReadingService RaceReading { get; private set; } = null!;

    public ShapDependenceService ShapDependence { get; private set; } = null!;

    public PredictionService Prediction { get; }

    public TrainingDataService TrainingData { get; }

    public RaceDayWorkService RaceDayWork { get; private set; } = null!;

    public PluginDataService PluginData { get; private set; } = null!;

    public RiService Ri { get; private set; } = null!;

    public TokubetsuService Tokubetsu { get; private set; } = null!;

    /// <summary>
    /// Fi and Li use the same RiService type as Ri, each over a RaceUmaRiRepository of its own
    /// kind; RiOf selects among them, and any kind other than Fi or Li falls back to Ri.
    /// </summary>
    public RiService Fi { get; private set; } = null!;

    public RiService Li { get; private set; } = null!;

    public RaceLevelService RaceLevel { get; private set; } = null!;

    public NextRaceWatchService NextRaceWatch { get; private set; } = null!;

    public EntryWatchService EntryWatch { get; private set; } = null!;

    public PacePredictionService PacePrediction { get; private set; } = null!;

    public YosouLogicService YosouLogic { get; private set; } = null!;

    public YosouBacktestService YosouBacktest { get; private set; } = null!;

    /// <summary>区分ごとのサービス。</summary>
    public RiService RiOf(Domain.Ri.RiKind kind) => kind switch
    {
        Domain.Ri.RiKind.Fi => Fi,
        Domain.Ri.RiKind.Li => Li,
        _ => Ri,
    };

    public MiningService Mining { get; private set; } = null!;

    public ClassStayService ClassStay { get; private set; } = null!;

    public PercentileAnalysisService PercentileAnalysis { get; private set; } = null!;

    public OddsService Odds { get; private set; } = null!;

    public KumiExpectationService KumiExpectation { get; private set; } = null!;

    public UmaSearchService UmaSearch { get; private set; } = null!;

    public DataVolumeService DataVolume { get; private set; } = null!;

    public BackupService Backup { get; private set; } = null!;

    public DataStoreService DataStore { get; private set; } = null!;

    public DataFixService DataFix { get; private set; } = null!;

    public RaceUmaSearchService RaceUmaSearch { get; private set; } = null!;

    public RaceDayListService RaceDayList { get; private set; } = null!;

    public UmaMarkService UmaMark { get; private set; } = null!;

    public SeisekiMasterService SeisekiMaster { get; private set; } = null!;

    public RaceUmaSummaryService RaceUmaSummary { get; private set; } = null!;

    public KaisaiListService KaisaiList { get; private set; } = null!;

    public RaceSearchService RaceSearch { get; private set; } = null!;

    public KettoService Ketto { get; private set; } = null!;

    /// <summary>
    /// DenmaText and Taisen are created inline with no dependencies, so they exist even before
    /// Create runs its wiring.
    /// </summary>
    public DenmaTextService DenmaText { get; } = new();

    public RaceCommentService RaceComment { get; private set; } = null!;

    public CheckService Check { get; private set; } = null!;

    public BakenService Baken { get; private set; } = null!;

    public IpatService Ipat { get; private set; } = null!;

    public RaceAutoMarkService RaceAutoMark { get; private set; } = null!;

    public TaisenService Taisen { get; } = new();

    /// <summary>
    /// Receives only the services that need no reference back to the AppServices instance; every
    /// other service is assigned afterwards by Create.
    /// </summary>
    AppServices(
        RaceService race,
        DenmaService denma,
        UmaService uma,
        RaceUmaDerivedService raceUmaDerived,
        KishuAnalyticsService kishuAnalytics,
        ChokyoshiAnalyticsService chokyoshiAnalytics,
        HanshokuAnalyticsService hanshokuAnalytics,
        CourseAnalyticsService courseAnalytics,
        KishuKyakushitsuAnalyticsService kishuKyakushitsuAnalytics,
        RaceUmaLapService raceUmaLap,
        UmaRatingService umaRating,
        GraphPagerankService graphPagerank,
        CourseCharacteristicsService courseCharacteristics,
        RaceUmaCommentService raceUmaComment,
        ChokyoService chokyo,
        PredictionService prediction,
        TrainingDataService trainingData)
    {
        Race = race;
        Denma = denma;
        Uma = uma;
        RaceUmaDerived = raceUmaDerived;
        KishuAnalytics = kishuAnalytics;
        ChokyoshiAnalytics = chokyoshiAnalytics;
        HanshokuAnalytics = hanshokuAnalytics;
        CourseAnalytics = courseAnalytics;
        KishuKyakushitsuAnalytics = kishuKyakushitsuAnalytics;
        RaceUmaLap = raceUmaLap;
        UmaRating = umaRating;
        GraphPagerank = graphPagerank;
        CourseCharacteristics = courseCharacteristics;
        RaceUmaComment = raceUmaComment;
        Chokyo = chokyo;
        Prediction = prediction;
        TrainingData = trainingData;
    }

    /// <summary>
    /// The order of steps matters: later services take earlier ones through app properties, and
    /// those properties are still null until assigned. When speedTablesDir is null, the RPCI tables
    /// come from rpciKijunRepository.EnsureFiles, which runs only when a table factory is invoked.
    /// </summary>
    public static AppServices Create(JvMlKeiba.Store.JvDataStore store, JvMlKeiba.Store.ComputedStore computed, string? speedTablesDir = null)
    {
        // Model files are located through a directory beside the executable, a directory under the
        // store, and the generation configured in AppConfig; this same instance later becomes
        // app.ModelLocation.
        var modelLocation = new JvMlKeiba.Services.ModelLocation(System.IO.Path.Combine(AppContext.BaseDirectory, "models"), System.IO.Path.Combine(store.Dir, "models"), AppConfig.Instance.ModelGeneration);
        var raceRepository = new Repository.RaceRepository(store);
        var raceUmaRepository = new Repository.RaceUmaRepository(store);
        var umaRepository = new Repository.UmaRepository(store);
        var haraimodoshiRepository = new Repository.HaraimodoshiRepository(store);
        var raceUmaDerivedRepository = new Repository.RaceUmaDerivedRepository(computed);
        var kishuAnalyticsRepository = new Repository.KishuAnalyticsRepository(computed);
        var kishuRecentAnalyticsRepository = new Repository.KishuRecentAnalyticsRepository(computed);
        var chokyoshiAnalyticsRepository = new Repository.ChokyoshiAnalyticsRepository(computed);
        var chokyoshiKishuAnalyticsRepository = new Repository.ChokyoshiKishuAnalyticsRepository(computed);
        var chokyoshiDerivedAnalyticsRepository = new Repository.ChokyoshiDerivedAnalyticsRepository(computed);
        var hanshokuAnalyticsRepository = new Repository.HanshokuAnalyticsRepository(computed);
        var kishuKyakushitsuAnalyticsRepository = new Repository.KishuKyakushitsuAnalyticsRepository(computed);
        var raceUmaLapRepository = new Repository.RaceUmaLapRepository(computed);
        var umaRatingRepository = new Repository.UmaRatingRepository(computed);
        // One repository per Ri kind, all over the computed store; the array built next keeps the
        // order Ri, Fi, Li and is shared by several services.
        var raceUmaRiRepository = new Repository.RaceUmaRiRepository(computed, Domain.Ri.RiKind.Ri);
        var raceUmaFiRepository = new Repository.RaceUmaRiRepository(computed, Domain.Ri.RiKind.Fi);
        var raceUmaLiRepository = new Repository.RaceUmaRiRepository(computed, Domain.Ri.RiKind.Li);
        var raceUmaLevelRepositories = new[] { raceUmaRiRepository, raceUmaFiRepository, raceUmaLiRepository };
        var graphPagerankRepository = new Repository.GraphPagerankRepository(computed);
        var raceUmaCommentRepository = new Repository.RaceUmaCommentRepository(computed);
        var chokyoRepository = new Repository.ChokyoRepository(store);
        // The two HanroDailyStatsRepository instances wrap different computed tables, one for
        // regular stats and one for the oikiri stats.
        var chokyoService = new ChokyoService(
            chokyoRepository,
            new Repository.HanroDailyStatsRepository(computed.HanroDailyStats),
            new Repository.HanroDailyStatsRepository(computed.HanroOikiriDailyStats),
            new Repository.WoodDailyStatsRepository(computed));
        var courseAnalyticsService = new CourseAnalyticsService(raceRepository, raceUmaRepository, new Repository.CourseAnalyticsRepository(computed));
        var courseCharacteristicsService = new CourseCharacteristicsService(new Repository.CourseCharacteristicsRepository(store.Dir), raceRepository, new Repository.CourseInfoRepository(store));
        var externalOddsRepository = new Repository.ExternalOddsRepository(store.Dir);
        var sokuhouService = new SokuhouService(new Repository.SokuhouRepository(store), new Repository.KishuRepository(store), externalOddsRepository);

        // One seed repository is shared by DenmaService and UmaRatingService, so both start
        // ratings from the same seed state.
        var umaRatingSeedRepository = new Repository.UmaRatingSeedRepository(null, startDate: "20000101");
        // Built before AppServices because TrainingDataService and later services need it. Its
        // RaceLevels, RiRepositories, PacePrediction, Ketto and Jogais properties are assigned
        // further down, so it is complete only once Create returns.
        var denmaService = new DenmaService(
            raceRepository,
            raceUmaRepository,
            umaRepository,
            haraimodoshiRepository,
            raceUmaDerivedRepository,
            kishuAnalyticsRepository,
            kishuRecentAnalyticsRepository,
            chokyoshiAnalyticsRepository,
            chokyoshiKishuAnalyticsRepository,
            chokyoshiDerivedAnalyticsRepository,
            hanshokuAnalyticsRepository,
            kishuKyakushitsuAnalyticsRepository,
            raceUmaLapRepository,
            umaRatingRepository,
            graphPagerankRepository,
            courseCharacteristicsService,
            raceUmaCommentRepository,
            chokyoService,
            courseAnalyticsService,
            sokuhouService,
            () => Domain.Rating.RatingTable.Load(null),
            umaRatingSeedRepository);
        var rpciKijunRepository = new Repository.RpciKijunRepository(store.Dir);
        // The RPCI table is loaded through a factory, so EnsureFiles and file reading are deferred
        // until the service first needs the table.
        var raceUmaDerivedService = new RaceUmaDerivedService(raceRepository, raceUmaRepository, raceUmaDerivedRepository, () => Domain.Speed.RpciTable.Load(speedTablesDir ?? rpciKijunRepository.EnsureFiles()));
        var app = new AppServices(
            new RaceService(raceRepository, sokuhouService),
            denmaService,
            new UmaService(umaRepository, raceUmaRepository, raceRepository, raceUmaDerivedRepository, raceUmaLapRepository, kishuAnalyticsRepository, new Repository.UmaSaleRepository(store), new Repository.UmaNameOriginRepository(store), raceUmaLevelRepositories),
            raceUmaDerivedService,
            new KishuAnalyticsService(raceRepository, raceUmaRepository, kishuAnalyticsRepository, kishuRecentAnalyticsRepository),
            new ChokyoshiAnalyticsService(raceRepository, raceUmaRepository, raceUmaDerivedRepository, chokyoshiAnalyticsRepository, chokyoshiKishuAnalyticsRepository, chokyoshiDerivedAnalyticsRepository),
            new HanshokuAnalyticsService(raceRepository, raceUmaRepository, umaRepository, hanshokuAnalyticsRepository),
            courseAnalyticsService,
            new KishuKyakushitsuAnalyticsService(raceRepository, raceUmaRepository, kishuKyakushitsuAnalyticsRepository),
            new RaceUmaLapService(raceRepository, raceUmaRepository, raceUmaLapRepository),
            new UmaRatingService(raceRepository, raceUmaRepository, umaRatingRepository, umaRatingSeedRepository),
            new GraphPagerankService(raceRepository, raceUmaRepository, graphPagerankRepository, new Repository.GraphPagerankSeedRepository(null, GraphPagerankService.LookbackDays)),
            courseCharacteristicsService,
            new RaceUmaCommentService(raceUmaCommentRepository),
            chokyoService,
            new PredictionService(modelLocation),
            new TrainingDataService(raceRepository, denmaService));
        var riSeedRepository = new Repository.RiSeedRepository();
        // The seed tables are set up under computed.Dir before the three RiService instances that
        // share this repository are created.
        riSeedRepository.EnsureTables(computed.Dir);
        app.Tokubetsu = new TokubetsuService(new Repository.TokubetsuRepository(store), umaRepository, raceUmaRepository, raceRepository, raceUmaLevelRepositories);
        app.Ri = new RiService(raceRepository, raceUmaRepository, raceUmaRiRepository, riSeedRepository);
        app.Fi = new RiService(raceRepository, raceUmaRepository, raceUmaFiRepository, riSeedRepository);
        app.Li = new RiService(raceRepository, raceUmaRepository, raceUmaLiRepository, riSeedRepository);
        var raceLevelRepository = new Repository.RaceLevelRepository(computed);
        app.RaceLevel = new RaceLevelService(raceRepository, raceUmaRepository, raceUmaRiRepository, raceLevelRepository);
        app.NextRaceWatch = new NextRaceWatchService(raceRepository, raceUmaRepository, raceUmaDerivedRepository, raceUmaCommentRepository, raceLevelRepository, raceUmaRiRepository);
        // Takes app.NextRaceWatch, so it must come after the assignment on the previous line, or
        // it would receive null.
        app.EntryWatch = new EntryWatchService(raceRepository, raceUmaRepository, raceUmaRiRepository, raceLevelRepository, app.NextRaceWatch, sokuhouService);
        denmaService.RaceLevels = raceLevelRepository;
        denmaService.RiRepositories = raceUmaLevelRepositories;
        app.PacePrediction = new PacePredictionService(raceRepository, raceUmaFiRepository, raceUmaDerivedRepository, new Repository.PaceTableRepository(computed), () => Domain.Speed.RpciTable.Load(speedTablesDir ?? rpciKijunRepository.EnsureFiles()));
        denmaService.PacePrediction = app.PacePrediction;
        app.YosouLogic = new YosouLogicService(new Repository.YosouLogicRepository(store.Dir));
        // Receives a set of services by value, so it must follow the Ri, Fi, Li and RaceLevel
        // assignments above; moving it earlier would hand it nulls.
        app.RaceDayWork = new RaceDayWorkService(new Repository.WorkStateRepository(store, computed), app.Race, app.RaceUmaDerived, app.KishuAnalytics, app.KishuKyakushitsuAnalytics, app.ChokyoshiAnalytics, app.HanshokuAnalytics, app.CourseAnalytics, app.Chokyo, app.RaceUmaLap, app.UmaRating, app.GraphPagerank, app.Ri, app.Fi, app.Li, app.RaceLevel);
        var umaMarkRepository = new Repository.UmaMarkRepository(computed);
        app.UmaMark = new UmaMarkService(umaMarkRepository);
        app.UmaSearch = new UmaSearchService(umaRepository);
        app.DataVolume = new DataVolumeService(new Repository.RecordCountRepository(store));
        app.Backup = new BackupService(store.Dir, AppConfig.SettingsPath);
        app.DataStore = new DataStoreService(new Repository.DataStateRepository(store));
        // Receives the whole app, so it can reach services assigned after this line, provided it
        // reads them only after Create has finished.
        app.DataFix = new DataFixService(new Repository.DataStateRepository(store), app);
        // Each Changed event raised by DataStore runs ClearStatusCache on RaceDayWork.
        app.DataStore.Changed += app.RaceDayWork.ClearStatusCache;
        // Uses a fresh GraphPagerankRepository over computed rather than the instance shared by
        // DenmaService and GraphPagerankService.
        app.PercentileAnalysis = new PercentileAnalysisService(raceRepository, raceUmaRepository, new Repository.GraphPagerankRepository(computed), umaRatingRepository, haraimodoshiRepository, raceUmaLevelRepositories);
        app.Mining = new MiningService(new Repository.MiningRepository(store));
        app.ClassStay = new ClassStayService(raceRepository, raceUmaRepository, haraimodoshiRepository);
        app.Odds = new OddsService(raceRepository, raceUmaRepository, haraimodoshiRepository, new Repository.OddsRepository(store), sokuhouService);
        app.KumiExpectation = new KumiExpectationService(app.Denma, app.Prediction);
        app.RaceUmaSearch = new RaceUmaSearchService(raceRepository, raceUmaRepository, raceUmaDerivedRepository, umaMarkRepository, new Repository.RaceUmaCommentRepository(computed), kishuAnalyticsRepository, chokyoshiAnalyticsRepository, new Repository.BreederRepository(store), raceUmaLevelRepositories);
        app.RaceComment = new RaceCommentService(new Repository.RaceCommentRepository(computed), new Repository.RaceCommentTemplateRepository(store.Dir));
        app.Check = new CheckService(new Repository.CheckMarkRepository(computed.CommentDir));
        app.PluginData = new PluginDataService(raceRepository, raceUmaRepository, app.RaceUmaComment, externalOddsRepository, app.UmaMark, app.Check);
        app.Baken = new BakenService(new Repository.BakenRepository(computed.BakenDir), app.Odds, raceRepository, haraimodoshiRepository, umaMarkRepository);
        app.Ipat = new IpatService(app.Baken, computed.IpatDir, null, null, null, null);
        var breederRepository = new Repository.BreederRepository(store);
        app.SeisekiMaster = new SeisekiMasterService(new Repository.KishuRepository(store), new Repository.ChokyoshiRepository(store), new Repository.BanushiRepository(store), breederRepository);
        // KettoService must exist before the summary factory below and before the Ketto
        // assignments to DenmaService and KaisaiList.
        app.Ketto = new KettoService(umaRepository, raceUmaRepository, new Repository.HanshokuRepository(store), new Repository.KeitoRepository(store), new Repository.KeitoColorRepository(store.Dir));
        denmaService.Ketto = app.Ketto;
        // Each call builds a new source from the shared repositories and app.Ketto. RaceUmaSearch
        // and RaceUmaSummary hold the same factory, so both get equivalent sources.
        Func<RaceUmaSummaryKettoSource> summaryKettoSourceFactory = () => new RaceUmaSummaryKettoSource(umaRepository, app.Ketto, raceUmaRepository, raceRepository);
        app.RaceUmaSearch.SummaryKettoSource = summaryKettoSourceFactory;
        app.RaceUmaSearch.UmaRepository = umaRepository;
        app.RaceUmaSearch.RaceLevels = raceLevelRepository;
        app.Uma.RaceLevels = raceLevelRepository;
        var jogaiRepository = new Repository.JogaiRepository(store);
        // The chained assignment gives DenmaService, EntryWatch and Uma one shared JogaiRepository
        // instance.
        denmaService.Jogais = app.EntryWatch.Jogais = app.Uma.Jogais = jogaiRepository;
        app.RaceUmaSearch.KishuRepository = new Repository.KishuRepository(store);
        app.RaceUmaSearch.ChokyoshiRepository = new Repository.ChokyoshiRepository(store);
        app.RaceUmaSearch.HanshokuRepository = new Repository.HanshokuRepository(store);
        app.RaceUmaSummary = new RaceUmaSummaryService(app.RaceUmaSearch, summaryKettoSourceFactory);
        // The object initializer sets Ketto and RaceLevels directly after construction; RaceSearch
        // on the next line depends on this instance.
        app.KaisaiList = new KaisaiListService(raceRepository, raceUmaRepository, kishuAnalyticsRepository, umaRepository, haraimodoshiRepository, new Repository.RaceCommentRepository(computed)) { Ketto = app.Ketto, RaceLevels = raceLevelRepository };
        app.RaceSearch = new RaceSearchService(raceRepository, app.KaisaiList);
        app.RaceAutoMark = new RaceAutoMarkService(raceRepository, raceUmaRepository, new Repository.RaceCommentRepository(computed));
        app.ChokyoHistory = new ChokyoHistoryService(app.Chokyo, app.Uma);
        app.ChokyoTrend = new ChokyoTrendService(app.RaceUmaSearch, app.Chokyo);
        app.ChokyoList = new ChokyoListService(app.Chokyo, app.Uma, app.Race, raceUmaRepository);
        app.ModelLocation = modelLocation;
        // Uses app.ModelLocation, so the assignment on the previous line must come first.
        app.ModelTraining = new ModelTrainingService(app.TrainingData, app.Prediction, app.ModelLocation, store.Dir);
        app.FeatureDictionary = new FeatureDictionaryService(app.Prediction);
        app.Backtest = new BacktestService(raceRepository, denmaService, app.Prediction, app.ModelLocation, store.Dir);
        app.YosouBacktest = new YosouBacktestService(raceRepository, denmaService, app.Prediction, app.ModelLocation, store.Dir);
        app.RpciKijun = new RpciKijunService(rpciKijunRepository, raceUmaDerivedService);
        app.DecisionTree = new DecisionTreeService(app.Prediction);
        // Needs DecisionTree and FeatureDictionary, which are assigned on the lines just above;
        // RaceReading in turn needs this service.
        app.PredictionBreakdown = new PredictionBreakdownService(app.Prediction, app.DecisionTree, app.FeatureDictionary);
        app.RaceReading = new RaceReadingService(app.Race, app.Denma, app.Prediction, app.PredictionBreakdown, app.DenmaText, app.Odds);
        app.ShapDependence = new ShapDependenceService(raceRepository, denmaService, app.Prediction, app.DecisionTree);
        app.RaceDayList = new RaceDayListService(raceRepository, raceUmaRepository, kishuAnalyticsRepository, chokyoshiAnalyticsRepository, sokuhouService, app.Check);
        // All the null! properties have been assigned by this point, so callers receive a fully
        // wired instance.
        return app;
    }
}

/// <summary>評価検証の作業データ。</summary>
public sealed class BacktestCache
{
    /// <summary>
    /// Keyed with the default ordinal string comparer; a new cache starts empty with a null
    /// ModelsDir.
    /// </summary>
    public Dictionary<string, Domain.Backtest.BacktestRace> Races { get; } = new();

    public string? ModelsDir { get; set; }

    public BacktestCache()
    {
    }
}

/// <summary>評価の一括実行の結果。</summary>
public sealed class BacktestRunResult
{
    /// <summary>
    /// Public mutable fields; a new result starts with an empty race list, a zero predicted count,
    /// and Cancelled false.
    /// </summary>
    public List<Domain.Backtest.BacktestRace> Races = new();

    public int PredictedCount;

    public bool Cancelled;

    public BacktestRunResult()
    {
    }
}
