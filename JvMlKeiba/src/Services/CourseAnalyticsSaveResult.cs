/*
 * Reports how many dates and rows were computed, and whether the run was cancelled.
 */
namespace JvMlKeiba.Services;

/// <summary>コース種別集計の計算・保存の結果。</summary>
public sealed class CourseAnalyticsSaveResult
{
    /// <summary>計算した開催日の件数。</summary>
    public int DateCount;
    /// <summary>計算した集計行の件数。</summary>
    public int CourseCount;
    public bool Cancelled;
}
