/*
 * Parses the KS, CH, BN and BR master records into their master entities. Each parser checks the
 * length from RecordKinds through ToText, decodes once as Shift_JIS and fills the matching
 * JVData_Struct. It returns null for null or short input or when DataKubun is "0". KS and CH share
 * Fill for dates, the deletion flag, sex, Touzai and the SeisekiSet array. BN and BR instead fill
 * ShokinSet entries from HonRuikei. The helpers turn unreadable numbers into 0 and blank or
 * all-zero text into empty strings.
 */
using System;
using System.Globalization;
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv
{
    /// <summary>KS騎手/CH調教師/BN馬主/BR生産者マスタのparserを集約する。</summary>
    public static class SeisekiMasterParser
    {
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);

        public static KishuMaster ParseKS(byte[] raw)
        {
            if (!ToText(raw, RecordKinds.KS, out string text)) return null;
            JVData_Struct.JV_KS_KISHU r = default; r.SetDataB(ref text);
            if (r.head.DataKubun == "0") return null;
            // ChokyoshiCode goes through ZeroToEmpty, so an all-zero trainer code is stored as
            // empty, while the record's own Code is only trimmed.
            var e = new KishuMaster { Code = Trim(r.KishuCode), Name = JvRecords.TrimJa(r.KishuName), NameKana = Kana(r.KishuNameKana), Ryakusho = JvRecords.TrimJa(r.KishuRyakusho), ChokyoshiCode = ZeroToEmpty(r.ChokyoshiCode), ChokyoshiRyakusho = JvRecords.TrimJa(r.ChokyoshiRyakusho), MinaraiCode = Trim(r.MinaraiCD) };
            Fill(e, r.head, r.DelKubun, r.IssueDate, r.DelDate, r.BirthDate, r.SexCD, r.TozaiCD, r.HonZenRuikei);
            return e;
        }

        public static ChokyoshiMaster ParseCH(byte[] raw)
        {
            if (!ToText(raw, RecordKinds.CH, out string text)) return null;
            JVData_Struct.JV_CH_CHOKYOSHI r = default; r.SetDataB(ref text);
            if (r.head.DataKubun == "0") return null;
            var e = new ChokyoshiMaster { Code = Trim(r.ChokyoshiCode), Name = JvRecords.TrimJa(r.ChokyoshiName), NameKana = Kana(r.ChokyoshiNameKana), Ryakusho = JvRecords.TrimJa(r.ChokyoshiRyakusho) };
            Fill(e, r.head, r.DelKubun, r.IssueDate, r.DelDate, r.BirthDate, r.SexCD, r.TozaiCD, r.HonZenRuikei);
            return e;
        }

        public static BanushiMaster ParseBN(byte[] raw)
        {
            if (!ToText(raw, RecordKinds.BN, out string text)) return null;
            JVData_Struct.JV_BN_BANUSHI r = default; r.SetDataB(ref text);
            if (r.head.DataKubun == "0") return null;
            var e = new BanushiMaster { Code = Trim(r.BanushiCode), Name = NameText.Normalize(JvRecords.TrimJa(r.BanushiName)), NameWithCo = NameText.Normalize(JvRecords.TrimJa(r.BanushiName_Co)), NameKana = Kana(r.BanushiNameKana), Fukushoku = JvRecords.TrimJa(r.Fukushoku), MakeDate = Date(r.head.MakeDate) };
            // Copies only as many entries as both arrays share. Extra slots on either side are
            // left as they were.
            for (int i = 0; i < e.Seiseki.Length && i < r.HonRuikei.Length; i++) e.Seiseki[i] = ToShokinSet(r.HonRuikei[i]);
            return e;
        }

        public static BreederMaster ParseBR(byte[] raw)
        {
            if (!ToText(raw, RecordKinds.BR, out string text)) return null;
            JVData_Struct.JV_BR_BREEDER r = default; r.SetDataB(ref text);
            if (r.head.DataKubun == "0") return null;
            var e = new BreederMaster { Code = Trim(r.BreederCode), Name = NameText.Normalize(JvRecords.TrimJa(r.BreederName)), NameWithCo = NameText.Normalize(JvRecords.TrimJa(r.BreederName_Co)), NameKana = Kana(r.BreederNameKana), Address = JvRecords.TrimJa(r.Address), MakeDate = Date(r.head.MakeDate) };
            // Same bounded copy as in ParseBN.
            for (int i = 0; i < e.Seiseki.Length && i < r.HonRuikei.Length; i++) e.Seiseki[i] = ToShokinSet(r.HonRuikei[i]);
            return e;
        }

        /// <summary>
        /// Reads ChakuKaisu at indexes 0 to 5 through I. A null array gives six zero counts.
        /// </summary>
        private static ShokinSet ToShokinSet(JVData_Struct.SEI_RUIKEI_INFO info) => new()
        {
            Year = ZeroToEmpty(info.SetYear), HonShokin = N(info.HonShokinTotal), FukaShokin = N(info.FukaShokin), Count = new ChakuKaisu(I(info.ChakuKaisu, 0), I(info.ChakuKaisu, 1), I(info.ChakuKaisu, 2), I(info.ChakuKaisu, 3), I(info.ChakuKaisu, 4), I(info.ChakuKaisu, 5)),
        };

        /// <summary>
        /// Returns false with text null when raw is null or shorter than kind.Length. Otherwise it
        /// decodes exactly kind.Length bytes.
        /// </summary>
        private static bool ToText(byte[] raw, RecordKind kind, out string text)
        { text = null; if (raw == null || raw.Length < kind.Length) return false; text = Sjis.GetString(raw, 0, kind.Length); return true; }

        /// <summary>
        /// Shared by ParseKS and ParseCH, whose structs supply the same set of date, code and
        /// cumulative fields.
        /// </summary>
        private static void Fill(SeisekiMaster e, JVData_Struct.RECORD_ID head, string delKubun, JVData_Struct.YMD issue, JVData_Struct.YMD del, JVData_Struct.YMD birth, string sexCode, string tozaiCode, JVData_Struct.HON_ZEN_RUIKEISEI_INFO[] seiseki)
        {
            e.MakeDate = Date(head.MakeDate); e.IssueDate = Date(issue); e.DelDate = Date(del); e.BirthDate = Date(birth);
            // IsDeleted is true only for a trimmed DelKubun of "1". Any other value, including
            // blank, counts as not deleted.
            e.IsDeleted = Trim(delKubun) == "1"; e.SexCode = Trim(sexCode); e.Touzai = new Touzai(Trim(tozaiCode));
            for (int i = 0; i < e.Seiseki.Length && i < seiseki.Length; i++) e.Seiseki[i] = ToSet(seiseki[i]);
        }

        private static SeisekiSet ToSet(JVData_Struct.HON_ZEN_RUIKEISEI_INFO info)
        {
            var set = new SeisekiSet { Year = ZeroToEmpty(info.SetYear), Heichi = Count(info.ChakuKaisuHeichi), Shougai = Count(info.ChakuKaisuShogai) };
            // ChakuKaisuJo interleaves the two kinds per place. Even index 2i goes to
            // PlaceHeichi[i] and odd index 2i+1 to PlaceShougai[i], e.g. i = 3 reads elements 6
            // and 7. Ten places means twenty elements are read.
            for (int i = 0; i < 10; i++) { set.PlaceHeichi[i] = Count(info.ChakuKaisuJo[i * 2]); set.PlaceShougai[i] = Count(info.ChakuKaisuJo[i * 2 + 1]); }
            // Six Kyori buckets are read, so ChakuKaisuKyori must hold at least six entries.
            for (int i = 0; i < 6; i++) set.Kyori[i] = Count(info.ChakuKaisuKyori[i]);
            return set;
        }

        private static ChakuKaisu Count(JVData_Struct.CHAKUKAISU6_INFO info) => new(I(info.ChakuKaisu, 0), I(info.ChakuKaisu, 1), I(info.ChakuKaisu, 2), I(info.ChakuKaisu, 3), I(info.ChakuKaisu, 4), I(info.ChakuKaisu, 5));

        /// <summary>
        /// Blank or non-numeric text becomes 0.
        /// </summary>
        private static long N(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
        /// <summary>
        /// Returns 0 when values is null or the element does not parse.
        /// </summary>
        private static int I(string[] values, int i) => values != null && int.TryParse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        /// <summary>
        /// Keeps the joined text only when it has exactly eight characters, is not all zeros and
        /// has no leading or trailing spaces. For example, "12345678" is kept, while "00000000" or
        /// "1234    " becomes empty.
        /// </summary>
        private static string Date(JVData_Struct.YMD ymd) { string v = ymd.Year + ymd.Month + ymd.Day; return v.Length == 8 && v != "00000000" && v.Trim().Length == 8 ? v : ""; }
        private static string Trim(string s) => (s ?? "").Trim();
        /// <summary>
        /// Collapses runs of spaces into one and drops the ends, e.g. " AB   CD " becomes "AB CD".
        /// </summary>
        private static string Kana(string s) => string.Join(" ", Trim(s).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        /// <summary>
        /// Empty when the trimmed text is empty or all zeros. Otherwise the trimmed text keeps its
        /// zeros, e.g. "0012" stays "0012".
        /// </summary>
        private static string ZeroToEmpty(string s) { string v = Trim(s); return v.Trim('0') == "" ? "" : v; }
    }
}
