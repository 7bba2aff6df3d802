/*
 * Wraps a weight-rule code. ToS maps codes 1–4 to Japanese labels, and HasValue merely checks that
 * the label is non-empty, so any other or null code counts as unset.
 */
namespace JvMlKeiba.Domain;

public readonly struct Juryo
{
    private readonly string _code;

    public Juryo(string code) => _code = code;

    public string Code => _code ?? "";
    /// <summary>Code が定義済み値のいずれかなら true。</summary>
    public bool HasValue => ToS() != "";

    public string ToS()
    {
        switch (Code)
        {
            case "1": return "ハンデ";
            case "2": return "別定";
            case "3": return "馬齢";
            case "4": return "定量";
        }
        return "";
    }

    /// <summary>Code が 1 (ハンデ) なら true。</summary>
    public bool IsHandicap => Code == "1";
}
