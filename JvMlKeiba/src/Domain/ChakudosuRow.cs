namespace JvMlKeiba.Domain;

/// <summary>着度数（1着・2着・3着・着外）の集計行と、その率。</summary>
public class ChakudosuRow
{
    public string Label = "";
    public int Chaku1;
    public int Chaku2;
    public int Chaku3;
    public int Chakugai;

    public int Total => Chaku1 + Chaku2 + Chaku3 + Chakugai;
    public double? WinRatio => RatioOf(Chaku1);
    public double? RentaiRatio => RatioOf(Chaku1 + Chaku2);
    public double? FukushoRatio => RatioOf(Chaku1 + Chaku2 + Chaku3);

    /// <summary>
    /// This is a fraction from 0 to 1, not a percent. It is null when Total is 0.
    /// </summary>
    private double? RatioOf(int count) => Total > 0 ? count / (double)Total : null;

    /// <summary>着順を1件数える。1〜3着以外（4着以下・中止などで 0）は着外。</summary>
    public void CountChakujun(int chakujun)
    {
        switch (chakujun)
        {
            case 1: Chaku1++; break;
            case 2: Chaku2++; break;
            case 3: Chaku3++; break;
            // Any value besides 1–3, including 0 or negatives, counts as 着外.
            default: Chakugai++; break;
        }
    }
}

/// <summary>着度数に単勝・複勝の払戻の合計を足した行。回収率は百分率（100 で元返し）。</summary>
public abstract class PayoutRow : ChakudosuRow
{
    public long TanshoPay;
    public long FukushoPay;

    /// <summary>
    /// Pay is per 100 yen, so pay ÷ runs is already a percent. Example: 850 over 10 runs gives 85.
    /// </summary>
    public double? TanshoReturn => Total > 0 ? TanshoPay / (double)Total : null;
    public double? FukushoReturn => Total > 0 ? FukushoPay / (double)Total : null;

    /// <summary>1走を数える（払戻は100円あたり）。</summary>
    public void Add(int chakujun, long tanshoPay, long fukushoPay)
    {
        CountChakujun(chakujun);
        TanshoPay += tanshoPay;
        FukushoPay += fukushoPay;
    }
}
