/*
 * Builds each JV-Data record byte by byte at the spec's 1-based positions with Rec, then parses it
 * back through the same parsers the app uses and checks every field. Records that the app reads
 * only through the store (course, mining, name origin and the flash kinds) are written with
 * Store(), which follows the import's BeginImport, Put, EndImport order, and are read through the
 * repositories. The flash test first joins its records into one buffer and splits them again with
 * JvRecords.SplitRecords, as the flash import does. Numbers in the records are written as the
 * spec's zero-padded digit strings, and the asserts show how each one is scaled or trimmed on
 * reading.
 */
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Tests;

/// <summary>
/// JV-Data の各レコードを仕様書のバイト位置どおりに組み立て、アプリが読むのと同じ道
/// （JvRecords.Parse*・RaceUmaParser などの parser、CS/DM/TM/HY と速報系はストア経由のリポジトリ）で読み戻す。
/// </summary>
public sealed class JvRecordTests : IDisposable
{
    /// <summary>固定長の cp932 レコード。空白で埋め、末尾は CRLF。位置は仕様書どおり 1 始まり。</summary>
    private sealed class Rec
    {
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);
        /// <summary>
        /// Length is the kind's fixed record length, including the trailing CRLF.
        /// </summary>
        public readonly byte[] Bytes;

        /// <summary>
        /// Every record starts with the two-character kind id at position 1, the data kind at 3 and
        /// the eight-digit make date at 4.
        /// </summary>
        public Rec(RecordKind kind, string dataKubun = "1", string makeDate = "20240526")
        {
            Bytes = Enumerable.Repeat((byte)' ', kind.Length).ToArray();
            // The last two bytes are CR LF, as in a real record.
            Bytes[^2] = 0x0D; Bytes[^1] = 0x0A;
            Put(1, kind.Id).Put(3, dataKubun).Put(4, makeDate);
        }

        /// <summary>
        /// Positions count bytes, not characters: a full-width character in cp932 takes two bytes,
        /// so the next field's position has to allow for that.
        /// </summary>
        public Rec Put(int pos, string value)
        {
            var b = Sjis.GetBytes(value);
            // The 1-based spec position becomes a 0-based array index; a value that runs past the
            // end of the record makes BlockCopy throw.
            Buffer.BlockCopy(b, 0, Bytes, pos - 1, b.Length);
            return this;
        }
    }

    /// <summary>
    /// Date 20240526, place 05, kaiji 02, nichiji 10, race 11, read the same way as in
    /// DomainCodeTests.
    /// </summary>
    private const string RaceId = "2024052605021011";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jvml-records-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>取り込みと同じく BeginImport → Put → EndImport でストアへ入れる。</summary>
    private JvDataStore Store(IEnumerable<byte[]> records)
    {
        // A fresh store over the test's own folder; every test that calls this gets a new one,
        // which it disposes itself.
        var store = new JvDataStore(_dir);
        store.BeginImport();
        // Put must accept each record; the two-character kind id is the failure message.
        foreach (var raw in records) Assert.True(store.Put(raw), Encoding.ASCII.GetString(raw, 0, 2));
        store.EndImport();
        return store;
    }

    [Fact]
    public void RaceDetail()
    {
        var raw = new Rec(RecordKinds.RA, "7").Put(12, RaceId).Put(33, "東京優駿").Put(93, "第９１回").Put(573, "日本ダービー")
            .Put(593, "ダービー").Put(612, "091").Put(615, "A").Put(617, "11").Put(619, "A00").Put(622, "3").Put(635, "999")
            .Put(698, "2400").Put(706, "11").Put(710, "C ").Put(714, "00030000").Put(722, "00012000").Put(874, "1540").Put(878, "1530")
            .Put(882, "18").Put(884, "17").Put(886, "16").Put(888, "123").Put(891, "125").Put(963, "118")
            .Put(970, "350").Put(973, "472").Put(976, "337").Put(979, "451").Put(1198, "41(*1,2)3-4").Put(1270, "1").Bytes;
        // The record above carries a race name, prize money, going, lap times, furlong times, one
        // corner order and the record flag.
        var r = JvRecords.ParseRA(raw);

        Assert.Equal((RaceId, "7"), (r.RaceCode.Value, r.DataKubun.Code));
        // The full-width "第９１回" comes back with half-width digits, and the "091" at position 612
        // becomes the count 91.
        Assert.Equal(("日本ダービー", "東京優駿", "東京優駿", "第91回", "ダービー"), (r.RaceName, r.RaceNameFull, r.Hondai, r.Fukudai, r.Ryakusho6));
        // The course code "C " is padded to two characters, so it is trimmed before comparing.
        Assert.Equal(("1540", "1530", 2400, "11", "C"), (r.HassoTime.Code, r.HassoTimeBefore.Code, r.Kyori.ToI, r.Track.Code, r.CourseKubun.Code.Trim()));
        Assert.Equal(("999", "A", "11", "A00", "3", 91), (r.Joken.JokenCode, r.Joken.GradeCode, r.Shubetsu.Code, r.Kigo.Code, r.Juryo.Code, r.Nkai));
        Assert.Equal((18, 17, "16"), (r.TorokuTosu, r.ShussoTosu, r.NyusenTosu));
        // Prize money is in 100-yen units: "00030000" becomes 30000, and the three blank slots
        // read as 0.
        Assert.Equal(new long[] { 30000, 12000, 0, 0, 0 }, r.Honshoukin.Select(s => s.Hyakuen));
        Assert.Equal(("1", "2", "3"), (r.Tenko.Code, r.ShibaBaba.Code, r.DirtBaba.Code));
        // There are 25 lap slots of three characters from position 891, so slot 24 starts at 891 +
        // 3 × 24 = 963.
        Assert.Equal(("125", "118", 25), (r.LapTimes[0], r.LapTimes[24], r.LapTimes.Length));
        Assert.Equal(("350", "472", "337", "451"), (r.HaronS3.Code, r.HaronS4.Code, r.HaronL3.Code, r.HaronL4.Code));
        // "41(*1,2)3-4" splits into corner 4, the digit 1 and the order text "(*1,2)3-4".
        Assert.Equal(new CornerOrder(4, 1, "(*1,2)3-4", ""), Assert.Single(r.CornerOrders));
        Assert.Equal("1", r.RecordUp.Code);
    }

    [Fact]
    public void RaceUmaAndItsRawSearchFilter()
    {
        var raw = new Rec(RecordKinds.SE, "7").Put(12, RaceId).Put(28, "2").Put(29, "03").Put(31, "2021105432")
            .Put(41, "ダノンデサイル").Put(77, "00").Put(79, "1").Put(81, "03").Put(83, "03").Put(85, "1").Put(86, "01061").Put(91, "安田翔")
            .Put(99, "123456").Put(105, "ダノックス").Put(169, "青，黄襷").Put(289, "570").Put(295, "1")
            .Put(297, "01170").Put(302, "05339").Put(307, "横山典").Put(315, "ルメール").Put(323, "0")
            .Put(325, "498+004").Put(332, "0").Put(333, "0101").Put(339, "2240").Put(343, "112").Put(352, "03030101")
            .Put(360, "0217").Put(364, "06").Put(366, "00030000").Put(391, "337").Put(394, "2021104444ジャスティンミラノ").Put(532, "-004").Bytes;
        // Parses one runner record from the fields set above.
        var e = RaceUmaParser.ParseSE(raw);

        Assert.Equal((RaceId, "7", 3, "2021105432", "ダノンデサイル"), (e.RaceCode.Value, e.DataKubun.Code, e.Umaban.ToI, e.UmaCode, e.UmaName));
        // Weight carried is in tenths: "570" becomes 57.0.
        Assert.Equal(("2", "1", "03", 3, 57.0), (e.Wakuban.Code, e.Sex.Code, e.Keiro.Code, e.Barei.ToI, e.Kinryo.ToF));
        Assert.Equal(("01061", "安田翔", "1", "123456", "ダノックス", "青，黄襷"), (e.ChokyoshiCode, e.Chokyoshi, e.Touzai.Code, e.BanushiCode, e.BanushiName, e.Fukushoku));
        // The record holds two jockey codes (01170 and 05339) with names; here that reads as a
        // same-day jockey change.
        Assert.Equal(("01170", "横山典", "ルメール", "0", true), (e.KishuCode, e.Kishu, e.KishuBefore, e.MinaraiCode, e.IsToujitsuKishuChanged));
        // "498+004" becomes a weight of 498 and a change of +4.
        Assert.Equal(((int?)498, (int?)4, "1"), (e.Bataiju.ToI, e.Bataiju.ZougenToI, e.Blinker.Code));
        Assert.Equal((1, 1, "0"), (e.Chakujun.NyusenToI, e.Chakujun.ToI, e.Chakujun.IjoCode));
        // Margin "112" reads as "1 1/2", and last three furlongs "337" as 33.7 seconds.
        Assert.Equal(("2240", "1 1/2", 33.7, "-004"), (e.Time.Code, e.Chakusa.ToS(), e.Agari.ToSec, e.TimeDiff.Code));
        // "03030101" holds four two-digit corner positions.
        Assert.Equal(new[] { 3, 3, 1, 1 }, e.Corner.Positions);
        // Odds "0217" read as 21.7.
        Assert.Equal((21.7, 6, 30000L), (e.Odds.ToF, e.Ninki.ToI, e.Honshoukin.Hyakuen));
        Assert.Equal(("2021104444", "ジャスティンミラノ"), (e.AiteUmaCode, e.AiteUmaName));
        // The runner key is the race code followed by the ten-digit horse code.
        Assert.Equal(RaceId + "2021105432", RecordKind.KeyText(RecordKinds.SE.KeyOf(raw)));

        // 出走馬検索は SE を解析せずに生のバイト位置で絞る
        Assert.True(RaceUmaRawFilter.Of(new RaceUmaSearchCondition { KishuCode = "01170", ChokyoshiCode = "01061", BanushiCode = "123456", UmaName = "デサイル" })(raw));
        // 05339 is the other jockey code in the record, not the runner's jockey, so the filter
        // rejects it.
        Assert.False(RaceUmaRawFilter.Of(new RaceUmaSearchCondition { KishuCode = "05339" })(raw));
        Assert.Equal((RaceId, true), (RaceUmaRawFilter.RaceIdOf(raw), RaceUmaRawFilter.IsBeyondEntryList(raw)));
    }

    [Fact]
    public void PayoffOfEachBetType()
    {
        // Each payout item is a combination code, a nine-digit payout in yen and a popularity
        // rank; the second place item starts 13 bytes after the first (2 + 9 + 2), and "294 + 16"
        // is the second quinella-place slot of 16 bytes (4 + 9 + 3).
        var raw = new Rec(RecordKinds.HR, "2").Put(12, RaceId).Put(40, "1").Put(41, "010000000").Put(63, "1").Put(88, "1")
            .Put(103, "03" + "000000217" + "06").Put(142, "03" + "000000120" + "02").Put(155, "07" + "000000340" + "05")
            .Put(207, "37" + "000001230" + "05").Put(246, "0307" + "000012340" + "025").Put(294 + 16, "0712" + "000001230" + "009")
            .Put(454, "0307" + "000023450" + "041").Put(550, "030712" + "000054320" + "012").Put(604, "030712" + "001234560" + "0345").Bytes;
        var p = JvRecords.ParseHR(raw);

        Assert.Equal(RaceId, p.RaceCode.Value);
        Assert.Equal((true, false, true), (p.Fuseiritsu[8], p.Fuseiritsu[0], p.Tokubarai[1]));
        Assert.Equal(5, Assert.Single(p.HenkanUmaban));
        Assert.Equal(2, Assert.Single(p.HenkanWakuban));
        static (string, long, int) I(HaraimodoshiItem i) => (i.Code, i.Pay, i.Ninki.ToI);
        // "000000217" pays 217 yen and "06" is rank 6.
        Assert.Equal(("03", 217L, 6), I(Assert.Single(p.Tansho)));
        Assert.Equal(new[] { ("03", 120L, 2), ("07", 340L, 5) }, p.Fukusho.Select(I));
        Assert.Equal(("37", 1230L, 5), I(Assert.Single(p.Wakuren)));
        Assert.Equal(("0307", 12340L, 25), I(Assert.Single(p.Umaren)));
        Assert.Equal(("0712", 1230L, 9), I(Assert.Single(p.Wide)));
        Assert.Equal(("0307", 23450L, 41), I(Assert.Single(p.Umatan)));
        Assert.Equal(("030712", 54320L, 12), I(Assert.Single(p.Sanrenpuku)));
        // The trifecta item uses a four-digit rank, "0345" giving 345.
        Assert.Equal(("030712", 1234560L, 345), I(Assert.Single(p.Sanrentan)));
    }

    [Fact]
    public void OddsOfEachBetType()
    {
        // Shared header for every odds kind: race code, announce time "05261530", registered and
        // starting counts "1817" (18 and 17) and one more flag digit.
        Rec O(RecordKind k) => new Rec(k, "4").Put(12, RaceId).Put(28, "05261530").Put(36, "1817").Put(40, "7");
        // Win items are 8 bytes (2 + 4 + 2), so 44 + 16 is the third slot; place items are 12
        // bytes, so 268 + 24 is also the third; bracket items are 9 bytes, so 604 + 9 is the
        // second.
        var o1 = JvRecords.ParseO1(O(RecordKinds.O1).Put(41, "77").Put(44 + 16, "03" + "0217" + "06")
            .Put(268 + 24, "03" + "0012" + "0025" + "02").Put(604 + 9, "13" + "00345" + "07")
            .Put(928, "00000123456").Put(939, "00000234567").Put(950, "00000034567").Bytes);
        Assert.Equal((RaceId, "4", "05261530", 18, 17, true), (o1.RaceCode.Value, o1.DataKubun.Code, o1.HappyoTime.Code, o1.TorokuTosu, o1.ShussoTosu, o1.IsConfirmed));
        Assert.Equal((true, true, true), (o1.TanshoFlag.IsOnSale, o1.FukushoFlag.IsOnSale, o1.WakurenFlag.IsOnSale));
        Assert.Equal((123456L, 234567L, 34567L), (o1.TotalHyosuTansho, o1.TotalHyosuFukusho, o1.TotalHyosuWakuren));
        Assert.Equal((3, 21.7, 6), (Assert.Single(o1.Tansho).Umaban.ToI, o1.Tansho[0].Odds.ToF, o1.Tansho[0].Ninki.ToI));
        Assert.True(o1.FindFukusho(3, out var fuku));
        // Place odds "0012" and "0025" show as the range 1.2-2.5.
        Assert.Equal(("1.2-2.5", 2), (fuku.ToS(), fuku.Ninki.ToI));
        // Bracket code "13" is found with the pair given as (3, 1), so argument order does not
        // matter here.
        Assert.True(o1.FindWakuren(3, 1, out var waku));
        Assert.Equal((34.5, 7), (waku.Odds.ToF, waku.Ninki.ToI));

        // Quinella items are 13 bytes (4 + 6 + 3), so this is the second slot; "001234" reads as
        // 123.4.
        var o2 = JvRecords.ParseO2(O(RecordKinds.O2).Put(41 + 13, "0307" + "001234" + "025").Put(2030, "00000999999").Bytes);
        // Stored as "0307", found when asked for (7, 3).
        Assert.True(o2.FindUmaren(7, 3, out var umaren));
        Assert.Equal((123.4, 25, 999999L, "05261530"), (umaren.Odds.ToF, umaren.Ninki.ToI, o2.TotalHyosuUmaren, o2.HappyoTime.Code));

        // Quinella-place items are 17 bytes (4 + 5 + 5 + 3) with a low and a high odds value, both
        // in tenths.
        var o3 = JvRecords.ParseO3(O(RecordKinds.O3).Put(41 + 17, "0712" + "00123" + "00234" + "009").Put(2642, "00000088888").Bytes);
        Assert.True(o3.FindWide(12, 7, out var wide));
        Assert.Equal((12.3, 23.4, 9, 88888L), (wide.OddsLow.ToF, wide.OddsHigh.ToF, wide.Ninki.ToI, o3.TotalHyosuWide));

        var o4 = JvRecords.ParseO4(O(RecordKinds.O4).Put(41, "0703" + "004567" + "031").Put(4019, "00000077777").Bytes);
        Assert.True(o4.FindUmatan(7, 3, out var umatan));
        // Exacta order matters: "0703" is found for (7, 3) but not for (3, 7).
        Assert.False(o4.FindUmatan(3, 7, out _));
        Assert.Equal((456.7, 31, 77777L), (umatan.Odds.ToF, umatan.Ninki.ToI, o4.TotalHyosuUmatan));

        // Trio items are 15 bytes (6 + 6 + 3), so 41 + 30 is the third slot; Find takes the horses
        // in any order.
        var o5 = JvRecords.ParseO5(O(RecordKinds.O5).Put(41 + 15 * 2, "030712" + "012345" + "045").Put(12281, "00000066666").Bytes);
        Assert.True(o5.Find(12, 3, 7, out var puku));
        Assert.Equal((1234.5, 45, 66666L, false), (puku.Odds.ToF, puku.Ninki.ToI, o5.TotalHyosu, o5.Ordered));

        var o6 = JvRecords.ParseO6(O(RecordKinds.O6).Put(41 + 17 * 4895, "171803" + "0123456" + "4896").Put(83273, "00000055555").Bytes);
        Assert.True(o6.Find(17, 18, 3, out var tan));
        Assert.False(o6.Find(3, 17, 18, out _));
        // Trifecta is ordered: 17-18-3 is found, but the same horses as 3-17-18 are not; "0123456"
        // reads as 12345.6.
        Assert.Equal((12345.6, 4896, 55555L, true, true), (tan.Odds.ToF, tan.Ninki.ToI, o6.TotalHyosu, o6.Ordered, o6.Flag.IsOnSale));
    }

    [Fact]
    public void HorseMasterWithPedigreeAndCounts()
    {
        // Pedigree takes 14 slots of 46 bytes from position 205 (10-digit code, then name): slot 0
        // father, 1 mother, 4 mother's father, 13 the last ancestor.
        var raw = new Rec(RecordKinds.UM).Put(12, "2019105283").Put(22, "0").Put(31, "00000000").Put(39, "20190407")
            .Put(47, "ドウデュース").Put(119, "Do Deuce").Put(199, "00").Put(201, "1").Put(203, "03")
            .Put(205, "1100012345ハーツクライ").Put(205 + 46, "1200023456ダストアンドダイヤモンズ").Put(205 + 46 * 4, "1100034567ヴィンディケーション")
            .Put(205 + 46 * 13, "1200045678ヴィクトリアスウォー")
            .Put(849, "2").Put(850, "01061").Put(855, "友道康").Put(883, "00123456").Put(891, "ノーザンファーム").Put(963, "安平町")
            .Put(983, "123456").Put(989, "キーファーズ").Put(1053, "000123456").Put(1062, "000001000").Put(1071, "000004000")
            .Put(1089, "000050000").Put(1098, "000000500").Put(1107, "003001001000000002").Put(1125, "003001001000000001")
            .Put(1143 + 18, "001002003000000004").Put(1269, "002000001000000000").Put(1485 + 18 * 5, "000001000000000003").Put(1605, "016").Bytes;
        var u = UmaParser.ParseUM(raw)!;

        Assert.Equal(("2019105283", "ドウデュース", "Do Deuce", "1", "03"), (u.UmaCode, u.Name, u.NameEng, u.Sex.Code, u.Keiro.Code));
        Assert.Equal(("0", "00000000", "20190407"), (u.DelKubun, u.DelDate, u.BirthDate));
        Assert.Equal(("2", "01061", "友道康"), (u.Touzai.Code, u.ChokyoshiCode, u.ChokyoshiName));
        Assert.Equal(("1100012345", "1200023456", "1100034567", "ハーツクライ", "ヴィンディケーション", "ヴィクトリアスウォー"),
            (u.FCode, u.MCode, u.MfCode, u.FName, u.MfName, u.MmmName));
        Assert.Equal(("1200045678", "ダストアンドダイヤモンズ", 14), (u.KettoCodes[13], u.KettoNames[1], u.KettoNames.Length));
        Assert.Equal(("00123456", "ノーザンファーム", "安平町", "123456", "キーファーズ"), (u.BreederCode, u.BreederName, u.SanchiName, u.BanushiCode, u.BanushiName));
        // Total prize adds the flat and other parts, 123456 + 1000 = 124456, and 50000 + 500 gives
        // 50500.
        Assert.Equal((124456L, 50500L, 123456L, 4000L), (u.Honshoukin.Hyakuen, u.Shutokushoukin.Hyakuen, u.HonshoukinHeichi.Hyakuen, u.FukashoukinHeichi.Hyakuen));
        // Each count block is 18 bytes of six three-digit counts, so "003001001000000002" reads as
        // 3-1-1-0-0-2.
        Assert.Equal(("3-1-1-0-0-2", "3-1-1-0-0-1", "1-2-3-0-0-4"), (u.ChakuSougou.ToS(), u.ChakuJra.ToS(), u.ChakuBa[1].ToS()));
        // Distance block 5 starts 18 × 5 bytes after the first; the race count "016" reads as 16.
        Assert.Equal(("2-0-1-0-0-0", "0-1-0-0-0-3", 16), (u.ChakuJoutai[0].ToS(), u.ChakuKyori[5].ToS(), u.RaceCount));
        // 母・生産者の索引キー
        Assert.Equal("1200023456", Encoding.ASCII.GetString(RecordKinds.UmByMCode.KeyOf(raw), 0, 10));
        Assert.Equal("00123456", Encoding.ASCII.GetString(RecordKinds.UmByBreederCode.KeyOf(raw), 0, 8));
    }

    [Fact]
    public void PeopleMastersWithYearlyCounts()
    {
        // Each yearly results block is 1052 bytes from position 1016; its year is at the start and
        // the flat counts 44 bytes in, as six six-digit counts.
        var ks = SeisekiMasterParser.ParseKS(new Rec(RecordKinds.KS).Put(12, "01170").Put(17, "0").Put(18, "19860301").Put(26, "00000000")
            .Put(34, "19680123").Put(42, "横山　典弘").Put(110, "ﾖｺﾔﾏ  ﾉﾘﾋﾛ").Put(140, "横山典").Put(228, "1").Put(230, "1").Put(231, "1")
            .Put(252, "01061").Put(257, "安田翔").Put(1016, "2024").Put(1016 + 44, "000010000008000007000006000005000050")
            .Put(1016 + 80, "000001000000000000000000000000000002").Put(1016 + 116 + 36 * 9, "000004000000000000000000000000000001")
            .Put(1016 + 836 + 36 * 5, "000001000000000000000000000000000003").Put(1016 + 1052 * 2, "0000").Bytes)!;
        // The kana name's double space comes back as a single space.
        Assert.Equal(("01170", "横山　典弘", "ﾖｺﾔﾏ ﾉﾘﾋﾛ", "横山典", "01061", "安田翔", "1"),
            (ks.Code, ks.Name, ks.NameKana, ks.Ryakusho, ks.ChokyoshiCode, ks.ChokyoshiRyakusho, ks.MinaraiCode));
        // An all-zero delete date reads as empty text.
        Assert.Equal(("20240526", "19860301", "", "19680123", false, "1", "1"), (ks.MakeDate, ks.IssueDate, ks.DelDate, ks.BirthDate, ks.IsDeleted, ks.SexCode, ks.Touzai.Code));
        var y = ks.Seiseki[0];
        // Flat counts 10, 8, 7, 6, 5 and 50 fold into 61 outside the top three, the same rule as
        // ChakuKaisu.
        Assert.Equal(("2024", 10, 61, 1, 4), (y.Year, y.Heichi.First, y.Heichi.Chakugai, y.Shougai.First, y.PlaceShougai[4].First));
        // The third year block has "0000" as its year, which reads as empty text.
        Assert.Equal((1, 3, ""), (y.Kyori[5].First, y.Kyori[5].Chakugai, ks.Seiseki[2].Year));

        // The trainer's yearly blocks start at 705, so 705 + 1052 is the second year.
        var ch = SeisekiMasterParser.ParseCH(new Rec(RecordKinds.CH).Put(12, "01061").Put(17, "1").Put(42, "安田　翔伍").Put(76, "ﾔｽﾀﾞ ｼｮｳｺﾞ")
            .Put(106, "安田翔").Put(194, "1").Put(195, "2").Put(705 + 1052, "2023").Put(705 + 1052 + 116 + 36 * 16, "000002000001000000000000000000000009").Bytes)!;
        // Delete flag "1" at position 17 makes IsDeleted true.
        Assert.Equal(("01061", true, "安田　翔伍", "ﾔｽﾀﾞ ｼｮｳｺﾞ", "安田翔", "2"), (ch.Code, ch.IsDeleted, ch.Name, ch.NameKana, ch.Ryakusho, ch.Touzai.Code));
        Assert.Equal(("2023", 2, 1, 9), (ch.Seiseki[1].Year, ch.Seiseki[1].PlaceHeichi[8].First, ch.Seiseki[1].PlaceHeichi[8].Second, ch.Seiseki[1].PlaceHeichi[8].Chakugai));

        // An owner year block is 60 bytes: four-digit year, two ten-digit prize amounts and six
        // six-digit counts, so the second block starts at 416.
        var bn = SeisekiMasterParser.ParseBN(new Rec(RecordKinds.BN).Put(12, "123456").Put(18, "（株）キーファーズ").Put(82, "キーファーズ")
            .Put(146, "ｷｰﾌｧｰｽﾞ").Put(296, "青，黄襷").Put(356, "2024" + "0000012345" + "0000000100" + "000001000002000003000004000005000006")
            .Put(416, "0000" + "0000099999").Bytes)!;
        // Full-width brackets in "（株）" come back half-width.
        Assert.Equal(("123456", "キーファーズ", "(株)キーファーズ", "ｷｰﾌｧｰｽﾞ", "青，黄襷"), (bn.Code, bn.Name, bn.NameWithCo, bn.NameKana, bn.Fukushoku));
        // Counts 3 + 4 + 5 + 6 + … give 15 outside the top three: 4 + 5 + 6.
        Assert.Equal(("2024", 12345L, 100L, 1, 15), (bn.Seiseki[0].Year, bn.Seiseki[0].HonShokin, bn.Seiseki[0].FukaShokin, bn.Seiseki[0].Count.First, bn.Seiseki[0].Count.Chakugai));
        Assert.Equal(("", 99999L), (bn.Seiseki[1].Year, bn.Seiseki[1].HonShokin));

        var br = SeisekiMasterParser.ParseBR(new Rec(RecordKinds.BR).Put(12, "00123456").Put(20, "（有）ノーザンファーム").Put(92, "ノーザンファーム")
            .Put(164, "ﾉｰｻﾞﾝﾌｧｰﾑ").Put(404, "安平町").Put(424 + 60, "0000" + "0000543210" + "0000000000" + "000100").Bytes)!;
        Assert.Equal(("00123456", "ノーザンファーム", "(有)ノーザンファーム", "安平町"), (br.Code, br.Name, br.NameWithCo, br.Address));
        Assert.Equal((543210L, 100), (br.Seiseki[1].HonShokin, br.Seiseki[1].Count.First));

        // A record with data kind "0" parses to null.
        Assert.Null(SeisekiMasterParser.ParseBR(new Rec(RecordKinds.BR, "0").Put(12, "00123456").Bytes));
    }

    [Fact]
    public void SpecialEntryRegistration()
    {
        // The two horses' blocks start 70 bytes apart (656 and 726): number, horse code, name,
        // then sex, region, trainer code, trainer name and weight.
        var t = TokubetsuParser.ParseTK(new Rec(RecordKinds.TK, "1", "20261129").Put(12, RaceId).Put(33, "東京優駿").Put(573, "日本ダービー")
            .Put(615, "A").Put(616, "11").Put(618, "A00").Put(621, "3").Put(634, "999").Put(637, "2400").Put(641, "11").Put(643, "C ")
            .Put(653, "002").Put(656, "001" + "2021105432").Put(669, "ダノンデサイル").Put(705, "00" + "1" + "1" + "01061").Put(714, "安田翔").Put(722, "570" + "0")
            .Put(726, "002" + "2021109999").Put(739, "コスモキュランダ").Put(775, "01" + "1" + "3" + "00999").Put(784, "加藤士").Put(792, "570" + "1").Bytes)!;

        Assert.Equal(("1", "20261129", 2), (t.DataKubun, t.MakeDate, t.TorokuTosu));
        var r = t.Race;
        Assert.Equal((RaceId, "日本ダービー", "東京優駿", 2400, "11", "C"), (r.RaceCode.Value, r.RaceName, r.Hondai, r.Kyori.ToI, r.Track.Code, r.CourseKubun.Code.Trim()));
        Assert.Equal(("999", "A", "11", "A00", "3"), (r.Joken.JokenCode, r.Joken.GradeCode, r.Shubetsu.Code, r.Kigo.Code, r.Juryo.Code));
        Assert.Equal(2, t.Umas.Count);
        var a = t.Umas[0];
        Assert.Equal((1, "2021105432", "ダノンデサイル", "1", "1", "01061", "安田翔", 57.0, ""),
            (a.Number, a.UmaCode, a.UmaName, a.Sex.Code, a.Touzai.Code, a.ChokyoshiCode, a.Chokyoshi, a.Kinryo.ToF, a.Koryu));
        // The second horse has mark "01", region code "3" and reads as "地方", while the first
        // horse's text is empty.
        Assert.Equal((2, "01", "3", "地方"), (t.Umas[1].Number, t.Umas[1].UmaKigou.Code, t.Umas[1].Touzai.Code, t.Umas[1].Koryu));
    }

    [Fact]
    public void SlopeAndWoodTraining()
    {
        // The times follow the date, time and horse code in tenths: the four-furlong total "0512"
        // is 51.2, then lap "138" is 13.8, and so on.
        var hc = new Rec(RecordKinds.HC).Put(12, "1").Put(13, "20240515").Put(21, "0645").Put(25, "2021105432")
            .Put(35, "0512" + "138" + "0374" + "125" + "0249" + "124" + "125").Bytes;
        var h = ChokyoParser.ParseHC(hc)!;
        // Training centre code "1" shows as 栗東.
        Assert.Equal(("栗東", "20240515", "0645", "2021105432"), (h.TcKubun.ToS(), h.ChokyoDate, h.ChokyoTime, h.UmaCode));
        Assert.Equal((51.2, 13.8, 37.4, 12.5, 24.9, 12.4, 12.5),
            (h.HaronTime4.ToF, h.LapTime4.ToF, h.HaronTime3.ToF, h.LapTime3.ToF, h.HaronTime2.ToF, h.LapTime2.ToF, h.LapTime1.ToF));
        var (hDate, hTc, hValues) = ChokyoParser.HanroMetricValues(hc);
        Assert.Equal(("20240515", "1"), (hDate, hTc));
        // The raw strings come back with the cumulative times first (4, 3, 2 furlongs) and the
        // laps after.
        Assert.Equal(new[] { "0512", "0374", "0249", "138", "125", "124", "125" }, hValues);

        // Pairs of 7 bytes (four-digit total, three-digit lap) from position 38 run from furlong
        // 10 downward, so 38 + 7 × 4 is furlong 6 and 38 + 7 × 8 is furlong 2; the last lap sits
        // on its own at 101.
        var wc = new Rec(RecordKinds.WC).Put(12, "0").Put(13, "20240516").Put(21, "0712").Put(25, "2021105432").Put(35, "21")
            .Put(38, "1456152").Put(38 + 7 * 4, "0825128").Put(38 + 7 * 8, "0245121").Put(101, "118").Bytes;
        var w = ChokyoParser.ParseWC(wc)!;
        // Centre code "0" shows as 美浦, and course "2" with direction "1" show as "C" and "左".
        Assert.Equal(("美浦", "20240516", "0712", "2021105432", "C", "左"), (w.TcKubun.ToS(), w.ChokyoDate, w.ChokyoTime, w.UmaCode, w.CourseToS(), w.MawariToS()));
        Assert.Equal((145.6, 15.2, 82.5, 12.8), (w.HaronTime[10].ToF, w.LapTime[10].ToF, w.HaronTime[6].ToF, w.LapTime[6].ToF));
        Assert.Equal((24.5, 12.1, 11.8), (w.HaronTime[2].ToF, w.LapTime[2].ToF, w.LapTime[1].ToF));
        var (wDate, wTc, wCourse, wValues) = ChokyoParser.WoodMetricValues(wc);
        Assert.Equal(("20240516", "0", "2"), (wDate, wTc, wCourse));
        // The value list has the nine totals at indexes 0 to 8, then the ten laps at 9 to 18.
        Assert.Equal(("1456", "0825", "0245", "152", "128", "121", "118"), (wValues[0], wValues[4], wValues[8], wValues[9], wValues[13], wValues[17], wValues[18]));
    }

    [Fact]
    public void BreedingHorseAndSireLine()
    {
        // The eight-digit breeding numbers are stored widened to ten digits, with "00" after the
        // first two: "11012345" becomes "1100012345".
        var n = HanshokuParser.ParseHN(new Rec(RecordKinds.HN).Put(12, "11012345").Put(28, "2001103456").Put(39, "ハーツクライ")
            .Put(115, "Heart's Cry").Put(195, "2001").Put(199, "1").Put(208, "白老町").Put(228, "11000111").Put(236, "12000222").Bytes)!;
        Assert.Equal(("1100012345", "2001103456", "ハーツクライ", "Heart's Cry", "2001", "1"), (n.HanshokuNum, n.UmaCode, n.Name, n.NameEng, n.BirthYear, n.Sex.Code));
        Assert.Equal(("白老町", "1100000111", "1200000222"), (n.SanchiName, n.FCode, n.MCode));

        var k = HanshokuParser.ParseBT(new Rec(RecordKinds.BT).Put(12, "11012345").Put(20, "010203").Put(50, "サンデーサイレンス")
            .Put(86, "瞬発力に優れ、芝２４００ｍで強い。").Bytes)!;
        // The parent line id drops the last two digits of "010203", and full-width digits in the
        // text come back half-width.
        Assert.Equal(("1100012345", "010203", "サンデーサイレンス", "瞬発力に優れ、芝2400mで強い。", "0102"), (k.HanshokuNum, k.KeitoId, k.Name, k.Description, k.ParentId));
        // Data kind "0" gives null here too.
        Assert.Null(HanshokuParser.ParseHN(new Rec(RecordKinds.HN, "0").Put(12, "11012345").Bytes));
    }

    [Fact]
    public void HorseSale()
    {
        // An all-zero mother code reads as empty text.
        var s = UmaSaleParser.ParseHS(new Rec(RecordKinds.HS).Put(12, "2019105283").Put(22, "1100012345").Put(32, "0000000000").Put(42, "2019")
            .Put(46, "000101").Put(52, "日本競走馬協会").Put(92, "セレクトセール２０２０").Put(172, "20200713").Put(180, "20200714")
            .Put(188, "1").Put(189, "0180000000").Bytes)!;
        Assert.Equal(("2019105283", "1100012345", "", "000101", "日本競走馬協会", "セレクトセール2020"), (s.UmaCode, s.FCode, s.MCode, s.SaleCode, s.HostName, s.SaleName));
        Assert.Equal(("20200713", "20200714", 1, 180000000L), (s.FromDate, s.ToDate, s.Barei, s.Price));
    }

    [Fact]
    public void CourseMiningAndNameOriginThroughTheStore()
    {
        using var store = Store([
            new Rec(RecordKinds.CS).Put(12, "05").Put(14, "2400").Put(18, "11").Put(20, "20230401").Put(28, "スタンド前発走、直線５２５ｍ。").Bytes,
            new Rec(RecordKinds.DM, "2").Put(12, RaceId).Put(28, "0830").Put(32, "03" + "22405" + "0031" + "0052").Put(47, "07" + "14523" + "0020" + "0040").Bytes,
            new Rec(RecordKinds.TM, "2").Put(12, RaceId).Put(28, "0830").Put(32, "03" + "0754").Put(38, "07" + "1000").Bytes,
            new Rec(RecordKinds.HY).Put(12, "2019105283").Put(22, "ドウデュース").Put(58, "「する」（仏）＋人名より").Bytes,
        ]);

        var c = Assert.Single(new CourseInfoRepository(store).FindByPlaceAndKyori("05", "2400"));
        Assert.Equal(("05", "2400", "11", "20230401", "スタンド前発走、直線525m。"), (c.JyoCD, c.Kyori, c.TrackCD, c.KaishuDate, c.Description));

        var m = new MiningRepository(store).FindByRaceCode(RaceId);
        Assert.Equal(("2", "2"), (m.TimeKubun, m.ScoreKubun));
        Assert.Equal(new[] { 3, 7 }, m.Times.Keys.OrderBy(x => x));
        var (t3, t7) = (m.Times[3], m.Times[7]);
        // Rounded to two places before comparing; the errors "0031" and "0052" read as 0.31 and
        // 0.52.
        Assert.Equal((3, 144.05, 0.31, 0.52), (t3.Umaban, Math.Round(t3.Time, 2), t3.ErrorFaster, t3.ErrorSlower));
        Assert.Equal((7, 105.23, 0.2, 0.4), (t7.Umaban, Math.Round(t7.Time, 2), t7.ErrorFaster, t7.ErrorSlower));
        Assert.Equal((75.4, 100.0), (m.Scores[3], m.Scores[7]));

        // Full-width brackets and plus sign come back half-width.
        Assert.Equal("「する」(仏)+人名より", new UmaNameOriginRepository(store).FindByUmaCode("2019105283"));
    }

    [Fact]
    public void FlashRecordsSplitStoredAndRead()
    {
        // Header shared by the race-keyed flash records: race code at 12 and the announce time at
        // 28.
        Rec Rt(RecordKind k, string happyo) => new Rec(k, "1", "20240526").Put(12, RaceId).Put(28, happyo);
        var records = new[]
        {
            new Rec(RecordKinds.WE, "1", "20240526").Put(12, RaceId[..14]).Put(26, "05260830").Put(34, "1").Put(35, "123").Put(38, "111"),
            Rt(RecordKinds.AV, "05260915").Put(36, "05").Put(38, "シンエンペラー").Put(74, "001"),
            Rt(RecordKinds.JC, "05260920").Put(36, "03").Put(38, "ダノンデサイル").Put(74, "570" + "05339" + "ルメール").Put(116, "0")
                .Put(117, "570" + "01170" + "横山典弘").Put(159, "0"),
            Rt(RecordKinds.TC, "05261000").Put(36, "1545" + "1540"),
            Rt(RecordKinds.CC, "05261005").Put(36, "2000" + "23" + "2400" + "11" + "1"),
            Rt(RecordKinds.WH, "05260940").Put(36, "03" + "ダノンデサイル").Put(36 + 38, "498+004").Put(81, "05" + "シンエンペラー").Put(81 + 38, "000 000"),
        };
        // 速報の取得（JvImporter.PutRealtime）と同じく、つながったデータを切り分けてからストアへ入れる
        var split = JvRecords.SplitRecords(records.SelectMany(r => r.Bytes).ToArray());
        // The split keeps the input order, and the kind comes from each record's first two
        // characters.
        Assert.Equal(new[] { "WE", "AV", "JC", "TC", "CC", "WH" }, split.Select(JvRecords.RecordKind));
        using var store = Store(split);
        var repo = new SokuhouRepository(store);
        var race = new RaceCode(RaceId);

        var we = Assert.Single(repo.FindWeathers(race));
        Assert.Equal((RaceId[..14], "05260830", "1", true, true), (we.OpenKey, we.HappyoTime.Code, we.HenkoId, we.HasTenko, we.HasBaba));
        Assert.Equal(("1", "2", "3"), (we.Tenko.Code, we.ShibaBaba.Code, we.DirtBaba.Code));

        var av = Assert.Single(repo.FindScratches(race));
        Assert.Equal((RaceId, "05260915", 5, "シンエンペラー", "1"), (av.RaceCode.Value, av.HappyoTime.Code, av.Umaban.ToI, av.Bamei, av.Kubun.Code));

        var jc = Assert.Single(repo.FindKishuChanges(race));
        Assert.Equal((3, 57.0, "05339", "ルメール", "0"), (jc.Umaban.ToI, jc.Kinryo.ToF, jc.KishuCode, jc.KishuName, jc.MinaraiCode));

        var tc = repo.FindPostTimeChange(race)!;
        Assert.Equal(("05261000", "1545", "1540"), (tc.HappyoTime.Code, tc.HassoTime.Code, tc.HassoTimeBefore.Code));

        var cc = repo.FindCourseChange(race)!;
        Assert.Equal(("05261005", 2000, "23"), (cc.HappyoTime.Code, cc.Kyori.ToI, cc.Track.Code));

        var wh = repo.FindBataiju(race)!;
        Assert.Equal("05260940", wh.HappyoTime.Code);
        Assert.Equal(new[] { 3, 5 }, wh.ByUmaban.Keys.OrderBy(x => x));
        // A body weight of "000 000" shows as "取消".
        Assert.Equal(((int?)498, (int?)4, "取消"), (wh.ByUmaban[3].ToI, wh.ByUmaban[3].ZougenToI, wh.ByUmaban[5].BataijuToS()));
    }
}
