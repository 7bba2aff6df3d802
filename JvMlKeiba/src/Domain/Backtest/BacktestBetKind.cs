/*
 * Bet kinds for backtests; TanshoOdds shares Tansho's value, so the two cannot be told apart.
 */
namespace JvMlKeiba.Domain.Backtest;

public enum BacktestBetKind
{
    Tansho,
    Fukusho,
    /// <summary>単勝（オッズで払戻を見る。Tansho の別名）。</summary>
    TanshoOdds = Tansho,
}
