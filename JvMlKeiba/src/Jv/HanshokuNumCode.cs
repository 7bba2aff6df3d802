/*
 * Converts breeding registration numbers between the 8- and 10-digit forms by inserting or
 * removing "00" after the third character. ToShort(ToLong(x)) gives back any valid 8-digit x.
 */
namespace JvMlKeiba.Jv;

/// <summary>
/// 繁殖登録番号の8桁/10桁の相互変換。
///
/// 10桁は先頭3桁の後ろに"00"を挟んだ形。8桁の番号と突き合わせるときは
/// 8桁へ戻すので、変換はここの1か所に置く
/// </summary>
public static class HanshokuNumCode
{
    /// <summary>
    /// 8桁 → 10桁。8桁でないもの・全て0のものは空文字
    /// </summary>
    public static string ToLong(string code8)
    {
        code8 = (code8 ?? "").Trim();
        if (code8.Length != 8 || code8.Trim('0') == "")
        {
            return "";
        }

        // Example: "12345678" becomes "123" + "00" + "45678" = "1230045678".
        return code8[..3] + "00" + code8[3..];
    }

    /// <summary>
    /// 10桁 → 8桁。8桁はそのまま返し、それ以外で変換できないものは null を返す
    /// </summary>
    public static string ToShort(string code10)
    {
        code10 = (code10 ?? "").Trim();
        if (code10.Length == 8)
        {
            return code10;
        }

        // Only 10-digit codes with "00" at positions 3–4 can shorten: "1230045678" gives
        // "12345678", while "1234567890" gives null.
        if (code10.Length != 10 || code10[3..5] != "00")
        {
            return null;
        }

        return code10[..3] + code10[5..];
    }
}
