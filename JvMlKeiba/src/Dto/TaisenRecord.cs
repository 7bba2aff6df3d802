/*
 * Win, loss and draw counts between two horses, which can be summed with +.
 */
namespace JvMlKeiba.Dto;

/// <summary>対戦成績。同着があるので敗けは Win と合わせたレース数から引けない。</summary>
public readonly record struct TaisenRecord(int Win, int Lose, int Draw)
{
    public int Count => Win + Lose + Draw;

    /// <summary>Win / Count。対戦が組まれていなければ null（0勝 と勝率0% を混同しない）。</summary>
    public double? WinRate => Count == 0 ? null : (double)Win / Count;

    /// <summary>
    /// Draws affect neither flag, so a record with equal wins and losses is neither winning nor
    /// losing.
    /// </summary>
    public bool IsWinning => Win > Lose;
    public bool IsLosing => Lose > Win;

    /// <summary>成績の表記。同着が無ければ 1-0。一度も対戦が組まれていなければ空。</summary>
    public string ToS() => Count == 0 ? "" : Draw > 0 ? $"{Win}-{Lose}-{Draw}" : $"{Win}-{Lose}";

    public static TaisenRecord operator +(TaisenRecord x, TaisenRecord y) => new(x.Win + y.Win, x.Lose + y.Lose, x.Draw + y.Draw);
}
