/*
 * Reads one HS record straight from fixed byte offsets into an UmaSale, without a JVData_Struct.
 * Codes, dates and numbers are decoded as ASCII, and names as Shift_JIS. Null input, input shorter
 * than RecordKinds.HS.Length, or byte 2 equal to 0x30 returns null.
 */
using System;
using System.Globalization;
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv
{
    /// <summary>HS レコードをバイト位置から読んで <see cref="UmaSale"/> へ変換する。データ区分が削除のものは null。</summary>
    public static class UmaSaleParser
    {
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);

        /// <summary>
        /// NumberStyles.None rejects spaces and signs. A blank or padded age therefore gives Barei
        /// -1, and a blank or padded price gives 0.
        /// </summary>
        public static UmaSale ParseHS(byte[] raw)
        {
            if (raw is null || raw.Length < RecordKinds.HS.Length || raw[2] == 0x30) return null;
            return new UmaSale
            {
                UmaCode = Ascii(raw, 11, 10).Trim(),
                FCode = Code10(Ascii(raw, 21, 10)),
                MCode = Code10(Ascii(raw, 31, 10)),
                SaleCode = Ascii(raw, 45, 6).Trim(),
                HostName = NameText.Normalize(JvRecords.TrimJa(Sjis.GetString(raw, 51, 40))),
                SaleName = NameText.Normalize(JvRecords.TrimJa(Sjis.GetString(raw, 91, 80))),
                FromDate = Date(Ascii(raw, 171, 8)),
                ToDate = Date(Ascii(raw, 179, 8)),
                Barei = int.TryParse(Ascii(raw, 187, 1), NumberStyles.None, CultureInfo.InvariantCulture, out int age) ? age : -1,
                Price = long.TryParse(Ascii(raw, 188, 10), NumberStyles.None, CultureInfo.InvariantCulture, out long yen) ? yen : 0,
            };
        }

        /// <summary>
        /// A blank or all-zero parent code is stored as empty. Any other code is kept trimmed, with
        /// its zeros.
        /// </summary>
        private static string Code10(string code) => code.Trim().Trim('0') == "" ? "" : code.Trim();
        private static string Ascii(byte[] raw, int offset, int length) => Encoding.ASCII.GetString(raw, offset, length);
        /// <summary>
        /// Same check as the Date helper in SeisekiMasterParser: exactly eight characters, not all
        /// zeros, no leading or trailing space.
        /// </summary>
        private static string Date(string d) => d.Length == 8 && d != "00000000" && d.Trim().Length == 8 ? d : "";
    }
}
