/*
 * Flags popular horses (1st to 3rd favourite) that may finish outside the top three, by counting
 * warning signs. FactorsOfRace reads each horse's signs from race and past-race entities through
 * FactorsOf, and ApplyModelRank later redoes the model-rank sign from predictions. Evaluate looks
 * up the horse's popularity row, needs enough signs, and picks the flop rate by sign count next to
 * that popularity's average.
 */
using System.Globalization;
using System.Linq;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Domain;

/// <summary>
/// 過剰人気（飛びリスク）検知。人気馬の飛び率（着外率）を動かす兆候を数え、
/// 兆候の数に応じた飛び率と、同人気の平均飛び率を出す。
/// </summary>
public sealed class FlopRiskInput
{
    /// <summary>
    /// Every field is optional: a null value never adds a sign, because comparisons with null are
    /// false.
    /// </summary>
    public int? Ninki;
    public int? RiRank;
    public double? AbilityChange;
    public int? DaysSincePrev;
    public int? ModelRank;
    public bool TrackChange;
    public bool JogaiAke;
}

/// <summary>
/// Result of Evaluate: the popularity, the signs found, the chosen flop rate and the popularity's
/// average, all in percent.
/// </summary>
public sealed class FlopRisk
{
    /// <summary>兆候として扱う順位（この順位以下）。</summary>
    public const int LowRankFrom = 4;

    /// <summary>1-3着を当てるモデル名。</summary>
    public const string ModelName = "fukusho";

    /// <summary>人気別の飛び率（人気 → 平均, [兆候なし, 兆候1つ, 兆候2つ以上]）</summary>
    private static readonly Dictionary<int, (double Average, double[] Rates)> Rates = new()
    {
        [1] = (34.2, new[] { 31.2, 40.3, 47.8 }),
        [2] = (47.6, new[] { 44.8, 50.0, 56.4 }),
        [3] = (58.7, new[] { 56.7, 59.4, 63.4 }),
    };

    public int Ninki { get; }
    public IReadOnlyList<FlopFactor> Factors { get; }
    public double Rate { get; }
    public double Average { get; }

    /// <summary>表示テキスト化用（例「飛ぶ率 47.6%（2番人気の平均 50.0%）」）。</summary>
    public string RateText => string.Create(CultureInfo.InvariantCulture,
        $"飛ぶ率 {Rate:0.0}%（{Ninki}番人気の平均 {Average:0.0}%）");

    private FlopRisk(int ninki, IReadOnlyList<FlopFactor> factors, double rate, double average) =>
        (Ninki, Factors, Rate, Average) = (ninki, factors, rate, average);

    /// <summary>兆候の表示文言。</summary>
    public static string NameOf(FlopFactor f) => f switch
    {
        FlopFactor.LowRiRank => "RI の力が4位以下",
        FlopFactor.StrongerMembers => "前走より相手が強い",
        FlopFactor.LongLayoff => "半年以上の休み明け",
        FlopFactor.TrackChange => "芝ダの替わり",
        FlopFactor.JogaiAke => "除外明け",
        FlopFactor.LowModelRank => "1-3着モデルが4位以下",
        _ => f.ToString(),
    };

    /// <summary>入力値から兆候を読み取る。</summary>
    public static List<FlopFactor> FactorsOf(FlopRiskInput i)
    {
        // The signs are a RI rank of 4 or lower, a change of -5 or less, a layoff of 180 days or
        // more, a track change, a return after exclusion, and a model rank of 4 or lower.
        var factors = new List<FlopFactor>();
        if (i.RiRank >= LowRankFrom) factors.Add(FlopFactor.LowRiRank);
        if (i.AbilityChange is <= -5) factors.Add(FlopFactor.StrongerMembers);
        if (i.DaysSincePrev >= 180) factors.Add(FlopFactor.LongLayoff);
        if (i.TrackChange) factors.Add(FlopFactor.TrackChange);
        if (i.JogaiAke) factors.Add(FlopFactor.JogaiAke);
        if (i.ModelRank is >= LowRankFrom) factors.Add(FlopFactor.LowModelRank);
        return factors;
    }

    /// <summary>レース内の各馬の兆候 LowModelRank を、1-3着モデルの予測順位で付け直す。
    /// 兆候が未設定の馬はそのまま。</summary>
    public static void ApplyModelRank(IEnumerable<RaceUma> entries)
    {
        // Horses whose signs were never set (null) are skipped; for the rest any old model sign is
        // removed first, so a horse without a fukusho prediction ends up without it.
        foreach (var h in entries)
        {
            if (h.FlopFactors is not { } nums) continue;
            var factors = nums.Where(f => f != FlopFactor.LowModelRank).ToList();
            if (h.Predictions?.GetValueOrDefault(ModelName) is { Rank: >= LowRankFrom })
                factors.Add(FlopFactor.LowModelRank);
            h.FlopFactors = factors;
        }
    }

    /// <summary>レースの各馬の兆候を「今の」エンティティ状態から読み取る。
    /// 取消馬は null。相手関係と芝ダ替わりは、各馬の直前の芝ダ結果レースと比べる。</summary>
    public static Dictionary<RaceUma, List<FlopFactor>> FactorsOfRace(
        Race? race, IReadOnlyList<RaceUma> entries,
        Func<string, IEnumerable<Jogai>?>? jogaisOf)
    {
        // Scratched horses and unknown abilities are left out, so RI rank is counted only among
        // runners with a known ability.
        var live = entries.Where(h => !h.IsScratched).ToList();
        var members = live.Select(h => RiState.KnownAbility(h.PreRaceRi))
            .Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // Falls back to the first runner's race date when no race is given.
        var raceDate = race?.RaceCode.RaceDate ?? live.FirstOrDefault()?.RaceCode.RaceDate;
        var result = new Dictionary<RaceUma, List<FlopFactor>>();
        foreach (var h in entries)
        {
            // Scratched horses get a null entry, not an empty list, so callers must check for it.
            if (h.IsScratched) { result[h] = null!; continue; }
            var prev = PreviousRace.FindLastRan(h.PastRaces);
            // The first entry in PastRaces that was run and has a shiba/dirt result is the race
            // used for the member change and the track change.
            var lastTurf = h.PastRaces?.FirstOrDefault(p => !p.IsScratched && p.Race?.IsJraShibaDirtResult == true);
            var ri = RiState.KnownAbility(h.PreRaceRi);
            result[h] = FactorsOf(new FlopRiskInput
            {
                RiRank = RiState.RankOf(ri, members),
                AbilityChange = lastTurf?.Race.Level?.MemberAbility is { } prevAbility && race?.PreRaceAbility is { } curAbility
                    ? prevAbility - curAbility : null,
                DaysSincePrev = PreviousRace.DaysSince(prev, raceDate),
                TrackChange = lastTurf is not null && race is not null && lastTurf.Race.Track.IsShiba != race.Track.IsShiba,
                JogaiAke = jogaisOf is not null && raceDate is not null
                    && Jogai.IsJogaiAke(jogaisOf(h.UmaCode), prev?.RaceCode.RaceDate, raceDate),
            });
        }
        return result;
    }

    /// <summary>兆候を数えて判定する。1番人気は兆候1つ以上、2・3番人気は2つ以上で判定し、
    /// それ未満なら null。同人気の行が無い（テーブル外）なら null。</summary>
    public static FlopRisk? Evaluate(FlopRiskInput input)
    {
        // Only popularity 1 to 3 has a row; anything else or null gives no result.
        if (input.Ninki is not { } ninki || !Rates.TryGetValue(ninki, out var row))
            return null;

        var factors = FactorsOf(input);

        // A 2nd favourite with three signs gets index min(3, 2) = 2, so a rate of 56.4 against an
        // average of 47.6; a 1st favourite with one sign gets 40.3.
        var minFactors = ninki == 1 ? 1 : 2;
        if (factors.Count < minFactors)
            return null;

        // 兆候の数（2 以上は 2）を飛び率配列の添え字にする。
        return new FlopRisk(ninki, factors, row.Rates[Math.Min(factors.Count, 2)], row.Average);
    }
}
