/*
 * Decides per column whether values get cast to 32-bit float and back. Observe is fed rows to
 * track each column's largest absolute non-NaN value, and Rounds and Apply use that maximum.
 * ForFile marks ID columns so they are never rounded. The intended order is therefore ForFile,
 * then Observe over every row, then Apply.
 */
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Training.Data;

/// <summary>
/// 列ごとに値の最大の絶対値を見て、32bit実数に丸めるかどうかを決める。
/// ID列と「_code」で終わる列、最大の絶対値が16777216以上の列は丸めない。nanは最大値の計算に入れない。
/// </summary>
public sealed class PythonFloat32Rounding(int columns)
{
    /// <summary>
    /// 16777216 is 2^24, above which float32 can no longer hold every integer exactly. A column
    /// reaching that magnitude stays double.
    /// </summary>
    private const double Float32SafeMax = 16777216.0d;

    private readonly double[] _maxAbs = new double[columns];
    private readonly bool[] _isInteger = new bool[columns];

    public void MarkInteger(int column) => _isInteger[column] = true;

    public void Observe(ReadOnlySpan<double> row)
    {
        for (var c = 0; c < row.Length; c += 1)
        {
            var value = row[c];
            if (double.IsNaN(value))
            {
                continue;
            }

            var magnitude = Math.Abs(value);
            if (magnitude > _maxAbs[c])
            {
                _maxAbs[c] = magnitude;
            }
        }
    }

    public bool Rounds(int column, string name) =>
        !_isInteger[column] && !name.EndsWith("_code", StringComparison.Ordinal) && _maxAbs[column] < Float32SafeMax;

    /// <summary>丸める列の値をまとめて32bit実数に丸める。</summary>
    internal void Apply(ChunkedDoubles values, IReadOnlyList<string> columns)
    {
        for (var c = 0; c < columns.Count; c += 1)
        {
            if (Rounds(c, columns[c]))
            {
                // Casting to float and widening back to double leaves a double that float32 can
                // represent exactly, e.g. 0.1 becomes 0.100000001490116....
                values.TransformColumn(c, v => (float)v);
            }
        }
    }

    public static PythonFloat32Rounding ForFile(IReadOnlyList<string> columns)
    {
        var rounding = new PythonFloat32Rounding(columns.Count);
        for (var c = 0; c < columns.Count; c += 1)
        {
            if (TrainingDataColumns.IsId(columns[c]))
            {
                rounding.MarkInteger(c);
            }
        }

        return rounding;
    }
}
