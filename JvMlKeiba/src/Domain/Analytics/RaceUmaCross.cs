/*
 * Cross-table result: Cells[r][c] summarises Rows[r] by Columns[c], and HiddenColumns counts
 * columns cut off by the column limit.
 */
namespace JvMlKeiba.Domain.Analytics;

public sealed class RaceUmaCross
{
    public List<RaceUmaSummaryRow> Rows = new();

    public List<RaceUmaSummaryRow> Columns = new();

    public int HiddenColumns;

    public RaceUmaSummaryRow[][] Cells = Array.Empty<RaceUmaSummaryRow[]>();
}
