/*
 * Checks whether one year of the per-year training data file holds the same values as that year's
 * rows in the CSV, and returns an exit code. The column list is taken from the year's file and
 * passed to both readers, so both tables share one column order. The CSV rows are kept only when
 * current_race_date falls inside the year. Cells are then paired by row index, so both sources
 * must list the year's rows in the same order. The result is 0 when every cell matches, and 3 when
 * the row counts or any cells differ.
 */
using System.Diagnostics;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Training.Data;

namespace JvMlKeiba.Training;

/// <summary>
/// 学習用データファイル（.nc。作り直した版）と旧版（学習用データ.csv）が同じ中身かどうかを確かめる。
/// 指定した年の行だけを比べ、食い違った列ごとに件数と最初の食い違いを出す。
/// </summary>
static class DataCheck
{
    public static int Run(string folderPath, string csv, int year)
    {
        var sw = Stopwatch.StartNew();
        var folder = new TrainingDataFolder(folderPath);
        string[] columns;
        using (var reader = new TrainingDataReader(folder.FileOf(year))) columns = reader.Columns.ToArray();
        var dateSlot = Array.IndexOf(columns, "current_race_date");
        // The date is compared as a yyyymmdd number. For year 2020, from is 20200101 and to is
        // 20201231.
        var from = year * 10000D + 101;
        var to = year * 10000D + 1231;

        var training = TrainingFileReader.Read(folder, new[] { year }, columns, null, null, false);
        Console.WriteLine($"ファイル: {training.RowCount:N0} 行・{columns.Length:N0} 列（{sw.Elapsed.TotalSeconds:F0} 秒）");
        // The filter receives each CSV row as an array in the order of columns, so dateSlot finds
        // the date in it.
        var csvTable = TrainingCsvReader.Read(csv, columns, row => row[dateSlot] >= from && row[dateSlot] <= to, null, false);
        Console.WriteLine($"CSV    : {csvTable.RowCount:N0} 行（{sw.Elapsed.TotalSeconds:F0} 秒）");
        // Cells are paired by row index, so unequal counts would misalign every row. The method
        // stops with the same code it uses for a content mismatch.
        if (training.RowCount != csvTable.RowCount)
        {
            Console.WriteLine("行の数が違います");
            return 3;
        }

        // 1つの列は何行も食い違うので、食い違った列を数える（どの行が食い違ったかも、1つ残しておく）
        var differing = new Dictionary<string, int>();
        var firstOf = new Dictionary<string, string>();
        var columnCount = columns.Length;
        for (int row = 0; row < training.RowCount; row++)
            for (int c = 0; c < columnCount; c++)
            {
                var a = training[row, c];
                var b = csvTable[row, c];
                // If the cells are doubles, Equals treats two NaN values as equal, where == would
                // report every missing value as a difference.
                if (a.Equals(b)) continue;
                var name = columns[c];
                differing[name] = differing.GetValueOrDefault(name) + 1;
                // TryAdd keeps only the first recorded mismatch per column. Rows are the outer
                // loop, so that is the lowest differing row.
                firstOf.TryAdd(name, $"{row} 行目: ファイル {a:R} / CSV {b:R}");
            }
        if (differing.Count == 0)
        {
            Console.WriteLine($"全部一致（{training.RowCount:N0} 行 × {columnCount:N0} 列。{sw.Elapsed.TotalSeconds:F0} 秒）");
            return 0;
        }
        Console.WriteLine($"食い違い {differing.Count} 列");
        // At most 30 columns are printed, those with the most mismatches first.
        foreach (var (name, count) in differing.OrderByDescending(x => x.Value).Take(30))
            Console.WriteLine($"  {name}: {count} 件（{firstOf[name]}）");
        return 3;
    }
}
