using System.Linq;

namespace JvMlKeiba.Controls;

public readonly struct ColWidth
{
    public string Sample { get; }

    public int Count { get; }

    private ColWidth(string sample, int count) { Sample = sample ?? ""; Count = count; }

    /// <summary>半角 <paramref name="halfChars"/> 文字の幅。</summary>
    public ColWidth(int halfChars) : this("0", halfChars) { }

    public static implicit operator ColWidth(int halfChars) => Half(halfChars);

    public static ColWidth Half(int chars) => new("0", chars);

    public static ColWidth Full(int chars) => new("永", chars);

    public static ColWidth Of(string sample, int count) => new(sample, count);

    public static ColWidth Text(string text) => new(text, 1);

    public static ColWidth Percent => Text("100.0");

    /// <summary>着数・平均など数字の狭い列（半角5文字）。</summary>
    public static ColWidth Narrow => Half(5);

    public static ColWidth Hidden => new("", 0);

    public bool IsHidden => Count <= 0 || Sample.Length == 0;

    public string Measured() => IsHidden ? ""
        : Sample.Length == 1 ? new string(Sample[0], Count)
        : string.Concat(Enumerable.Repeat(Sample, Count));
}
