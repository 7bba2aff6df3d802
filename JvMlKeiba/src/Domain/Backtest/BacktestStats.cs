
/*
 * Holds hit-rate and return-rate figures in two modes. OfUmas counts the real finishes of counted
 * horses. Expected spreads each race's stake over its horses by odds share and stores fractional
 * sums in private fields, with IsExpected switching the ratio properties over to them. In both
 * modes Count is the common denominator. Because each bet is 100, a return is payback per bet
 * times 100 as a percentage.
 */
namespace JvMlKeiba.Domain.Backtest;

/// <summary>的中率・回収率の集計値（投資額は常に 100 円）。</summary>
public sealed class BacktestStats
{
    public int Count;
    /// <summary>1〜3着 の頭数（= 複勝入線）。</summary>
    public int Chaku1, Chaku2, Chaku3;
    public double WinOddsSum;
    /// <summary>払戻金合計（100 円あたり）。</summary>
    public long FukushoPaySum;

    public bool IsExpected { get; private set; }
    private double _expectedWin, _expectedRentai, _expectedFukusho, _expectedFukushoPay;

    /// <summary>連対 = <see cref="Chaku1"/> + <see cref="Chaku2"/>。</summary>
    public int Rentai => Chaku1 + Chaku2;
    /// <summary>複勝入線 = <see cref="Chaku1"/> + <see cref="Chaku2"/> + <see cref="Chaku3"/>。</summary>
    public int Fukusho => Chaku1 + Chaku2 + Chaku3;

    /// <summary>
    /// Example: Count 10 with Chaku1 2 gives 20.0. In expected mode the numerator is a sum of
    /// fractional shares.
    /// </summary>
    public double? WinRatio => IsExpected ? Ratio(_expectedWin) : Ratio(Chaku1);
    public double? RentaiRatio => IsExpected ? Ratio(_expectedRentai) : Ratio(Rentai);
    public double? FukushoRatio => IsExpected ? Ratio(_expectedFukusho) : Ratio(Fukusho);

    /// <summary>
    /// Example: 10 picks with one winner at odds 5.2 gives 5.2 / 10 × 100 = 52.0. In expected mode
    /// WinOddsSum holds share × odds sums instead.
    /// </summary>
    public double? TanshoReturn => Count > 0 ? WinOddsSum / Count * 100 : null;

    /// <summary>複勝回収率（%）。対象が無ければ null。</summary>
    public double? FukushoReturn => Count > 0
        ? (IsExpected ? _expectedFukushoPay / 100 : FukushoPaySum / 100d) / Count * 100
        : null;

    /// <summary>的中馬の単勝オッズの平均。的中が無ければ null。</summary>
    public double? AverageWinOdds => !IsExpected && Chaku1 > 0 ? WinOddsSum / Chaku1 : null;

    /// <summary>
    /// An empty set yields null rather than 0 or NaN.
    /// </summary>
    private double? Ratio(double n) => Count > 0 ? n / Count * 100 : null;

    /// <summary>オッズ比例の参考（100 円あたりの期待値の合計）。</summary>
    public static BacktestStats Expected(IEnumerable<BacktestRace> races)
    {
        var s = new BacktestStats { IsExpected = true };
        foreach (var race in races)
        {
            // Races where OddsShares returns null add nothing, not even to Count.
            var shares = BacktestUma.OddsShares(race);
            if (shares == null) continue;  // 配分が作れないレースは含めない
            // Count grows once per race, not once per horse, so expected ratios are per race.
            s.Count++;
            foreach (var (u, share) in shares)
            {
                int c = u.Chakujun.ToI;
                // Summing share × odds gives the expected payback per unit stake, which
                // TanshoReturn then averages over races.
                if (c == 1) { s._expectedWin += share; s.WinOddsSum += share * u.Odds.ToF; }
                if (c is >= 1 and <= 2) s._expectedRentai += share;
                if (c is >= 1 and <= 3) s._expectedFukusho += share;
                // The share-weighted FukushoPay is divided by 100 in FukushoReturn, the same as
                // the real sum.
                s._expectedFukushoPay += share * u.FukushoPay;
            }
        }
        return s;
    }

    public static BacktestStats Of(IEnumerable<BacktestPick> picks) =>
        OfUmas(picks.Select(p => p.Uma));

    public static BacktestStats OfUmas(IEnumerable<BacktestUma> umas)
    {
        var s = new BacktestStats();
        // Horses that are not IsCounted add to neither Count nor any sum.
        foreach (var u in umas.Where(u => u.IsCounted))
        {
            s.Count++;
            switch (u.Chakujun.ToI)
            {
                // A winner without odds still counts as a hit but adds nothing to WinOddsSum. This
                // lowers both TanshoReturn and AverageWinOdds.
                case 1: s.Chaku1++; if (u.Odds.HasValue) s.WinOddsSum += u.Odds.ToF; break;
                case 2: s.Chaku2++; break;
                case 3: s.Chaku3++; break;
            }
            // FukushoPay is added for every counted horse whatever its finish.
            s.FukushoPaySum += u.FukushoPay;
        }
        return s;
    }
}
