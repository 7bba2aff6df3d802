/*
 * Exercises betting, IPAT voting and deposits, backup and restore, the comment CSV, update checks
 * and add-on installs through the services built by AppServices.Create. Each test instance gets
 * its own temporary folder, which holds the data stores and the copied ipatgo program with its
 * records; Dispose removes the folder. The IPAT tests inspect the CSV files that ipatgo writes
 * beside itself. The update and add-on tests serve a single HTTP response from 127.0.0.1.
 */
using System.Net;
using JvMlKeiba.App;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.Tests;

/// <summary>
/// 馬券（買い目・IPAT の投票と入金・精算）、ファイル（バックアップと復元・コメントの CSV）、ヘルプ（更新の確認・アドオン）。
/// アプリと同じく AppServices で組んだサービスを通す。IPAT は stubs/IpatGo の代役（ipatgo.exe）を一時フォルダに写して呼ぶ。
/// </summary>
public sealed class BettingFileHelpTests : IDisposable
{
    /// <summary>
    /// Race code used by every betting test; the vote line asserted below shows it as 20261128,
    /// TOKYO, race 11.
    /// </summary>
    private static readonly RaceCode Tokyo11 = new("2026112805050911");
    private static readonly IpatCredential Credential = new("ABCD1234", "12345678", "1234", "5678");
    /// <summary>
    /// A fresh folder per test instance, so tests do not share bet files or ipatgo records.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jvml-bet-" + Guid.NewGuid().ToString("N"));
    private readonly JvDataStore _store;
    private readonly ComputedStore _computed;
    private readonly AppServices _app;

    public BettingFileHelpTests()
    {
        Directory.CreateDirectory(_dir);
        _store = new JvDataStore(Path.Combine(_dir, "data"));
        _computed = new ComputedStore(Path.Combine(_dir, "data"));
        // Both stores use the same data folder, which the backup test later restores into.
        _app = AppServices.Create(_store, _computed);
    }

    public void Dispose()
    {
        _computed.Dispose();
        _store.Dispose();
        // An IOException on delete is ignored, so cleanup does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>馬連ボックス 3・6・9 を表に入れる（画面の「このレースの買い目に追加」と同じ呼び方）。</summary>
    private List<Baken> PlanBox()
    {
        // A box of 3, 6 and 9 expands into the three pairs 3-6, 3-9 and 6-9, each added at 100
        // yen.
        var plan = new BakenPlan { Type = BetType.Umaren, Mode = BakenMode.Box };
        plan.Picks[0].AddRange([3, 6, 9]);
        _app.Baken.AddKumis(Tokyo11, plan.Type, plan.Expand().Select(c => (plan.CodeOf(c), 100)).ToList());
        return _app.Baken.BuildRace(Tokyo11).Bakens.Select(b => b.Baken).ToList();
    }

    /// <summary>ipatgo.exe の代役を一時フォルダに写す（記録はその隣に書かれる）。</summary>
    private string IpatGo()
    {
        // Walks up from the test output folder until the built ipatgo is found under stubs/IpatGo,
        // and throws if no ancestor folder has it.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var exe = Path.Combine(d.FullName, "stubs", "IpatGo", "bin", "Debug", "net48", "ipatgo.exe");
            if (!File.Exists(exe)) continue;
            var dir = Directory.CreateDirectory(Path.Combine(_dir, "ipatgo")).FullName;
            // The copy keeps votes.csv, deposits.csv and the fail marker in this test's folder,
            // because the program writes beside its own executable.
            File.Copy(exe, Path.Combine(dir, "ipatgo.exe"));
            return Path.Combine(dir, "ipatgo.exe");
        }
        throw new FileNotFoundException("stubs/IpatGo/bin/Debug/net48/ipatgo.exe");
    }

    private IpatService Ipat(string exe) =>
        new(_app.Baken, _computed.IpatDir, () => Credential, () => exe, _ => Credential, () => true);

    [Fact]
    public void Plan_BoxOfThreeIsThreeUmarenAtHundredYen()
    {
        var bakens = PlanBox();
        Assert.Equal(["0306", "0309", "0609"], bakens.Select(b => b.Code).OrderBy(c => c));
        Assert.All(bakens, b => Assert.Equal(100, b.Unpurchased));

        // 読めなくなった年のファイルに足しても、その年の買い目を消して書き直さない
        var year = Path.Combine(_computed.BakenDir, "2026.json");
        // Dropping the last character leaves the year's JSON unparsable; AddKumis must then throw
        // and leave the file exactly as it was.
        File.WriteAllText(year, File.ReadAllText(year)[..^1]);
        var broken = File.ReadAllText(year);
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => _app.Baken.AddKumis(Tokyo11, BetType.Tansho, [("09", 100)]));
        Assert.Equal(broken, File.ReadAllText(year));
    }

    [Fact]
    public async Task Vote_IsRecordedByIpatgoAndMarkedPurchased()
    {
        var exe = IpatGo();
        var result = await Ipat(exe).PurchaseAsync(Tokyo11, PlanBox());
        Assert.True(result.Ok, result.Message);
        var votes = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(exe)!, "votes.csv"));
        Assert.Equal(3, votes.Length);
        // ipatgo prepends a receipt number and a time to each line, so only the tail is compared;
        // the third line is the 06-09 pair.
        Assert.EndsWith(",20261128,TOKYO,11,UMAREN,NORMAL,,06-09,100", votes[2]);
        Assert.All(_app.Baken.BuildRace(Tokyo11).Bakens, b => Assert.Equal(100, b.Baken.PurchasedAmount));
    }

    [Fact]
    public async Task Vote_WhenIpatgoFails_TheHistoryDecidesWhatWasBought()
    {
        var exe = IpatGo();
        // The fail marker makes ipatgo exit 1 after recording the votes. The service then queries
        // history, which writes result.csv, and all three bets count as bought.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe)!, "fail"), "");
        var result = await Ipat(exe).PurchaseAsync(Tokyo11, PlanBox());
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(exe)!, "result.csv")));
        Assert.Equal(3, result.Purchased.Count);
        Assert.Contains("照会の結果", result.Message);
        Assert.All(_app.Baken.BuildRace(Tokyo11).Bakens, b => Assert.Equal(0, b.Baken.Unpurchased));
    }

    [Fact]
    public async Task Deposit_IsSentToIpatgo()
    {
        var exe = IpatGo();
        var result = await Ipat(exe).DepositAsync(new IpatAccount { Id = "a", Name = "main" }, 1200);
        Assert.True(result.Ok, result.Message);
        // deposits.csv lines are timestamp,amount, so the amount ends the file.
        Assert.EndsWith(",1200", File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe)!, "deposits.csv")).Trim());
    }

    [Fact]
    public void IpatHistory_AcceptsOnlyReceiptsFromTheVoteOn()
    {
        var bakens = PlanBox();
        var targets = bakens.Select(b => (b, 100)).ToList();
        const string receipt = "20261128,0001,09:29\n20261128,0002,09:31\n";
        const string result = "0001,20261128,東京（土）11R,馬連,03-06,NORMAL,100\n" +
                              "0002,20261128,東京（土）11R,馬連,06-09,NORMAL,100\n";
        // The vote time is 09:30:40; receipt 0001 at 09:29 falls before it, so only 0002 (06-09)
        // at 09:31 is expected to be accepted.
        var accepted = IpatHistory.FindAccepted(targets, receipt, result, new DateTime(2026, 11, 28, 9, 30, 40));
        Assert.Equal(["0609"], accepted.Select(a => a.Baken.Code));
    }

    [Fact]
    public void Settlement_PaysTheHitRefundsTheReturnedHorse()
    {
        var hr = new HaraimodoshiData { RaceCode = Tokyo11, Umaren = [new HaraimodoshiItem("0609", 2970, new Ninki("01"))] };
        hr.HenkanUmaban.Add(3);
        Baken Bet(string code) => new() { RaceCode = Tokyo11, Type = BetType.Umaren, Code = code, Amount = 200 };
        var hit = BakenSettlement.Settle(Bet("0609"), hr);
        // The 06-09 payout is 2970 per 100 yen, so a 200-yen bet returns 2970 × 2 = 5940.
        Assert.Equal((BakenStatus.Hit, 5940L), (hit.Status, hit.Haraimodoshi));
        // Horse 3 is listed as returned, so a bet that includes it is refunded instead of lost.
        Assert.Equal(BakenStatus.Refunded, BakenSettlement.Settle(Bet("0306"), hr).Status);
        Assert.Equal(0L, BakenSettlement.Settle(Bet("0610"), hr).Haraimodoshi);
    }

    [Fact]
    public void Backup_ThenRestore_BringsTheBetsBackAtTheNextStart()
    {
        PlanBox();
        var data = Path.Combine(_dir, "data");
        var zip = Path.Combine(_dir, "backup.zip");
        Assert.NotNull(_app.Backup.Create(zip, "1.0.0", (_, _, _) => { }, () => false));
        // Added after the backup, so the restore must drop it and leave only the three box bets.
        _app.Baken.AddKumis(Tokyo11, BetType.Tansho, [("09", 100)]);
        Assert.Contains("bets", BackupRestore.Inspect(zip).Folders);

        Assert.True(BackupRestore.Prepare(zip, data, (_, _, _) => { }, () => false));
        var settings = Path.Combine(_dir, "JvMlKeiba.json");
        // Prepare stages the restore and ApplyPending carries it out, as at the next start; the
        // data found beforehand is kept in BeforeDir.
        var outcome = BackupRestore.ApplyPending(data, settings);
        Assert.Null(outcome!.Error);
        Assert.Equal(3, _app.Baken.BuildRace(Tokyo11).Bakens.Count);
        Assert.True(Directory.Exists(Path.Combine(outcome.BeforeDir, "bets")));
    }

    [Fact]
    public void CommentsCsv_WrittenThenReadBack()
    {
        _app.RaceUmaComment.Save(new() { RaceCode = Tokyo11, UmaCode = "2023106720", StableComment = "good form, ready" });
        var csv = Path.Combine(_dir, "comments.csv");
        Assert.Equal(1, _app.RaceUmaComment.ExportCsv(csv));

        using var other = new ComputedStore(Path.Combine(_dir, "other"));
        // Imported into a separate store, so the round trip does not collide with the existing
        // comment.
        var import = new RaceUmaCommentService(new Repository.RaceUmaCommentRepository(other)).ImportKeibaWebCsv(csv);
        Assert.Equal(1, import.Inserted);
        Assert.Equal("good form, ready", new Repository.RaceUmaCommentRepository(other).Find(Tokyo11, "2023106720")!.StableComment);
    }

    /// <summary>127.0.0.1 で一度だけ body を返す（AppConfig.UpdateUrl が指す手元のサーバーの代わり）。</summary>
    private static string ServeOnce(byte[] body)
    {
        // Picks a random port from 20000 to 39999; the listener answers one request and then
        // stops.
        var port = new Random().Next(20000, 40000);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            var ctx = listener.GetContext();
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
            listener.Stop();
        });
        return $"http://127.0.0.1:{port}/version.json";
    }

    [Theory]
    [InlineData("1.1.0", true)]
    [InlineData("1.0.0", false)]
    [InlineData("1.0.0.1+abc", true)]
    [InlineData("", false)]
    public void UpdateCheck_ReadsTheLocalManifest(string version, bool newer)
    {
        var url = ServeOnce(System.Text.Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"setup\":\"setup.exe\"}}"));
        var info = Updater.Fetch(url);
        Assert.Equal(version == "", info == null);
        Assert.Equal(newer, info != null && Updater.IsNewer(info.Version, "1.0.0"));
    }

    [Fact]
    public void AddonPackage_IsInstalledOnlyWhenItsSha256Matches()
    {
        var zip = Path.Combine(_dir, "models-1.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            z.CreateEntry("README.txt");
        var bytes = File.ReadAllBytes(zip);
        var package = new AddonPackage { Name = "models", Id = "models-1", File = "models-1.zip", Sha256 = "00", Size = bytes.Length };
        // With a wrong hash, Install returns a non-null result and no models folder is created.
        Assert.NotNull(AddonPackages.Install(package, ServeOnce(bytes), null, default, _dir));
        Assert.False(Directory.Exists(Path.Combine(_dir, "models")));

        package.Sha256 = Updater.Sha256Of(zip);
        // With the real SHA-256, Install returns null and records models-1 as installed.
        Assert.Null(AddonPackages.Install(package, ServeOnce(bytes), null, default, _dir));
        Assert.Equal("models-1", AddonPackages.InstalledId("models", _dir));
    }
}
