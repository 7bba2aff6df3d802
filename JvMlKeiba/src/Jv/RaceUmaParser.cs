/*
 * Turns one SE record into a RaceUma. The first 555 bytes are decoded once as Shift_JIS and split
 * into fields by JVData_Struct.JV_SE_RACE_UMA.SetDataB. Each field is then wrapped in its domain
 * value type or trimmed. Null or short input still yields a RaceUma object, so callers never get
 * null but cannot assume any field was set.
 */
using System;
using System.Globalization;
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Jv
{
    /// <summary>SE（馬毎レース情報）レコードを <see cref="RaceUma"/> へ変換する。成績と結果の中心。</summary>
    public static class RaceUmaParser
    {
        /// <summary>SE レコード長（555バイト）。</summary>
        private const int Length = 555;
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);

        /// <summary>SE 555バイトを1回デコードして <see cref="RaceUma"/> に詰める。短いレコードは空の <see cref="RaceUma"/> を返す。</summary>
        public static RaceUma ParseSE(byte[] raw)
        {
            var e = new RaceUma();
            if (raw == null || raw.Length < Length) return e;
            // Only the first 555 bytes are decoded, so any bytes past the record length are
            // ignored.
            string text = Sjis.GetString(raw, 0, Length);
            var r = new JVData_Struct.JV_SE_RACE_UMA();
            r.SetDataB(ref text);

            // The six id parts are joined as text with no separators. TokubetsuParser joins them
            // in the same order, so both parsers build matching codes for the same race.
            e.RaceCode = new RaceCode(r.id.Year + r.id.MonthDay + r.id.JoCD + r.id.Kaiji + r.id.Nichiji + r.id.RaceNum);
            e.DataKubun = new RaceDataKubun(JvRecords.TrimJa(r.head.DataKubun));
            e.Wakuban = new Wakuban(r.Wakuban);
            e.Umaban = new Umaban(r.Umaban);
            e.UmaCode = r.KettoNum ?? "";
            e.UmaName = JvRecords.TrimJa(r.Bamei);
            e.UmaKigou = new UmaKigou(r.UmaKigoCD);
            e.Sex = new Sex(r.SexCD);
            e.Barei = new Barei(r.Barei);
            e.Keiro = new Keiro(r.KeiroCD);
            e.Kinryo = new Kinryo(r.Futan);
            e.KishuCode = (r.KishuCode ?? "").Trim();
            e.ChokyoshiCode = (r.ChokyoshiCode ?? "").Trim();
            e.Kishu = JvRecords.TrimJa(r.KishuRyakusho);
            e.KishuBefore = JvRecords.TrimJa(r.KishuRyakushoBefore);
            e.MinaraiCode = (r.MinaraiCD ?? "").Trim();
            // True only when KishuCodeBefore parses as an integer above zero. Blank, all-zero or
            // non-numeric text gives false.
            e.IsToujitsuKishuChanged = int.TryParse(r.KishuCodeBefore, CultureInfo.InvariantCulture, out int kcbn) && kcbn > 0;
            e.Chokyoshi = JvRecords.TrimJa(r.ChokyoshiRyakusho);
            e.Touzai = new Touzai(r.TozaiCD);
            e.BanushiCode = (r.BanushiCode ?? "").Trim();
            e.BanushiName = NameText.Normalize(JvRecords.TrimJa(r.BanushiName));
            e.Fukushoku = JvRecords.TrimJa(r.Fukushoku);
            e.Blinker = new Blinker(r.Blinker);
            e.Bataiju = new Bataiju(r.BaTaiju, r.ZogenFugo, r.ZogenSa);
            e.Odds = new Odds(r.Odds);
            e.Ninki = new Ninki(r.Ninki);

            e.Chakujun = new Chakujun(r.NyusenJuni, r.KakuteiJuni, r.IjoCD);
            e.Time = new Time(r.Time);
            e.Agari = new Haron(r.HaronTimeL3);
            e.TimeDiff = new TimeDiff(r.TimeDiff);
            e.Chakusa = new Chakusa(r.ChakusaCD);
            e.Corner = new Corner(r.Juni1c, r.Juni2c, r.Juni3c, r.Juni4c);
            // Only the first ChakuUmaInfo entry is used. A null or empty array leaves both the
            // name and the code empty.
            e.AiteUmaName = r.ChakuUmaInfo != null && r.ChakuUmaInfo.Length > 0 ? JvRecords.TrimJa(r.ChakuUmaInfo[0].Bamei) : "";
            string aite = r.ChakuUmaInfo != null && r.ChakuUmaInfo.Length > 0 ? (r.ChakuUmaInfo[0].KettoNum ?? "").Trim() : "";
            // A code of only zeros is stored as empty, e.g. "0000000000" becomes "" while
            // "0012345678" is kept as is.
            e.AiteUmaCode = aite.Trim('0') == "" ? "" : aite;
            e.Honshoukin = new Shoukin(r.Honshokin);
            return e;
        }
    }
}
