/*
 * Keeps six finish counts (1st to 5th and out of the top five) parsed from raw strings, and
 * derives totals, win, top-two and top-three ratios and two text forms. Instances can be built
 * from four counts with Of and summed with +, which adds element by element. Ratios are null when
 * there are no races, so an empty record never divides by zero.
 */
using System.Linq;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// 着度数（着回数の 6 要素。
/// 1-着, 2-着, 3-着, 4-着, 5-着, 着外 の順）。
/// </summary>
public readonly struct Chakudosu
{
    /// <summary>
    /// Always six entries after construction, in the order given in the summary.
    /// </summary>
    private readonly int[] _counts;

    /// <summary>着回数（生文字列。1-着, 2-着, 3-着, 4-着, 5-着, 着外 の順）</summary>
    public Chakudosu(IReadOnlyList<string> counts)
    {
        // Input past the sixth item is ignored, and a short or null list leaves the rest at 0.
        _counts = new int[6];
        for (var i = 0; i < 6 && counts is not null && i < counts.Count; i++)
            _counts[i] = VoText.ToInt((counts[i] ?? "").Trim());
    }

    /// <summary>
    /// A default-constructed struct has a null array, so this fallback makes all counts read as 0.
    /// </summary>
    private int[] Counts => _counts ?? new int[6];

    /// <summary>[0]</summary>
    public int Chaku1 => Counts[0];

    /// <summary>[1]</summary>
    public int Chaku2 => Counts[1];

    /// <summary>[2]</summary>
    public int Chaku3 => Counts[2];

    /// <summary>[3+4+5]</summary>
    public int Chakugai => Counts[3] + Counts[4] + Counts[5];

    /// <summary>総数（全6要素の総和）</summary>
    public int TotalRaces => Counts.Sum();

    /// <summary>勝率（[0]/総数、ゼロ除算なら null）</summary>
    public double? WinRatio => TotalRaces == 0 ? null : Chaku1 / (double)TotalRaces;

    /// <summary>連対率（[0]+[1]/総数、ゼロ除算なら null）</summary>
    public double? RentaiRatio => TotalRaces == 0 ? null : (Chaku1 + Chaku2) / (double)TotalRaces;

    /// <summary>複勝率（[0]+[1]+[2]/総数、ゼロ除算なら null）</summary>
    public double? FukushoRatio => TotalRaces == 0 ? null : (Chaku1 + Chaku2 + Chaku3) / (double)TotalRaces;

    /// <summary>6 項目をそのまま "-" 連結した文字列。</summary>
    public string ToS() => string.Join("-", Counts);

    /// <summary>"[0]-[1]-[2]-[3+4+5]" の 4 項目連結。</summary>
    public string ToShort() => $"{Chaku1}-{Chaku2}-{Chaku3}-{Chakugai}";

    /// <summary>
    /// Takes the array as it is, so callers must pass exactly six entries; Of(1, 2, 3, 4) stores
    /// [1, 2, 3, 0, 0, 4], so ToS gives "1-2-3-0-0-4" and ToShort gives "1-2-3-4".
    /// </summary>
    private Chakudosu(int[] counts) => _counts = counts;

    /// <summary>[c1-c2-c3-着外] の4要素から6要素版へ変換する（4-5着は0）。</summary>
    public static Chakudosu Of(int chaku1, int chaku2, int chaku3, int chakugai) =>
        new(new[] { chaku1, chaku2, chaku3, 0, 0, chakugai });

    /// <summary>要素ごとの単純な加算（着回数の集計用）。</summary>
    public static Chakudosu operator +(Chakudosu a, Chakudosu b) =>
        new(a.Counts.Zip(b.Counts, (x, y) => x + y).ToArray());
}
