/*
 * Wraps a distance code in metres. ToI and ToS yield 0 and an empty string unless HasValue holds,
 * which requires VoUtil to accept the code as all digits that parse above zero.
 */
namespace JvMlKeiba.Domain;

public readonly struct Kyori
{
    private readonly string _code;

    public Kyori(string code) => _code = code;

    public string Code => _code ?? "";
    public bool HasValue => VoUtil.IsAllDigits(Code) && VoUtil.ToInt(Code, 0) > 0;
    /// <summary>距離をメートル単位の整数に変換する (未登録・非数は 0)。</summary>
    public int ToI => HasValue ? VoUtil.ToInt(Code, 0) : 0;
    public string ToS() => HasValue ? $"{ToI}m" : "";
}
