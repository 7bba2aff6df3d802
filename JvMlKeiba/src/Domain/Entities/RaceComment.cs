namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// レース単位の予想印・予想コメント1件。
/// </summary>
public sealed class RaceComment
{
    /// <summary>このコメントが属するレース。</summary>
    public RaceCode RaceCode;

    /// <summary>予想印。</summary>
    public string Mark = "";

    /// <summary>予想コメント。</summary>
    public string Comment = "";

    /// <summary>予想印とコメントが両方空なら true。</summary>
    public bool IsEmpty => Mark == "" && Comment == "";
}
