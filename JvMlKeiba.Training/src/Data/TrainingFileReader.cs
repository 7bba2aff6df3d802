/*
 * Builds one TrainingTable from the per-year training files in a folder and reads only the
 * requested columns of the requested years. Years are read in the given order into one chunked
 * store, and every row passes through the rounding tracker and the keep filter. After all years
 * are read, the rounding pass can be applied to the whole table at once.
 */
using JvMlKeiba.Ml.TrainingData;

namespace JvMlKeiba.Training.Data;

/// <summary>
/// 学習データ（年ごとのファイル）の読み込み。
/// 読むのは必要な列だけ・必要な年だけ。
/// </summary>
public static class TrainingFileReader
{
    /// <param name="folder">学習データのフォルダ（年ごとのファイル）</param>
    /// <param name="years">読む年</param>
    /// <param name="columns">取る列（この順序で結果が並ぶ）</param>
    /// <param name="keep">行を残すかどうか</param>
    /// <param name="progress">年を 1 つ読むたびに、その年の行数を渡す</param>
    /// <param name="pythonRounding">読む列の整数再丸めをする</param>
    public static TrainingTable Read(TrainingDataFolder folder, IReadOnlyList<int> years,
        IReadOnlyList<string> columns, Func<double[], bool>? keep = null, Action<string>? progress = null,
        bool pythonRounding = true)
    {
        var width = columns.Count;
        // The integer columns come from the file format itself here, not from scanning values as
        // the CSV reader does.
        var rounding = PythonFloat32Rounding.ForFile(columns);
        var data = new ChunkedDoubles(width);
        var buffer = new double[width];

        string[]? fileColumns = null;
        // An empty years list yields a table with the requested columns and no rows.
        foreach (var year in years)
        {
            var file = folder.FileOf(year);
            if (!File.Exists(file))
                throw new FileNotFoundException($"{year}年の学習データがありません: {file}");

            using var reader = new TrainingDataReader(file);

            // 列の並びは年ごとに違う可能性があるので照合する
            fileColumns ??= [.. reader.Columns];
            if (!reader.Columns.SequenceEqual(fileColumns))
                throw new InvalidDataException($"{year}年の学習データは列が他の年と違います（作り直してください）");

            // The requested names are resolved to file positions against each file; the result is
            // the same for every year because the column lists must match.
            var wanted = columns.Select(reader.ColumnIndex).ToArray(); 

            foreach (var group in reader.ReadGroups(wanted))
            {
                for (var r = 0; r < group.RowCount; r++)
                {
                    // group.Values holds RowCount rows of width values each, row after row, so row
                    // r starts at r * width.
                    Array.Copy(group.Values, r * width, buffer, 0, width);
                    rounding.Observe(buffer);

                    if (keep == null || keep(buffer))
                        data.Add(buffer);
                }
            }

            // This reports the year's full row count from the file, not the number of rows that
            // keep allowed.
            progress?.Invoke($"{year}年: {reader.RowCount:N0} 行");
        }

        // pandas は int64 列だけ再丸めする（この自前ファイルでは元が整数の列）
        if (pythonRounding)
            rounding.Apply(data, columns);

        return new TrainingTable([.. columns], data);
    }
}
