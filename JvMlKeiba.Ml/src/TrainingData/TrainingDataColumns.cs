using System.Collections.Generic;

namespace JvMlKeiba.Ml.TrainingData;

/// <summary>学習データの列のうち、行を見分けるための列（特徴量にしない。整数のまま読む）。</summary>
public static class TrainingDataColumns
{
    public const string RaceCode = "current_race_code";
    public const string RaceDate = "current_race_date";
    public const string UmaCode = "current_uma_code";

    private static readonly HashSet<string> Ids = [RaceCode, RaceDate, UmaCode];

    /// <summary>ID 列か。過去走のレースコード（<c>1_race_code</c> など）も含む。</summary>
    public static bool IsId(string column) =>
        Ids.Contains(column) || column.EndsWith("_race_code", System.StringComparison.Ordinal);
}
