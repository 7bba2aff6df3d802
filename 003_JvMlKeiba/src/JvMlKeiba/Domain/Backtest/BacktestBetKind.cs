namespace JvMlKeiba.Domain.Backtest;

public enum BacktestBetKind
{
    Tansho,
    Fukusho,
}
