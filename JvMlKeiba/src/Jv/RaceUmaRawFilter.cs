/*
 * Builds a byte-level predicate that tests raw SE records against a RaceUmaSearchCondition without
 * decoding the whole record. It compares fixed offset slices with the condition's ASCII codes and
 * its Shift_JIS horse name. It also reads the race id and the data-kubun byte straight from the
 * bytes.
 */
using System;
using System.Text;
using JvMlKeiba.Domain;

namespace JvMlKeiba.Jv
{
    /// <summary>SE 生レコードを、調教師・騎手・馬主・馬名の検索条件だけで絞る。</summary>
    public static class RaceUmaRawFilter
    {
        private const int DataKubunOffset = 2;
        private const int RaceIdOffset = 11;
        private const int RaceIdLength = 16;
        private const int UmaNameOffset = 40;
        private const int UmaNameLength = 36;
        private const int ChokyoshiCodeOffset = 85;
        private const int ChokyoshiCodeLength = 5;
        private const int BanushiCodeOffset = 98;
        private const int BanushiCodeLength = 6;
        private const int KishuCodeOffset = 296;
        private const int KishuCodeLength = 5;
        private const byte Space = 0x20;
        private const byte DeletedKubun = 0x30;
        private const byte EntryListKubun = 0x31;

        /// <summary>
        /// Each empty criterion becomes null and is skipped. When all four are empty, null is
        /// returned instead of a predicate, so callers must read null as no filter. Codes must
        /// match exactly after space trimming, while the name matches as a byte substring anywhere
        /// in its 36-byte slot. The slot offsets need raw to be at least 301 bytes, or AsSpan
        /// throws.
        /// </summary>
        public static Func<byte[], bool> Of(RaceUmaSearchCondition c)
        {
            byte[] kishu = Code(c.KishuCode);
            byte[] chokyoshi = Code(c.ChokyoshiCode);
            byte[] banushi = Code(c.BanushiCode);
            byte[] umaName = c.UmaName == "" ? null : Encoding.GetEncoding(932).GetBytes(c.UmaName);
            if (kishu == null && chokyoshi == null && banushi == null && umaName == null) return null;
            return raw => Same(raw, KishuCodeOffset, KishuCodeLength, kishu)
                && Same(raw, ChokyoshiCodeOffset, ChokyoshiCodeLength, chokyoshi)
                && Same(raw, BanushiCodeOffset, BanushiCodeLength, banushi)
                && (umaName == null || raw.AsSpan(UmaNameOffset, UmaNameLength).IndexOf(umaName) >= 0);
        }

        public static string RaceIdOf(byte[] raw) => Encoding.ASCII.GetString(raw, RaceIdOffset, RaceIdLength);

        /// <summary>
        /// Reads raw[2] directly, so raw needs at least three bytes.
        /// </summary>
        public static bool IsBeyondEntryList(byte[] raw) => raw[DataKubunOffset] is not (DeletedKubun or EntryListKubun);
        private static byte[] Code(string code) => code == "" ? null : Encoding.ASCII.GetBytes(code);
        /// <summary>
        /// Spaces are trimmed on both ends of the slot, so a code "123" padded with two spaces
        /// compares equal to "123".
        /// </summary>
        private static bool Same(byte[] raw, int offset, int length, byte[] code)
            => code == null || raw.AsSpan(offset, length).Trim(Space).SequenceEqual(code);
    }
}
