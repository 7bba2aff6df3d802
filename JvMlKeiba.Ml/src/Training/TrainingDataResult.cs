namespace JvMlKeiba.Ml.Training;

/// <summary>学習データの抽出の1単位（1年分を1つのプロセスで1つのファイルに）。</summary>
public sealed record TrainingDataExportPart(string Label, string From, string To, string File);

/// <summary>学習データの抽出の結果。</summary>
public sealed class TrainingDataResult
{
    public bool Cancelled { get; set; }
    /// <summary>
    /// The counts are long, which leaves room for totals beyond the int range.
    /// </summary>
    public long RaceCount { get; set; }
    public long RowCount { get; set; }
}
