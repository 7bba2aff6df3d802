namespace JvMlKeiba.Services;

/// <summary>調教師分析の差分保存の結果。</summary>
public sealed class ChokyoshiAnalyticsSaveResult
{
    /// <summary>この回に新たに確定していた日数。</summary>
    public int DateCount;

    /// <summary>保存した行数。</summary>
    public int SavedCount;

    /// <summary>画面の終了などで保存を打ち切ったとき true（確定した日までは保存済み）。</summary>
    public bool Cancelled;
}
