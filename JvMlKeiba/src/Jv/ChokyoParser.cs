/*
 * Reads the two fixed-length training record kinds, HC (slope) and WC (wood chip), from raw bytes.
 * DataKubunOf returns the single data-category byte. The two *MetricValues methods cut raw ASCII
 * fields at fixed offsets without going through the library structs. ParseHC and ParseWC decode
 * the leading bytes as Shift_JIS (code page 932) and pass the string to the JVData_Struct type's
 * SetDataB. They then copy its fields into Hanro or Wood entities, wrapping each time in Second.
 * Both Parse methods return null when the input is null or shorter than the fixed length they
 * decode.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JVData_Struct;

namespace JvMlKeiba.Jv;

/// <summary>
/// 調教レコードを読む。HC(坂路調教)/WC(ウッドチップ調教)。
/// </summary>
public static class ChokyoParser
{
    /// <summary>
    /// Shared Shift_JIS decoder used by both Parse methods, so that multibyte text fields reach
    /// SetDataB as proper characters.
    /// </summary>
    private static readonly System.Text.Encoding Sjis = System.Text.Encoding.GetEncoding(932);

    /// <summary>
    /// データ区分はJV-Linkデータ仕様の共通項目で、固定長の3バイト目(添字2)から取る
    /// </summary>
    public static string DataKubunOf(byte[] raw)
    {
        // レコード種別ID2バイト＋データ区分1バイト
        if (raw == null || raw.Length <= 2)
        {
            // A null or too-short buffer yields an empty string rather than null, so callers can
            // compare the result without a null check.
            return "";
        }

        // The byte is cast straight to a char, so a record whose third byte is '1' gives "1".
        return ((char)raw[2]).ToString();
    }

    /// <summary>
    /// HC(坂路調教)の調教日・トレセン区分と計測値の生文字列。
    /// フィールドは個別に取り出す
    /// </summary>
    public static ValueTuple<string, string, string[]> HanroMetricValues(byte[] raw)
    {
        // The values are not trimmed, so fixed-width padding stays in the returned strings.
        // Offsets are not range-checked, so a buffer shorter than 58 bytes makes GetString throw.
        string S(int offset, int length) => System.Text.Encoding.ASCII.GetString(raw, offset, length);
        // The tuple holds the date (8 characters at offset 12), then the centre code (1 character
        // at offset 11). The array lists the four-character fields at 34, 41 and 48 first, then
        // the three-character fields at 38, 45, 52 and 55, so it is ordered by width rather than
        // by offset.
        return (S(12, 8), S(11, 1), new[]
        {
            S(34, 4), S(41, 4), S(48, 4),
            S(38, 3), S(45, 3), S(52, 3), S(55, 3)
        });
    }

    /// <summary>
    /// WC(ウッドチップ調教)の調教日・トレセン区分・コースと計測値の生文字列
    /// </summary>
    public static ValueTuple<string, string, string, string[]> WoodMetricValues(byte[] raw)
    {
        string S(int offset, int length) => System.Text.Encoding.ASCII.GetString(raw, offset, length);
        // Indices 0–8 receive four-character fields, 9–17 three-character fields, and 18 the final
        // three-character field.
        var values = new string[19];
        for (var i = 0; i < 9; i++)
        {
            // Nine 7-byte blocks start at offset 37: the first 4 bytes of each go to values[i] and
            // the next 3 to values[9 + i]. For example, i = 2 reads bytes 51–54 and 55–57.
            values[i] = S(37 + i * 7, 4);
            values[9 + i] = S(41 + i * 7, 3);
        }

        // The ninth block ends at byte 99, so offset 100 reads bytes 100–102; the buffer needs at
        // least 103 bytes.
        values[18] = S(100, 3);
        return (S(12, 8), S(11, 1), S(34, 1), values);
    }

    /// <summary>
    /// HC(坂路調教)を読む。タイムとラップはSecondで持つ
    /// </summary>
    public static Hanro ParseHC(byte[] raw)
    {
        if (raw == null || raw.Length < 60)
        {
            return null;
        }

        // Only the first 60 bytes are decoded, so any trailing bytes such as a line terminator are
        // ignored.
        var s = Sjis.GetString(raw, 0, 60);
        JV_HC_HANRO v = default;
        v.SetDataB(ref s);
        // The ?? "" fallbacks keep every string property non-null even when SetDataB leaves a
        // field unset.
        return new Hanro
        {
            TcKubun = new TrainingCenter(v.TresenKubun),
            ChokyoDate = Ymd(v.ChokyoDate),
            ChokyoTime = v.ChokyoTime ?? "",
            UmaCode = v.KettoNum ?? "",
            HaronTime4 = new Second(v.HaronTime4),
            LapTime4 = new Second(v.LapTime4),
            HaronTime3 = new Second(v.HaronTime3),
            LapTime3 = new Second(v.LapTime3),
            HaronTime2 = new Second(v.HaronTime2),
            LapTime2 = new Second(v.LapTime2),
            LapTime1 = new Second(v.LapTime1)
        };
    }

    /// <summary>
    /// WC(ウッドチップ調教)を読む。ハロンタイムは2F〜10F、ラップは1F〜10F
    /// (添字がハロン数)
    /// </summary>
    public static Wood ParseWC(byte[] raw)
    {
        if (raw == null || raw.Length < 105)
        {
            return null;
        }

        // Only the first 105 bytes are decoded, matching the length check above.
        var s = Sjis.GetString(raw, 0, 105);
        JV_WC_WOOD v = default;
        v.SetDataB(ref s);
        var w = new Wood
        {
            TcKubun = new TrainingCenter(v.TresenKubun),
            ChokyoDate = Ymd(v.ChokyoDate),
            ChokyoTime = v.ChokyoTime ?? "",
            UmaCode = v.KettoNum ?? "",
            Course = v.Course ?? "",
            Mawari = v.BabaAround ?? ""
        };
        // The array index equals the furlong count, so haron slots 0 and 1 and lap slot 0 are
        // null. Wood.HaronTime and Wood.LapTime must each hold at least 11 entries, or the loop
        // below throws.
        var haron = new[] { null, null, v.HaronTime2, v.HaronTime3, v.HaronTime4, v.HaronTime5, v.HaronTime6, v.HaronTime7, v.HaronTime8, v.HaronTime9, v.HaronTime10 };
        var lap = new[] { null, v.LapTime1, v.LapTime2, v.LapTime3, v.LapTime4, v.LapTime5, v.LapTime6, v.LapTime7, v.LapTime8, v.LapTime9, v.LapTime10 };
        for (var i = 0; i <= 10; i++)
        {
            w.HaronTime[i] = new Second(haron[i]);
            w.LapTime[i] = new Second(lap[i]);
        }

        return w;
    }

    /// <summary>
    /// Joins the year, month and day fields in that order with no separator.
    /// </summary>
    private static string Ymd(YMD d) => d.Year + d.Month + d.Day;
}
