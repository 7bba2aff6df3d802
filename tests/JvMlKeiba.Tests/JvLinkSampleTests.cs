using System.Text;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;
using JVData_Struct;
using JvMlKeiba.App;
using JvMlKeiba.Domain;

namespace JvMlKeiba.Tests;

/// <summary>
/// stubs/JvLink/sample（make_sample.py が書く見本の JV-Data）を、アプリと同じ道筋で取り込む:
/// JvImporter → JvLinkClient（JV-Link が登録されていないので代役 JvLinkStandIn が AppConfig.JvLinkDataDir を配る）→ JvDataStore。
/// </summary>
[Collection("JvLinkDataDir")]
public sealed class JvLinkSampleTests : IDisposable
{
    /// <summary>
    /// Code page 932 is Shift_JIS, the encoding the raw records are stored in.
    /// </summary>
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jvml-sample-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor repoints the setting, so Dispose can restore it for the next
    /// test class in the collection.
    /// </summary>
    private readonly string _savedDataDir = AppConfig.Instance.JvLinkDataDir;
    private readonly JvLinkClient _client = new(AppInfo.SoftwareId);
    private readonly JvDataStore _store;
    private readonly JvImporter _importer;

    /// <summary>
    /// Race codes used as store keys. Stayers arrives only with the day-ahead files.
    /// </summary>
    private const string JapanCup = "2026112905051011", Stayers = "2026120506050111";
    // 12/03 に届く出馬表（12/05・06 の RA・SE）。差分取得の試験ではセットアップのあとに置く。
    private const string DayAheadFiles = "*W20261203120000.jvd";

    public JvLinkSampleTests()
    {
        var sample = SampleDir();
        // The relative path under the sample is kept, so spec subfolders such as RACE survive the
        // copy.
        foreach (var file in Directory.GetFiles(sample, "*.jvd", SearchOption.AllDirectories))
        {
            // The +1 skips the separator after the sample folder path.
            var dest = Path.Combine(_dir, "jvdata", file.Substring(sample.Length + 1));
            // 特別登録（TOKU）は今日から 14 日前以降だけを取り込むので、見本の TK は昨日届いたことにする
            if (Path.GetFileName(file).StartsWith("TK", StringComparison.Ordinal))
                dest = Path.Combine(Path.GetDirectoryName(dest)!, "TK1W" + Date8.ToDate8(DateTime.Today.AddDays(-1)) + "170000.jvd");
            // Subfolders must exist before File.Copy can write into them.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
        AppConfig.Instance.JvLinkDataDir = Path.Combine(_dir, "jvdata");
        _store = new JvDataStore(Path.Combine(_dir, "store"));
        _importer = new JvImporter(_client, _store);
    }

    public void Dispose()
    {
        AppConfig.Instance.JvLinkDataDir = _savedDataDir;
        _client.Dispose();
        _store.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>stubs/JvLink/sample（ほかの試験も使う）。</summary>
    internal static string SampleDir()
    {
        // Walks up from the test binary folder until the sample folder appears. This finds it
        // regardless of the build output depth, and it throws once the root is passed.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var sample = Path.Combine(d.FullName, "stubs", "JvLink", "sample");
            if (Directory.Exists(sample)) return sample;
        }
        throw new DirectoryNotFoundException("stubs/JvLink/sample");
    }

    /// <summary>
    /// Initial fetch of all accumulated kinds from a fixed start, as the first run of the app does.
    /// </summary>
    private string Setup() => _importer.Setup(RecordKinds.Accumulated, new DateTime(2020, 1, 1));

    /// <summary>
    /// Each helper decodes the raw bytes to a string and lets the struct's SetDataB cut the
    /// fixed-width fields.
    /// </summary>
    private static JV_RA_RACE Ra(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_RA_RACE(); r.SetDataB(ref t); return r; }
    private static JV_SE_RACE_UMA Se(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_SE_RACE_UMA(); r.SetDataB(ref t); return r; }
    private static JV_HR_PAY Hr(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_HR_PAY(); r.SetDataB(ref t); return r; }
    private static JV_O1_ODDS_TANFUKUWAKU O1(byte[] raw) { var t = Sjis.GetString(raw); var r = new JV_O1_ODDS_TANFUKUWAKU(); r.SetDataB(ref t); return r; }
    /// <summary>
    /// Fields are padded with either ASCII or full-width spaces, so both are trimmed.
    /// </summary>
    private static string Trim(string s) => s.Trim(' ', '\u3000');

    [Fact]
    public void SetupImportsEverySpecAndTheRunDayIsConsistent()
    {
        Assert.DoesNotContain("中止", Setup());
        var store = _store;
        foreach (var kind in new[] { RecordKinds.RA, RecordKinds.SE, RecordKinds.HR, RecordKinds.O1, RecordKinds.O6, RecordKinds.TK, RecordKinds.UM,
                     RecordKinds.KS, RecordKinds.CH, RecordKinds.BN, RecordKinds.BR, RecordKinds.HN, RecordKinds.BT, RecordKinds.HS, RecordKinds.HY,
                     RecordKinds.CS, RecordKinds.DM, RecordKinds.TM })
            Assert.True(store.Count(kind) > 0, kind.Id);
        // Beyond holding records, every data spec must be flagged as set up, which is what
        // incremental fetches check.
        Assert.All(RecordKinds.DataSpecs, spec => Assert.True(_importer.IsSetUp(spec), spec));

        var race = Ra(store.Get(RecordKinds.RA, JapanCup)!);
        Assert.Equal(("ジャパンカップ", "2400", "A", "7"), (Trim(race.RaceInfo.Hondai), race.Kyori, race.GradeCD, race.head.DataKubun));

        var runners = store.Scan(RecordKinds.SE, JapanCup).Select(Se).ToList();
        // The runner count must match the declared number of starters.
        Assert.Equal(int.Parse(race.ShussoTosu), runners.Count);
        // Sorted finishing positions must be exactly 1..n, so there are no gaps or ties.
        Assert.Equal(Enumerable.Range(1, runners.Count), runners.Select(r => int.Parse(r.KakuteiJuni)).OrderBy(x => x));
        var winner = runners.Single(r => r.KakuteiJuni == "01");
        // The winner's horse master is keyed by its pedigree number.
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
        // The odds field is in tenths, so odds of 35 (3.5) mean a 350-yen win payout, that is 35 ×
        // 10.
        Assert.Equal(int.Parse(winner.Odds) * 10, int.Parse(pay.PayTansho[0].Pay));
        Assert.Equal(winner.Odds, odds.OddsTanshoInfo.Single(o => o.Umaban == winner.Umaban).Odds);
        // Positions are zero-padded two-digit strings, so string order matches finishing order,
        // and the first three horse numbers joined give the trifecta combination.
        var top3 = runners.OrderBy(r => r.KakuteiJuni).Take(3).Select(r => r.Umaban);
        Assert.Equal(string.Concat(top3), pay.PaySanrentan[0].Kumi);
    }

    [Fact]
    public void IncrementalFetchPicksUpOnlyTheNewerRaceFile()
    {
        var later = Path.Combine(_dir, "later");
        Directory.CreateDirectory(later);
        var race = Path.Combine(_dir, "jvdata", "RACE");
        // The day-ahead files are hidden before setup, so setup sees only the older files.
        foreach (var f in Directory.GetFiles(race, DayAheadFiles)) File.Move(f, Path.Combine(later, Path.GetFileName(f)));
        Setup();
        Assert.Null(_store.Get(RecordKinds.RA, Stayers));
        var runs = _store.Count(RecordKinds.RA);

        // Putting the files back makes them newer than anything setup read.
        foreach (var f in Directory.GetFiles(later)) File.Move(f, Path.Combine(race, Path.GetFileName(f)));
        _importer.Update("20200101");
        // The spec's last timestamp advances to the newest file's timestamp.
        Assert.Equal("20261203120000", _store.State.LastTimestamp("RACE"));
        Assert.Equal("ステイヤーズステークス", Trim(Ra(_store.Get(RecordKinds.RA, Stayers)!).RaceInfo.Hondai));
        var withDayAhead = _store.Count(RecordKinds.RA);
        Assert.True(withDayAhead > runs);
        // 2 度目は何も新しくない
        _importer.Update("20200101");
        // With no newer file, the second update adds no RA records.
        Assert.Equal(withDayAhead, _store.Count(RecordKinds.RA));
    }

    [Fact]
    public void CancelStopsTheFetchAndLeavesTheSpecNotSetUp()
    {
        // Cancels as soon as the first file is read.
        _client.OnFileRead = (_, _) => _client.Cancelled = true;
        Assert.Contains("取得を中止しました", Setup());
        // 最初のファイルで止まり、どの種別も取得済みにならない（次の差分取得は初回取得からやり直す）
        Assert.DoesNotContain(RecordKinds.DataSpecs, _importer.IsSetUp);
    }

    [Fact]
    public void FlashFetchUpdatesTheDayAheadOverItsEntries()
    {
        Setup();
        var store = _store;
        var entries = store.Scan(RecordKinds.SE, Stayers).Select(Se).ToList();
        // Before the flash fetch, the entries have no finishing position ("00") and a blank body
        // weight.
        Assert.All(entries, e => Assert.Equal(("00", "   "), (e.KakuteiJuni, e.BaTaiju)));

        // Flash data for the given day overwrites that day's entries in place.
        _importer.FetchSokuhou(new DateTime(2026, 12, 5));
        var now = store.Scan(RecordKinds.SE, Stayers).Select(Se).ToList();
        // MakeDate parts are strings, so joining them yields an eight-digit date.
        Assert.All(now, e => Assert.Equal("20261205", e.head.MakeDate.Year + e.head.MakeDate.Month + e.head.MakeDate.Day));
        Assert.All(now, e => Assert.NotEqual("   ", e.BaTaiju));
        var o1 = O1(store.Get(RecordKinds.O1, Stayers)!);
        // Every entry must have a win odds row, and blank horse numbers are padding.
        Assert.Equal(now.Count, o1.OddsTanshoInfo.Count(o => o.Umaban.Trim() != ""));
        Assert.Equal("1", o1.head.DataKubun);
        // 出走取消（AV）の馬は SE の異常区分も 1
        var av = store.Scan(RecordKinds.AV, "20261205").Single();
        // The race code and horse number are read from fixed byte positions of the raw AV record.
        var (raceCode, umaban) = (Encoding.ASCII.GetString(av, 11, 16), Encoding.ASCII.GetString(av, 35, 2));
        Assert.Equal("1", store.Scan(RecordKinds.SE, raceCode).Select(Se).Single(e => e.Umaban == umaban).IjoCD);
    }
}
