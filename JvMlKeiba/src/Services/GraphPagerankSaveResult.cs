/*
 * Counts of dates and Uma from a PageRank save, plus a cancellation flag.
 */
namespace JvMlKeiba.Services;

/// <summary>出走グラフ PageRank の保存結果概要</summary>
public sealed class GraphPagerankSaveResult
{
	public int DateCount;
	public int UmaCount;
	public bool Cancelled;
}
