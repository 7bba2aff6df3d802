/*
 * Stores a table of doubles in chunks of 4096 rows, each chunk one flat array of 4096 × Width
 * values, so no single huge array is needed. Add appends rows, the indexer and CopyRow read them,
 * and TransformColumn rewrites one column in place. All of them find row r, column c at chunk r /
 * 4096, offset (r % 4096) × Width + c.
 */
namespace JvMlKeiba.Training.Data;

/// <summary>全件を1本の配列に入れず、行を一定数ずつのチャンクに分けて持つ。</summary>
internal sealed class ChunkedDoubles
{
    private const int RowsPerChunk = 4096;

    private readonly List<double[]> _chunks = [];

    public int Width { get; }

    public int RowCount { get; private set; }

    public ChunkedDoubles(int width)
    {
        Width = width;
    }

    public void Add(double[] row)
    {
        // A new chunk is allocated only when the row count is a multiple of 4096, e.g. row 4096
        // opens the second chunk at offset 0. Only Width values are copied, so the row must hold
        // at least Width values and any extra ones are ignored.
        var at = RowCount % RowsPerChunk;
        if (at == 0)
        {
            _chunks.Add(new double[RowsPerChunk * Width]);
        }

        Array.Copy(row, 0, _chunks[^1], at * Width, Width);
        RowCount += 1;
    }

    public double this[int row, int column] => _chunks[row / RowsPerChunk][(row % RowsPerChunk) * Width + column];

    /// <summary>
    /// 1つの列の値を全行にわたって変換する。
    /// </summary>
    public void TransformColumn(int column, Func<double, double> transform)
    {
        for (var row = 0; row < RowCount; row += 1)
        {
            var chunk = _chunks[row / RowsPerChunk];
            var at = (row % RowsPerChunk) * Width + column;
            chunk[at] = transform(chunk[at]);
        }
    }

    /// <summary>
    /// columnsの順に1行の値をintoのoffsetから写す。位置が負の列はnanにする。
    /// </summary>
    public void CopyRow(int row, int[] columns, double[] into, long offset)
    {
        var source = _chunks[row / RowsPerChunk];
        var at = (row % RowsPerChunk) * Width;
        for (var i = 0; i < columns.Length; i += 1)
        {
            into[offset + i] = columns[i] >= 0 ? source[at + columns[i]] : double.NaN;
        }
    }
}
