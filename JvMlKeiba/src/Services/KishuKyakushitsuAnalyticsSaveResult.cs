namespace JvMlKeiba.Services;

/// <summary>
/// 騎手の脚質統計の計算・保存の結果。
/// </summary>
public sealed class KishuKyakushitsuAnalyticsSaveResult
{
    /// <summary>計算した開催日の数</summary>
    public int DateCount;

    /// <summary>計算した騎手の延べ数</summary>
    public int KishuCount;

    /// <summary>途中でキャンセルされたかどうか</summary>
    public bool Cancelled;
}
