/*
 * A payout tally row that passes one index-rank run's finish position and win and place payouts to
 * PayoutRow.Add.
 */
namespace JvMlKeiba.Domain;

/// <summary>指標の順位ごと（または条件の値ごと）の成績の1行。</summary>
public sealed class IndexRankRow : PayoutRow
{
    public void Add(Analytics.IndexRankRun run) => Add(run.Chakujun, run.TanshoPay, run.FukushoPay);
}
