/*
 * Builds the rows that pair a chosen axis horse with every other runner, for quinella, exacta or
 * wide odds. JikuOddsKind is a fixed cycle of three bet kinds that are compared by reference, and
 * JikuOddsSource carries whichever odds snapshots are loaded. Build walks the runners in
 * horse-number order, gets each pair's odds through OddsOf, and marks rows as hits when payout
 * data is given.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;

namespace JvMlKeiba.Services;

/// <summary>馬連/馬単/ワイドの軸相手一覧の 1 行（軸馬を含む組と、そのオッズ。
/// 馬単は軸馬を先頭とする）。</summary>
public readonly record struct UmarenJikuItem(int A, int B, Odds Odds, bool Hit = false,
    string Separator = "-")
{
    /// <summary>
    /// For example, A 3, B 7 and "-" give "3-7".
    /// </summary>
    public string KumiText => $"{A}{Separator}{B}";
    public string Text => $"{KumiText} {Odds.ToS()}";
}

/// <summary>軸相手一覧の券種（馬連/馬単/ワイド）。Next で次の券種へ順に切り替わる。</summary>
public sealed class JikuOddsKind
{
    public static readonly JikuOddsKind Umaren = new("馬連", BetType.Umaren, "-");
    public static readonly JikuOddsKind Umatan = new("馬単", BetType.Umatan, "→");
    public static readonly JikuOddsKind Wide = new("ワイド", BetType.Wide, "-", "ワイドオッズ（下）");

    /// <summary>
    /// This array fixes the cycle that Next follows: Umaren, Umatan, Wide, then back to Umaren
    /// through the modulo.
    /// </summary>
    private static readonly JikuOddsKind[] Order = [Umaren, Umatan, Wide];

    public string Name { get; }
    public BetType BetType { get; }
    public string Separator { get; }
    public string Title { get; }

    private JikuOddsKind(string name, BetType betType, string separator, string? title = null)
    {
        Name = name;
        BetType = betType;
        Separator = separator;
        // Only Wide passes its own title; the other kinds get their name followed by "オッズ".
        Title = title ?? name + "オッズ";
    }

    public JikuOddsKind Next => Order[(Array.IndexOf(Order, this) + 1) % Order.Length];
}

/// <summary>軸相手一覧の券種ごとのオッズ（馬連 O2 / 馬単 O4 / ワイド O3）。
/// 無いものは null。</summary>
public sealed class JikuOddsSource
{
    public O2Snapshot? Umaren;
    public O4Snapshot? Umatan;
    public O3Snapshot? Wide;
}

public static class UmarenJiku
{
    /// <summary>馬連オッズで軸馬と各相手の組を馬番順に並べる。
    /// <paramref name="haraimodoshi"/> を渡すと組ごとに的中も入れる。</summary>
    public static IReadOnlyList<UmarenJikuItem> Build(O2Snapshot? o2, RaceUma? jiku,
        IEnumerable<RaceUma> entries, HaraimodoshiData? haraimodoshi = null)
        => Build(JikuOddsKind.Umaren, new JikuOddsSource { Umaren = o2 }, jiku, entries, haraimodoshi);

    /// <summary>券種を指定して軸馬と各相手の組を馬番順に並べる。馬単は軸馬を 1 着側とする。</summary>
    public static IReadOnlyList<UmarenJikuItem> Build(JikuOddsKind kind, JikuOddsSource source,
        RaceUma? jiku, IEnumerable<RaceUma> entries,
        HaraimodoshiData? haraimodoshi = null)
    {
        // The result is empty when there is no source or no axis, or when the axis is scratched or
        // has no horse number.
        if (source is null || jiku is null || jiku.IsScratched || !jiku.Umaban.HasValue) return Array.Empty<UmarenJikuItem>();
        // Only the snapshot matching kind is checked, and OddsOf relies on this check for its
        // null-forgiving accesses.
        bool hasOdds = kind == JikuOddsKind.Umaren ? source.Umaren is not null
            : kind == JikuOddsKind.Umatan ? source.Umatan is not null : source.Wide is not null;
        if (!hasOdds) return Array.Empty<UmarenJikuItem>();
        int jiku0 = jiku.Umaban.ToI;
        var rows = new List<UmarenJikuItem>();
        foreach (var horse in entries
            .Where(h => h.Umaban.HasValue && !h.IsScratched)
            .OrderBy(h => h.Umaban.ToI))
        {
            int a = horse.Umaban.ToI;
            if (a == jiku0) continue;
            var odds = OddsOf(kind, source, jiku0, a);
            // Pairs with no odds record, or a record without a value, are left out rather than
            // shown blank.
            if (odds is null || !odds.Value.HasValue) continue;
            // Exacta keeps the axis first, while the other kinds put the smaller number first:
            // axis 7 with runner 3 gives 7→3 for exacta but 3-7 otherwise.
            int A = kind == JikuOddsKind.Umatan ? jiku0 : Math.Min(jiku0, a);
            int B = kind == JikuOddsKind.Umatan ? a : Math.Max(jiku0, a);
            rows.Add(new UmarenJikuItem(A, B, odds.Value,
                haraimodoshi?.Hits(kind.BetType, $"{A:D2}{B:D2}") ?? false, kind.Separator));
        }
        return rows;
    }

    private static Odds? OddsOf(JikuOddsKind kind, JikuOddsSource source, int jiku, int other)
    {
        if (kind == JikuOddsKind.Umatan)
            return source.Umatan!.FindUmatan(jiku, other, out var e) ? e.Odds : null;
        // ワイドは下側オッズを使う。画面名は「ワイドオッズ（下）」
        if (kind == JikuOddsKind.Wide)
            return source.Wide!.FindWide(jiku, other, out var w) ? w.OddsLow : null;
        // Any kind other than exacta and wide reads quinella odds.
        return source.Umaren!.FindUmaren(jiku, other, out var u) ? u.Odds : null;
    }
}
