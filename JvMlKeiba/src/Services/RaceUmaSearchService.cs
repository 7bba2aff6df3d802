/*
 * Finds race entries that satisfy a search condition and returns them lazily through a cursor.
 * Enumerate picks one of four routes: a given horse code, a given race code, a small candidate set
 * of horses, or a day-by-day walk backwards from the upper date bound. Every route passes through
 * Attach, which applies the remaining conditions and attaches RI, derived values and marks to the
 * rows that match. The summary-key filter is applied last. AttachPageDetails later adds comments,
 * levels, every RI kind and jockey and trainer analytics, but only to the rows actually shown.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Jv;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 出走馬検索。条件に応じて馬・レース・馬集合・日付のいずれかの経路で列挙する。
/// </summary>
public sealed class RaceUmaSearchService(
    RaceRepository raceRepository,
    RaceUmaRepository raceUmaRepository,
    RaceUmaDerivedRepository derivedRepository,
    UmaMarkRepository markRepository,
    RaceUmaCommentRepository commentRepository,
    KishuAnalyticsRepository kishuAnalyticsRepository,
    ChokyoshiAnalyticsRepository chokyoshiAnalyticsRepository,
    BreederRepository breederRepository,
    IReadOnlyList<RaceUmaRiRepository> riRepositories
) {
    /// <summary>この数を超えるレースがある日は日付単位でまとめて読む。</summary>
    private const int PerRaceReadLimit = 12;

    /// <summary>この数を超える馬集合は日付内スキャンにする。</summary>
    private const int MaxUmaSet = 3000;

    /// <summary>
    /// カーソル（遅延列挙）を返す。
    /// </summary>
    public RaceUmaSearchCursor Search(RaceUmaSearchCondition condition) => new(this, condition);

    /// <summary>集計キーの判定に使う血統・前走の参照元。</summary>
    public Func<RaceUmaSummaryKettoSource>? SummaryKettoSource { get; set; }

    /// <summary>集計キーの指定を出走行へ適用する。</summary>
    private IEnumerable<RaceUma> FilterBySummary(
        RaceUmaSearchCondition c,
        IEnumerable<RaceUma> rows
    ) =>
        new[] { (c.SummaryKeyName, c.SummaryLabel), (c.SummaryKeyName2, c.SummaryLabel2) }.Aggregate(
            rows,
            (current, spec) =>
            {
                // The two (name, label) pairs are folded over the rows, so setting both keys
                // requires a row to match both.
                var (keyName, label) = spec;
                // An empty key name, or a name not found in RaceUmaSummaryKey.All, leaves the rows
                // unchanged.
                if (keyName is not "" and var n)
                    if (
                        RaceUmaSummaryKey.All.FirstOrDefault(k => k.Name == n) is
                        { } key
                    )
                    {
                        // The source is taken once, when the filter is built, and only if the key
                        // needs pedigree or previous-run data. If SummaryKettoSource is unset,
                        // Matches receives null for those.
                        var src =
                            key.NeedsKetto || key.NeedsPrev ? SummaryKettoSource?.Invoke() : null;
                        // Null rows are the day separators from ByDate and always pass. Real rows
                        // also need a positive finishing order, so rows without a placing are
                        // dropped whenever a key applies.
                        current = current.Where(h =>
                            h == null
                            || (
                                h.Chakujun.ToI > 0
                                && key.Matches(
                                    h,
                                    key.NeedsKetto ? src?.Find(h.UmaCode) : null,
                                    key.NeedsPrev ? src?.FindPrev(h) : null,
                                    label
                                )
                            )
                        );
                    }
                // Returning current, changed or not, carries the first key's filter into the
                // second step.
                return current;
            }
        );

    /// <summary>血統・名前条件で馬コードを引く。</summary>
    public UmaRepository? UmaRepository { get; set; }

    /// <summary>
    /// Only GetDateFloor reads this; when it is null, a jockey condition adds nothing to the date
    /// floor.
    /// </summary>
    public KishuRepository? KishuRepository { get; set; }

    /// <summary>
    /// Only GetDateFloor reads this; when it is null, a trainer condition adds nothing to the date
    /// floor.
    /// </summary>
    public ChokyoshiRepository? ChokyoshiRepository { get; set; }

    /// <summary>
    /// Used for the sire, dam and dam-sire floors and for name lookups; when it is null or empty,
    /// name matching falls back to scanning the horse master.
    /// </summary>
    public HanshokuRepository? HanshokuRepository { get; set; }

    /// <summary>
    /// 下限日付。日付より前の日は列挙しない。
    /// 開始日のほか、騎手・調教師の生年月日と父・母・母父の生年から導く。
    /// </summary>
    public string GetDateFloor(RaceUmaSearchCondition c)
    {
        // An empty result means no lower bound, and ByDate then walks back until it runs out of
        // dates.
        var floor = c.RaceDateFrom;
        if (c.KishuCode != "")
        {
            // A code that is not found adds no candidate, so the floor does not rise.
            var kishu = KishuRepository?.FindByKishuCode(c.KishuCode);
            if (kishu != null)
                floor = SearchDateFloor.Later(
                    floor,
                    SearchDateFloor.FromBirthDate(kishu.BirthDate, 15)
                );
        }
        if (c.ChokyoshiCode != "")
        {
            var choku = ChokyoshiRepository?.FindByChokyoshiCode(c.ChokyoshiCode);
            if (choku != null)
                floor = SearchDateFloor.Later(
                    floor,
                    SearchDateFloor.FromBirthDate(choku.BirthDate, 25)
                );
        }
        // Sire, dam and dam-sire codes each add a candidate from the birth year, and Later keeps
        // the latest bound so far.
        foreach (var code in new[] { c.SireCode, c.MCode, c.BmsCode })
            if (code != "")
            {
                var han = HanshokuRepository?.FindByHanshokuNum(code);
                if (han != null)
                    floor = SearchDateFloor.Later(
                        floor,
                        SearchDateFloor.FromBirthYear(han.BirthYear, 2)
                    );
            }
        return floor;
    }

    /// <summary>父・母・母父・生産者・名前から該当馬コードの積集合を得る。条件なしなら null。</summary>
    private HashSet<string>? UmaCodeSet(RaceUmaSearchCondition c)
    {
        // Null means no horse restriction at all, which is different from an empty set where
        // nothing matches.
        HashSet<string>? set = null;
        // The first set found is adopted as is; later sets narrow it in place with IntersectWith.
        void Narrow(HashSet<string> codes)
        {
            if (set == null)
                set = codes;
            else
                set.IntersectWith(codes);
        }
        if (c.BreederCode != "")
            Narrow(breederRepository.FindUmaCodes(c.BreederCode));
        // Without a horse repository the sire, dam and dam-sire code conditions are skipped here.
        if (c.SireCode != "" && UmaRepository != null)
            Narrow(UmaRepository.FindCodesByFCode(c.SireCode));
        if (c.MCode != "" && UmaRepository != null)
            Narrow(UmaRepository.FindCodesByMCode(c.MCode));
        if (c.BmsCode != "" && UmaRepository != null)
            Narrow(UmaRepository.FindCodesByMfCode(c.BmsCode));
        // Name matching gets the set narrowed so far, so the scan fallback only checks those
        // codes.
        if (c.UsesUmaNames && UmaRepository != null)
            set = UmaCodesByName(c, set);
        return set;
    }

    private HashSet<string>? UmaCodesByName(RaceUmaSearchCondition c, HashSet<string>? narrowed)
    {
        // With no breeding master to search, names are matched row by row against the horse
        // master.
        if (HanshokuRepository == null || !HanshokuRepository.HasAny())
            return BuildUmaCodesByNameScan(c, narrowed);

        HashSet<string>? set = narrowed;
        // A name can match several breeding numbers, so their horse codes are unioned first and
        // then intersected with the running set.
        void Narrow(IEnumerable<string> codes, Func<string, HashSet<string>> umaCodes)
        {
            var set2 = new HashSet<string>(StringComparer.Ordinal);
            foreach (var code in codes)
                set2.UnionWith(umaCodes(code));
            if (set == null)
                set = set2;
            else
                set.IntersectWith(set2);
        }
        if (c.FName != "")
            Narrow(HanshokuRepository.FindNumsByName(c.FName), UmaRepository!.FindCodesByFCode);
        if (c.MName != "")
            Narrow(HanshokuRepository.FindNumsByName(c.MName), UmaRepository!.FindCodesByMCode);
        if (c.MfName != "")
            Narrow(HanshokuRepository.FindNumsByName(c.MfName), UmaRepository!.FindCodesByMfCode);
        if (c.BreederName != "")
            Narrow(
                breederRepository.FindCodesByName(NameText.Normalize(c.BreederName)),
                breederRepository.FindUmaCodes
            );
        return set;
    }

    /// <summary>
    /// 繁殖マスタが使えないとき、馬マスタを照合して名前条件に合う馬コードを集める。
    /// 絞り込み済みの集合があればその中だけを照合し、なければ生年ごとに全件を走査する。
    /// </summary>
    internal HashSet<string>? BuildUmaCodesByNameScan(
        RaceUmaSearchCondition c,
        HashSet<string>? narrowed
    )
    {
        // With a narrowed set, each code is looked up and kept only if MatchesUma accepts it.
        if (narrowed != null)
            return narrowed.Where(code =>
                    c.MatchesUma(UmaRepository!.FindByUmaCode(code))
                )
                .ToHashSet(StringComparer.Ordinal);
        var set = new HashSet<string>(StringComparer.Ordinal);
        // The first four characters of the smallest and largest horse codes give the year range. A
        // missing or short code, or digits that do not parse, returns an empty set.
        var (minUma, maxUma) = UmaRepository!.FindUmaCodeRange();
        if (
            minUma == null
            || maxUma == null
            || minUma.Length < 4
            || maxUma.Length < 4
            || !int.TryParse(
                minUma[..4],
                CultureInfo.InvariantCulture,
                out var minYear
            )
            || !int.TryParse(
                maxUma[..4],
                CultureInfo.InvariantCulture,
                out var maxYear
            )
        )
            return set;
        // Each year is scanned as a four-digit prefix; a range of 2015 to 2018 makes four prefix
        // reads, 2015, 2016, 2017 and 2018.
        for (var year = minYear; year <= maxYear; year++)
            foreach (
                var uma in UmaRepository.FindByUmaCodePrefix(
                    year.ToString("D4", CultureInfo.InvariantCulture)
                )
            )
                if (c.MatchesUma(uma))
                    set.Add(uma.UmaCode);
        return set;
    }

    /// <summary>
    /// Entry point for name-only lookup, with no set narrowed beforehand.
    /// </summary>
    internal HashSet<string>? BuildUmaCodesByName(RaceUmaSearchCondition c) =>
        UmaCodesByName(c, null);

    /// <summary>
    /// Horses are read in code order, then all their rows are buffered and re-sorted by race code
    /// descending, then by horse number.
    /// </summary>
    private IEnumerable<RaceUma> ByUmaSet(RaceUmaSearchCondition c, HashSet<string> umaCodes) =>
        ByUma(c, umaCodes.OrderBy(u => u, StringComparer.Ordinal))
            .OrderByDescending(h => h.RaceCode.Value, StringComparer.Ordinal)
            .ThenBy(h => h.Umaban.Code, StringComparer.Ordinal);

    /// <summary>検索の列挙中、RI・派生値・印の読取り口を開いたままにする。</summary>
    internal IDisposable KeepReading() =>
        new Holds(
            [
                RiRepository.KeepOpen(),
                derivedRepository.KeepOpen(),
                markRepository.KeepOpen(),
            ]
        );

    internal IEnumerable<RaceUma> Enumerate(RaceUmaSearchCondition c, Action<string>? progress)
    {
        // The set is built up front, so its repository reads happen before any row is enumerated.
        var umaSet = UmaCodeSet(c);
        IEnumerable<RaceUma> Restrict(IEnumerable<RaceUma> rows) =>
            umaSet == null ? rows : rows.Where(h => h == null || umaSet.Contains(h.UmaCode));
        // A horse code takes priority over every other route, then a race code; the umaSet limit
        // is checked only when neither is given.
        if (c.UmaCode != "")
            return FilterBySummary(c, Restrict(ByUma(c, c.UmaCodes)));
        if (c.RaceCode != "")
            return FilterBySummary(c, Restrict(ByRace(c)));
        // A set within MaxUmaSet is read horse by horse, and Restrict is skipped because the rows
        // already come from the set.
        if (umaSet is { Count: <= MaxUmaSet })
            return FilterBySummary(c, ByUmaSet(c, umaSet));
        // Larger sets, and no set at all, fall back to the day walk, with Restrict keeping only
        // rows of horses in the set.
        return FilterBySummary(c, Restrict(ByDate(c, progress)));
    }

    private IEnumerable<RaceUma> ByUma(RaceUmaSearchCondition c, IEnumerable<string> umaCodes)
    {
        foreach (var umaCode in umaCodes)
        {
            // Rows outside the date range are dropped before any race lookup, and the reversed
            // list fixes the order in which rows are yielded.
            var rows = raceUmaRepository
                .FindByUmaCode(umaCode)
                .Where(h => c.InDateRange(h.RaceCode.RaceDate))
                .Reverse()
                .ToList();
            // RI and derived values are keyed by race code, and ToDictionary throws on a duplicate
            // race code for the same horse.
            var ri = RiRepository.FindByUmaCode(umaCode).ToDictionary(e => e.RaceCode.Value);
            var derived = derivedRepository
                .FindByUmaCode(umaCode)
                .ToDictionary(e => e.RaceCode.Value);
            var marks = markRepository.FindByUmaCode(umaCode);
            foreach (var row in rows)
            {
                // Race is set before Attach, because MatchesRace inside Attach reads it.
                row.Race = raceRepository.FindByRaceCode(row.RaceCode);
                if (
                    Attach(
                        c,
                        row,
                        ri.GetValueOrDefault(row.RaceCode.Value),
                        derived.GetValueOrDefault(row.RaceCode.Value),
                        marks.GetValueOrDefault(row.RaceCode.Value, "")
                    )
                )
                    yield return row;
            }
        }
    }

    private IEnumerable<RaceUma> ByRace(RaceUmaSearchCondition c)
    {
        var raceCode = new RaceCode(c.RaceCode);
        // An out-of-range race code yields nothing and reads nothing.
        if (!c.InDateRange(raceCode.RaceDate))
            yield break;
        var race = raceRepository.FindByRaceCode(raceCode);
        // The RI prefix read uses the full race code and is keyed by horse code for the lookups in
        // the loop.
        var ri = RiRepository
            .FindByRaceCodePrefix(raceCode.Value)
            .ToDictionary(e => e.UmaCode, StringComparer.Ordinal);
        var derived = derivedRepository
            .FindByRaceCode(raceCode)
            .ToDictionary(e => e.UmaCode, StringComparer.Ordinal);
        var marks = markRepository.FindByRaceCode(raceCode);
        foreach (
            var row in raceUmaRepository
                .FindByRaceCode(raceCode)
                .OrderBy(h => h.Umaban.Code, StringComparer.Ordinal)
        )
        {
            row.Race = race;
            if (
                Attach(
                    c,
                    row,
                    ri.GetValueOrDefault(row.UmaCode),
                    derived.GetValueOrDefault(row.UmaCode),
                    marks.GetValueOrDefault(row.UmaCode, "")
                )
            )
                yield return row;
        }
    }

    private IEnumerable<RaceUma> ByDate(
        RaceUmaSearchCondition c,
        Action<string>? progress
    )
    {
        // The ordinal sort puts "~" after every digit, so the search starts at RaceDateTo itself;
        // "99999999" stands in for an open upper bound. Each later call passes the current date
        // and false to get the next date to visit.
        var date =
            raceRepository.FindNeighborRaceDate(
                (c.RaceDateTo != "" ? c.RaceDateTo : "99999999") + "~",
                false
            );
        var floor = GetDateFloor(c);
        var rawFilter = RaceUmaRawFilter.Of(c);
        // Dates are compared as ordinal strings, so the loop stops at the first date before the
        // floor.
        while (date != null && (floor == "" || string.CompareOrdinal(date, floor) >= 0))
        {
            // Progress is reported with the date before its rows are read.
            progress?.Invoke(date);
            foreach (var row in DayRows(c, date, rawFilter))
                yield return row;
            // 日の区切り
            yield return null!;
            date = raceRepository.FindNeighborRaceDate(date, false);
        }
    }

    private IEnumerable<RaceUma> DayRows(
        RaceUmaSearchCondition c,
        string date,
        Func<byte[], bool> rawFilter
    )
    {
        // Races are filtered first, so a day with no matching race reads no entry rows.
        var races = raceRepository
            .FindByRaceDate(date)
            .Where(c.MatchesRace)
            .ToDictionary(r => r.RaceCode.Value);
        if (races.Count == 0)
            yield break;
        List<RaceUma> rows;
        // Example: 13 matching races trigger one whole-day read, while 5 races trigger 5 per-race
        // reads. Either way rows are filtered to those races and sorted by race code and horse
        // number.
        if (races.Count > PerRaceReadLimit)
        {
            rows = raceUmaRepository
                .FindByRaceDate(date, rawFilter)
                .Where(h => races.ContainsKey(h.RaceCode.Value) && c.MatchesRaceUma(h))
                .OrderBy(h => h.RaceCode.Value, StringComparer.Ordinal)
                .ThenBy(h => h.Umaban.Code, StringComparer.Ordinal)
                .ToList();
        }
        else
        {
            rows = races
                .Values.SelectMany(r => raceUmaRepository.FindByRaceCode(r.RaceCode, rawFilter))
                .Where(h => races.ContainsKey(h.RaceCode.Value) && c.MatchesRaceUma(h))
                .OrderBy(h => h.RaceCode.Value, StringComparer.Ordinal)
                .ThenBy(h => h.Umaban.Code, StringComparer.Ordinal)
                .ToList();
        }
        if (rows.Count == 0)
            yield break;
        List<string> raceCodes;
        // More than PerRaceReadLimit distinct races turns the detail reads into one prefix read by
        // date; otherwise each race code is read separately.
        if (rows.Select(h => h.RaceCode.Value).Distinct().ToList() is { Count: > PerRaceReadLimit })
            raceCodes = [date];
        else
            raceCodes = rows.Select(h => h.RaceCode.Value).Distinct().ToList();
        // Keys join race code and horse code so one dictionary serves every race of the day, and a
        // duplicate key throws.
        var ri = raceCodes
            .SelectMany(RiRepository.FindByRaceCodePrefix)
            .ToDictionary(e => e.RaceCode.Value + e.UmaCode);
        var derived = raceCodes
            .SelectMany(derivedRepository.FindByRaceCodePrefix)
            .ToDictionary(e => e.RaceCode.Value + e.UmaCode);
        var marks = raceCodes
            .SelectMany(markRepository.FindByRaceCodePrefix)
            .ToDictionary(e => e.Key, e => e.Value);
        foreach (var row in rows)
        {
            var key = row.RaceCode.Value + row.UmaCode;
            // The indexer cannot miss here, because rows were limited to codes present in races.
            row.Race = races[row.RaceCode.Value];
            if (Attach(c, row, ri.GetValueOrDefault(key), derived.GetValueOrDefault(key), marks.GetValueOrDefault(key, "")))
                yield return row;
        }
    }

    /// <summary>表示する行へコメント・格付け・各種 RI・騎手/調教師の分析値を添付する。</summary>
    internal void AttachPageDetails(IReadOnlyList<RaceUma> rows)
    {
        AttachComments(rows);
        // Levels come from RaceLevels, which may be unset.
        UmaService.AttachRaceLevels(RaceLevels, rows);
        // Each RI kind keeps its reader open only while its own race groups are read.
        foreach (var repository in riRepositories)
        {
            using var _ = repository.KeepOpen();
            foreach (var raceRows in rows.GroupBy(h => h.RaceCode.Value, StringComparer.Ordinal))
            {
                var ri = repository
                    .FindByRaceCodePrefix(raceRows.Key)
                    .ToDictionary(e => e.UmaCode, StringComparer.Ordinal);
                foreach (var row in raceRows)
                    row.SetRi(repository.Kind, ri.GetValueOrDefault(row.UmaCode));
            }
        }
        using (kishuAnalyticsRepository.KeepOpen())
        {
            // Rows without a jockey code get no analytics lookup; the lookup is per row, by race
            // date and code.
            foreach (var row in rows.Where(e => e.KishuCode != ""))
                row.KishuAnalytics = kishuAnalyticsRepository.FindByRaceDateAndKishuCode(
                    row.RaceCode.RaceDate,
                    row.KishuCode
                );
        }
        using (chokyoshiAnalyticsRepository.KeepOpen())
        {
            // Rows without a trainer code get no analytics lookup, just as for jockeys above.
            foreach (var row in rows.Where(e => e.ChokyoshiCode != ""))
                row.ChokyoshiAnalytics = chokyoshiAnalyticsRepository.FindByRaceDateAndChokyoshiCode(
                    row.RaceCode.RaceDate,
                    row.ChokyoshiCode
                );
        }
    }

    private void AttachComments(IReadOnlyList<RaceUma> rows)
    {
        // One comment read per race; the first row's race code stands for the group, whose rows
        // all share it.
        foreach (var raceRows in rows.GroupBy(h => h.RaceCode.Value, StringComparer.Ordinal))
        {
            var comments = commentRepository
                .FindByRaceCode(raceRows.First().RaceCode)
                .ToDictionary(e => e.UmaCode, StringComparer.Ordinal);
            foreach (var row in raceRows)
                row.Comment = comments.GetValueOrDefault(row.UmaCode);
        }
    }

    /// <summary>格付けの参照元。</summary>
    public RaceLevelRepository? RaceLevels { get; set; }

    /// <summary>
    /// Of the RI repositories, the one of kind Ri drives filtering; First throws if none is
    /// registered.
    /// </summary>
    private RaceUmaRiRepository RiRepository => riRepositories.First(r => r.Kind == RiKind.Ri);

    /// <summary>
    /// A row's Ri, Derived and YosouMark are set only when every check passes, so a rejected row
    /// keeps its earlier values for those.
    /// </summary>
    private static bool Attach(
        RaceUmaSearchCondition c,
        RaceUma h,
        RaceUmaRi? ri,
        RaceUmaDerived? derived,
        string mark
    )
    {
        // Rows with data category "0" or "9" are rejected before any condition is checked.
        if (h.DataKubun.Code is "0" or "9")
            return false;
        // On the day route these checks repeat the earlier filtering, but the other routes rely on
        // them.
        if (!c.MatchesRace(h.Race) || !c.MatchesRaceUma(h))
            return false;
        if (!c.MatchesRi(ri?.Ri))
            return false;
        if (!c.MatchesDerived(derived))
            return false;
        h.Ri = ri;
        h.Derived = derived;
        h.YosouMark = mark;
        return true;
    }

    /// <summary>複数の読取り口をまとめて閉じる。</summary>
    private sealed class Holds(params IDisposable[] holds) : IDisposable
    {
        /// <summary>
        /// Readers are disposed in the order given, and an exception stops the remaining ones from
        /// being disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (var hold in holds)
                hold.Dispose();
        }
    }
}
