/*
 * Holds a raw prize-money string counted in units of 100 yen and shows it in units of 10,000 yen.
 * Anything that does not parse as plain digits counts as 0, and 0 is shown as "".
 */
using System.Globalization;

namespace JvMlKeiba.Domain;

/// <summary>
/// 賞金（百円単位の数値文字列）。数値にできないものは 0、表示では 0 は "" 扱い。
/// </summary>
public readonly struct Shoukin
{
    private readonly string _code;

    /// <param name="code">賞金（百円単位表現）の生文字列</param>
    public Shoukin(string code)
    {
        // Trimming here lets NumberStyles.None parse the value, since that style takes neither
        // spaces, signs nor separators, so "-5" or "1,000" become 0.
        _code = (code ?? "").Trim();
    }

    /// <summary>賞金の数値（百円単位）。数値にできない場合は 0。</summary>
    public long Hyakuen => long.TryParse(_code, NumberStyles.None,
        CultureInfo.InvariantCulture, out var k) ? k : 0;

    /// <summary>賞金（万円単位。数値にできない場合は 0）。</summary>
    public long ToI
    {
        get
        {
            if (!long.TryParse(_code, NumberStyles.None, CultureInfo.InvariantCulture, out var k)) return 0;
            // Turns hundreds of yen into yen and then into units of 10,000 yen with integer
            // division, so "12345" is 1,234,500 yen and gives 123.
            return k * 100 / 10000;
        }
    }

    /// <summary>万円単位の桁区切り表示。0 は ""。</summary>
    public string ToS() => ToI != 0 ? ToI.ToString("#,0", CultureInfo.InvariantCulture) : "";
}
