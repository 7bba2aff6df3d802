/*
 * Converts one TK record into a TokubetsuRace holding a Race header and a list of TokubetsuUma.
 * The first 21,657 bytes are decoded once as Shift_JIS and split by JV_TK_TOKUUMA.SetDataB. Null
 * or shorter input returns null. Race names fall back on each other, and registered-horse slots
 * with a blank or all-zero KettoNum are dropped.
 */
using System;
using System.Globalization;
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Jv
{
    /// <summary>TK 特別登録馬レコードを <see cref="TokubetsuRace"/> へ変換する。21,657バイト固定。</summary>
    public static class TokubetsuParser
    {
        private const int Length = 21657;
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);

        public static TokubetsuRace ParseTK(byte[] raw)
        {
            if (raw == null || raw.Length < Length) return null;
            string text = Sjis.GetString(raw, 0, Length);
            JVData_Struct.JV_TK_TOKUUMA r = default; r.SetDataB(ref text);
            // RaceName prefers the short Ryakusho10 and RaceNameFull prefers Hondai, each falling
            // back to the other. Both are empty only when both sources are blank.
            string hondai = NameText.Normalize(JvRecords.TrimJa(r.RaceInfo.Hondai));
            string ryakusho = NameText.Normalize(JvRecords.TrimJa(r.RaceInfo.Ryakusho10));
            var e = new TokubetsuRace
            {
                DataKubun = JvRecords.TrimJa(r.head.DataKubun),
                MakeDate = r.head.MakeDate.Year + r.head.MakeDate.Month + r.head.MakeDate.Day,
                TorokuTosu = int.TryParse(r.TorokuTosu, CultureInfo.InvariantCulture, out int tt) ? tt : 0,
                Race = new Race
                {
                    RaceCode = new RaceCode(r.id.Year + r.id.MonthDay + r.id.JoCD + r.id.Kaiji + r.id.Nichiji + r.id.RaceNum),
                    RaceName = ryakusho != "" ? ryakusho : hondai,
                    RaceNameFull = hondai != "" ? hondai : ryakusho,
                    Hondai = hondai,
                    Kyori = new Kyori(r.Kyori),
                    Track = new Track(r.TrackCD),
                    CourseKubun = new CourseKubun(r.CourseKubunCD),
                    Joken = new Joken(r.JokenInfo.JokenCD[4], r.GradeCD),
                    Shubetsu = new Shubetsu(r.JokenInfo.ShubetsuCD),
                    Kigo = new Kigo(r.JokenInfo.KigoCD),
                    Juryo = new Juryo(r.JokenInfo.JuryoCD)
                }
            };

            // Walks every TokuUmaInfo slot of the fixed array, including unused ones.
            foreach (JVData_Struct.TOKUUMA_INFO u in r.TokuUmaInfo)
            {
                string kettoNum = (u.KettoNum ?? "").Trim();
                // Slots with blank or all-zero codes such as "0000000000" are skipped, so Umas
                // holds only filled entries, in record order. Within each entry, Number falls to 0
                // when Num does not parse. Koryu maps "1" and "2" to their labels and any other
                // value to empty.
                if (kettoNum == "" || kettoNum.Trim('0') == "") continue;
                e.Umas.Add(new TokubetsuUma
                {
                    Number = int.TryParse(u.Num, CultureInfo.InvariantCulture, out int n) ? n : 0,
                    UmaCode = kettoNum,
                    UmaName = JvRecords.TrimJa(u.Bamei),
                    UmaKigou = new UmaKigou(u.UmaKigoCD),
                    Sex = new Sex(u.SexCD),
                    Touzai = new Touzai(u.TozaiCD),
                    ChokyoshiCode = (u.ChokyoshiCode ?? "").Trim(),
                    Chokyoshi = JvRecords.TrimJa(u.ChokyoshiRyakusho),
                    Kinryo = new Kinryo(u.Futan),
                    Koryu = u.Koryu switch { "1" => "地方", "2" => "外国", _ => "" },
                });
            }
            return e;
        }
    }
}
