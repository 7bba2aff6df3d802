using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 馬券オッズ。10 倍値の整数を 10 で割って小数 1 桁に戻す (例 "0152" → 15.2)。
/// 数値として読めない値や 0 は <see cref="HasValue"/> が false になる。<see cref="Ninki"/> と
/// 並ぶオッズ系の値オブジェクトで、単勝・複勝表示の色付けを引き受ける。
/// </summary>
public readonly struct Odds
{
    /// <summary>
    /// Raw ten-times value. "0152" reads as 152 and gives 15.2.
    /// </summary>
    private readonly string _code;

    public Odds(string code) => _code = code;

    /// <summary>生の JV-Data 文字列。null を "" に正規化する。</summary>
    public string Code => _code ?? "";

    /// <summary>
    /// オッズの値を 10 倍して整数に丸めた文字列から <see cref="Odds"/> 値オブジェクトを得る。
    /// 予想値から直接値オブジェクトを作りたい経路で使う。
    /// </summary>
    public static Odds FromDouble(double value)
    {
        // Math.Round uses banker's rounding by default. 2.25 becomes 22.5, rounds to 22 and reads
        // back as 2.2. 15.24 becomes "152".
        long tenth = (long)System.Math.Round(value * 10.0);
        return new Odds(tenth.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>数値として読めて 0 を超える場合のみ true。</summary>
    public bool HasValue => VoUtil.IsAllDigits(Code) && VoUtil.ToLong(Code) > 0;

    /// <summary>10 倍値を 10.0 で割った double。<see cref="HasValue"/> が false の場合は 0。</summary>
    public double ToF => HasValue ? VoUtil.ToLong(Code) / 10.0 : 0.0;

    /// <summary>
    /// 表示用文字列。小数 1 桁 ("15.2")。<see cref="HasValue"/> が false の場合は空文字
    /// (呼び出し側は空で扱うのが慣習)。
    /// </summary>
    public string ToS() => HasValue ? VoUtil.F1(ToF) : "";

    /// <summary>
    /// 表示上限 <c>999.9</c> で頭打ちにした文字列。それ以外は <see cref="ToS"/> と同じ。
    /// </summary>
    public string ToCappedS() => HasValue && ToF >= 999.9 ? "999.9" : ToS();

    /// <summary>
    /// 表示色。単勝の軸:
    ///   10 未満 = Aka、10〜19.9 = Ao、20 以上 = SystemColors.WindowText。
    /// <see cref="HasValue"/> が false の場合は WindowText で返す。
    /// 複勝の軸は <see cref="ColorFor"/> を使う。
    /// </summary>
    public Color TextColor => ColorFor(OddsScale.Standard);

    /// <summary>表示上の色付け規約。単勝と複勝でしきい値が異なるため明示的に分ける。</summary>
    public Color ColorFor(OddsScale scale)
    {
        // Invalid codes return before the scale is checked, so both scales agree on no value.
        if (!HasValue) return SystemColors.WindowText;
        if (scale == OddsScale.Fukusho)
        {
            // The place scale has only a red band below 2.0 and no blue band. 1.9 is red and 2.0
            // uses the default color.
            return ToF < 2.0 ? Aka : SystemColors.WindowText;
        }

        // Standard bands: 9.9 is red, 10.0 to 19.9 are blue, and 20.0 and above use the default
        // color.
        if (ToF < 10.0) return Aka;
        if (ToF < 20.0) return Ao;
        return SystemColors.WindowText;
    }

    /// <summary>
    /// Same emphasis color that RecordUpKubun uses for a course record.
    /// </summary>
    private static Color Aka => IndexColor.Emphasis;

    /// <summary>Color.Blue と暗色テーマ用の青の切り替え。</summary>
    private static Color Ao => Theme.Pick(Color.Blue, Theme.DarkBlue);
}

/// <summary>
/// 単勝と複勝ではオッズの色付けしきい値が異なるため、<see cref="Odds"/> は軸ごとに
/// 明示的に指定できる形にする。
/// </summary>
public enum OddsScale
{
    /// <summary>
    /// Standard is 0, so default(OddsScale) selects the win thresholds.
    /// </summary>
    Standard,
    Fukusho,
}
