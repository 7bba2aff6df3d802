/*
 * Looks up, for each horse, the pedigree details and previous run that the summary needs, and
 * memoises results in dictionaries that are cleared wholesale when they reach their size caps.
 * Find builds the pedigree record from the horse row, sire-line lookups for the sire and the dam's
 * sire, inbreeding and the dam's record. FindPrev uses the row's derived previous race code when
 * present. Otherwise it binary-searches the horse's concatenated resulted race codes by date, and
 * AttachRace then fills in the Race from a cache.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 集計ごとに血統情報と前走を引く正引きの情報源。
/// </summary>
public sealed class RaceUmaSummaryKettoSource
{
    /// <summary>UMAレポジトリ。</summary>
    private readonly UmaRepository _umaRepository;
    /// <summary>系統検索担当。</summary>
    private readonly KettoService.KeitoFinder _finder;
    /// <summary>血統サービス。</summary>
    private readonly KettoService _ketto;
    /// <summary>近親検出担当。</summary>
    private readonly KettoService.InbreedFinder _inbreeds;
    /// <summary>母馬コードごとの牝馬成績キャッシュ。</summary>
    private readonly Dictionary<string, MareRecord?> _mareRecords = new Dictionary<string, MareRecord?>(StringComparer.Ordinal);
    /// <summary>
    /// When a cache reaches its cap it is cleared entirely rather than trimmed, so lookups after a
    /// clear go back to the repositories.
    /// </summary>
    private const int MaxMareCache = 50000;
    /// <summary>UmaCode ごとの血統情報キャッシュ。</summary>
    private readonly Dictionary<string, RaceUmaSummaryKetto?> _byUma = new Dictionary<string, RaceUmaSummaryKetto?>(StringComparer.Ordinal);
    /// <summary>
    /// UmaCode ごとに、結果ありレースのレースコードを連結した文字列のキャッシュ。
    /// </summary>
    private readonly Dictionary<string, string> _runsByUma = new Dictionary<string, string>(StringComparer.Ordinal);
    private const int MaxUmaCache = 300000;
    /// <summary>RaceUmaRepository。</summary>
    private readonly RaceUmaRepository _raceUmaRepository;
    /// <summary>レースレポジトリ（FindPrev が付ける Race の解決用）。</summary>
    private readonly RaceRepository _raceRepository;
    /// <summary>RaceCode ごとの Race キャッシュ。</summary>
    private readonly Dictionary<string, Race> _races = new Dictionary<string, Race>(StringComparer.Ordinal);
    private const int MaxRaceCache = 20000;
    /// <summary>レースコードの長さ。</summary>
    private const int RaceCodeLength = 16;
    /// <summary>レースコード先頭の日付部分の長さ。</summary>
    private const int RaceDateLength = 8;

    /// <summary>各レポジトリを注入する。</summary>
    public RaceUmaSummaryKettoSource(UmaRepository umaRepository,
        KettoService ketto,
        RaceUmaRepository raceUmaRepository,
        RaceRepository raceRepository)
    {
        _umaRepository = umaRepository;
        _finder = ketto.CreateKeitoFinder();
        _ketto = ketto;
        _inbreeds = ketto.CreateInbreedFinder();
        _raceUmaRepository = raceUmaRepository;
        _raceRepository = raceRepository;
    }

    /// <summary>
    /// 出走馬の前走を返す。
    /// 派生があれば UmaCode+PrevRaceCode の単発のキーアクセスだけで、
    /// 派生がない行は結果ありレースコードへの二分探索に落ちる。
    /// </summary>
    public RaceUma? FindPrev(RaceUma h)
    {
        if (h.Derived != null)
        {
            // An empty PrevRaceCode in the derived data means there is no previous run, so no
            // repository lookup is made.
            return h.Derived.PrevRaceCode == ""
                ? null
                : AttachRace(_raceUmaRepository.FindByRaceCodeAndUmaCode(new RaceCode(h.Derived.PrevRaceCode), h.UmaCode));
        }
        if (!_runsByUma.TryGetValue(h.UmaCode, out string? runs))
        {
            if (_runsByUma.Count >= MaxUmaCache)
            {
                _runsByUma.Clear();
            }
            // Only 16-character codes of runs with results are kept, joined without separators so
            // that entry i occupies characters i*16 to i*16+15. The search below assumes
            // FindByUmaCode yields them in ascending code order.
            _runsByUma[h.UmaCode] = runs = string.Concat(
                _raceUmaRepository.FindByUmaCode(h.UmaCode)
                    .Where(r => r.HasResult && r.RaceCode.Value.Length == RaceCodeLength)
                    .Select(r => r.RaceCode.Value));
        }
        string target = h.RaceCode.RaceDate;
        // 現在レースより前で最後の結果ありレースを探す。
        int lo = 0;
        // hi starts at the number of stored codes, and the loop finds the first code whose leading
        // 8-character date is not earlier than the current race's date.
        int hi = runs.Length / RaceCodeLength;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (string.CompareOrdinal(runs, mid * RaceCodeLength, target, 0, RaceDateLength) < 0)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        // lo - 1 is the last run dated strictly before the current race, so runs on the same day
        // are excluded. For example, codes dated D1 < D2 < D3 with target D2 end at lo = 1 and
        // return the D1 code, while lo = 0 means there is no earlier run.
        return lo == 0
            ? null
            : AttachRace(_raceUmaRepository.FindByRaceCodeAndUmaCode(
                new RaceCode(runs.Substring((lo - 1) * RaceCodeLength, RaceCodeLength)), h.UmaCode));
    }

    /// <summary>
    /// 前走に Race を付けて返す。Race は RaceCode ごとにキャッシュする。
    /// </summary>
    private RaceUma? AttachRace(RaceUma? prev)
    {
        // A row that already carries a Race is returned unchanged; otherwise the fetched Race is
        // assigned onto the same object that was passed in.
        if (prev != null && prev.Race == null)
        {
            if (!_races.TryGetValue(prev.RaceCode.Value, out Race? race))
            {
                if (_races.Count >= MaxRaceCache)
                {
                    _races.Clear();
                }
                _races[prev.RaceCode.Value] = race = _raceRepository.FindByRaceCode(prev.RaceCode);
            }
            prev.Race = race;
        }
        return prev;
    }

    /// <summary>
    /// 馬番号から血統情報を引く正引き。
    /// </summary>
    /// <param name="umaCode">調べる対象の馬番号。</param>
    public RaceUmaSummaryKetto? Find(string umaCode)
    {
        if (_byUma.TryGetValue(umaCode, out RaceUmaSummaryKetto? cached))
        {
            return cached;
        }
        Uma? uma = _umaRepository.FindByUmaCode(umaCode);
        if (uma == null)
        {
            // Missing horses are cached as null too, so repeated misses skip the repository.
            return _byUma[umaCode] = null;
        }
        Keito? fKeito = _finder.Find(uma.FCode);
        Keito? mfKeito = _finder.Find(uma.MfCode);
        return _byUma[umaCode] = new RaceUmaSummaryKetto
        {
            FName = uma.FName,
            MfName = uma.MfName,
            BreederName = uma.BreederName,
            FKeito = fKeito,
            MfKeito = mfKeito,
            FKeitoMajor = _finder.FindMajor(fKeito),
            FKeitoMiddle = _finder.FindMiddle(fKeito),
            MfKeitoMajor = _finder.FindMajor(mfKeito),
            MfKeitoMiddle = _finder.FindMiddle(mfKeito),
            Inbreeds = _inbreeds.Find(uma),
            MRecord = FindMareRecord(uma.MCode)
        };
    }

    /// <summary>母馬の牝馬成績を取り出す。キャッシュが上限に達していたら一度全クリアしてから追加する。</summary>
    private MareRecord? FindMareRecord(string mCode)
    {
        // An empty or null dam code returns null without touching the cache.
        if (string.IsNullOrEmpty(mCode))
        {
            return null;
        }
        if (_mareRecords.TryGetValue(mCode, out MareRecord? cached))
        {
            return cached;
        }
        if (_mareRecords.Count >= MaxMareCache)
        {
            _mareRecords.Clear();
        }
        return _mareRecords[mCode] = _ketto.BuildMareRecord(mCode);
    }
}
