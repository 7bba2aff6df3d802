/*
 * Ranks runners by known pre-race ability plus RI aptitude and keeps up to five. It then formats
 * them as a line of rounded values, inserting a separator wherever the gap to the next value is at
 * least BreakGap, and adds their population standard deviation.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Rating;

namespace JvMlKeiba.Domain.Ri;

/// <summary>適性RI の上位5頭と、その標準偏差</summary>
public sealed class TopAptitudeRi
{
    /// <summary>個数（5）</summary>
    public const int Count = 5;

    /// <summary>折れ線に割り込みを入れるギャップ（pt）</summary>
    public const double BreakGap = 5.0;

    public const string ToolTipText =
        "適性RI の上位5頭と標準偏差\n" +
        "2 未満は混戦、2〜4 は普通、4〜6 はやや堅め、6 以上は堅い";

    /// <summary>上位の馬と値（最大5頭）</summary>
    public IReadOnlyList<Entry> Top { get; }

    private TopAptitudeRi(IReadOnlyList<Entry> top) => Top = top;

    /// <summary>馬と値</summary>
    public readonly record struct Entry(int Umaban, double Value);

    /// <summary>対象の馬が2頭未満なら null</summary>
    public static TopAptitudeRi? Of(IEnumerable<RaceUma> raceUmaList)
    {
        // Horses whose pre-race RI has no known ability are dropped before ranking. Equal values
        // are ordered by lower horse number, so the order is fixed.
        var top = raceUmaList
            // 出走しない馬と馬番の無い馬は外す
            .Where(static h => !h.IsScratched && h.Umaban.HasValue)
            .Where(static h => RiState.KnownAbility(h.PreRaceRi) != null)
            .Select(static h => new Entry(h.Umaban!.ToI, ValueOf(h)))
            .OrderByDescending(static e => e.Value).ThenBy(static e => e.Umaban)
            .ToList();
        // With two or more ranked horses, Top always holds between two and five entries, so Spread
        // is never taken over a single value.
        if (top.Count < 2) return null;
        return new TopAptitudeRi(top.Take(Count).ToList());
    }

    /// <summary>
    /// The null-forgiving operator relies on the filter in Of; a missing aptitude adds 0.
    /// </summary>
    private static double ValueOf(RaceUma h)
        => RiState.KnownAbility(h.PreRaceRi)!.Value + RiAptitude.Of(h, RiKind.Ri).GetValueOrDefault();

    /// <summary>折れ線に割り込みを入れるか</summary>
    public bool BreaksAfter(int i) => i + 1 < Top.Count && Top[i].Value - Top[i + 1].Value >= BreakGap;

    /// <summary>上位5頭の標準偏差（参考値）</summary>
    public double Spread => PyMath.Pstdev(Top.Select(static e => e.Value).ToList());

    /// <summary>
    /// Values are rounded only for display, while breaks use the unrounded ones. For example, 90.4,
    /// 88.0 and 80.2 have gaps of 2.4 and 7.8, which gives "90 88 | 80".
    /// </summary>
    public static string ValueText(Entry e) => PyMath.Format(e.Value, 0);

    public string SpreadText => $"({PyMath.Format(Spread, 1)})";

    /// <summary>値を 「93 82 | 77 71」の形で返す</summary>
    public string ValuesText
        => string.Concat(Top.Select((e, i) => ValueText(e) + (i + 1 < Top.Count ? (BreaksAfter(i) ? " | " : " ") : "")));

    /// <summary>値と標準偏差をまとめた全文</summary>
    public string Text => $"{ValuesText} {SpreadText}";
}
