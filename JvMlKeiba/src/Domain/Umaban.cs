namespace JvMlKeiba.Domain;

/// <summary>
/// 競走馬の馬番 (JV-Data の <c>Umaban</c>) を持つ値オブジェクト。
/// </summary>
public readonly struct Umaban
{
    /// <summary>
    /// Raw code. "07" reads as 7 and shows as "7".
    /// </summary>
    private readonly string _code;

    /// <summary>
    /// Not validated. "00", "" and non-digit codes read as no value, so ToI is 0 and ToS is "".
    /// </summary>
    public Umaban(string code) => _code = code;

    /// <summary>生の JV-Data 値。null を "" に正規化する。</summary>
    public string Code => _code ?? "";

    /// <summary>数値として読めて 1 以上の場合のみ true。</summary>
    public bool HasValue => VoUtil.IsAllDigits(Code) && VoUtil.ToInt(Code) > 0;

    /// <summary>int 値扱いで返したい經路向けの派生プロパティ。</summary>
    public int ToI => HasValue ? VoUtil.ToInt(Code) : 0;

    /// <summary>
    /// 表示用文字列。値が無い場合は空文字
    /// (これも呼び出し側は空で扱うのが慣習)。
    /// </summary>
    public string ToS() => HasValue ? ToI.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
}
