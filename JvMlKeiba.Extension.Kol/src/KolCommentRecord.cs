/*
 * Maps one fixed-width Shift JIS comment record to string fields and back. Parse cuts each column
 * at its byte offset and trims half-width spaces, full-width spaces and NULs. ToBytes fills a
 * 3,010-byte buffer with spaces, writes each field into its column through Put, and ends the
 * buffer with CR LF. Derived properties give the JRA race id through KolPlace (null when the place
 * code has no mapping or the date is not 8 characters), the horse number as an integer, and
 * whether the row is a pre-race comment.
 */
using System.Globalization;
using System.Text;

namespace JvMlKeiba.Extension.Kol;

/// <summary>
/// 競馬道のコメントの一行。
/// </summary>
/// <remarks>
/// 全長 3,010 バイト（シフト JIS）の固定長で、末尾は CR LF です。
/// </remarks>
public sealed class KolCommentRecord {
    /// <summary>1レコードのバイト数。</summary>
    public const int Length = 3_010;

    /// <summary>文字のコードページ。競馬道のファイルはすべて Windows-31J です。</summary>
    private static Encoding Sjis => Encoding.GetEncoding(932);

    /// <summary>
    /// 競馬道のコードの場コード。
    /// </summary>
    public string KolPlaceCode = "";

    /// <summary>開催年（4 桁）。</summary>
    public string Year = "";

    /// <summary>開催回（2 桁）。</summary>
    public string Kaiji = "";

    /// <summary>開催日目（2 桁）。</summary>
    public string Nichiji = "";

    /// <summary>レース番号（2 桁）。</summary>
    public string RaceNumber = "";

    /// <summary>開催年月日（yyyyMMdd）。</summary>
    public string RaceDate = "";

    /// <summary>
    /// コード馬（JRA-VAN の血統登録番号ではなく、競馬道の馬コード）。
    /// 取り込みはこの番号を見ず、<c>レース＋馬番</c> を見ます。
    /// </summary>
    public string KolUmaCode = "";

    /// <summary>馬名。</summary>
    public string UmaName = "";

    /// <summary>競争名本題（全角 9 文字だと 18 列ちょうど）。</summary>
    public string RaceName = "";

    /// <summary>距離。</summary>
    public string Kyori = "";

    /// <summary>頭数。</summary>
    public string Tosu = "";

    /// <summary>枠番。</summary>
    public string Wakuban = "";

    /// <summary>馬番。</summary>
    public string Umaban = "";

    /// <summary>着順。</summary>
    public string Chakujun = "";

    /// <summary>着順付加コード。</summary>
    public string ChakujunFuka = "";

    /// <summary>単勝の人気順。</summary>
    public string Ninki = "";

    /// <summary>コード騎手。</summary>
    public string KishuCode = "";

    /// <summary>騎手名。</summary>
    public string KishuName = "";

    /// <summary>騎手・調教のコメント（960 バイト）。</summary>
    public string KishuChokyoComment = "";

    /// <summary>次走へ向けてのコメント（960 バイト）。</summary>
    public string NextRaceComment = "";

    /// <summary>前走の厩舎の話（960 バイト）。</summary>
    public string PrevRaceComment = "";

    /// <summary>記録をした日（8 桁）。</summary>
    public string CreatedDate = "";

    /// <summary>
    /// このレースの出走前の話か（競走成績か）。
    /// </summary>
    /// <remarks>
    /// 着順が空か 00 で、着順付加コードが空・34・35 の行を出走前の話とみます。
    /// </remarks>
    public bool IsBeforeRace => (Chakujun is "" or "00") && ChakujunFuka is "" or "34" or "35";

    /// <summary>このレースの JRA のレース ID（<c>yyyyMMddjjkknnnn</c>）。場コードに当てられないときは <c>null</c>。</summary>
    public string? JraRaceCode => KolPlace.ToJra(KolPlaceCode) is { } place && RaceDate.Length == 8
        ? RaceDate + place + Kaiji.PadLeft(2, '0') + Nichiji.PadLeft(2, '0') + RaceNumber.PadLeft(2, '0')
        : null;

    /// <summary>馬番の整数。空欄・数でないときは 0。</summary>
    public int UmabanToI => int.TryParse(Umaban, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// 1行を読みます。
    /// </summary>
    /// <param name="bytes">ファイルの中身。</param>
    /// <param name="offset">この行の始まりのバイト位置（<c>i × 3010</c>）。3,010 バイトに切ったものなら 0。</param>
    public static KolCommentRecord Parse(byte[] bytes, int offset = 0) => new() {
        KolPlaceCode = Field(bytes, offset, 0, 2),
        Year = Field(bytes, offset, 2, 4),
        Kaiji = Field(bytes, offset, 6, 2),
        Nichiji = Field(bytes, offset, 8, 2),
        RaceNumber = Field(bytes, offset, 10, 2),
        RaceDate = Field(bytes, offset, 12, 8),
        KolUmaCode = Field(bytes, offset, 20, 7),
        UmaName = Field(bytes, offset, 27, 18),
        RaceName = Field(bytes, offset, 45, 18),
        Kyori = Field(bytes, offset, 63, 4),
        Tosu = Field(bytes, offset, 67, 2),
        Wakuban = Field(bytes, offset, 69, 1),
        Umaban = Field(bytes, offset, 70, 2),
        Chakujun = Field(bytes, offset, 72, 2),
        ChakujunFuka = Field(bytes, offset, 74, 2),
        Ninki = Field(bytes, offset, 76, 2),
        KishuCode = Field(bytes, offset, 78, 5),
        KishuName = Field(bytes, offset, 83, 8),
        KishuChokyoComment = Field(bytes, offset, 91, 960),
        NextRaceComment = Field(bytes, offset, 1_051, 960),
        PrevRaceComment = Field(bytes, offset, 2_011, 960),
        CreatedDate = Field(bytes, offset, 3_000, 8),
    };

    /// <summary>
    /// バイト列に書き戻します（全長 3,010 バイト。末尾は CR LF）。
    /// </summary>
    public byte[] ToBytes() {
        var buffer = new byte[Length];
        // Starting with all spaces means short or empty fields need no padding of their own: Put
        // writes only the value's bytes, and the rest of the column stays 0x20.
        buffer.AsSpan().Fill((byte)0x20);
        // These columns match the offsets in Parse: each start is the previous start plus its
        // width, from 0 up to the created date at 3,000 to 3,007.
        Put(buffer, 0, 2, KolPlaceCode);
        Put(buffer, 2, 4, Year);
        Put(buffer, 6, 2, Kaiji);
        Put(buffer, 8, 2, Nichiji);
        Put(buffer, 10, 2, RaceNumber);
        Put(buffer, 12, 8, RaceDate);
        Put(buffer, 20, 7, KolUmaCode);
        Put(buffer, 27, 18, UmaName);
        Put(buffer, 45, 18, RaceName);
        Put(buffer, 63, 4, Kyori);
        Put(buffer, 67, 2, Tosu);
        Put(buffer, 69, 1, Wakuban);
        Put(buffer, 70, 2, Umaban);
        Put(buffer, 72, 2, Chakujun);
        Put(buffer, 74, 2, ChakujunFuka);
        Put(buffer, 76, 2, Ninki);
        Put(buffer, 78, 5, KishuCode);
        Put(buffer, 83, 8, KishuName);
        Put(buffer, 91, 960, KishuChokyoComment);
        Put(buffer, 1_051, 960, NextRaceComment);
        Put(buffer, 2_011, 960, PrevRaceComment);
        Put(buffer, 3_000, 8, CreatedDate);
        // Bytes 3,008 and 3,009 hold the line break, which Parse never reads as a field.
        buffer[3_008] = 0x0D;
        buffer[3_009] = 0x0A;
        return buffer;
    }

    /// <summary>列を切り出し、シフト JIS で読んで余白を落とします。</summary>
    private static string Field(byte[] bytes, int offset, int start, int length) =>
        Sjis.GetString(bytes, offset + start, length).Trim(' ', '\u3000', '\0');

    /// <summary>
    /// 指定の幅の列に書き、余った幅には半角スペースを充てます。
    /// </summary>
    /// <remarks>
    /// 幅に収まらない文字からあとは書きません（全角が半端に切られないように文字単位で切ります）。
    /// </remarks>
    private static void Put(byte[] bytes, int start, int length, string value) {
        // A null or empty value leaves the whole column as the spaces written by ToBytes.
        if (string.IsNullOrEmpty(value)) return;
        var encoding = Sjis;
        var written = 0;
        // Encoding one character at a time lets the loop stop before a two-byte character would be
        // split at the column end.
        foreach (var rune in EnumerateRunes(value)) {
            var encoded = encoding.GetBytes(rune.ToString());
            // Writing stops at the first character that does not fit, even if later ones would
            // fit. With width 2, "ABC" keeps "AB"; a two-byte character in the one-byte frame
            // column writes nothing.
            if (written + encoded.Length > length) return;
            // Each character's bytes go right after those already written, so nothing lands past
            // start plus length.
            Array.Copy(encoded, 0, bytes, start + written, encoded.Length);
            written += encoded.Length;
        }
    }

    /// <summary>文字（サロゲートペアは 2 つで 1 文字）ごとに切り出します（.NET Framework に Rune がないため）。</summary>
    private static IEnumerable<string> EnumerateRunes(string value) {
        // The step is 2 only where a high surrogate is followed by a low one; a lone surrogate
        // comes out as its own one-character string.
        for (var i = 0; i < value.Length; i += char.IsSurrogatePair(value, i) ? 2 : 1)
            yield return value.Substring(i, char.IsSurrogatePair(value, i) ? 2 : 1);
    }
}
