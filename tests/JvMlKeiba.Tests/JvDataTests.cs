using System.Text;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;
using JVData_Struct;

namespace JvMlKeiba.Tests;

/// <summary>JV-Data のレコードを仕様書のバイト位置どおりに組み立て、JVData_Struct と parser で読み戻す。</summary>
public class JvDataTests
{
    /// <summary>固定長の cp932 レコード。空白で埋め、末尾は CRLF。位置は仕様書どおり 1 始まり。</summary>
    private sealed class Rec
    {
        private static readonly Encoding Sjis = Encoding.GetEncoding(932);
        public readonly byte[] Bytes;

        public Rec(RecordKind kind, string dataKubun = "1", string makeDate = "20240526")
        {
            Bytes = Enumerable.Repeat((byte)' ', kind.Length).ToArray();
            Bytes[^2] = 0x0D; Bytes[^1] = 0x0A;
            Put(1, kind.Id).Put(3, dataKubun).Put(4, makeDate);
        }

        public Rec Put(int pos, string value)
        {
            var b = Sjis.GetBytes(value);
            Buffer.BlockCopy(b, 0, Bytes, pos - 1, b.Length);
            return this;
        }

        public string Text => Sjis.GetString(Bytes);
    }

    private const string RaceId = "2024052605021011";

    [Fact]
    public void RaceDetailReadsAtSpecPositions()
    {
        var rec = new Rec(RecordKinds.RA, "7").Put(12, RaceId)
            .Put(33, "東京優駿").Put(573, "日本ダービー").Put(612, "091").Put(615, "A")
            .Put(617, "11").Put(622, "3").Put(635, "999")
            .Put(698, "2400").Put(706, "11").Put(714, "00030000").Put(874, "1540").Put(882, "1817")
            .Put(888, "123").Put(891, "125").Put(963, "118").Put(976, "337")
            .Put(1198, "41(*1,2)3-4").Put(1270, "1");
        var text = rec.Text;
        JV_RA_RACE r = default; r.SetDataB(ref text);

        Assert.Equal(("7", "2024", "0526"), (r.head.DataKubun, r.head.MakeDate.Year, r.head.MakeDate.Month + r.head.MakeDate.Day));
        Assert.Equal(RaceId, r.id.Year + r.id.MonthDay + r.id.JoCD + r.id.Kaiji + r.id.Nichiji + r.id.RaceNum);
        Assert.Equal("東京優駿", JvText(r.RaceInfo.Hondai));
        Assert.Equal("日本ダービー", JvText(r.RaceInfo.Ryakusho10));
        Assert.Equal(("091", "A", "11", "3", "999"), (r.RaceInfo.Nkai, r.GradeCD, r.JokenInfo.ShubetsuCD, r.JokenInfo.JuryoCD, r.JokenInfo.JokenCD[4]));
        Assert.Equal(("2400", "11", "00030000", "1540"), (r.Kyori, r.TrackCD, r.Honshokin[0], r.HassoTime));
        Assert.Equal(("18", "17", "1", "2", "3"), (r.TorokuTosu, r.ShussoTosu, r.TenkoBaba.TenkoCD, r.TenkoBaba.ShibaBabaCD, r.TenkoBaba.DirtBabaCD));
        Assert.Equal(("125", "118", "337"), (r.LapTime[0], r.LapTime[24], r.HaronTimeL3));
        Assert.Equal(("4", "1", "(*1,2)3-4"), (r.CornerInfo[3].Corner, r.CornerInfo[3].Shukaisu, r.CornerInfo[3].Juni.Trim()));
        Assert.Equal("1", r.RecordUpKubun);
    }

    [Fact]
    public void RaceUmaReadsAtSpecPositionsAndAgreesWithTheStoreKey()
    {
        var rec = new Rec(RecordKinds.SE, "7").Put(12, RaceId).Put(28, "2").Put(29, "03").Put(31, "2021105432")
            .Put(41, "ダノンデサイル").Put(79, "1").Put(83, "03").Put(85, "1").Put(86, "01061").Put(91, "安田翔")
            .Put(99, "123456").Put(105, "（株）ダノックス").Put(289, "570").Put(297, "01170").Put(307, "横山典")
            .Put(325, "498+004").Put(335, "01").Put(339, "2240").Put(356, "0101").Put(360, "0217").Put(364, "06")
            .Put(366, "00030000").Put(391, "337").Put(394, "2021104444ジャスティンミラノ").Put(532, "-004");
        var text = rec.Text;
        JV_SE_RACE_UMA r = default; r.SetDataB(ref text);

        Assert.Equal(RaceId + "2021105432", RecordKind.KeyText(RecordKinds.SE.KeyOf(rec.Bytes)));
        Assert.Equal(("2", "03", "2021105432", "ダノンデサイル"), (r.Wakuban, r.Umaban, r.KettoNum, JvText(r.Bamei)));
        Assert.Equal(("1", "03", "1", "01061", "安田翔"), (r.SexCD, r.Barei, r.TozaiCD, r.ChokyoshiCode, JvText(r.ChokyoshiRyakusho)));
        Assert.Equal(("123456", "（株）ダノックス", "570"), (r.BanushiCode, JvText(r.BanushiName), r.Futan));
        Assert.Equal(("01170", "横山典"), (r.KishuCode, JvText(r.KishuRyakusho)));
        Assert.Equal(("498", "+", "004", "01", "2240"), (r.BaTaiju, r.ZogenFugo, r.ZogenSa, r.KakuteiJuni, r.Time));
        Assert.Equal(("01", "01", "0217", "06", "00030000", "337"), (r.Juni3c, r.Juni4c, r.Odds, r.Ninki, r.Honshokin, r.HaronTimeL3));
        Assert.Equal(("2021104444", "ジャスティンミラノ", "-004"), (r.ChakuUmaInfo[0].KettoNum, JvText(r.ChakuUmaInfo[0].Bamei), r.TimeDiff));
    }

    [Fact]
    public void PayoffReadsEachBetType()
    {
        var rec = new Rec(RecordKinds.HR, "2").Put(12, RaceId).Put(40, "1").Put(63, "1")
            .Put(103, "03" + "000000217" + "06").Put(142, "03" + "000000052" + "03")
            .Put(246, "0307000012340025").Put(294 + 16, "0712000001230009")
            .Put(550, "030712000054320012").Put(604, "0307120012345600345");
        var text = rec.Text;
        JV_HR_PAY r = default; r.SetDataB(ref text);

        Assert.Equal(("1", "1"), (r.FuseiritsuFlag[8], r.HenkanUma[4]));
        Assert.Equal(("03", "000000217", "06"), (r.PayTansho[0].Umaban, r.PayTansho[0].Pay, r.PayTansho[0].Ninki));
        Assert.Equal("000000052", r.PayFukusho[0].Pay);
        Assert.Equal(("0307", "000012340", "025"), (r.PayUmaren[0].Kumi, r.PayUmaren[0].Pay, r.PayUmaren[0].Ninki));
        Assert.Equal(("0712", "009"), (r.PayWide[1].Kumi, r.PayWide[1].Ninki));
        Assert.Equal(("030712", "000054320", "012"), (r.PaySanrenpuku[0].Kumi, r.PaySanrenpuku[0].Pay, r.PaySanrenpuku[0].Ninki));
        Assert.Equal(("030712", "001234560", "0345"), (r.PaySanrentan[0].Kumi, r.PaySanrentan[0].Pay, r.PaySanrentan[0].Ninki));
    }

    [Fact]
    public void HorseMasterReadsPedigreeAndCountsAtTheIndexedPositions()
    {
        var rec = new Rec(RecordKinds.UM).Put(12, "2019105283").Put(22, "0").Put(39, "20190407").Put(47, "ドウデュース")
            .Put(201, "1").Put(205, "1234567890ハーツクライ").Put(205 + 46, "2345678901ダストアンドダイヤモンズ")
            .Put(205 + 46 * 13, "3456789012ヴィクトリアスウォー")
            .Put(849, "201061").Put(883, "00123456ノーザンファーム").Put(963, "安平町")
            .Put(983, "123456キーファーズ").Put(1053, "000123456").Put(1107, "003001001000000002")
            .Put(1143 + 18, "001002003000000004").Put(1605, "016");
        var text = rec.Text;
        JV_UM_UMA r = default; r.SetDataB(ref text);

        Assert.Equal(("2019105283", "ドウデュース", "1"), (r.KettoNum, JvText(r.Bamei), r.SexCD));
        Assert.Equal("20190407", r.BirthDate.Year + r.BirthDate.Month + r.BirthDate.Day);
        Assert.Equal(("1234567890", "ハーツクライ"), (r.Ketto3Info[0].HanshokuNum, JvText(r.Ketto3Info[0].Bamei)));
        Assert.Equal(("2345678901", "ヴィクトリアスウォー"), (r.Ketto3Info[1].HanshokuNum, JvText(r.Ketto3Info[13].Bamei)));
        Assert.Equal("2345678901", Encoding.ASCII.GetString(RecordKinds.UmByMCode.KeyOf(rec.Bytes), 0, 10));
        Assert.Equal(("2", "01061", "00123456", "ノーザンファーム", "安平町"), (r.TozaiCD, r.ChokyoshiCode, r.BreederCode, JvText(r.BreederName), JvText(r.SanchiName)));
        Assert.Equal(("123456", "キーファーズ", "000123456"), (r.BanushiCode, JvText(r.BanushiName), r.RuikeiHonshoHeichi));
        Assert.Equal("00123456", Encoding.ASCII.GetString(RecordKinds.UmByBreederCode.KeyOf(rec.Bytes), 0, 8));
        Assert.Equal(("003", "002", "004", "016"), (r.ChakuSogo.ChakuKaisu[0], r.ChakuSogo.ChakuKaisu[5], r.ChakuKaisuBa[1].ChakuKaisu[5], r.RaceCount));
    }

    [Fact]
    public void JockeyAndTrainerMastersReadYearlyCounts()
    {
        var ks = new Rec(RecordKinds.KS).Put(12, "01170").Put(17, "0").Put(18, "19860301").Put(34, "19680123")
            .Put(42, "横山　典弘").Put(110, "ﾖｺﾔﾏ ﾉﾘﾋﾛ").Put(140, "横山典").Put(228, "1").Put(230, "0").Put(231, "1")
            .Put(252, "00000").Put(1016, "2024").Put(1016 + 44, "000010000008000007000006000005000050")
            .Put(1016 + 836 + 36 * 5, "000001000000000000000000000000000003").Put(1016 + 1052 * 2, "0000");
        var text = ks.Text;
        JV_KS_KISHU k = default; k.SetDataB(ref text);
        Assert.Equal(("01170", "横山　典弘", "ﾖｺﾔﾏ ﾉﾘﾋﾛ", "横山典"), (k.KishuCode, JvText(k.KishuName), k.KishuNameKana.Trim(), JvText(k.KishuRyakusho)));
        Assert.Equal(("19860301", "19680123", "1", "0", "1", "00000"),
            (Ymd(k.IssueDate), Ymd(k.BirthDate), k.SexCD, k.MinaraiCD, k.TozaiCD, k.ChokyoshiCode));
        Assert.Equal(("2024", "000010", "000050", "000003", "0000"), (k.HonZenRuikei[0].SetYear, k.HonZenRuikei[0].ChakuKaisuHeichi.ChakuKaisu[0],
            k.HonZenRuikei[0].ChakuKaisuHeichi.ChakuKaisu[5], k.HonZenRuikei[0].ChakuKaisuKyori[5].ChakuKaisu[5], k.HonZenRuikei[2].SetYear));

        var ch = new Rec(RecordKinds.CH).Put(12, "01061").Put(17, "1").Put(42, "安田　翔伍").Put(106, "安田翔").Put(195, "2")
            .Put(705 + 1052, "2023").Put(705 + 1052 + 80, "000001000000000000000000000000000009");
        text = ch.Text;
        JV_CH_CHOKYOSHI c = default; c.SetDataB(ref text);
        Assert.Equal(("01061", "1", "安田　翔伍", "安田翔", "2"), (c.ChokyoshiCode, c.DelKubun, JvText(c.ChokyoshiName), JvText(c.ChokyoshiRyakusho), c.TozaiCD));
        Assert.Equal(("2023", "000009"), (c.HonZenRuikei[1].SetYear, c.HonZenRuikei[1].ChakuKaisuShogai.ChakuKaisu[5]));
    }

    [Fact]
    public void WoodChipParserReadsFurlongTimesInOrder()
    {
        var rec = new Rec(RecordKinds.WC).Put(12, "1").Put(13, "20240515").Put(21, "0712").Put(25, "2021105432")
            .Put(35, "21").Put(38, "1456152").Put(38 + 7 * 4, "0825128").Put(38 + 7 * 8, "0245121").Put(101, "118");
        var w = ChokyoParser.ParseWC(rec.Bytes)!;
        Assert.Equal(("20240515", "0712", "2021105432", "C", "左"), (w.ChokyoDate, w.ChokyoTime, w.UmaCode, w.CourseToS(), w.MawariToS()));
        Assert.Equal((145.6, 15.2), (w.HaronTime[10].ToF, w.LapTime[10].ToF));
        Assert.Equal((82.5, 12.8, 24.5, 12.1, 11.8), (w.HaronTime[6].ToF, w.LapTime[6].ToF, w.HaronTime[2].ToF, w.LapTime[2].ToF, w.LapTime[1].ToF));
    }

    [Fact]
    public void ChakuKaisuFoldsFourthAndBelowIntoChakugai()
    {
        var c = new ChakuKaisu(10, 8, 7, 6, 5, 50);
        Assert.Equal((61, 86), (c.Chakugai, c.Total));
        Assert.Equal(18.0 / 86, c.RentaiRatio);
        Assert.Null(default(ChakuKaisu).RentaiRatio);
    }

    [Fact]
    public void RankingsCountOnlyTheSameYearAndShareTies()
    {
        static KishuMaster K(string year, int wins) { var m = new KishuMaster(); m.Seiseki[0].Year = year; m.Seiseki[0].Heichi = new(wins, 1, 0, 0, 0, 5); return m; }
        var a = K("2024", 30); var b = K("2024", 50); var c = K("2024", 30); var old = K("2023", 99);
        var all = new List<SeisekiMaster> { a, b, c, old };
        Assert.Equal(((int?)2, (int?)1, (int?)2, (int?)1), (SeisekiRanking.RankOf(a, all, 0), SeisekiRanking.RankOf(b, all, 0), SeisekiRanking.RankOf(c, all, 0), SeisekiRanking.RankOf(old, all, 0)));

        static BanushiMaster B(long hon) { var m = new BanushiMaster(); m.Seiseki[0].Year = "2024"; m.Seiseki[0].HonShokin = hon; m.Seiseki[0].Count = new(1, 0, 0, 0, 0, 3); return m; }
        var x = B(500); var y = B(900); var z = B(500);
        var ranks = ShokinRanking.RanksOf(new List<ShokinMaster> { x, y, z });
        Assert.Equal((2, 1, 2), (ranks[x], ranks[y], ranks[z]));
        Assert.Equal((int?)3, ShokinRanking.RankOf(x, [x, y, z, B(700)]));
        Assert.Equal(9, y.ThisYear.HonShokinMan); // 百円単位 → 万円
    }

    private static string JvText(string s) => s.Trim(' ', '\u3000');
    private static string Ymd(YMD d) => d.Year + d.Month + d.Day;
}
