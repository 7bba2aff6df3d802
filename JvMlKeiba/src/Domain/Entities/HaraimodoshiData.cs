/*
 * Holds one race's payout results per bet type and answers lookups on them: which combinations
 * paid, whether a ticket hit, what a horse number returned, and which bet types were void or
 * specially paid. HaraimodoshiItem formats one combination with its payout and popularity.
 * HaraimodoshiData groups the item arrays by bet type through Groups(), which drives ItemsOf,
 * Hits, PayTexts and Summary. Jogai describes a horse excluded or withdrawn at entry and counts
 * close-of-entry exclusions.
 */
namespace JvMlKeiba.Domain.Entities;

using System.Globalization;
using System.Linq;

/// <summary>払戻 1 件（組・金額・人気）。</summary>
public readonly struct HaraimodoshiItem
{
    public HaraimodoshiItem(string code, long pay, Ninki ninki)
    {
        Code = code ?? "";
        Pay = pay;
        Ninki = ninki;
    }

    public string Code { get; }
    public long Pay { get; }
    public Ninki Ninki { get; }

    public static long PayOf(
        System.Collections.Generic.IEnumerable<HaraimodoshiItem>? items,
        int umaban)
    {
        if (items == null || umaban <= 0)
            return 0;
        long pay = 0;
        foreach (HaraimodoshiItem it in items)
        {
            // Codes are parsed as integers, so "03" matches horse 3. Every matching item is added,
            // so a horse listed more than once gets the sum of its payouts.
            if (int.TryParse(it.Code, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int uma) && uma == umaban)
                pay += it.Pay;
        }
        return pay;
    }

    /// <summary>組の表示（馬番で買う式別は「n番」、順序つきは矢印）。</summary>
    public string ToS(BetType type)
    {
        // Single-horse bet types show the horse number followed by 番, or nothing if Code holds no
        // number. Combination types use the Kumi form, with arrows when order matters.
        if (type.ByUmaban)
        {
            var umaban = new Umaban(Code);
            return umaban.HasValue ? umaban.ToS() + "番" : "";
        }
        var kumi = new Kumi(Code);
        return type.Ordered ? kumi.ToArrowS() : kumi.ToS();
    }

    public string PayS => NumberText.Yen(Pay) + "円";

    public string NinkiS => Ninki.HasValue ? Ninki.ToS() + "人" : "";
}

/// <summary>払戻（1 レース分）。</summary>
public sealed class HaraimodoshiData
{
    public RaceCode RaceCode;
    public HaraimodoshiItem[] Tansho = [], Fukusho = [], Wakuren = [], Umaren = [],
        Wide = [], Umatan = [], Sanrenpuku = [], Sanrentan = [];
    /// <summary>不成立フラグ。単勝/複勝/枠連/馬連/ワイド/（予備）/馬単/3連複/3連単 の順。</summary>
    public bool[] Fuseiritsu = new bool[9];

    /// <summary>特払フラグ。同上の順。</summary>
    public bool[] Tokubarai = new bool[9];

    /// <summary>返還馬番。</summary>
    public HashSet<int> HenkanUmaban = [];
    /// <summary>返還枠番。</summary>
    public HashSet<int> HenkanWakuban = [];
    public HashSet<int> HenkanDoWaku = [];

    public bool HasValue =>
        Tansho.Length + Fukusho.Length + Wakuren.Length + Umaren.Length + Wide.Length
        + Umatan.Length + Sanrenpuku.Length + Sanrentan.Length > 0;

    public bool HasFlags => Fuseiritsu.Any(f => f) || Tokubarai.Any(f => f)
                            || HenkanUmaban.Count > 0;

    /// <summary>式別から Fuseiritsu / Tokubarai の位置を引く。</summary>
    private static int FlagIndex(BetType type)
    {
        // Matches by display name. Index 5 is the reserved slot and nothing maps to it; any name
        // not listed falls to the last slot, 8.
        switch (type.Name)
        {
            case "単勝": return 0;
            case "複勝": return 1;
            case "枠連": return 2;
            case "馬連": return 3;
            case "ワイド": return 4;
            case "馬単": return 6;
            case "三連複": return 7;
            default: return 8;
        }
    }

    public bool IsFuseiritsu(BetType type) => Fuseiritsu[FlagIndex(type)];
    public bool IsTokubarai(BetType type) => Tokubarai[FlagIndex(type)];

    /// <summary>
    /// An unmatched name yields the default tuple, whose items are null, hence the fallback to an
    /// empty array.
    /// </summary>
    public HaraimodoshiItem[] ItemsOf(BetType type) =>
        Groups().FirstOrDefault(g => g.type.Name == type.Name).items ?? [];

    /// <summary>的中判定。その式別の払戻に同じ組があれば的中。</summary>
    public bool Hits(BetType type, string code)
    {
        HaraimodoshiItem[]? items = Groups().FirstOrDefault(g => g.type.Name == type.Name).items;
        // A hit requires exact string equality with a stored Code, so the caller's code must use
        // the same digit format.
        return items != null && items.Any(i => i.Code == code);
    }

    /// <summary>式別ごとの「組 金額 / 組 金額」の払戻行。</summary>
    public IEnumerable<(BetType type, string text)> PayTexts()
    {
        foreach ((BetType type, HaraimodoshiItem[] items) in Groups())
        {
            // Items whose display text comes out empty are dropped, and a bet type with nothing
            // left produces no line.
            var parts = items.Select(i => (code: i.ToS(type), pay: i.PayS))
                .Where(p => p.code != "").Select(p => $"{p.code} {p.pay}").ToList();
            if (parts.Count > 0)
                yield return (type, string.Join(" / ", parts));
        }
    }

    /// <summary>
    /// This order sets the output order of PayTexts and Summary. It differs from the flag order
    /// used by FlagIndex, so a position here is not a flag index.
    /// </summary>
    public (BetType type, HaraimodoshiItem[] items)[] Groups() =>
    [
        (BetType.Tansho, Tansho), (BetType.Fukusho, Fukusho), (BetType.Wakuren, Wakuren),
        (BetType.Umaren, Umaren), (BetType.Umatan, Umatan), (BetType.Wide, Wide),
        (BetType.Sanrenpuku, Sanrenpuku), (BetType.Sanrentan, Sanrentan),
    ];

    /// <summary>式別ごとに「式別名 組 金額 / 組 金額」を横並びにして返す。</summary>
    public string Summary()
    {
        var sb = new System.Text.StringBuilder();
        foreach ((BetType type, HaraimodoshiItem[] items) in Groups())
        {
            var parts = new System.Text.StringBuilder();
            foreach (HaraimodoshiItem i in items)
            {
                string code = i.ToS(type);
                if (code == "")
                    continue;
                if (parts.Length > 0)
                    parts.Append(" / ");
                parts.Append(CultureInfo.InvariantCulture, $"{code} {i.PayS}");
            }
            if (parts.Length == 0)
                continue;
            // Bet types are separated by two full-width spaces, and combinations within a type by
            // " / ".
            if (sb.Length > 0)
                sb.Append("　　");
            sb.Append(type.Name).Append(' ').Append(parts);
        }
        return sb.ToString();
    }
}

/// <summary>除外・出馬投票取消。</summary>
public sealed class Jogai
{
    public RaceCode RaceCode;
    public string UmaCode = "";
    public int TohyoJun;
    public string ShussoKubun = "";
    public string JogaiJotaiKubun = "";

    public const string TosuToolTipText =
        "出馬投票をして、締切で除外された頭数です（抽選に外れた馬と、抽選の対象にならなかった馬）。出走取消は含めません。\n多いほど出走したい馬の多いレースです。";

    public Race? Race;

    public bool IsNotRun => ShussoKubun is "2" or "5" or "6" or "9";
    public bool IsShimekiriJogai => ShussoKubun is "2" or "5";

    /// <summary>prevDate より後、raceDate より前に締切で除外されたことがあるか。</summary>
    public static bool IsJogaiAke(IEnumerable<Jogai> jogais, string? prevDate, string raceDate)
    {
        // Both date bounds are exclusive and compared ordinally, so RaceDate and prevDate must
        // share a fixed-width format that sorts as text. A null prevDate removes the lower bound.
        return jogais.Any(j => j.IsShimekiriJogai && string.CompareOrdinal(j.RaceCode.RaceDate, raceDate) < 0
            && (prevDate == null || string.CompareOrdinal(j.RaceCode.RaceDate, prevDate) > 0));
    }

    public static int? CountJogaiTosu(IReadOnlyCollection<Jogai> jogais)
    {
        // An empty list gives null, meaning no data. A non-empty list with no close-of-entry
        // exclusions gives 0. Each horse counts once however often it was excluded.
        if (jogais.Count == 0)
            return null;
        return jogais.Where(j => j.IsShimekiriJogai).Select(j => j.UmaCode).Distinct().Count();
    }

    /// <summary>
    /// Arms are tried in order, so the combined ("1","5") and ("2","5") cases must stay above the
    /// single-field ones.
    /// </summary>
    public string Label => (JogaiJotaiKubun, ShussoKubun) switch
    {
        ("1", "5") => "除外（再投票、抽選対象外）",
        ("2", "5") => "除外（再投票、非当選）",
        ("1", _) => "除外（抽選対象外）",
        ("2", _) => "除外（非当選）",
        (_, "6") => "出馬投票取消（馬番決定前）",
        (_, "9") => "出馬投票取消",
        _ => "除外",
    };
}
