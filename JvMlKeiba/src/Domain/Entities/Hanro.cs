/*
 * Models slope (Hanro) and wood-course (Wood) training records, each tagged with a training center
 * and a horse code, along with the Second struct that turns fixed-width timing strings into
 * seconds or display text. Second treats a 3- or 4-digit string that is not all nines as a time
 * whose last digit is tenths. Anything else gives 0, null or an empty string. ChokyoText formats
 * HHMM training times, and Wood adds decoders for its course and direction codes, mapping unknown
 * codes to empty text.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Entities;

/// <summary>H1: 坂路調教。Hanro.cs。</summary>
public sealed class Hanro
{
    public string ChokyoDate = "";
    public string ChokyoTime = "";
    public TrainingCenter TcKubun;
    public string UmaCode = "";

    public Second HaronTime4, LapTime4;   // 4F
    public Second HaronTime3, LapTime3;   // 3F
    public Second HaronTime2, LapTime2;   // 2F
    public Second LapTime1;               // 1F
}

/// <summary>H1/WH: 調教施設区分（栗東/美浦）。TrainingCenter.cs。</summary>
public readonly struct TrainingCenter
{
    public string Code { get; }
    public TrainingCenter(string code) => Code = code ?? "";
    /// <summary>
    /// Code "0" is Miho and "1" is Ritto; any other code shows as empty.
    /// </summary>
    public string ToS() => Code == "0" ? "美浦" : Code == "1" ? "栗東" : "";
}

/// <summary>M4: 秒時計（"335" → 33.5 秒）。9 埋め・0 は無効（null）。Second.cs。</summary>
public readonly struct Second
{
    public string Value { get; }   // 例 "335" = 33.5 秒
    /// <summary>
    /// Trimming means " 335" parses the same as "335"; a null input becomes empty and is therefore
    /// invalid.
    /// </summary>
    public Second(string value) => Value = (value ?? "").Trim();

    /// <summary>
    /// Only 3 or 4 digits count, so "335" is 33.5 s and "1234" is 123.4 s; NumberStyles.None
    /// rejects signs, and the all-nines fillers are excluded.
    /// </summary>
    public bool IsValidTime => Value.Length is 3 or 4
        && Value != "999" && Value != "9999"
        && int.TryParse(Value, NumberStyles.None, CultureInfo.InvariantCulture, out _);

    /// <summary>秒（33.5）。</summary>
    public double ToF => IsValidTime
        ? int.Parse(Value[..^1], CultureInfo.InvariantCulture) + int.Parse(Value[^1..], CultureInfo.InvariantCulture) / 10.0
        : 0;

    /// <summary>有効時は秒、無効/0秒は null。</summary>
    public double? Seconds => IsValidTime && ToF > 0 ? ToF : null;

    /// <summary>Python: f"{Decimal/10:.1f}" 相当（"335"→"33.5"）。</summary>
    public string ToS() => IsValidTime ? $"{int.Parse(Value[..^1], CultureInfo.InvariantCulture)}.{Value[^1]}" : "";
}

/// <summary>H1: 調教時刻 HHMM→表示（詳細画面と調教履歴で共有）。C#のみ。</summary>
public static class ChokyoText
{
    /// <summary>HHMM → "HH:MM"。0000/不正は ""。C#のみ。</summary>
    public static string Time(string hhmm) =>
        hhmm is { Length: 4 } && hhmm != "0000" && VoUtil.IsAllDigits(hhmm) ? hhmm[..2] + ":" + hhmm[2..] : "";
}

/// <summary>H2: CHOKYO_WOOD 相当（baba/ninki 無し、HaronTime5 フィールド)。Wood.cs。</summary>
public sealed class Wood
{
    public string ChokyoDate = "";
    public string ChokyoTime = "";
    public TrainingCenter TcKubun;
    public string UmaCode = "";
    public string Course = "";   // 0..4 文字（A..E）。T: SeisekiDecoder.WoodCourse
    public string Mawari = "";   // 0右1左
    public Second[] HaronTime = new Second[11];  // [5]未使用
    public Second[] LapTime = new Second[11];    // [0]未使用

    /// <summary>T: SeisekiDecoder.WoodCourse 相当（WOODTAM 準拠）。Course.cs。</summary>
    public string CourseToS() => Course.Trim() switch { "0" => "A", "1" => "B", "2" => "C", "3" => "D", "4" => "E", _ => "" };
    /// <summary>T: SeisekiDecoder.WOOD_MAWARI 相当（0右1左）。Course.cs。</summary>
    public string MawariToS() => Mawari.Trim() switch { "0" => "右", "1" => "左", _ => "" };
    /// <summary>T: 時計をHaronTime[n].ToS()で決定（"0.0"なら""）。Course.cs。</summary>
    public static string TimeToS(Second time) { var s = time.ToS(); return s == "0.0" ? "" : s; }
}
