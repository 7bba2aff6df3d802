/*
 * Runs extension work against a store filled from the sample RACE, DIFN and BLOD files: importing
 * Kol comment files, answering MCP tool calls, and a round trip through
 * HanshokuAnalyticsRepository. Each test instance imports into its own temporary folder and builds
 * AppServices over the raw and computed stores. It hands these to StoreHost, an IPluginHost that
 * forwards data calls to AppServices and refuses screen calls. Dispose closes the computed store
 * before the raw store, then removes the folder.
 */
using System.Text.Json.Nodes;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Extension.Kol;
using JvMlKeiba.Extension.Mcp;
using JvMlKeiba.Jv;
using JvMlKeiba.Plugin;
using JvMlKeiba.Repository;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.Tests;

/// <summary>
/// 拡張機能の作業（Kol のコメントの取り込み・MCP の道具）を、stubs/JvLink/sample を入れたデータで、
/// 本体の PluginHost と同じつなぎ方（PluginDataService・RaceReadingService）で通す。
/// </summary>
public sealed class PluginJobTests : IDisposable
{
    /// <summary>
    /// A new folder per instance keeps tests from sharing store files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jvml-plugin-" + Guid.NewGuid().ToString("N"));
    private readonly JvDataStore _store;
    private readonly ComputedStore _computed;
    private readonly AppServices _services;

    /// <summary>
    /// Capital is the race the seiseki comment belongs to, and Tokyo12 is the earlier race the
    /// shutuba horse is matched back to. Stayers is a race listed for its day that has no results.
    /// </summary>
    private const string Capital = "2026112805050911", Tokyo12 = "2026112805050912", Stayers = "2026120506050111";

    public PluginJobTests()
    {
        _store = new JvDataStore(Path.Combine(_dir, "store"));
        // Every record of every sample file under the three specs is split from the raw bytes and
        // put between BeginImport and EndImport.
        _store.BeginImport();
        foreach (var spec in new[] { "RACE", "DIFN", "BLOD" })
            foreach (var file in Directory.GetFiles(Path.Combine(JvLinkSampleTests.SampleDir(), spec), "*.jvd"))
                foreach (var raw in JvRecords.SplitRecords(File.ReadAllBytes(file)))
                    _store.Put(raw);
        _store.EndImport();
        // The computed store is opened on the same folder as the raw store.
        _computed = new ComputedStore(Path.Combine(_dir, "store"));
        _services = AppServices.Create(_store, _computed);
    }

    public void Dispose()
    {
        _computed.Dispose();
        _store.Dispose();
        // Deletion errors are ignored so that a lingering file handle does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds one Kol record, taking Year from the first four characters of the race date; the
    /// shutuba call below passes an empty chakujun.
    /// </summary>
    private static KolCommentRecord Kol(string kolPlace, string kaiji, string nichiji, string race, string date, string umaban, string chakujun,
        string kishu, string next, string prev) => new()
    {
        KolPlaceCode = kolPlace, Year = date[..4], Kaiji = kaiji, Nichiji = nichiji, RaceNumber = race, RaceDate = date,
        Umaban = umaban, Chakujun = chakujun, KishuChokyoComment = kishu, NextRaceComment = next, PrevRaceComment = prev,
    };

    /// <summary>
    /// A seiseki record fills comments on its own race, while a shutuba record fills the horse's
    /// previous race. A dry run counts rows without writing anything.
    /// </summary>
    [Fact]
    public void Kol_SeisekiToItsRace_ShutubaToThePreviousRace_DryRunSavesNothing()
    {
        var host = new StoreHost(_services);
        // 成績: 東京（競馬道 04）11R 9番ソレイユウインド 1着。出馬表: 中山（05）12/05 12R 9番クラウンライト → 前走は 11/28 東京12R
        var seiseki = KolArchive.Parse(Kol("04", "05", "09", "11", "20261128", "09", "01", "直線で伸びた", "次は重賞", "").ToBytes());
        var shutuba = KolArchive.Parse(Kol("05", "05", "01", "12", "20261205", "09", "", "追い切り良好", "", "前走は展開不向き").ToBytes());

        // The dry run still reports one saved row, but the stored result comment stays empty
        // afterwards.
        Assert.Equal(1, new KolImporter(host).Import(seiseki, dryRun: true).SavedRows);
        Assert.Equal("", host.GetComment(Capital, "2023101234").ResultComment);

        var first = new KolImporter(host).Import(seiseki, dryRun: false);
        // Two fields are filled: KishuChokyoComment becomes ResultComment and the next-race text
        // becomes NextRaceComment. The empty previous-race text fills nothing.
        Assert.Equal((KolFileKind.Seiseki, 1, 2), (first.Kind, first.SavedRows, first.FilledFields));
        var c = _services.PluginData.GetComment(new RaceCode(Capital), "2023101234");
        Assert.Equal(("直線で伸びた", "次は重賞"), (c.ResultComment, c.NextRaceComment));

        var before = new KolImporter(host).Import(shutuba, dryRun: false);
        Assert.Equal((KolFileKind.Shutuba, 1, 0), (before.Kind, before.SavedRows, before.FirstRun));
        // The shutuba horse's comments land on Tokyo12, not on its own race: KishuChokyoComment
        // goes to ResultComment and PrevRaceComment goes to StableComment.
        var p = _services.PluginData.GetComment(new RaceCode(Tokyo12), "2023101656");
        Assert.Equal(("追い切り良好", "前走は展開不向き"), (p.ResultComment, p.StableComment));

        // The two skipped fields are exactly the two the first seiseki import filled.
        Assert.Equal(2, new KolImporter(host).Import(seiseki, dryRun: false).SkippedExisting); // 値のある欄は飛ばす
    }

    /// <summary>
    /// Tools read results, odds and race lists straight from the store. A result request for a race
    /// without results comes back as a tool result flagged isError, not as a protocol error.
    /// </summary>
    [Fact]
    public void Mcp_ToolsAnswerFromTheStore_AndAnUnfinishedRaceIsAToolError()
    {
        var host = new StoreHost(_services);
        // Local helper for tools that take only a race_code argument.
        string Call(string name, string code) => McpToolRunner.Call(host, name, new JsonObject { ["race_code"] = code });

        var result = JsonNode.Parse(Call("get_result", Capital))!;
        var winner = result["出走馬"]![0]!;
        Assert.Equal((1, 9, "ソレイユウインド"), ((int)winner["着順"]!, (int)winner["馬番"]!, (string)winner["馬名"]!));
        // The win payout of 550 matches the odds of 5.5 asserted for the same horse below.
        Assert.Equal(550, (int)result["払戻"]!["単勝"]![0]!["払戻"]!);
        Assert.Equal(8, result["時計"]!["ラップタイム"]!.AsArray().Count);

        var odds = JsonNode.Parse(Call("get_odds", Capital))!["単勝"]!.AsArray().Single(o => (int)o!["馬番"]! == 9)!;
        Assert.Equal((5.5, 1), ((double)odds["オッズ"]!, (int)odds["人気"]!));

        var races = JsonNode.Parse(McpToolRunner.Call(host, "get_race_list", new JsonObject { ["date"] = "2026-12-05" }))!["レース"]!.AsArray();
        Assert.Contains(races, r => (string?)r!["レースコード"] == Stayers);

        // This call goes through McpProtocol.Handle with a full JSON-RPC request, so the error
        // flag is read from the response's result object.
        var unfinished = JsonNode.Parse(McpProtocol.Handle(
            """{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"get_result","arguments":{"race_code":"2026120506050111"}}}""",
            (n, a) => McpToolRunner.Call(host, n, a), null)!)!;
        Assert.True((bool)unfinished["result"]!["isError"]!);
    }

    /// <summary>
    /// Saves one sire entry with a nonzero first group and last distance sum, then finds it again
    /// by race date and number to check that both values survive.
    /// </summary>
    [Fact]
    public void HanshokuAnalytics_RoundTripsThroughTheWiderRecord()
    {
        var repo = new HanshokuAnalyticsRepository(_computed);
        var e = new HanshokuAnalytics { RaceDate = "20261128", HanshokuNum = "1110001234" };
        e.Groups[0] = new ChakuCount(3, 1, 1, 0, 1);
        e.KyoriSums[e.KyoriSums.Length - 1] = 1600;
        repo.Save(HanshokuKind.Sire, [e]);
        var back = repo.FindByRaceDateAndHanshokuNum(HanshokuKind.Sire, "20261128", "1110001234")!;
        Assert.Equal(e.KyoriSums, back.KyoriSums);
        Assert.Equal(e.Groups[0], back.Groups[0]);
    }

    /// <summary>本体の PluginHost と同じく、データの読み書きを AppServices へ渡す（画面の分は使わない）。</summary>
    private sealed class StoreHost(AppServices s) : IPluginHost
    {
        public int ContractVersion => PluginContract.Version;
        /// <summary>
        /// Screen-related members throw NotSupportedException, so the import and tool paths tested
        /// here must never reach them. Status and change notifications are accepted and ignored.
        /// </summary>
        public string PluginDataDir => throw new NotSupportedException();
        public void AddMenuItem(PluginMenu menu, string text, Action onClick) => throw new NotSupportedException();
        public void ShowChild(Func<Form> create, string kind) => throw new NotSupportedException();
        public void FitChild(Form child, int width, int height) => throw new NotSupportedException();
        public ToolStrip CreateToolBar(Control owner) => throw new NotSupportedException();
        public Image Icon(string name, int size) => throw new NotSupportedException();
        public void SetStatus(string text) { }
        public IReadOnlyList<string> GetRaceDates(int count) => s.PluginData.GetRaceDates(count);
        public IReadOnlyList<PluginRace> GetRaces(string raceDate) => throw new NotSupportedException();
        /// <summary>
        /// A horse without a number is passed on as 0.
        /// </summary>
        public IReadOnlyList<PluginEntry> GetEntries(string raceCode) => s.PluginData.GetEntries(new RaceCode(raceCode))
            .Select(e => new PluginEntry(e.UmaCode, e.UmaName, e.Umaban.HasValue ? e.Umaban.ToI : 0)).ToList();
        public string? FindPreviousRaceCode(string umaCode, string beforeDate) => s.PluginData.FindPreviousRaceCode(umaCode, beforeDate)?.Value;
        public PluginComment GetComment(string raceCode, string umaCode)
        {
            var c = s.PluginData.GetComment(new RaceCode(raceCode), umaCode);
            // Null comment fields become empty strings, which is why the dry-run check can compare
            // against an empty string.
            return new PluginComment { RaceCode = raceCode, UmaCode = umaCode, StableComment = c.StableComment ?? "",
                ResultComment = c.ResultComment ?? "", NextRaceComment = c.NextRaceComment ?? "" };
        }
        public void SaveComment(PluginComment comment)
        {
            // The existing record is loaded and only its three comment fields are replaced before
            // saving, so any other fields are written back as they were read.
            var c = s.PluginData.GetComment(new RaceCode(comment.RaceCode), comment.UmaCode);
            (c.StableComment, c.ResultComment, c.NextRaceComment) = (comment.StableComment, comment.ResultComment, comment.NextRaceComment);
            s.PluginData.SaveComment(c);
        }
        public void SaveExternalOdds(string raceCode, string source, string kind, DateTime? announcedAt, IReadOnlyList<PluginOddsEntry> entries) => throw new NotSupportedException();
        public void NotifyDataChanged() { }
        public IReadOnlyDictionary<string, string> GetUmaMarks(string raceCode) => throw new NotSupportedException();
        public PluginUmaCheck GetUmaCheck(string umaCode) => throw new NotSupportedException();
        public void SaveUmaCheckComment(string umaCode, string umaName, string comment) => throw new NotSupportedException();
        /// <summary>
        /// The JSON builders delegate to RaceReadingService after wrapping the string code in a
        /// RaceCode.
        /// </summary>
        public string BuildRaceListJson(string raceDate) => s.RaceReading.BuildRaceListJson(raceDate);
        public string BuildDenmaJson(string raceCode, int pastRaces) => s.RaceReading.BuildDenmaJson(new RaceCode(raceCode), pastRaces);
        public string BuildBreakdownJson(string raceCode, string model, int topFactors, int topFeatures) =>
            s.RaceReading.BuildBreakdownJson(new RaceCode(raceCode), model, topFactors, topFeatures);
        public string BuildOddsJson(string raceCode) => s.RaceReading.BuildOddsJson(new RaceCode(raceCode));
        public string BuildResultJson(string raceCode) => s.RaceReading.BuildResultJson(new RaceCode(raceCode));
    }
}
