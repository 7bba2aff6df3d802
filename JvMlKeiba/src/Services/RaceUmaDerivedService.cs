/*
 * Computes derived per-horse rows for a date range, and either saves them in batches or returns
 * them. RunByYear splits the range into calendar-year slices, and Run handles one slice in two
 * passes. The first pass walks race dates and fills dictionaries keyed by race code (or race code
 * plus horse code) with PCI3, rpci, pace level, pace pick, corner positions and carried weights,
 * and it collects the horses to process. The second pass gives each horse's runs up to the end
 * date to RaceUmaDerivedCalculator.Process, copies the precomputed data onto the returned rows and
 * hands them to the sink. The rpci table loads lazily on the first pace judgement, and
 * ReloadRpciTable replaces it.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Speed;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 出走馬派生 DB テーブルのサービス層実装。
/// 計算ロジック本体は <see cref="RaceUmaDerivedCalculator.Process"/>、DB 操作は
/// RaceRepository / RaceUmaRepository / RaceUmaDerivedRepository に委譲し、ここでは
/// 日付範囲を 1 年ごとに区切って組み立てる（<see cref="RunByYear"/>）。
/// ペース判定（rpci）・PCI3（pci3）はレース単位に事前計算して計算器へ渡す。
/// 展開位相（HighPaceSenko / SlowPaceOikomi / HighPaceDisadvantage /
/// SlowPaceDisadvantage）は rpci と <see cref="PacePick"/> で判定し、
/// RaceUmaDerived に設定する。
/// 騎手の同場成績は <see cref="BuildKishuSamePlaceCounter"/> で当該範囲の全レースから
/// 確定済み騎乗の <see cref="KishuSamePlaceCounter"/> を構築して求める。
/// </summary>
public sealed class RaceUmaDerivedService
{
    /// <summary>
    /// Rows pile up across sink calls until there are at least this many. A whole horse's list is
    /// added at once, so a saved batch can be larger than this.
    /// </summary>
    private const int SaveBatchSize = 5000;
    /// <summary>
    /// Compared with the trimmed condition code. A match is passed as the boolean argument of
    /// RpciTable.Judge.
    /// </summary>
    private const string ShinbaJoukenCode = "701";
    /// <summary>
    /// First year scanned by FindDatesMissingCancelledEntries.
    /// </summary>
    private const int FirstRaceYear = 1986;
    /// <summary>
    /// Look-back width in years. It is used both to widen the jockey counter's start date and to
    /// open each row's counting window.
    /// </summary>
    public const int KishuSamePlaceYears = 2;

    private readonly RaceRepository _raceRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly RaceUmaDerivedRepository _derivedRepository;
    /// <summary>
    /// The factory is kept so that ReloadRpciTable can build a new Lazy from it.
    /// </summary>
    private readonly Func<RpciTable> _loadRpciTable;
    /// <summary>
    /// Not readonly because ReloadRpciTable swaps it. The table is only loaded when JudgePace first
    /// reads Value.
    /// </summary>
    private Lazy<RpciTable> _rpciTable;

    public RaceUmaDerivedService(RaceRepository raceRepository, RaceUmaRepository raceUmaRepository,
        RaceUmaDerivedRepository derivedRepository, Func<RpciTable> loadRpciTable)
    {
        _raceRepository = raceRepository;
        _raceUmaRepository = raceUmaRepository;
        _derivedRepository = derivedRepository;
        _loadRpciTable = loadRpciTable;
        _rpciTable = new Lazy<RpciTable>(loadRpciTable);
    }

    public void ReloadRpciTable()
    {
        // Drops any loaded table, so the next JudgePace call runs the factory again.
        _rpciTable = new Lazy<RpciTable>(_loadRpciTable);
    }

    public RaceUmaDerivedSaveResult SaveByRaceDateRange(string startDate, string endDate,
        Action<string>? progress, Func<bool>? cancelled)
    {
        // batch and saved are captured by the sink lambda and change on each call.
        var batch = new List<RaceUmaDerived>();
        var saved = 0;
        // The KeepOpen handle stays held across every year slice and the final flush.
        using (_derivedRepository.KeepOpen())
        {
            var result = RunByYear(startDate, endDate, list =>
            {
                batch.AddRange(list);
                // Example: with 4,990 rows pending, a horse adding 30 rows brings the batch to
                // 5,020, which is saved in one call.
                if (batch.Count >= SaveBatchSize)
                {
                    saved += _derivedRepository.Save(batch);
                    batch.Clear();
                }
            }, progress, cancelled);
            // Flushes the remainder. This also runs after cancellation, so the rows of horses
            // already passed to the sink are saved.
            if (batch.Count > 0) saved += _derivedRepository.Save(batch);
            // SavedCount is the sum of Save's return values. UmaCount comes from RunByYear.
            result.SavedCount = saved;
            return result;
        }
    }

    public bool HasAnyDerived() => _derivedRepository.Count() > 0;

    /// <summary>
    /// 取消（DataKubun が取消）の JRA レースのうち、出走馬はあるのに派生行が無いレースを
    /// 含む日付（8 桁 yyyymmdd、昇順・重複なし）を返す。
    /// 派生計算の対象日だった日（<see cref="IsComputedDate"/>）だけを対象にする。
    /// 派生行が 1 件も無いときは空を返す。
    /// </summary>
    public List<string> FindDatesMissingCancelledEntries(Action<string>? progress)
    {
        var dates = new SortedSet<string>(StringComparer.Ordinal);
        // With no derived rows at all, the per-year scan is skipped.
        if (!HasAnyDerived()) return [.. dates];
        using var _ = _derivedRepository.KeepOpen();
        // Makes one FindByYear query per year, up to the year after the current one.
        for (int y = FirstRaceYear; y <= DateTime.Today.Year + 1; y++)
        {
            progress?.Invoke($"中止のレースを検索しています… {y} 年");
            foreach (var race in _raceRepository.FindByYear(y))
            {
                if (!race.RaceCode.Place.IsJra || !race.DataKubun.IsCancelled) continue;
                var d = race.RaceCode.RaceDate;
                // The Contains test comes first, so later cancelled races on an already-added date
                // make no repository queries.
                if (!dates.Contains(d) && IsComputedDate(d)
                    && _raceUmaRepository.FindByRaceCode(race.RaceCode).Count > 0
                    && _derivedRepository.FindByRaceCode(race.RaceCode).Count == 0)
                    dates.Add(d);
            }
        }
        // The ordinal SortedSet yields 8-digit dates in ascending order.
        return [.. dates];
    }

    /// <summary>
    /// 当該日が派生計算の対象だったか。
    /// 当日に派生行があれば対象、なければ前後の開催日がともに派生行を持つかで判定する。
    /// </summary>
    private bool IsComputedDate(string date)
    {
        if (_derivedRepository.AnyOnRaceDate(date)) return true;
        // If the date has no earlier or no later race date, the result is false.
        var prev = _raceRepository.FindNeighborRaceDate(date, forward: false);
        var next = _raceRepository.FindNeighborRaceDate(date, forward: true);
        return prev != null && next != null
            && _derivedRepository.AnyOnRaceDate(prev) && _derivedRepository.AnyOnRaceDate(next);
    }

    /// <summary>
    /// 保存対象日付範囲の派生行を計算だけして返す（保存はしない）。
    /// </summary>
    public List<RaceUmaDerived> CalculateByRaceDateRange(string startDate, string endDate)
    {
        var list = new List<RaceUmaDerived>();
        // No progress callback and no cancel check are passed, so every horse in the range is
        // computed.
        RunByYear(startDate, endDate, list.AddRange, null, null);
        return list;
    }

    /// <summary>年ループ: 期間を 1 年ごとに区切って計算し、結果を集約する
    /// （中止されたらその年で打ち切る）。</summary>
    private RaceUmaDerivedSaveResult RunByYear(string startDate, string endDate,
        Action<List<RaceUmaDerived>> sink, Action<string>? progress, Func<bool>? cancelled)
    {
        var total = new RaceUmaDerivedSaveResult();
        var curStart = startDate;
        // Ordinal comparison orders correctly only because dates are 8-digit yyyymmdd strings.
        while (string.CompareOrdinal(curStart, endDate) <= 0)
        {
            // Example: 20230415 to 20250310 gives the slices 20230415–20231231, 20240101–20241231
            // and 20250101–20250310.
            var yearEnd = curStart[..4] + "1231";
            var curEnd = string.CompareOrdinal(yearEnd, endDate) < 0 ? yearEnd : endDate;
            var r = Run(curStart, curEnd, sink, progress, cancelled);
            // Only UmaCount is summed here. The saved count is set by SaveByRaceDateRange.
            total.UmaCount += r.UmaCount;
            // 中止でもこの年までに渡した分は確定
            if (r.Cancelled) { total.Cancelled = true; break; }
            // The next slice starts on 1 January of the following year.
            curStart = (int.Parse(curStart[..4], CultureInfo.InvariantCulture) + 1)
                .ToString(CultureInfo.InvariantCulture) + "0101";
        }
        return total;
    }

    private RaceUmaDerivedSaveResult Run(string startDate, string endDate, Action<List<RaceUmaDerived>> sink,
        Action<string>? progress, Func<bool>? cancelled)
    {
        var result = new RaceUmaDerivedSaveResult();

        // Also stores null for race codes with no race, so a missing race is looked up only once.
        var raceCache = new Dictionary<string, RaceLite?>();          // RaceCode → RaceLite
        var pci3ByRace = new Dictionary<string, double?>();           // RaceCode → PCI3
        var rpciByRace = new Dictionary<string, double?>();           // RaceCode → rpci
        var paceByRace = new Dictionary<string, Dictionary<string, PacePick.Result>>(   // RaceCode → 馬コード → 展開位相
            StringComparer.Ordinal);
        var paceLevelByRace = new Dictionary<string, PaceLevel>(                        // RaceCode → 展開（判定できたレースのみ）
            StringComparer.Ordinal);
        var cornerByUma = new Dictionary<string, CornerPoint?[]>(      // raceCode+umaCode → 1〜4角のデータセット
            StringComparer.Ordinal);
        var raceKinryoAvg = new Dictionary<string, double>(StringComparer.Ordinal);        // RaceCode → 平均斤量
        var umaKinryoKg = new Dictionary<string, double>(StringComparer.Ordinal);          // raceCode+umaCode → 斤量 kg
        // Holds horse codes (row.KettoNum). The ordinal order fixes the order in which horses are
        // processed and passed to the sink.
        var targetRaceCodes = new SortedSet<string>(StringComparer.Ordinal);

        // 対象期間の開催日を順にたどり、レースごとの事前計算と対象馬の収集を行う。
        var curDate = _raceRepository.FindByRaceDate(startDate).Count > 0
            ? startDate : _raceRepository.FindNeighborRaceDate(startDate, forward: true);
        // curDate starts at startDate if that day has races, otherwise at the next race date. The
        // loop stops when no later date exists or the date passes endDate.
        while (curDate != null && string.CompareOrdinal(curDate, endDate) <= 0)
        {
            foreach (var race in _raceRepository.FindByRaceDate(curDate))
            {
                // In a cancelled race every entry is kept. Otherwise entries that are themselves
                // cancelled are dropped.
                var raceCancelled = race.DataKubun.IsCancelled;
                var raceUmaList = _raceUmaRepository.FindByRaceCode(race.RaceCode)
                    .Where(e => raceCancelled || !e.DataKubun.IsCancelled).ToList();
                var targetRows = raceUmaList.Select(e => ToRow(e, ToLite(race))).ToList();

                // Horses from cancelled races are collected too, so they get derived rows.
                foreach (var row in targetRows)
                    targetRaceCodes.Add(row.KettoNum);

                if (raceCancelled)
                {
                    // Cancelled races record only weights. They get no PCI3, rpci, corner data or
                    // pace.
                    if (raceUmaList.Count > 0) raceKinryoAvg[race.RaceCode.Value] = KinryoAverage.Of(raceUmaList);
                    foreach (var e in raceUmaList)
                        umaKinryoKg[race.RaceCode.Value + e.UmaCode] = KinryoAverage.ToKg(e.Kinryo);
                    continue;
                }

                // A null rpci for other track types also makes JudgePace return null, so those
                // races get no pace data.
                bool shibaOrDirt = IsShibaOrDirt(race.Track.Code);
                // Computed for every non-cancelled race. On other track types PciOf returns null,
                // so CalcPci3 yields null.
                pci3ByRace[race.RaceCode.Value] = CalcPci3(targetRows);
                double? rpci = shibaOrDirt ? KeibaWebRules.CalcRpci(race.LapTimes, race.Kyori.Code.Trim()) : null;
                rpciByRace[race.RaceCode.Value] = rpci;
                // 1〜4角のコーナー通過順位 → 馬ごとの位置データを保持する
                AddCornerPassing(cornerByUma, race, raceUmaList);
                // レースの平均斤量と各馬の斤量（Kg）を保持する
                if (raceUmaList.Count > 0)
                    raceKinryoAvg[race.RaceCode.Value] = KinryoAverage.Of(raceUmaList);
                foreach (var e in raceUmaList)
                    umaKinryoKg[race.RaceCode.Value + e.UmaCode] = KinryoAverage.ToKg(e.Kinryo);
                // rpci から展開を判定し、判定できたレースだけ展開位相を判定する
                var pace = JudgePace(race, rpci);
                if (pace == null) continue;
                paceLevelByRace[race.RaceCode.Value] = pace.Value;
                var pick = JudgePacePick(targetRows, pace.Value);
                // When PacePick finds nothing, the race has no pick entry and its rows keep their
                // defaults.
                if (pick != null) paceByRace[race.RaceCode.Value] = pick;
            }
            progress?.Invoke($"出走馬派生データ: 対象を収集しています… {curDate}（{targetRaceCodes.Count:0} 頭）");
            curDate = _raceRepository.FindNeighborRaceDate(curDate, forward: true);
        }

        // 騎手の同場成績: 対象期間とその前 KishuSamePlaceYears 年の確定済み騎乗から
        // KishuSamePlaceCounter を構築する。
        var kishuSamePlace = BuildKishuSamePlaceCounter(
            Date8.AddYears(startDate, -KishuSamePlaceYears), endDate, progress);

        // The cancel flag is checked before each horse. Horses already passed to the sink stay
        // passed.
        foreach (var uid in targetRaceCodes)
        {
            if (cancelled?.Invoke() == true) { result.Cancelled = true; break; }

            // この馬の出走のうち、終了日までのものを入力行にする
            var targetRows = new List<DerivedRow>();
            // Reads every run of the horse, including runs before this slice, so the calculator
            // sees the horse's history.
            foreach (var uma in _raceUmaRepository.FindByUmaCode(uid))
            {
                if (string.CompareOrdinal(uma.RaceCode.RaceDate, endDate) > 0) continue;   // 終了日より後の出走は計算対象にしない
                var race = GetRaceLite(raceCache, uma.RaceCode);
                if (race == null) continue;
                // The same rule as the collection pass: a cancelled entry counts only when its
                // whole race is cancelled.
                if (uma.DataKubun.IsCancelled && !race.Cancelled) continue;
                var hanei = ToRow(uma, race);
                hanei.CountsAsPast = !race.Cancelled;           // 取消レースは「前」集計から外す
                targetRows.Add(hanei);
            }
            // The dictionaries cover only races in this slice, so earlier races resolve to null
            // PCI3 and rpci.
            var derivedList = RaceUmaDerivedCalculator.Process(
                targetRows, startDate, endDate, PciOf,
                code => pci3ByRace.GetValueOrDefault(code),
                code => rpciByRace.GetValueOrDefault(code));

            // Expects one row per race code for the horse, because ToDictionary throws on a
            // duplicate key.
            var rowByRaceCode = targetRows.ToDictionary(r => r.RaceCode, StringComparer.Ordinal);

            // 騎手の同場成績（JRA のみ）
            foreach (var derived in derivedList)
            {
                if (!rowByRaceCode.TryGetValue(derived.RaceCode.Value, out var hanei)) continue;
                // The JRA check uses the place code of the input row.
                if (!new Place(hanei.JyoCD).IsJra) continue;
                // Example: for race date 20240512 the window is 20220512 to 20240512. The counter
                // was filled from startDate minus two years, so it covers every row in the slice.
                SetKishuSamePlace(derived, kishuSamePlace.Count(hanei.KisyuCode, hanei.JyoCD,
                    hanei.TrackCD, hanei.Kyori, Date8.AddYears(derived.RaceDate, -KishuSamePlaceYears), derived.RaceDate));
            }

            // 展開を派生行へ設定する
            foreach (var derived in derivedList)
            {
                // Rows of races with no judged pace keep whatever PaceLevel the calculator left.
                if (paceLevelByRace.TryGetValue(derived.RaceCode.Value, out var level)) derived.PaceLevel = (int)level;
            }

            // 展開位相を派生行へ設定する
            foreach (var derived in derivedList)
            {
                // Needs both a pick map for the race and an entry for this horse.
                if (paceByRace.TryGetValue(derived.RaceCode.Value, out var pick) && pick.TryGetValue(derived.UmaCode, out var p))
                {
                    derived.HighPaceSenko = p.HighPaceSenko ? 1 : 0;
                    derived.SlowPaceOikomi = p.SlowPaceOikomi ? 1 : 0;
                    derived.HighPaceDisadvantage = p.HighPaceDisadvantage ? 1 : 0;
                    derived.SlowPaceDisadvantage = p.SlowPaceDisadvantage ? 1 : 0;
                }
            }

            // 1〜4角の内外順位と併走数を派生行へ設定する
            foreach (var derived in derivedList)
            {
                // corners[c - 1] may be null for a single corner, in which case nulls are passed
                // for that corner.
                if (cornerByUma.TryGetValue(derived.RaceCode.Value + derived.UmaCode, out var corners))
                    for (int c = 1; c <= 4; c++)
                        derived.SetCornerPassing(c, corners[c - 1]?.InnerOrder, corners[c - 1]?.AbreastCount);
            }

            // レースの平均斤量と、平均との差を設定する
            foreach (var derived in derivedList)
            {
                // Also matches cancelled races, because their weights were recorded in the first
                // pass.
                if (raceKinryoAvg.TryGetValue(derived.RaceCode.Value, out var avg)
                    && umaKinryoKg.TryGetValue(derived.RaceCode.Value + derived.UmaCode, out var kg))
                {
                    derived.KinryoAvg = avg;                // レースの平均（Kg）
                    // Example: average 55.5 kg and the horse carries 57 kg, so the difference is
                    // 1.5.
                    derived.KinryoAvgDiff = kg - avg;       // 平均との Kg 差
                }
            }

            // The sink receives one horse's rows per call.
            sink(derivedList);
            result.UmaCount++;
            // Progress is reported every 1,000 horses.
            if (result.UmaCount % 1000 == 0)
                progress?.Invoke($"出走馬派生データを計算しています… {result.UmaCount:0} / {targetRaceCodes.Count:0} 頭");
        }

        return result;
    }

    /// <summary>
    /// 1〜4角のコーナー通過順位から馬番ごとの位置データを求め、いずれかの角でデータがある馬だけ
    /// raceCode+umaCode をキーに格納する。
    /// </summary>
    private static void AddCornerPassing(Dictionary<string, CornerPoint?[]> sink,
        Race race, List<RaceUma> raceUmaList)
    {
        // Races without corner orders add nothing, so their rows get no corner values.
        if (race.CornerOrders.Length == 0) return;
        // Builds one map per corner, 1 to 4, keyed by horse number.
        var corners = Enumerable.Range(1, 4)
            .Select(c => CornerPosition.ByUmaban(race.CornerOrders, c)).ToArray();
        foreach (var e in raceUmaList)
        {
            // Entries without a horse number cannot be matched to the maps.
            if (!e.Umaban.HasValue) continue;
            var values = corners.Select(m => m.TryGetValue(e.Umaban.ToI, out var p) ? p : (CornerPoint?)null).ToArray();
            // If all four corners are null, the horse is not stored and SetCornerPassing is never
            // called for it.
            if (values.Any(p => p != null)) sink[race.RaceCode.Value + e.UmaCode] = values;
        }
    }

    /// <summary>rpci → 展開判定（JRA のレースのみ。rpci が無ければ null）</summary>
    private PaceLevel? JudgePace(Race race, double? rpci)
    {
        if (rpci == null || !race.RaceCode.Place.IsJra) return null;
        // The first call here triggers the Lazy load of the table.
        return _rpciTable.Value.Judge(
            race.RaceCode.Place.Code, race.Track, race.Kyori.ToI,
            race.Joken.JokenCode.Trim() == ShinbaJoukenCode, rpci);
    }

    /// <summary>レースの全行から、異常なし・着順確定の馬について展開位相を判定し、
    /// 馬コード → 判定結果のマップにする（判定できないレースは null）。</summary>
    private static Dictionary<string, PacePick.Result>? JudgePacePick(List<DerivedRow> rows, PaceLevel pace)
    {
        var entries = new List<PacePick.Entry>();
        foreach (var row in rows)
        {
            // Skips rows whose abnormality code is non-blank and not "0".
            if (!string.IsNullOrWhiteSpace(row.IJyoCD) && row.IJyoCD != "0") continue;
            // The finishing position must parse to a positive integer.
            if (KeibaWebRules.SafeInt(row.KakuteiJyuni) is not (> 0)) continue;
            var l3 = new Haron(row.HaronTimeL3);
            // Each entry holds the horse code, the position, the nullable 4th-corner position, the
            // time difference, and the last-three-furlong seconds or null.
            entries.Add(new(row.KettoNum, KeibaWebRules.SafeInt(row.KakuteiJyuni)!.Value,
                KeibaWebRules.SafeInt(row.Jyuni4c), new TimeDiff(row.TimeDiff).ToF,
                l3.HasValue ? l3.ToSec : null));
        }
        // Judge may return null, and the caller then records no pick.
        return PacePick.Judge(entries, pace);
    }

    /// <summary>騎手の同場成績: 指定範囲の全レースから取消・出走取消を除いた騎乗を収集し、
    /// <see cref="KishuSamePlaceCounter"/> を構築する。</summary>
    private KishuSamePlaceCounter BuildKishuSamePlaceCounter(string fromDate, string toDate, Action<string>? progress)
    {
        var counter = new KishuSamePlaceCounter();
        // Uses the same starting rule as Run: fromDate if it has races, otherwise the next race
        // date.
        var curDate = _raceRepository.FindByRaceDate(fromDate).Count > 0
            ? fromDate : _raceRepository.FindNeighborRaceDate(fromDate, forward: true);
        while (curDate != null && string.CompareOrdinal(curDate, toDate) <= 0)
        {
            foreach (var race in _raceRepository.FindByRaceDate(curDate))
            {
                if (race.DataKubun.IsCancelled) continue;
                var trackCode = race.Track.Code.Trim();
                var kyori = race.Kyori.Code.Trim();
                foreach (var uma in _raceUmaRepository.FindByRaceCode(race.RaceCode))
                {
                    // Scratched and cancelled entries are left out of the counts.
                    if (uma.IsScratched || uma.DataKubun.IsCancelled) continue;
                    // The finishing code is passed as a trimmed string, and the counter decides
                    // how to classify it.
                    counter.Add(uma.KishuCode, curDate, race.RaceCode.Place.Code, trackCode, kyori,
                        uma.Chakujun.KakuteiCode.Trim());
                }
            }
            progress?.Invoke($"出走馬派生データ: 騎手の騎乗を収集しています… {curDate}");
            curDate = _raceRepository.FindNeighborRaceDate(curDate, forward: true);
        }
        return counter;
    }

    /// <summary>騎手の同場成績を設定する（0 件もそのまま保存する）。</summary>
    private static void SetKishuSamePlace(RaceUmaDerived d, ChakuCount c)
    {
        // Zero counts are written as zero, not left unset.
        d.KishuSamePlaceTrackKyoriTotal = c.Total;
        d.KishuSamePlaceTrackKyoriChaku1 = c.Chaku1;
        d.KishuSamePlaceTrackKyoriChaku2 = c.Chaku2;
        d.KishuSamePlaceTrackKyoriChaku3 = c.Chaku3;
        d.KishuSamePlaceTrackKyoriChakugai = c.Chakugai;
    }

    private RaceLite? GetRaceLite(Dictionary<string, RaceLite?> cache, RaceCode raceCode)
    {
        // A cached null is returned directly without querying again.
        if (cache.TryGetValue(raceCode.Value, out var lite)) return lite;
        var race = _raceRepository.FindByRaceCode(raceCode);
        lite = race == null ? null : ToLite(race);
        cache[raceCode.Value] = lite;
        return lite;
    }

    private static RaceLite ToLite(Race race)
    {
        // Codes are trimmed here, so ToRow and PciOf see values without padding.
        return new RaceLite
        {
            TrackCD = race.Track.Code.Trim(), Kyori = race.Kyori.Code.Trim(),
            JyokenCD5 = race.Joken.JokenCode.Trim(), GradeCD = race.Joken.GradeCode.Trim(),
            KigoCD = race.Kigo.Code.Trim(), Cancelled = race.DataKubun.IsCancelled,
            NyusenTosu = race.NyusenTosu, SyussoTosu = race.ShussoTosu.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>出走馬エンティティ → 派生計算の入力行。</summary>
    private static DerivedRow ToRow(RaceUma e, RaceLite race)
    {
        // Track, distance, condition, grade, symbol and runner counts come from the race snapshot,
        // not from the entry.
        return new DerivedRow
        {
            RaceCode = e.RaceCode.Value, KettoNum = e.UmaCode, RaceDate = e.RaceCode.RaceDate,
            KisyuCode = e.KishuCode, KisyuRyakusyo = e.Kishu,
            ChokyosiCode = e.ChokyoshiCode, ChokyosiRyakusyo = e.Chokyoshi,
            KakuteiJyuni = e.Chakujun.KakuteiCode.Trim(), Ninki = e.Ninki.Code.Trim(),
            Odds = e.Odds.Code.Trim(), Time = e.Time.Code, HaronTimeL3 = e.Agari.Code,
            TimeDiff = e.TimeDiff.Code, Jyuni1c = e.Corner.Code(1), Jyuni2c = e.Corner.Code(2),
            Jyuni3c = e.Corner.Code(3), Jyuni4c = e.Corner.Code(4), Blinker = e.Blinker.Code.Trim(),
            SexCode = e.Sex.Code, IJyoCD = e.Chakujun.IjoCode.Trim(), JyoCD = e.RaceCode.Place.Code,
            TrackCD = race.TrackCD, Kyori = race.Kyori, JyokenCD5 = race.JyokenCD5,
            GradeCD = race.GradeCD, KigoCD = race.KigoCD, NyusenTosu = race.NyusenTosu,
            SyussoTosu = race.SyussoTosu
        };
    }

    /// <summary>トラックコードが芝またはダートか。</summary>
    private static bool IsShibaOrDirt(string trackCode)
    {
        var name = KeibaWebRules.TrackTypeName(trackCode);
        return name == "shiba" || name == "dirt";
    }

    /// <summary>1 行の PCI。芝/ダート以外、または距離が 4 桁の数字でない場合は null。</summary>
    private static double? PciOf(DerivedRow row)
    {
        if (!IsShibaOrDirt(row.TrackCD)) return null;
        // Example: "1600" passes and is parsed as 1600, while any non-4-digit or non-numeric value
        // gives null.
        if (row.Kyori.Length != 4 || !row.Kyori.All(char.IsAsciiDigit)) return null;
        return KeibaWebRules.CalcPci(int.Parse(row.Kyori, CultureInfo.InvariantCulture),
            new Haron(row.HaronTimeL3).ToSec, new Domain.Time(row.Time).ToSec);
    }

    /// <summary>PCI3: 当該レースの 1〜3 着馬の PCI の平均（PCI が取れた馬が 3 頭未満なら null）。</summary>
    private static double? CalcPci3(List<DerivedRow> raceRows)
    {
        var values = new List<double>();
        // Sorting by horse code fixes the order of summation, so the floating-point result does
        // not depend on repository order.
        foreach (var r in raceRows.OrderBy(x => x.KettoNum, StringComparer.Ordinal))
        {
            var jyuniList = KeibaWebRules.SafeInt(r.KakuteiJyuni);
            var pci = PciOf(r);
            // Ties in the top three can add more than three values, and all of them are averaged.
            if ((jyuniList is 1 or 2 or 3) && pci != null) values.Add(pci.Value);
        }
        // Example: 48.2, 50.1 and 51.3 sum to 149.6, and 149.6 / 3 = 49.866…, which is then passed
        // to PyRound2.
        if (values.Count < 3) return null;
        double sum = 0;
        foreach (var v in values) sum += v;
        return KeibaWebRules.PyRound2(sum / values.Count);
    }

    /// <summary>馬の出走馬派生データを RaceCode をキーにして返す。</summary>
    public Dictionary<string, RaceUmaDerived> GetByUmaCode(string umaCode)
    {
        // ToDictionary throws if the repository returns two rows with the same race code.
        return _derivedRepository.FindByUmaCode(umaCode).ToDictionary(e => e.RaceCode.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// A per-race snapshot cached by GetRaceLite and reused for every row of that race.
    /// </summary>
    private sealed class RaceLite
    {
        public bool Cancelled;
        public string TrackCD = "";
        public string Kyori = "";
        public string JyokenCD5 = "";
        public string GradeCD = "";
        public string KigoCD = "";
        public string NyusenTosu = "";
        public string SyussoTosu = "";
    }
}
