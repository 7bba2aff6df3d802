#nullable disable
using System.Text;

namespace JVData_Struct;

/// <summary>
/// JV-Data の固定長レコード（cp932）をバイト位置で切り出す。位置は JV-Data 仕様書どおり 1 始まり、
/// 長さはバイト数（全角は 2 バイト）。範囲を超える項目は空文字。
/// </summary>
internal readonly struct JvBytes
{
    /// <summary>
    /// Code page 932 must be available before first use. On .NET that needs
    /// CodePagesEncodingProvider registered, or this static initializer throws.
    /// </summary>
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
    private readonly byte[] _bytes;
    private readonly int _base;

    private JvBytes(byte[] bytes, int @base) { _bytes = bytes; _base = @base; }

    /// <summary>レコード文字列を cp932 のバイト列に戻す。</summary>
    public static JvBytes Of(string record) => new(Sjis.GetBytes(record ?? ""), 0);

    /// <summary>pos バイト目（1始まり）から len バイトの文字列。</summary>
    public string S(int pos, int len)
    {
        // The offset is 0-based. At(31) followed by S(1, 8) reads array indices 30 through 37.
        int o = _base + pos - 1;
        // A slice past either end returns empty instead of throwing, so a short record leaves its
        // later fields empty.
        return o >= 0 && o + len <= _bytes.Length ? Sjis.GetString(_bytes, o, len) : "";
    }

    /// <summary>pos バイト目を 1 バイト目とする部分（入れ子の項目用）。</summary>
    public JvBytes At(int pos) => new(_bytes, _base + pos - 1);

    /// <summary>pos から len バイトずつ count 個並ぶ文字列項目。</summary>
    public string[] S(int pos, int len, int count)
    {
        var a = new string[count];
        for (int i = 0; i < count; i++) a[i] = S(pos + i * len, len);
        return a;
    }

    /// <summary>pos から size バイトずつ count 個並ぶ繰り返し項目。</summary>
    public T[] A<T>(int pos, int size, int count, Func<JvBytes, T> read)
    {
        var a = new T[count];
        for (int i = 0; i < count; i++) a[i] = read(At(pos + i * size));
        return a;
    }
}
