namespace JvMlKeiba.Domain.Analytics;

/// <summary>着別度数（出走数・1着・2着・3着・着外）。集計値の保存は この 5 値の並び。</summary>
public readonly record struct ChakuCount(int Total, int Chaku1, int Chaku2, int Chaku3, int Chakugai)
{
    /// <summary>率。分母が 0 なら null。</summary>
    public static double? Ratio(int num, int den) => den == 0 ? null : (double)num / den;

    /// <summary>着順（1 以上）の並びから数える。0 以下（着順なし）は数えない。</summary>
    public static ChakuCount Of(IEnumerable<int> chakujun)
    {
        int total = 0, c1 = 0, c2 = 0, c3 = 0;
        foreach (var c in chakujun)
        {
            if (c <= 0) continue;
            total++;
            if (c == 1) c1++; else if (c == 2) c2++; else if (c == 3) c3++;
        }
        // Chakugai is whatever is left, so the five values always agree. For [1, 3, 5, 0] the 0 is
        // skipped, giving Total 3, Chaku1 1, Chaku3 1, Chakugai 1.
        return new(total, c1, c2, c3, total - c1 - c2 - c3);
    }

    public double? WinRatio => Ratio(Chaku1, Total);
    public double? RentaiRatio => Ratio(Chaku1 + Chaku2, Total);
    public double? FukushoRatio => Ratio(Chaku1 + Chaku2 + Chaku3, Total);
}
