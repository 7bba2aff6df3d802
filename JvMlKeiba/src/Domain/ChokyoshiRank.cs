/*
 * Turns a trainer's top-two finish ratio and entry count into a rank stored as an odd value from 1
 * to 11 and shown as A to F, where lower values are stronger.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 調教師の連対率から決まる A 〜 F のランク。値が小さいほど強い。
///
/// <para>該当数が <see cref="MinTotal"/> 未満は集計の母数が小さいので D にする。</para>
/// </summary>
public readonly struct ChokyoshiRank
{
    /// <summary>この該当数未満のランクは D とする（母数が小さいと率が振れる）。</summary>
    public const int MinTotal = 30;

    public int Value {get;}

    /// <summary>
    /// Any value other than the six odd ranks falls back to 9 (E), so Value always holds one of 1,
    /// 3, 5, 7, 9 or 11.
    /// </summary>
    public ChokyoshiRank(int value) => Value = value is 1 or 3 or 5 or 7 or 9 or 11 ? value : None.Value;

    /// <summary>ランクを決められないときの値（E）。</summary>
    public static ChokyoshiRank None => new(9);

    public static ChokyoshiRank Calculate(double? rentaiRatio, int? total)
    {
        // A missing ratio gives D when the count is also missing and E otherwise. A count below 30
        // gives D even with a high ratio, so a ratio of 0.40 over 12 runs is D, not A.
        if (rentaiRatio is null) return new ChokyoshiRank(total is null ? 7 : 9);
        if (total is < MinTotal) return new ChokyoshiRank(7);
        return new ChokyoshiRank(rentaiRatio switch
        {
            >= 0.30 => 1,
            >= 0.20 => 3,
            >= 0.15 => 5,
            >= 0.10 => 7,
            >= 0.05 => 9,
            _ => 11,
        });
    }

    public string ToS() => Value switch
    {
        1 => "A",
        3 => "B",
        5 => "C",
        7 => "D",
        9 => "E",
        11 => "F",
        _ => "E",
    };

    public static ValueChoices Choices {get;} = ValueChoices.OrderedOf(new[] {1, 3, 5, 7, 9, 11}.Select(v => ((double)v, new ChokyoshiRank(v).ToS())));
}
