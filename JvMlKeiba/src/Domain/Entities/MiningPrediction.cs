namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// JV-Data 予想解析レコード（MLDATA 派生）。
/// 「馬番 → タイム」「馬番 → スコア」を持つ。
/// </summary>
public sealed class MiningPrediction
{
    /// <summary>馬番 → タイム予測。</summary>
    public Dictionary<int, MiningTime> Times = [];

    /// <summary>馬番 → スコア。</summary>
    public Dictionary<int, double> Scores = [];

    /// <summary>タイムの記録区分。</summary>
    public string TimeKubun = "";

    /// <summary>スコアの記録区分。</summary>
    public string ScoreKubun = "";

    /// <summary>
    /// True only when both dictionaries are empty; the kubun strings are not checked, so a record
    /// with only kubun set still counts as empty.
    /// </summary>
    public bool IsEmpty => Times.Count == 0 && Scores.Count == 0;

    /// <summary>記録区分コード → 表示名。</summary>
    public static string KubunName(string code) => code switch
    {
        "1" => "前日予想",
        "2" => "当日予想",
        "3" => "直前予想",
        "7" => "成績",
        _ => "",
    };
}
