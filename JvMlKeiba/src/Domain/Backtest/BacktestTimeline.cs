
/*
 * Builds cumulative money ledgers over race days. Build orders the races by race code, indexes the
 * counted picks by race, and walks the days. For each race it updates three running totals: the
 * picks, every counted horse with Ninki 1, and the odds-proportional spread. After each day it
 * adds one cumulative point to each list. Drawdown and losing streak are tracked per race, for the
 * picks only. Total is the last point of Picks.
 */
namespace JvMlKeiba.Domain.Backtest;

/// <summary>推移表の 1 行。</summary>
/// <param name="Invest">投資額。</param>
/// <param name="Haraimodoshi">払戻金合計。</param>
public sealed record BacktestTimelinePoint(string RaceDate, double Invest, double Haraimodoshi)
{
    /// <summary>回収率 = 払戻 ÷ 投資。投資が 0 なら null。</summary>
    public double? ReturnRate => Invest > 0 ? Haraimodoshi / Invest * 100 : null;
    /// <summary>収支 = 払戻 − 投資。</summary>
    public double Balance => Haraimodoshi - Invest;
}

/// <summary>
/// バックテストの資金推移（帳簿。[ML-36]）。買い目をレース日付順に並べて逐次集計する
/// だけなので、モデルでもデータでも同じ作り方で比べられる。
/// </summary>
public sealed class BacktestTimeline
{
    /// <summary>投資額の単位。</summary>
    public const int Unit = 100;

    /// <summary>
    /// With no days at all, Total is a zero point whose ReturnRate is null.
    /// </summary>
    public BacktestTimelinePoint Total =>
        Picks.Count > 0 ? Picks[^1] : new BacktestTimelinePoint("", 0, 0);

    public int RaceCount, UmaCount;

    /// <summary>ピークから底までの最大の落ち込み。</summary>
    public double MaxDrawdown;
    public string DrawdownFrom, DrawdownTo;

    /// <summary>最長で何レース連続負けているか。</summary>
    public int LongestLosingStreak;

    /// <summary>
    /// 買い目の推移（日付ごとの累計）。
    /// </summary>
    public List<BacktestTimelinePoint> Picks = new();

    /// <summary>1 番人気を買い続けた場合の推移（買い目とは無関係な物差し）。</summary>
    public List<BacktestTimelinePoint> Ninki1 = new();

    /// <summary>オッズ比例の参考の推移。</summary>
    public List<BacktestTimelinePoint> OddsProportional = new();

    /// <summary>
    /// レースを日付順に集計し、日付ごとに 1 行ずつ累計を足して帳簿を作る。
    /// 集計対象外（IsCounted でない）馬は買い目からも 1 番人気からも除く。
    /// </summary>
    public static BacktestTimeline Build(
        IReadOnlyList<BacktestRace> races, IReadOnlyList<BacktestPick> picks,
        BacktestBetKind kind)
    {
        var t = new BacktestTimeline();
        // GroupBy keeps first-appearance order, so days follow race-code order. A date that
        // appears again later is merged into its first group.
        var ordered = races.OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal).ToList();
        // Grouping makes the keys unique, so ToDictionary cannot hit a duplicate. Picks whose race
        // is not in races are never read.
        var byRace = picks.Where(p => p.Uma.IsCounted).GroupBy(p => p.Uma.Race)
            .ToDictionary(g => g.Key, g => g.Select(p => p.Uma).ToList());

        // s and k track pick stake and payback, p1 and p1k the Ninki 1 ledger, e and ek the odds
        // ledger. rolling is the pick balance and drawdownBase is its peak, which starts at 0 so
        // early losses count as drawdown.
        double s = 0, k = 0, p1 = 0, p1k = 0, e = 0, ek = 0, drawdownBase = 0, rolling = 0;
        // from starts at the first date, so a drawdown that happens before any new peak is dated
        // from the first race.
        string from = ordered.Count > 0 ? ordered[0].RaceDate : "";
        int losing = 0;
        foreach (var day in ordered.GroupBy(r => r.RaceDate))
        {
            foreach (var r in day)
            {
                if (byRace.TryGetValue(r, out var group))
                {
                    double sOfR = group.Sum(u => HaraimodoshiOf(u, kind));
                    s += group.Count * Unit;
                    k += sOfR;
                    t.RaceCount++;
                    t.UmaCount += group.Count;
                    rolling += sOfR - group.Count * Unit;
                    // Example: race nets of +200, −100 and −300 give rolling 200 (a new peak),
                    // then 100, then −200. MaxDrawdown becomes 400, running from the peak race's
                    // date to the last race's date.
                    if (rolling > drawdownBase) { drawdownBase = rolling; from = r.RaceDate; }
                    if (drawdownBase - rolling > t.MaxDrawdown)
                    {
                        t.MaxDrawdown = drawdownBase - rolling;
                        t.DrawdownFrom = from;
                        t.DrawdownTo = r.RaceDate;
                    }
                    // Any payback above 0 resets the streak, even one below the stake. Races
                    // without picks neither break nor extend it.
                    losing = sOfR > 0 ? 0 : losing + 1;
                    if (losing > t.LongestLosingStreak) t.LongestLosingStreak = losing;
                }
                // Each counted horse with Ninki 1 is staked separately, whatever the picks were.
                foreach (var u in r.Umas.Where(u => u.IsCounted && u.Ninki.HasValue &&
                    u.Ninki.ToI == 1))
                {
                    p1 += Unit;
                    p1k += HaraimodoshiOf(u, kind);
                }
                // Races with no odds shares add to neither stake nor payback.
                if (ExpectedHaraimodoshi(r, kind) is { } expected)
                {
                    e += Unit;
                    ek += expected;
                }
            }
            // A point is added for every day, even with no picks, repeating the previous totals.
            t.Picks.Add(new BacktestTimelinePoint(day.Key, s, k));
            t.Ninki1.Add(new BacktestTimelinePoint(day.Key, p1, p1k));
            t.OddsProportional.Add(new BacktestTimelinePoint(day.Key, e, ek));
        }
        return t;
    }

    /// <summary>
    /// その馬券で返る払戻（100 円あたり）。単勝は 1 着ならオッズ × 100、
    /// それ以外の馬券は複勝払戻を使う。
    /// </summary>
    public static double HaraimodoshiOf(BacktestUma u, BacktestBetKind kind) =>
        kind != BacktestBetKind.TanshoOdds ? u.FukushoPay
        : u.Chakujun.IsWin && u.Odds.HasValue ? u.Odds.ToF * Unit : 0;

    /// <summary>
    /// One Unit is staked per race and spread by odds share, so the expected payback is the
    /// share-weighted sum of the per-horse payback. A null from OddsShares passes through as null.
    /// </summary>
    private static double? ExpectedHaraimodoshi(BacktestRace race, BacktestBetKind kind)
    {
        var shares = BacktestUma.OddsShares(race);
        return shares?.Sum(x => x.Share * HaraimodoshiOf(x.Uma, kind));
    }
}
