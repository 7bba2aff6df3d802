/*
 * Describes a column width as a sample string repeated Count times, and Measured returns the
 * string to measure. A bare int converts to that many half-width digits. Full uses a full-width
 * kanji sample, and Text measures one literal string once.
 */
using System.Linq;

namespace JvMlKeiba.Controls;

public readonly struct ColWidth
{
    public string Sample { get; }

    public int Count { get; }

    /// <summary>
    /// A null sample becomes empty, which makes the width hidden.
    /// </summary>
    private ColWidth(string sample, int count) { Sample = sample ?? ""; Count = count; }

    /// <summary>半角 <paramref name="halfChars"/> 文字ぶん。</summary>
    public ColWidth(int halfChars) : this("0", halfChars) { }

    public static implicit operator ColWidth(int halfChars) => Half(halfChars);

    public static ColWidth Half(int chars) => new("0", chars);

    public static ColWidth Full(int chars) => new("永", chars);

    public static ColWidth Of(string sample, int count) => new(sample, count);

    public static ColWidth Text(string text) => new(text, 1);

    public static ColWidth Percent => Text("100.0");

    /// <summary>
    /// An empty sample with zero count, which IsHidden reports as hidden.
    /// </summary>
    public static ColWidth Hidden => new("", 0);

    // よく使う列の幅（半角の文字数）。
    /// <summary>1〜3 着などの回数（3 桁）。</summary>
    public static ColWidth Narrow => Half(3);
    /// <summary>出走数・順位などの数（5 桁）。</summary>
    public static ColWidth Num => Half(5);
    /// <summary>合計の回数（7 桁）。</summary>
    public static ColWidth Wide => Half(7);
    /// <summary>率（「100.0%」）。</summary>
    public static ColWidth Rate => Text("100.0%");
    /// <summary>日付（「2024/01/01」）。</summary>
    public static ColWidth DateLen => Text("2024/01/01");
    public static ColWidth Date => DateLen;
    /// <summary>着順（「中止」まで）。</summary>
    public static ColWidth Chakujun => Full(2);
    /// <summary>賞金（万円、「123,456.7」）。</summary>
    public static ColWidth Money => Text("123,456.7");
    public static ColWidth ID => Half(4);
    public static ColWidth Label => Full(4);
    public static ColWidth Numeric => Half(6);
    public static ColWidth Odds => Half(8);

    /// <summary>
    /// Hidden when the count is zero or negative or the sample is empty.
    /// </summary>
    public bool IsHidden => Count <= 0 || Sample.Length == 0;

    /// <summary>
    /// A one-character sample is repeated directly, e.g. Half(3) gives "000", and a longer one is
    /// concatenated, e.g. Of("ab", 2) gives "abab".
    /// </summary>
    public string Measured() => IsHidden ? ""
        : Sample.Length == 1 ? new string(Sample[0], Count)
        : string.Concat(Enumerable.Repeat(Sample, Count));
}
