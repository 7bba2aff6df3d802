/*
 * Wraps a raw sale-status code and derives predicates and a Japanese label from it. Every member
 * reads through Code, which turns a null field, as in a default instance, into an empty string.
 */
namespace JvMlKeiba.Domain;

public readonly struct HatsubaiFlag
{
    private readonly string _code;

    public HatsubaiFlag(string code) => _code = code;

    public string Code => _code ?? "";

    /// <summary>Code が定義済み値 (0/1/3/7) のいずれかなら true。</summary>
    public bool HasValue => Code is "0" or "1" or "3" or "7";

    /// <summary>発売あり (Code "7") かどうか。</summary>
    public bool IsOnSale => Code == "7";

    /// <summary>発売前/発売後の取消か (Code "1" または "3")。</summary>
    public bool IsCancelled => Code == "1" || Code == "3";

    public string ToS()
    {
        switch (Code)
        {
            case "0": return "発売なし";
            case "1": return "発売前取消";
            case "3": return "発売後取消";
            case "7": return "発売あり";
        }
        // Any code outside 0/1/3/7 yields an empty label.
        return "";
    }
}
