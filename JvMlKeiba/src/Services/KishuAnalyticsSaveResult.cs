namespace JvMlKeiba.Services;

/// <summary>騎手集計の保存結果。</summary>
public sealed class KishuAnalyticsSaveResult
{
    /// <summary>対象開催日の件数。</summary>
    public int DateCount;

    /// <summary>保存件数。</summary>
    public int SavedCount;

    /// <summary>中断された。</summary>
    public bool Cancelled;
}
