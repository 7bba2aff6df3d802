namespace JvMlKeiba.Services;

/// <summary>保存処理の結果。</summary>
public sealed class RiSaveResult
{
    /// <summary>保存したレース数。</summary>
    public int RaceCount;
    /// <summary>保存した出走馬数。</summary>
    public int UmaCount;
    /// <summary>キャンセルされたなら true。</summary>
    public bool Cancelled;
}
