/*
 * Holds the rows loaded by the readers as a row-by-column store, and lets callers add extra whole
 * columns by name. Loaded columns can be reached by position or name; added ones only by name.
 * Column and Matrix are the bulk ways to copy values out, and both read loaded and added columns
 * alike.
 */
namespace JvMlKeiba.Training.Data;

/// <summary>
/// 学習データの読み込み結果。
/// 値は行×列で持つ。読まなかった列は持たない。
/// </summary>
public sealed class TrainingTable
{
    private readonly Dictionary<string, int> _index;
    private readonly ChunkedDoubles _data;

    /// <summary>
    /// These are added columns, each a full array with one value per row; adding a name that is
    /// already here replaces that array.
    /// </summary>
    private readonly Dictionary<string, double[]> _added = new(StringComparer.Ordinal);

    public IReadOnlyList<string> Columns { get; }

    public int RowCount => _data.RowCount;

    internal TrainingTable(IReadOnlyList<string> columns, ChunkedDoubles data)
    {
        Columns = columns;
        _data = data;
        _index = columns.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i, StringComparer.Ordinal);
    }

    /// <summary>
    /// True if the name is a loaded column or an added one.
    /// </summary>
    public bool Has(string column) => _index.ContainsKey(column) || _added.ContainsKey(column);

    /// <summary>新しい列を足す。値の数が行の数と合わないときは使えない。</summary>
    public void AddColumn(string column, double[] values)
    {
        if (values.Length != RowCount)
            throw new ArgumentException("値の数が行の数と合いません");
        if (_index.ContainsKey(column))
            throw new ArgumentException("読んだ列と同じ名前です: " + column);
        _added[column] = values;
    }

    /// <summary>
    /// A loaded column takes priority by name, but AddColumn refuses loaded names, so a name never
    /// lives in both places.
    /// </summary>
    public double this[int row, string column] =>
        _index.TryGetValue(column, out var col) ? _data[row, col]
        : _added.TryGetValue(column, out var values) ? values[row]
        : throw new KeyNotFoundException("学習データに列がありません: " + column);

    /// <summary>
    /// This overload reaches only loaded columns, using their position in Columns.
    /// </summary>
    public double this[int row, int column] => _data[row, column];

    /// <summary>列を 1 本まるごと取る（ない列は例外）。</summary>
    public double[] Column(string column)
    {
        // An added column is returned as the same array it was stored as, so writing to it changes
        // the table; loaded columns are copied into a new array.
        if (_added.TryGetValue(column, out var added))
            return added;
        var c = Index(column);
        var values = new double[RowCount];
        for (var r = 0; r < RowCount; r++)
            values[r] = _data[r, c];
        return values;
    }

    /// <summary>
    /// 行と列を選んで、行優先に並べた配列を作る。
    /// 1 行ずつ必要な列だけ取るので、必要な列だけの表を別に作らない。
    /// </summary>
    /// <param name="columns">取る列（この順序で並ぶ。ない列は例外）</param>
    /// <param name="rows">取る行（この順序で並ぶ）</param>
    public double[] Matrix(IReadOnlyList<string> columns, IReadOnlyList<int> rows)
    {
        var width = columns.Count;
        // For each requested column, source holds its loaded position, or -1 for an added column,
        // whose values are written over that slot after CopyRow.
        var source = new int[width];
        var sourceValues = new double[width][];
        for (var i = 0; i < width; i++)
        {
            if (_added.TryGetValue(columns[i], out var added))
            {
                sourceValues[i] = added;
                source[i] = -1; // あとで added から読む
            }
            else source[i] = Index(columns[i]);
        }

        var hasAdded = sourceValues.Any(a => a != null);
        // The size is computed in long so rows times width is not worked out in int; for example,
        // 3 rows by 2 columns gives 6 values, and row r starts at r * 2.
        var matrix = new double[(long)rows.Count * width];
        for (var r = 0; r < rows.Count; r++)
        {
            var destination = (long)r * width;
            _data.CopyRow(rows[r], source, matrix, destination);
            // Added columns are indexed by the original row number rows[r], so a row listed twice
            // is copied twice.
            if (hasAdded)
                for (var i = 0; i < width; i++)
                    if (sourceValues[i] != null)
                        matrix[destination + i] = sourceValues[i][rows[r]];
        }
        return matrix;
    }

    /// <summary>
    /// Looks up only loaded columns, and throws for any other name, including added columns.
    /// </summary>
    private int Index(string column) =>
        _index.TryGetValue(column, out var i) ? i : throw new KeyNotFoundException("学習データに列がありません: " + column);
}
