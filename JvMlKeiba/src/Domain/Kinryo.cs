namespace JvMlKeiba.Domain;

/// <summary>
/// 負担重量 (JV-Data の <c>Futan</c>) を持つ値オブジェクト。
/// JV-Data は斤量を 10 倍値の 3 桁 (例: "550" = 55.0kg) で返す。
/// </summary>
public readonly struct Kinryo
{
    /// <summary>
    /// Raw code as given. "575" reads as 57.5, while "000", "999" or any code that is not 3 digits
    /// reads as no value: ToF is 0 and ToS is "".
    /// </summary>
    private readonly string _code;

    public Kinryo(string code) => _code = code;

    /// <summary>生の JV-Data 文字列。null を "" に正規化する。</summary>
    public string Code => _code ?? "";

    /// <summary>
    /// <c>"000"</c> / <c>"999"</c> 以外の 3 桁数字の場合のみ true。
    /// 数値ゼロや空値は情報ソースに値が無い状態と解釈する。
    /// </summary>
    public bool HasValue => Code.Length == 3 && VoUtil.IsAllDigits(Code) && Code != "000" && Code != "999";

    /// <summary>小数 1 桁に戻した値。<see cref="HasValue"/> が false の場合は 0。</summary>
    public double ToF => HasValue ? VoUtil.ToInt(Code) / 10.0 : 0.0;

    /// <summary>表示用文字列。小数 1 桁 ("55.0")。<see cref="HasValue"/> が false の場合は空文字。</summary>
    public string ToS() => HasValue ? VoUtil.F1(ToF) : "";

    /// <summary>
    /// 三桁の int 値 (例: "550" → 550)。ソート比較などの用途向け。
    /// <see cref="HasValue"/> の判定はしない。
    /// </summary>
    public int ToI => VoUtil.ToInt(Code);
}
