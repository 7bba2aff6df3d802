/*
 * Holds one race and its runners for backtesting, and the filter that decides which races count.
 * Each BacktestUma points back to its BacktestRace and keeps predictions keyed by model name. The
 * filter combines an inclusive date range, labelled option groups, a distance range, a minimum
 * field size and exclusion flags. Option labels are the keys held in the selection sets, so a
 * label must match exactly to take effect. MatchesBeforePrediction checks everything except
 * HasFewPastRaces, and Matches adds that check once the value is known.
 */
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Domain.Backtest;

/// <summary>集計用の1レース。
/// レース単位の値と出走馬（馬単位の値・予測値）をまとめて持ち、絞り込み・集計を外部から引けるようにする。</summary>
public sealed class BacktestRace
{
    public RaceCode RaceCode;
    /// <summary>
    /// Compared to the filter dates with ordinal string comparison, so both must use the same
    /// fixed-width form.
    /// </summary>
    public string RaceDate = "";
    public string PlaceCode = "";
    public string PlaceName = "";
    public int RaceNumber;
    public string Course = "";

    // --- 抽出条件 ---
    public bool IsShiba;
    public bool IsDirt;
    public bool IsChokusen;
    public Track Track;
    public int Kyori;
    public string JokenCode = "";
    public string JokenName = "";
    public string ShubetsuCode = "";
    public int TorokuTosu;
    public bool IsHandicap;
    public bool IsWakate;
    public bool HasFewPastRaces;

    public List<BacktestUma> Umas = new();
}

/// <summary>1レース内の1頭。</summary>
public sealed class BacktestUma
{
    /// <summary>
    /// Marked null! and must be assigned after construction.
    /// </summary>
    public BacktestRace Race = null!;
    public string UmaCode = "";
    public string UmaName = "";
    public int Umaban;
    public Ninki Ninki;
    public Odds Odds;
    public Chakujun Chakujun;
    /// <summary>複勝の払戻し。</summary>
    public long FukushoPay;
    /// <summary>モデル名ごとの予測。</summary>
    public Dictionary<string, ModelPrediction> Predictions = new();

    public bool IsCounted => Chakujun.CountsInChakudosu;

    /// <summary>単勝オッズから求めた各馬の支持率（着度数に数える馬で、オッズのある馬のみ）。</summary>
    /// <returns>対象となる馬がいないときは **null**。</returns>
    public static List<(BacktestUma Uma, double Share)>? OddsShares(BacktestRace race)
    {
        // Only horses counted in the finish tallies with positive odds take part. Shares are the
        // inverse odds normalised to sum to 1. For example, odds of 2.0 and 4.0 give 0.5 and 0.25,
        // a total of 0.75, and shares of about 0.667 and 0.333.
        var counted = race.Umas.Where(u => u.IsCounted && u.Odds.HasValue && u.Odds.ToF > 0).ToList();
        var total = counted.Sum(u => 1 / u.Odds.ToF);
        // Returns null when no horse qualifies.
        if (counted.Count == 0 || total <= 0) return null;
        return counted.Select(u => (u, (1 / u.Odds.ToF) / total)).ToList();
    }

    /// <summary>取消・除外で返還の対象か（Chakujun.IsScratchedIjo）。</summary>
    public bool IsRefunded => Chakujun.IsScratchedIjo;
}

/// <summary>絞り込みの選択肢1つ（表示名と判定）。</summary>
public sealed record BacktestOption(string Label, Func<BacktestRace, bool> Match);

/// <summary>絞り込み条件（AND）。トラック・競走種別・条件・競馬場は複数選択可。</summary>
public sealed class BacktestRaceFilter
{
    public string FromDate = "";
    public string ToDate = "";
    /// <summary>
    /// Each set holds option labels. An empty set rejects every race, because AnySelected then
    /// finds no match.
    /// </summary>
    public HashSet<string> SelectedTracks = new();
    public HashSet<string> SelectedShubetsu = new();
    public HashSet<string> SelectedJoken = new();
    public HashSet<string> SelectedPlaces = new();
    /// <summary>
    /// Null means that side of the distance range is unbounded.
    /// </summary>
    public int? MinKyori;
    public int? MaxKyori;
    /// <summary>
    /// Stays 0 when the filter is built with new(), which lets every field size through.
    /// </summary>
    public int MinTorokuTosu;
    public bool ExcludeHandicap;
    public bool ExcludeWakate;
    public bool ExcludeChokusen;
    public bool ExcludeFewPastRaces;

    public static readonly IReadOnlyList<BacktestOption> Tracks = new[]
    {
        new BacktestOption("芝", r => r.IsShiba),
        new BacktestOption("ダート", r => r.IsDirt),
    };

    /// <summary>
    /// Each label accepts two ShubetsuCode values. A race whose code is in neither pair fails this
    /// group whatever is selected.
    /// </summary>
    public static readonly IReadOnlyList<BacktestOption> Shubetsu = new[]
    {
        new BacktestOption("2歳", r => r.ShubetsuCode is "11" or "21"),
        new BacktestOption("3歳", r => r.ShubetsuCode is "12" or "22"),
        new BacktestOption("3歳以上", r => r.ShubetsuCode is "13" or "23"),
        new BacktestOption("4歳以上", r => r.ShubetsuCode is "14" or "24"),
    };

    /// <summary>
    /// Exact code match; a race with a JokenCode outside these seven never passes.
    /// </summary>
    public static readonly IReadOnlyList<BacktestOption> Joken = new[]
    {
        new BacktestOption("新馬", r => r.JokenCode == "701"),
        new BacktestOption("未出走", r => r.JokenCode == "702"),
        new BacktestOption("未勝利", r => r.JokenCode == "703"),
        new BacktestOption("1勝", r => r.JokenCode == "005"),
        new BacktestOption("2勝", r => r.JokenCode == "010"),
        new BacktestOption("3勝", r => r.JokenCode == "016"),
        new BacktestOption("オープン", r => r.JokenCode == "999"),
    };

    /// <summary>JRA の各競馬場。</summary>
    public static readonly IReadOnlyList<BacktestOption> Places = Place.JraCodes
        .Select(code => new BacktestOption(new Place(code).ToS(), r => r.PlaceCode == code)).ToArray();

    /// <summary>
    /// Selects all tracks and places, every age group except 2歳, and every condition except 新馬 and
    /// 未出走. It requires 8 entries and excludes three race types. ExcludeFewPastRaces stays false.
    /// </summary>
    public static BacktestRaceFilter Default(string fromDate, string toDate) => new()
    {
        FromDate = fromDate,
        ToDate = toDate,
        SelectedTracks = Tracks.Select(o => o.Label).ToHashSet(),
        SelectedShubetsu = Shubetsu.Select(o => o.Label).Where(l => l != "2歳").ToHashSet(),
        SelectedJoken = Joken.Select(o => o.Label).Where(l => l is not ("新馬" or "未出走")).ToHashSet(),
        SelectedPlaces = Places.Select(o => o.Label).ToHashSet(),
        MinTorokuTosu = 8,
        ExcludeHandicap = true,
        ExcludeWakate = true,
        ExcludeChokusen = true,
    };

    /// <summary>予測を読む前に分かる条件（期間・トラック・種別・条件・場・距離・頭数・除外）だけで絞る。</summary>
    public bool MatchesBeforePrediction(BacktestRace r)
    {
        // Both ends are inclusive, so races on FromDate and on ToDate both pass.
        if (string.CompareOrdinal(r.RaceDate, FromDate) < 0
            || string.CompareOrdinal(r.RaceDate, ToDate) > 0) return false;
        if (!AnySelected(Tracks, SelectedTracks, r)) return false;
        if (!AnySelected(Shubetsu, SelectedShubetsu, r)) return false;
        if (!AnySelected(Joken, SelectedJoken, r)) return false;
        if (!AnySelected(Places, SelectedPlaces, r)) return false;
        // A race exactly at the minimum or maximum distance passes.
        if (MinKyori is { } min && r.Kyori < min) return false;
        if (MaxKyori is { } max && r.Kyori > max) return false;
        // A field size equal to MinTorokuTosu passes.
        if (r.TorokuTosu < MinTorokuTosu) return false;
        if (ExcludeHandicap && r.IsHandicap) return false;
        if (ExcludeWakate && r.IsWakate) return false;
        if (ExcludeChokusen && r.IsChokusen) return false;
        return true;
    }

    /// <summary>全条件。<c>HasFewPastRaces</c> はデータを読んだ後に求まる値なので後から絞る。</summary>
    public bool Matches(BacktestRace r) => MatchesBeforePrediction(r) && (!ExcludeFewPastRaces || !r.HasFewPastRaces);

    /// <summary>選択された項目が1つでも当たれば通す（同じ種類の中は OR、種類を跨ぐと AND）。</summary>
    private static bool AnySelected(
        IReadOnlyList<BacktestOption> options,
        HashSet<string> selected,
        BacktestRace r)
        => options.Any(o => selected.Contains(o.Label) && o.Match(r));
}

/// <summary>内訳の1行（区分名と集計）。</summary>
public sealed record BacktestBreakdownRow(string Label, BacktestStats Stats);
