/*
 * Converts one UM record into an Uma. The first 1609 bytes are decoded once as Shift_JIS, split by
 * JV_UM_UMA.SetDataB and copied into Uma's properties. The pedigree is read twice: as six codes
 * and fourteen names taken by fixed Ketto3Info index, and as full KettoCodes and KettoNames arrays
 * in struct order. Prize totals come from SumShoukin, which adds the flat and jump amounts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Jv
{
    /// <summary>UM 競走馬マスタ（1609バイト）を <see cref="Uma"/> へ変換するパーサー。</summary>
    public static class UmaParser
    {
        private const int Length = 1609;

        private static readonly Encoding Sjis = Encoding.GetEncoding(932);

        /// <summary>UM 1609バイトを1回デコードして <see cref="Uma"/> に詰める。短いレコードは null（例外を投げない）。</summary>
        public static Uma ParseUM(byte[] raw)
        {
            // Unlike RaceUmaParser.ParseSE, short or null input gives null here, so callers must
            // check for null.
            if (raw == null || raw.Length < Length) return null;
            string text = Sjis.GetString(raw, 0, Length);
            var r = new JVData_Struct.JV_UM_UMA();
            r.SetDataB(ref text);

            // Local helper for the trimmed Bamei at Ketto3Info index i. Indexes 0 to 13 are used
            // below, so the array must hold at least fourteen entries. KettoCodes and KettoNames
            // take every entry, whatever the count.
            string Ketto(int i) => JvRecords.TrimJa(r.Ketto3Info[i].Bamei);
            return new Uma
            {
                UmaCode = r.KettoNum ?? "",
                Name = JvRecords.TrimJa(r.Bamei),
                NameEng = JvRecords.TrimJa(r.BameiEng),
                Sex = new Sex(r.SexCD),
                UmaKigou = new UmaKigou(r.UmaKigoCD),
                Keiro = new Keiro(r.KeiroCD),
                DelKubun = r.DelKubun ?? "",
                DelDate = Ymd(r.DelDate),
                BirthDate = Ymd(r.BirthDate),
                Touzai = new Touzai(r.TozaiCD),
                ChokyoshiCode = r.ChokyoshiCode ?? "",
                ChokyoshiName = JvRecords.TrimJa(r.ChokyoshiRyakusho),

                // 3代血統は父 母 父父 父母 母父 母母 順。
                FCode = (r.Ketto3Info[0].HanshokuNum ?? "").Trim(),
                MCode = (r.Ketto3Info[1].HanshokuNum ?? "").Trim(),
                FfCode = (r.Ketto3Info[2].HanshokuNum ?? "").Trim(),
                FmCode = (r.Ketto3Info[3].HanshokuNum ?? "").Trim(),
                MfCode = (r.Ketto3Info[4].HanshokuNum ?? "").Trim(),
                MmCode = (r.Ketto3Info[5].HanshokuNum ?? "").Trim(),
                BreederCode = (r.BreederCode ?? "").Trim(),
                BanushiCode = (r.BanushiCode ?? "").Trim(),
                RaceCount = int.TryParse((r.RaceCount ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int rc) ? rc : 0,

                KettoCodes = r.Ketto3Info.Select(k => (k.HanshokuNum ?? "").Trim()).ToArray(),
                KettoNames = r.Ketto3Info.Select(k => JvRecords.TrimJa(k.Bamei)).ToArray(),
                FName = Ketto(0),
                MName = Ketto(1),
                FfName = Ketto(2),
                FmName = Ketto(3),
                MfName = Ketto(4),
                MmName = Ketto(5),
                FffName = Ketto(6),
                FfmName = Ketto(7),
                FmfName = Ketto(8),
                FmmName = Ketto(9),
                MffName = Ketto(10),
                MfmName = Ketto(11),
                MmfName = Ketto(12),
                MmmName = Ketto(13),
                BreederName = NameText.Normalize(JvRecords.TrimJa(r.BreederName)),
                SanchiName = JvRecords.TrimJa(r.SanchiName),
                BanushiName = NameText.Normalize(JvRecords.TrimJa(r.BanushiName)),

                ChakuSougou = new Chakudosu(r.ChakuSogo.ChakuKaisu),
                ChakuJra = new Chakudosu(r.ChakuChuo.ChakuKaisu),
                Honshoukin = SumShoukin(r.RuikeiHonshoHeichi, r.RuikeiHonshoShogai),
                Shutokushoukin = SumShoukin(r.RuikeiShutokuHeichi, r.RuikeiShutokuShogai),
                HonshoukinHeichi = new Shoukin(r.RuikeiHonshoHeichi),
                FukashoukinHeichi = new Shoukin(r.RuikeiFukaHeichi),

                ChakuBa = r.ChakuKaisuBa.Select(c => new Chakudosu(c.ChakuKaisu)).ToArray(),
                ChakuJoutai = r.ChakuKaisuJotai.Select(c => new Chakudosu(c.ChakuKaisu)).ToArray(),
                ChakuKyori = r.ChakuKaisuKyori.Select(c => new Chakudosu(c.ChakuKaisu)).ToArray(),
            };
        }

        /// <summary>
        /// Joins the three parts with no check, unlike the Date helpers in SeisekiMasterParser and
        /// UmaSaleParser. Blank or all-zero dates are therefore kept as they are.
        /// </summary>
        private static string Ymd(JVData_Struct.YMD d) => d.Year + d.Month + d.Day;

        /// <summary>平地と障害の累計本賞金を足し合わせて Shoukin に包む。読めない値は 0 扱い。</summary>
        private static Shoukin SumShoukin(string heichi, string shougai)
        {
            // Each side is trimmed before parsing. For example, heichi " 1500" and a blank shougai
            // give 1500, which Shoukin receives as the invariant-culture string "1500".
            long a = long.TryParse((heichi ?? "").Trim(), CultureInfo.InvariantCulture, out long lh) ? lh : 0;
            long b = long.TryParse((shougai ?? "").Trim(), CultureInfo.InvariantCulture, out long ls) ? ls : 0;
            return new Shoukin((a + b).ToString(CultureInfo.InvariantCulture));
        }
    }
}
