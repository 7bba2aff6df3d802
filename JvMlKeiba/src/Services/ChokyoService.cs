/*
 * Reads Hanro and Wood training records through ChokyoRepository, rolls them up into per-day
 * statistics stored through three stats repositories, and turns horses' records into ChokyoWork
 * lists and feature tuples scored against those statistics. The Save methods stream metric rows
 * into builders keyed by date and TcKubun (plus course for Wood), save the built results, then
 * null the matching cached dictionary so the next lookup reloads it. The Get*Stats lookups load a
 * whole stats repository into a dictionary on first use, and PreloadDailyStats forces that load up
 * front. BuildChokyoFeatures uses both paths, so its stats lookups return null for any date and
 * key that has not been saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 調教データの集計・検索サービス。
/// 坂路・ウッドの調教を日ごとに集計する。
/// </summary>
public sealed class ChokyoService
{
    /// <summary>
    /// Source of raw Hanro and Wood records and of the metric rows that feed the daily builders.
    /// </summary>
    private readonly ChokyoRepository _repository;
    private readonly HanroDailyStatsRepository _dailyStatsRepository;
    /// <summary>
    /// Second instance of the same repository type, holding only the oikiriOnly statistics so they
    /// stay apart from the all-rows statistics in _dailyStatsRepository.
    /// </summary>
    private readonly HanroDailyStatsRepository _oikiriStatsRepository;
    private readonly WoodDailyStatsRepository _woodDailyStatsRepository;
    /// <summary>
    /// Lazy caches for the three stats repositories; null means not yet loaded or discarded by a
    /// Save method, and the next Get*Stats call reloads the whole repository.
    /// </summary>
    private Dictionary<(string ChokyoDate, string TcKubun), HanroDailyStats>? _dailyStats;
    private Dictionary<(string ChokyoDate, string TcKubun), HanroDailyStats>? _oikiriStats;
    private Dictionary<(string ChokyoDate, string TcKubun, string Course), WoodDailyStats>? _woodDailyStats;

    public ChokyoService(ChokyoRepository repository,
        HanroDailyStatsRepository dailyStatsRepository,
        HanroDailyStatsRepository oikiriStatsRepository,
        WoodDailyStatsRepository woodDailyStatsRepository)
    {
        _repository = repository;
        _dailyStatsRepository = dailyStatsRepository;
        _oikiriStatsRepository = oikiriStatsRepository;
        _woodDailyStatsRepository = woodDailyStatsRepository;
    }

    /// <summary>坂路調教を調教日昇順で返す。</summary>
    public List<Hanro> GetHanroByUmaCode(string umaCode)
    {
        return _repository.FindHanroByUmaCode(umaCode);
    }

    /// <summary>ウッド調教を調教日昇順で返す。</summary>
    public List<Wood> GetWoodByUmaCode(string umaCode)
    {
        return _repository.FindWoodByUmaCode(umaCode);
    }

    /// <summary>複数馬の坂路調教を一括取得する。</summary>
    public Dictionary<string, List<Hanro>> GetHanroByUmaCodes(IEnumerable<string> umaCodes, string? fromDate, string? toDate)
    {
        return _repository.FindHanroByUmaCodes(umaCodes, fromDate, toDate);
    }

    /// <summary>複数馬のウッド調教を一括取得する。</summary>
    public Dictionary<string, List<Wood>> GetWoodByUmaCodes(IEnumerable<string> umaCodes, string? fromDate, string? toDate)
    {
        return _repository.FindWoodByUmaCodes(umaCodes, fromDate, toDate);
    }

    /// <summary>調教年月日で検索する。toDate 指定時は範囲検索。</summary>
    public List<Hanro> GetHanroByDate(string chokyoDate, string? toDate = null)
    {
        return _repository.FindHanroByDate(chokyoDate, toDate);
    }

    /// <summary>調教年月日で検索する。toDate 指定時は範囲検索。</summary>
    public List<Wood> GetWoodByDate(string chokyoDate, string? toDate = null)
    {
        return _repository.FindWoodByDate(chokyoDate, toDate);
    }

    /// <summary>
    /// DB の入っている全坂路調教を日ごとに集計し、HanroDailyStats DB に保存する。
    /// fromRaceDate?〜toRaceDate? が指定された場合は、2週前から toRaceDate までのみ集計して上書き保存する。
    /// 坂路・追い切りで別々の集計を行うため、それぞれ別の DB ファイルに保存する。
    /// </summary>
    public int SaveHanroDailyStats(Action<string>? progress = null, string? fromRaceDate = null, string? toRaceDate = null)
    {
        // DBから読んだ値をBuilderで逐次取り込む（1本ずつ反映できるので分割にもそのまま対応する）
        var builders = new Dictionary<(string ChokyoDate, string TcKubun), HanroDailyStatsBuilder>();

        var oikiriBuilders = new Dictionary<(string ChokyoDate, string TcKubun), HanroDailyStatsBuilder>();

        long rowCount = 0;

        // 再計算の開始日と終了日が指定された場合は、2週前の日付から範囲を絞る
        bool isPartial = !string.IsNullOrEmpty(fromRaceDate) && !string.IsNullOrEmpty(toRaceDate) && _oikiriStatsRepository.Count() > 0;

        IEnumerable<(string ChokyoDate, string UmaKbn, string[] Metrics)> rows;

        if (isPartial)
        {
            // The window starts 14 days before fromRaceDate, e.g. 20240115 gives 20240101, and
            // runs through toRaceDate.
            string minDate = Date8.ToDate8(Date8.Parse(fromRaceDate!).AddDays(-14));
            progress?.Invoke("坂路の日ごとの統計を計算しています… " + minDate + "〜" + toRaceDate);
            rows = _repository.FindHanroMetricsByDate(minDate, toRaceDate);
        }
        else
        {
            rows = _repository.ReadAllHanroMetrics();
        }

        // Each row feeds two builders under the same (date, umaKbn) key, one for all rows and one
        // with oikiriOnly set, so both stats sets always cover the same keys.
        foreach (var (chokyoDate, umaKbn, metrics) in rows)
        {
            // 全馬
            if (!builders.TryGetValue((chokyoDate, umaKbn), out HanroDailyStatsBuilder? b))
            {
                builders[(chokyoDate, umaKbn)] = b = new HanroDailyStatsBuilder(chokyoDate, umaKbn, oikiriOnly: false);
            }
            b.Add(metrics);

            // 追い切り
            if (!oikiriBuilders.TryGetValue((chokyoDate, umaKbn), out HanroDailyStatsBuilder? ob))
            {
                oikiriBuilders[(chokyoDate, umaKbn)] = ob = new HanroDailyStatsBuilder(chokyoDate, umaKbn, oikiriOnly: true);
            }
            ob.Add(metrics);

            // Reports progress every 500,000 rows; the count is incremented before the modulo
            // check, so the first report comes at exactly 500,000.
            if (++rowCount % 500_000 == 0)
            {
                progress?.Invoke($"坂路の日ごとの統計を計算しています… {rowCount:#,0} 本");
            }
        }

        // Only the all-rows save count is returned; the oikiri save count is discarded.
        var saved = _dailyStatsRepository.Save(builders.Values.Select(b => b.Build()).ToList());
        _ = _oikiriStatsRepository.Save(oikiriBuilders.Values.Select(b => b.Build()).ToList());

        // 新しく保存したキーを反映するため、読み込み済みの統計を破棄する
        _dailyStats = null;
        _oikiriStats = null;

        return saved;
    }

    /// <summary>
    /// DBに入っているウッド調教を、JV-Data の TC区分・コース単位に日ごとに集計し、WoodDailyStats に保存する。
    /// fromRaceDate?〜toRaceDate? が指定された場合は、2週前から toRaceDate までのみ集計して上書き保存する。
    /// </summary>
    public int SaveWoodDailyStats(Action<string>? progress = null, string? fromRaceDate = null, string? toRaceDate = null)
    {
        // One builder per (date, TcKubun, course), so each Wood course on the same date gets its
        // own statistics.
        var builders = new Dictionary<(string ChokyoDate, string TcKubun, string Course), WoodDailyStatsBuilder>();

        IEnumerable<(string ChokyoDate, string UmaKbn, string Course, string[] Metrics)> rows;

        // Same partial rule as the Hanro path, but the emptiness check is on the Wood stats
        // repository, so each stats set can be rebuilt in full independently.
        if (!string.IsNullOrEmpty(fromRaceDate) && !string.IsNullOrEmpty(toRaceDate) && _woodDailyStatsRepository.Count() > 0)
        {
            string minDate = Date8.ToDate8(Date8.Parse(fromRaceDate).AddDays(-14));
            progress?.Invoke("ウッドの日ごとの統計を計算しています… " + minDate + "〜" + toRaceDate);
            rows = _repository.FindWoodMetricsByDate(minDate, toRaceDate);
        }
        else
        {
            progress?.Invoke("ウッドの日ごとの統計を計算しています…");
            rows = _repository.ReadAllWoodMetrics();
        }

        long rowCount = 0;

        foreach (var (chokyoDate, umaKbn, course, metrics) in rows)
        {
            if (!builders.TryGetValue((chokyoDate, umaKbn, course), out WoodDailyStatsBuilder? b))
            {
                builders[(chokyoDate, umaKbn, course)] = b = new WoodDailyStatsBuilder(chokyoDate, umaKbn, course);
            }
            b.Add(metrics);

            // Reports progress every 50,000 rows, a smaller step than the Hanro path.
            if (++rowCount % 50_000 == 0)
            {
                progress?.Invoke($"ウッドの日ごとの統計を計算しています… {rowCount:#,0} 本");
            }
        }

        var saved = _woodDailyStatsRepository.Save(builders.Values.Select(b => b.Build()).ToList());

        // 新しく保存したキーを反映するため、読み込み済みの統計を破棄する
        _woodDailyStats = null;

        return saved;
    }

    /// <summary>ウッドの日ごと統計DBが空で、調教DBにはウッドが入っている場合 true。</summary>
    public bool IsWoodDailyStatsMissing()
    {
        // Both conditions are needed: an empty stats repository with no Wood records in the
        // training data is not reported as missing.
        return _woodDailyStatsRepository.Count() == 0 && _repository.HasWood();
    }

    /// <summary>坂路の追い切り統計DBが空で、調教DBに坂路が入っている場合 true。</summary>
    public bool IsHanroOikiriStatsMissing()
    {
        return _oikiriStatsRepository.Count() == 0 && _repository.HasHanro();
    }

    /// <summary>複数馬の調教を一括集計し、偏差値を添えて返す。</summary>
    public Dictionary<string, List<ChokyoWork>> BuildChokyoWorks(IEnumerable<string> umaCodes, string fromDate, string toDate)
    {
        // Duplicate codes are removed with ordinal comparison before querying, so each horse is
        // fetched and listed once.
        List<string> codes = umaCodes.Distinct(StringComparer.Ordinal).ToList();
        return BuildChokyoWorks(codes, _repository.FindHanroByUmaCodes(codes, fromDate, toDate), fromDate, toDate);
    }

    /// <summary>
    /// Shared by the public overload and BuildChokyoFeatures so Hanro records already fetched for a
    /// window are not read twice; Wood records are still fetched here for the same window.
    /// </summary>
    private Dictionary<string, List<ChokyoWork>> BuildChokyoWorks(List<string> codes, Dictionary<string, List<Hanro>> hanros, string fromDate, string toDate)
    {
        // Every requested code starts with an empty list, so a horse with no records in the window
        // still appears in the result.
        Dictionary<string, List<ChokyoWork>> works = codes.ToDictionary(c => c, _ => new List<ChokyoWork>(), StringComparer.Ordinal);

        foreach (var (code, raws) in hanros)
        {
            foreach (Hanro raw in raws)
            {
                (double? haron, double? lap) = HanroDailyStats.OikiriHensachiOf(raw, GetHanroOikiriStats(raw.ChokyoDate, raw.TcKubun.Code));
                works[code].Add(new ChokyoWork
                {
                    UmaCode = code,
                    Date = raw.ChokyoDate,
                    Time = raw.ChokyoTime,
                    Course = ChokyoCourse.Hanro,
                    IsOikiri = ChokyoOikiri.Is(raw.HaronTime4),
                    Haron4Hensachi = haron,
                    Lap1Hensachi = lap,
                    Haron4 = raw.HaronTime4.Seconds,
                    Lap1 = raw.LapTime1.Seconds
                });
            }
        }

        foreach (var (code, raws) in _repository.FindWoodByUmaCodes(codes, fromDate, toDate))
        {
            foreach (Wood raw in raws)
            {
                (double? haron, double? lap) = WoodDailyStats.HensachiOf(raw, GetWoodDailyStats(raw.ChokyoDate, raw.TcKubun.Code, raw.Course));
                works[code].Add(new ChokyoWork
                {
                    UmaCode = code,
                    Date = raw.ChokyoDate,
                    Time = raw.ChokyoTime,
                    Course = ChokyoCourse.Wood,
                    IsOikiri = ChokyoOikiri.Is(raw.HaronTime[4]),
                    Haron4Hensachi = haron,
                    Lap1Hensachi = lap,
                    Haron4 = raw.HaronTime[4].Seconds,
                    Lap1 = raw.LapTime[1].Seconds
                });
            }
        }

        foreach (List<ChokyoWork> w in works.Values)
        {
            // Hanro and Wood entries are merged into one list ordered by the ordinal comparison of
            // Date concatenated with Time, so entries on the same date are ordered by their Time
            // string.
            w.Sort((a, b) => string.CompareOrdinal(a.Date + a.Time, b.Date + b.Time));
        }

        return works;
    }

    /// <summary>坂路の追い切りの日ごとの集計を取得する。</summary>
    public HanroDailyStats? GetHanroOikiriStats(string chokyoDate, string tcKubun)
    {
        // 保存し直した後は遅延読み込みをやり直す
        _oikiriStats ??= _oikiriStatsRepository.FindAll()
            .ToDictionary(e => (e.ChokyoDate, e.TcKubun));
        // Returns null when no stats exist for the key; the ToDictionary above throws if the
        // repository returns two rows with the same (date, TcKubun).
        return _oikiriStats.GetValueOrDefault((chokyoDate, tcKubun));
    }

    /// <summary>ウッド調教の日ごとの集計を取得する。</summary>
    public WoodDailyStats? GetWoodDailyStats(string chokyoDate, string tcKubun, string course)
    {
        // 保存し直した後は遅延読み込みをやり直す
        _woodDailyStats ??= _woodDailyStatsRepository.FindAll()
            .ToDictionary(e => (e.ChokyoDate, e.TcKubun, e.Course));
        // Returns null for an unknown (date, TcKubun, course); duplicate keys in the repository
        // make the ToDictionary above throw.
        return _woodDailyStats.GetValueOrDefault((chokyoDate, tcKubun, course));
    }

    /// <summary>ウッド調教の日ごとの集計を全コース分取得する（検索画面の一括表示用）。</summary>
    public List<WoodDailyStats> GetAllWoodDailyStats()
    {
        // Reads the repository on each call and neither uses nor fills the _woodDailyStats cache.
        return _woodDailyStatsRepository.FindAll();
    }

    /// <summary>
    /// 坂路の日ごとの集計を取得する（初回に全件を読み込んで保持する）。
    /// </summary>
    public HanroDailyStats? GetHanroDailyStats(string chokyoDate, string tcKubun)
    {
        // 集計を計算し直して保存した後は遅延読み込みをやり直す
        _dailyStats ??= _dailyStatsRepository.FindAll()
            .ToDictionary(e => (e.ChokyoDate, e.TcKubun));
        // Cache is reset by SaveHanroDailyStats, so stats saved later in the same instance are
        // picked up on the next call.
        return _dailyStats.GetValueOrDefault((chokyoDate, tcKubun));
    }

    /// <summary>
    /// ML 予測の開始時に、使う統計DBを先読みしておく。
    /// </summary>
    public void PreloadDailyStats()
    {
        // 初回アクセスで読み込みを済ませ、予測中の遅延読み込みを避ける
        _ = GetHanroDailyStats("", "");
        _ = GetHanroOikiriStats("", "");
        _ = GetWoodDailyStats("", "", "");
    }

    /// <summary>判定用に全坂路日ごとの集計を取得する。</summary>
    public List<HanroDailyStats> GetAllHanroDailyStats()
    {
        // Goes to the repository each time, bypassing the _dailyStats cache.
        return _dailyStatsRepository.FindAll();
    }

    /// <summary>馬・レース日ごとに「近走時計×調教方向」の変数を組み立てる（調教師分析・ML予測の共用）。</summary>
    public Dictionary<string, (HanroChokyoFeatures? Hanro, OikiriChokyoFeatures? HanroOikiri, OikiriChokyoFeatures? WoodOikiri)> BuildChokyoFeatures(IEnumerable<string> umaCodes, string raceDate)
    {
        // The window is the 14 days before the race, excluding race day, e.g. raceDate 20240120
        // gives 20240106 to 20240119.
        string from = Date8.ToDate8(Date8.Parse(raceDate).AddDays(-14));
        string to = Date8.ToDate8(Date8.Parse(raceDate).AddDays(-1));
        List<string> codes = umaCodes.Distinct(StringComparer.Ordinal).ToList();
        Dictionary<string, List<Hanro>> hanros = _repository.FindHanroByUmaCodes(codes, from, to);
        // Works are built from the same Hanro dictionary used below for the Hanro features, so
        // both kinds of feature see the same records.
        Dictionary<string, List<ChokyoWork>> works = BuildChokyoWorks(codes, hanros, from, to);

        return codes.ToDictionary(c => c, c =>
        {
            List<ChokyoWork>? w = works.GetValueOrDefault(c);
            return (
                hanros.TryGetValue(c, out List<Hanro>? h) ? HanroChokyoFeatures.Resolve(h, raceDate, GetHanroDailyStats) : null,
                OikiriChokyoFeatures.Resolve(OikiriChokyoFeatures.OfCourse(w, ChokyoCourse.Hanro), raceDate),
                OikiriChokyoFeatures.Resolve(OikiriChokyoFeatures.OfCourse(w, ChokyoCourse.Wood), raceDate));
        }, StringComparer.Ordinal);
    }

    /// <summary>
    /// Uses the same 14-day window as BuildChokyoFeatures, but keys the result only by codes the
    /// repository returns and does not remove duplicate input codes; a caller-supplied stats lookup
    /// replaces GetHanroDailyStats.
    /// </summary>
    public Dictionary<string, HanroChokyoFeatures?> BuildHanroChokyoFeatures(IEnumerable<string> umaCodes, string raceDate, Func<string, string, HanroDailyStats?>? dailyStats = null)
    {
        string from = Date8.ToDate8(Date8.Parse(raceDate).AddDays(-14));
        string to = Date8.ToDate8(Date8.Parse(raceDate).AddDays(-1));
        return _repository.FindHanroByUmaCodes(umaCodes, from, to).ToDictionary(kv => kv.Key, kv => HanroChokyoFeatures.Resolve(kv.Value, raceDate, dailyStats ?? GetHanroDailyStats));
    }
}
