/*
 * Adds one first-stage model's predictions to the table as several columns named
 * "<model>_<output>", one per output in ModelDefinition.Stage1Outputs. Each column starts as all
 * NaN. Every race in the race index is aggregated on its own with IntraRaceAggregation, and the
 * results are written back row by row. The columns can be rounded to float32 before they are
 * added.
 */
using JvMlKeiba.Ml.Stage1;
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Training.Data;

/// <summary>
/// 1段目のモデルの予測値をレース内で集計し（<see cref="IntraRaceAggregation"/>。予測の画面の
/// <c>RacePredictor</c> と同じ）、<c>&lt;モデル名&gt;_probability</c> などの列として表に足す。
/// </summary>
public static class Stage1Outputs
{
    /// <param name="values">行ごとの予測値（予測していない行は NaN）</param>
    /// <param name="pythonRounding">足す列も float32 に丸める（読んだ列と同じ扱い）</param>
    public static void Add(TrainingTable table, string model, double[] values, RaceIndex races, bool pythonRounding)
    {
        // Every column starts filled with NaN, so a row that belongs to no race in the index keeps
        // NaN in all the new columns.
        var columns = ModelDefinition.Stage1Outputs.ToDictionary(o => o, _ => Enumerable.Repeat(double.NaN, table.RowCount).ToArray());
        foreach (var rows in races.Races)
        {
            // NaN predictions go in as null, and positions follow the race's rows, so agg.Ranks[i]
            // and the other per-horse arrays belong to rows[i].
            var agg = IntraRaceAggregation.Compute(rows.Select(r => double.IsNaN(values[r]) ? (double?)null : values[r]).ToList());
            for (var i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                // The probability column is the raw prediction, not an aggregate, so a row with no
                // prediction stays NaN here as well.
                columns["probability"][r] = values[r];
                columns["rank"][r] = agg.Ranks[i] ?? double.NaN;
                columns["hensachi"][r] = agg.Hensachi[i] ?? double.NaN;
                columns["max_diff"][r] = agg.MaxDiff[i] ?? double.NaN;
                // The count and ratio values describe the whole race, so every row of the same
                // race gets the same number.
                columns["hensachi_over_70_count"][r] = agg.HensachiOver70Count;
                columns["hensachi_over_70_ratio"][r] = agg.HensachiOver70Ratio;
                columns["hensachi_over_60_count"][r] = agg.HensachiOver60Count;
                columns["hensachi_over_60_ratio"][r] = agg.HensachiOver60Ratio;
            }
        }
        foreach (var (output, column) in columns)
        {
            // Casting to float and back drops precision, so 0.1 is stored as 0.10000000149011612,
            // which matches how the loaded columns are held when pythonRounding is set.
            if (pythonRounding)
                for (var r = 0; r < column.Length; r++) column[r] = (float)column[r];
            table.AddColumn(model + "_" + output, column);
        }
    }
}
