using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 枠番を持つ値オブジェクト。JV-Data の枠番は <c>1</c> (白) 〜
/// <c>8</c> (ピンク) の整数コードで、<c>0</c> は未確定として表示側で
/// 背景色を付けない慣習に揃える。枠ごとの表示色はこのクラスで一元的に持つ。
/// </summary>
public readonly struct Wakuban
{
    /// <summary>生の JV-Data 値。null を "" に正規化する等、以降は Chakujun / Umaban と同じ慣習。</summary>
    private readonly string _code;

    /// <summary>
    /// Raw code kept as given. Both colors switch on ToI, so 0, 9 and non-digit codes all take the
    /// SystemColors fallback.
    /// </summary>
    public Wakuban(string code) => _code = code;

    /// <summary>
    /// default(Wakuban) and a null code both give "". HasValue is then false and both colors fall
    /// back to SystemColors.
    /// </summary>
    public string Code => _code ?? "";

    /// <summary>
    /// 数値として読めて 1 以上の場合のみ true。<c>0</c> / 空値 / 非数値はすべて false
    /// (これらは呼び出し側で背景色を付けない慣習に統一する)。
    /// </summary>
    public bool HasValue => VoUtil.IsAllDigits(Code) && VoUtil.ToInt(Code) > 0;

    /// <summary>int 値扱いで返したい経路向けの派生プロパティ。</summary>
    public int ToI => HasValue ? VoUtil.ToInt(Code) : 0;

    /// <summary>表示用文字列。値が無い場合は空文字 (呼び出し側は空で扱うのが慣習)。</summary>
    public string ToS() => HasValue ? ToI.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// 枠番の背景色。1 白 / 2 黒 / 3 赤 / 4 青 / 5 黄 / 6 緑 / 7 橙 / 8 ピンク。
    /// 値が無い・暫定コード 0・1〜8 に含まれない値はすべて <c>SystemColors.Window</c>。
    /// </summary>
    public Color BackColor => ToI switch
    {
        1 => Color.White,
        2 => Color.Black,
        3 => Color.Red,
        4 => Color.Blue,
        5 => Color.Yellow,
        6 => Color.Green,
        7 => Color.FromArgb(255, 128, 0),
        8 => Color.FromArgb(255, 102, 153),
        _ => SystemColors.Window,
    };

    /// <summary>
    /// 枠番の背景色ごとの前景色。
    /// 1 = 黒 (白地)、5 = 黒 (黄地)、2-4 / 6-8 = 白 (濃色地)、
    /// それ以外 = <c>SystemColors.WindowText</c>。
    /// </summary>
    public Color TextColor => ToI switch
    {
        1 or 5 => Color.Black,
        2 or 3 or 4 or 6 or 7 or 8 => Color.White,
        _ => SystemColors.WindowText,
    };
}
