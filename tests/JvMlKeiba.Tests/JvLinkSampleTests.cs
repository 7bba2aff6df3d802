using System.Text;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;
using JVData_Struct;

namespace JvMlKeiba.Tests;

/// <summary>
/// stubs/JvLink/sample（make_sample.py が書く見本の JV-Data）を JV-Link の代役で読み、JvDataStore へ入れて
/// JVData_Struct で読み戻す。JvLinkClient・JvImporter はまだビルドに入っていないので、その読み方
/// （JVOpen / JVRTOpen → JVRead を 0 まで、-1 はファイルの切れ目）をここでなぞる。
/// </summary>
public sealed class JvLinkSampleTests : IDisposable
{
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jvml-sample-" + Guid.NewGuid().ToString("N"));
    private readonly JvLinkStandIn _link;

    private const string JapanCup = "2026112905051011", Stayers = "2026120506050111";

    public JvLinkSampleTests()
    {
        var sample = SampleDir();
        foreach (var file in Directory.GetFiles(sample, "*.jvd", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(_dir, "jvdata", file.Substring(sample.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
        _link = new JvLinkStandIn(Path.Combine(_dir, "jvdata"));
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static string SampleDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var sample = Path.Combine(d.FullName, "stubs", "JvLink", "sample");
            if (Directory.Exists(sample)) return sample;
        }
        throw new DirectoryNotFoundException("stubs/JvLink/sample");
    }

    /// <summary>開いたデータを最後まで読む（JvLinkClient と同じく、-1 はファイルの切れ目として読み続ける）。</summary>
    private List<byte[]> ReadAll()
    {
        var list = new List<byte[]>();
        while (true)
        {
            int size = 0;
            var rc = _link.JVRead(out var buff, ref size, out _);
            if (rc == 0) return list;
            if (rc > 0) list.Add(Sjis.GetBytes(buff));
        }
    }

    private List<byte[]> Open(string spec, string from)
    {
        int read = 0, download = 0;
        Assert.Equal(0, _link.JVOpen(spec, from, 4, ref read, ref download, out _));
        return ReadAll();
    }

    private List<byte[]> RealTime(string spec, string key)
    {
        Assert.Equal(0, _link.JVRTOpen(spec, key));
        return ReadAll();
    }

    private static void Import(JvDataStore store, IEnumerable<byte[]> records)
    {
        store.BeginImport();
        foreach (var raw in records) Assert.True(store.Put(raw), Encoding.ASCII.GetString(raw, 0, 2));
        store.EndImport();
    }

    private static JV_RA_RACE Ra(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_RA_RACE(); r.SetDataB(ref t); return r; }
    private static JV_SE_RACE_UMA Se(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_SE_RACE_UMA(); r.SetDataB(ref t); return r; }
    private static JV_HR_PAY Hr(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_HR_PAY(); r.SetDataB(ref t); return r; }
    private static JV_O1_ODDS_TANFUKUWAKU O1(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_O1_ODDS_TANFUKUWAKU(); r.SetDataB(ref t); return r; }
    private static string Trim(string s) => s.Trim(' ', '\u3000');

    [Fact]
    public void SetupImportsEverySpecAndTheRunDayIsConsistent()
    {
        using var store = new JvDataStore(Path.Combine(_dir, "store"));
        foreach (var spec in RecordKinds.DataSpecs)
        {
            var records = Open(spec, "20260101000000");
            Assert.All(records, raw => Assert.True(RecordKinds.IsDeliveredBy(RecordKinds.Find(Encoding.ASCII.GetString(raw, 0, 2))!, spec)));
            Import(store, records);
            Assert.Empty(store.Stats.BadLength);
        }
        foreach (var kind in new[] { RecordKinds.RA, RecordKinds.SE, RecordKinds.HR, RecordKinds.O1, RecordKinds.O6, RecordKinds.TK, RecordKinds.UM,
                     RecordKinds.KS, RecordKinds.CH, RecordKinds.BN, RecordKinds.BR, RecordKinds.HN, RecordKinds.BT, RecordKinds.HS, RecordKinds.HY,
                     RecordKinds.CS, RecordKinds.DM, RecordKinds.TM })
            Assert.True(store.Count(kind) > 0, kind.Id);

        var race = Ra(store.Get(RecordKinds.RA, JapanCup)!);
        Assert.Equal(("ジャパンカップ", "2400", "A", "7"), (Trim(race.RaceInfo.Hondai), race.Kyori, race.GradeCD, race.head.DataKubun));

        var runners = store.Scan(RecordKinds.SE, JapanCup).Select(Se).ToList();
        Assert.Equal(int.Parse(race.ShussoTosu), runners.Count);
        Assert.Equal(Enumerable.Range(1, runners.Count), runners.Select(r => int.Parse(r.KakuteiJuni)).OrderBy(x => x));
        var winner = runners.Single(r => r.KakuteiJuni == "01");
        var uma = Sjis.GetString(store.Get(RecordKinds.UM, winner.KettoNum)!);
        var um = new JV_UM_UMA(); um.SetDataB(ref uma);
        Assert.Equal(Trim(winner.Bamei), Trim(um.Bamei));
        Assert.Equal(winner.ChokyoshiCode, um.ChokyoshiCode);
        Assert.NotNull(store.Get(RecordKinds.KS, winner.KishuCode));
        Assert.NotNull(store.Get(RecordKinds.BN, winner.BanushiCode));
        Assert.NotNull(store.Get(RecordKinds.BR, um.BreederCode));
        // 父は繁殖馬マスタに 8 桁で載る
        Assert.NotNull(store.Get(RecordKinds.HN, HanshokuNumCode.ToShort(um.Ketto3Info[0].HanshokuNum)!));

        // 単勝の払戻 = 確定オッズ × 100 円、着順どおりの3連単
        var pay = Hr(store.Get(RecordKinds.HR, JapanCup)!);
        var odds = O1(store.Get(RecordKinds.O1, JapanCup)!);
        Assert.Equal(winner.Umaban, pay.PayTansho[0].Umaban);
        Assert.Equal(int.Parse(winner.Odds) * 10, int.Parse(pay.PayTansho[0].Pay));
        Assert.Equal(winner.Odds, odds.OddsTanshoInfo.Single(o => o.Umaban == winner.Umaban).Odds);
        var top3 = runners.OrderBy(r => r.KakuteiJuni).Take(3).Select(r => r.Umaban);
        Assert.Equal(string.Concat(top3), pay.PaySanrentan[0].Kumi);
    }

    [Fact]
    public void IncrementalFetchPicksUpOnlyTheNewerRaceFile()
    {
        int read = 0, download = 0;
        Assert.Equal(0, _link.JVOpen("RACE", "20261130180000", 0, ref read, ref download, out var last));
        Assert.Equal((2, "20261203120000"), (read, last));
        var records = ReadAll();
        Assert.All(records, raw => Assert.Equal("2", Encoding.ASCII.GetString(raw, 2, 1)));
        Assert.Equal(new[] { "RA", "SE" }, records.Select(r => Encoding.ASCII.GetString(r, 0, 2)).Distinct());
        Assert.Equal(new[] { "20261205", "20261206" }, records.Select(r => Encoding.ASCII.GetString(r, 11, 8)).Distinct());
    }

    [Fact]
    public void FlashFetchUpdatesTheDayAheadOverItsEntries()
    {
        using var store = new JvDataStore(Path.Combine(_dir, "store"));
        Import(store, Open("RACE", "20261201000000").Concat(Open("TOKU", "20261101000000")));
        var entries = store.Scan(RecordKinds.SE, Stayers).Select(Se).ToList();
        Assert.All(entries, e => Assert.Equal(("00", "   "), (e.KakuteiJuni, e.BaTaiju)));
        var tk = Sjis.GetString(store.Get(RecordKinds.TK, Stayers)!);
        var toku = new JV_TK_TOKUUMA(); toku.SetDataB(ref tk);
        Assert.Subset(new HashSet<string>(toku.TokuUmaInfo.Select(t => t.KettoNum)), new HashSet<string>(entries.Select(e => e.KettoNum)));

        foreach (var spec in new[] { "0B15", "0B11", "0B14", "0B13", "0B17" })
            Import(store, RealTime(spec, "20261205"));
        var odds = RealTime("0B30", Stayers);
        Assert.Equal(new[] { "O1", "O2", "O3", "O4", "O5", "O6" }, odds.Select(r => Encoding.ASCII.GetString(r, 0, 2)));
        Import(store, odds);

        var now = store.Scan(RecordKinds.SE, Stayers).Select(Se).ToList();
        Assert.All(now, e => Assert.Equal("20261205", e.head.MakeDate.Year + e.head.MakeDate.Month + e.head.MakeDate.Day));
        Assert.All(now, e => Assert.NotEqual("   ", e.BaTaiju));
        var o1 = O1(store.Get(RecordKinds.O1, Stayers)!);
        Assert.Equal(now.Count, o1.OddsTanshoInfo.Count(o => o.Umaban.Trim() != ""));
        Assert.Equal("1", o1.head.DataKubun);
        // 出走取消（AV）の馬は SE の異常区分も 1
        var av = store.Scan(RecordKinds.AV, "20261205").Single();
        var (raceCode, umaban) = (Encoding.ASCII.GetString(av, 11, 16), Encoding.ASCII.GetString(av, 35, 2));
        Assert.Equal("1", store.Scan(RecordKinds.SE, raceCode).Select(Se).Single(e => e.Umaban == umaban).IjoCD);
    }
}
