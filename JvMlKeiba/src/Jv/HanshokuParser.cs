/*
 * Decodes HN (breeding horse) and BT (lineage) fixed-length records into Hanshoku and Keito
 * entities. ASCII fields are read through a trimming helper, and Japanese text is decoded as
 * Shift_JIS. Breeding numbers, including the parent codes, are widened with
 * HanshokuNumCode.ToLong. Both methods return null for null input, input shorter than the record
 * kind's length, or a data-category byte of '0'.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv;

/// <summary>
/// HN(繁殖馬)とBT(系統情報)の固定長を読む。
///
/// ● 繁殖登録番号は HanshokuNumCode.ToLong で10桁にそろえる。8桁の番号と
/// 突き合わせるときは HanshokuNumCode.ToShort で戻す。
///
/// ● BTの説明文は NameText.Normalize で整えて返す。
/// </summary>
public static class HanshokuParser
{
    private static readonly System.Text.Encoding Sjis = System.Text.Encoding.GetEncoding(932);

    public static Hanshoku ParseHN(byte[] raw)
    {
        // raw[2] is the data-category byte, the same one DataKubunOf reads; a value of '0' is
        // treated as no entry.
        if (raw == null || raw.Length < RecordKinds.HN.Length || raw[2] == '0')
        {
            return null;
        }

        return new Hanshoku
        {
            HanshokuNum = HanshokuNumCode.ToLong(Ascii(raw, 11, 8)),
            UmaCode = Ascii(raw, 27, 10).Trim('0') == "" ? "" : Ascii(raw, 27, 10),
            Name = JvRecords.TrimJa(Sjis.GetString(raw, 38, 36)),
            NameEng = Sjis.GetString(raw, 114, 80).Trim(),
            BirthYear = Ascii(raw, 194, 4).Trim('0') == "" ? "" : Ascii(raw, 194, 4),
            Sex = new Sex(Ascii(raw, 198, 1)),
            SanchiName = JvRecords.TrimJa(Sjis.GetString(raw, 207, 20)),
            FCode = HanshokuNumCode.ToLong(Ascii(raw, 227, 8)),
            MCode = HanshokuNumCode.ToLong(Ascii(raw, 235, 8))
        };
    }

    /// <summary>
    /// 系統ID・系統名と説明(6800バイト)を切り出す
    /// </summary>
    public static Keito ParseBT(byte[] raw)
    {
        if (raw == null || raw.Length < RecordKinds.BT.Length || raw[2] == '0')
        {
            return null;
        }

        return new Keito
        {
            HanshokuNum = HanshokuNumCode.ToLong(Ascii(raw, 11, 8)),
            KeitoId = Ascii(raw, 19, 30),
            Name = JvRecords.TrimJa(Sjis.GetString(raw, 49, 36)),
            Description = NameText.Normalize(JvRecords.TrimJa(Sjis.GetString(raw, 85, 6800)))
        };
    }

    private static string Ascii(byte[] raw, int offset, int length)
    {
        // Trims the result, so fixed-width padding never reaches the entities.
        return System.Text.Encoding.ASCII.GetString(raw, offset, length).Trim();
    }
}
