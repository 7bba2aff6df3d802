/*
 * Wraps three raw code strings as value types that map codes to display labels. Each turns a null
 * code, as in a default instance, into an empty string, and unknown codes give an empty label.
 * Baba also picks a chip color per code through Theme.Pick, returning Color.Empty for unknown
 * codes. ShussoTorikeshi maps its code to a separate abnormality code as well.
 */
using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 天候。コードと表示名を束ねる値。
/// </summary>
public readonly struct Tenko
{
    private readonly string _code;
    public Tenko(string code) => _code = code;

    public string Code => _code ?? "";

    public string ToS() => Code switch
    {
        "1" => "晴",
        "2" => "曇",
        "3" => "雨",
        "4" => "小雨",
        "5" => "雪",
        "6" => "小雪",
        _ => ""
    };

    /// <summary>
    /// True only for the six codes ToS recognizes.
    /// </summary>
    public bool HasValue => ToS() != "";
}

/// <summary>馬場状態。</summary>
public readonly struct Baba
{
    private readonly string _code;
    public Baba(string code) => _code = code;

    public string Code => _code ?? "";

    public string ToS() => Code switch
    {
        "1" => "良",
        "2" => "稍重",
        "3" => "重",
        "4" => "不良",
        _ => ""
    };

    /// <summary>
    /// 馬場状態チップの地色。テーマ（ライト／ダーク）に応じて選ぶ。
    /// </summary>
    public System.Drawing.Color ChipBackColor => Code switch
    {
        "1" => Theme.Pick(Color.FromArgb(217, 242, 223), Color.FromArgb(36, 74, 48)),
        "2" => Theme.Pick(Color.FromArgb(255, 241, 184), Color.FromArgb(90, 76, 26)),
        "3" => Theme.Pick(Color.FromArgb(255, 216, 176), Color.FromArgb(99, 60, 28)),
        "4" => Theme.Pick(Color.FromArgb(248, 196, 196), Color.FromArgb(106, 38, 38)),
        _ => Color.Empty
    };

    /// <summary>
    /// True only for codes 1 to 4, the ones ToS and ChipBackColor both handle.
    /// </summary>
    public bool HasValue => ToS() != "";
}

/// <summary>
/// 出走取消・競走除外。コード 1=取消, 2=除外, それ以外=出走。
/// </summary>
public readonly struct ShussoTorikeshi
{
    private readonly string _code;
    public ShussoTorikeshi(string code) => _code = code;

    public string Code => _code ?? "";

    public string ToS() => Code switch
    {
        "1" => "取消",
        "2" => "除外",
        _ => ""
    };

    /// <summary>異常区分コード（取消=1、除外=3）。</summary>
    public string IjoCode => Code switch
    {
        "1" => "1",
        "2" => "3",
        _ => ""
    };

    /// <summary>
    /// Tests the code directly rather than through ToS, with the same outcome: only 1 and 2 count.
    /// </summary>
    public bool HasValue => Code == "1" || Code == "2";
}
