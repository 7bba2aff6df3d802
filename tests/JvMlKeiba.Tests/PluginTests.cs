/*
 * Tests the Kol comment-file reader and the MCP HTTP endpoint. A sample record is turned into
 * bytes with ToBytes and read back by KolArchive from a raw kd3 file, a zip built on the spot and
 * an lzh file from the test data folder. A second test checks that an over-long field is cut
 * without splitting a character. The MCP test starts McpHttpServer on a free loopback port, routes
 * each message through McpProtocol.Handle to McpToolRunner.Call, and posts JSON-RPC initialize,
 * tools/list and tools/call requests to it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using JvMlKeiba.Extension.Kol;
using JvMlKeiba.Extension.Mcp;

namespace JvMlKeiba.Tests;

/// <summary>Kol のコメントファイルの読み方と、MCP の窓口。</summary>
public class PluginTests
{
    private static KolCommentRecord Sample() => new()
    {
        KolPlaceCode = "05", Year = "2026", Kaiji = "3", Nichiji = "2", RaceNumber = "11", RaceDate = "20261205",
        KolUmaCode = "1234567", UmaName = "テストホース", Umaban = "07", KishuChokyoComment = "状態良好",
    };

    [Fact]
    public void Kol_RecordSurvivesKd3ZipAndLzh()
    {
        var dir = Path.Combine(Path.GetTempPath(), "kol_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var kd3 = Path.Combine(dir, "c.kd3");
        // Two copies are written back to back, so the reader has to find both records in one byte
        // stream; the kd3 and zip cases therefore expect a count of 2.
        File.WriteAllBytes(kd3, Sample().ToBytes().Concat(Sample().ToBytes()).ToArray());
        var zip = Path.Combine(dir, "c.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntryFromFile(kd3, "c.kd3");
        var lzh = Path.Combine(AppContext.BaseDirectory, "data", "kol.lzh");

        foreach (var path in new[] { kd3, zip, lzh })
        {
            var records = KolArchive.Read(path);
            // The lzh file holds one record and the built files hold two, but the first record
            // from every path must match the sample.
            Assert.Equal(path == lzh ? 1 : 2, records.Count);
            Assert.Equal("テストホース", records[0].UmaName);
            Assert.Equal("状態良好", records[0].KishuChokyoComment);
            // UmabanToI turns the text field "07" into the number 7.
            Assert.Equal(7, records[0].UmabanToI);
        }
        // A buffer of 100 zero bytes has to raise InvalidDataException.
        Assert.Throws<InvalidDataException>(() => KolArchive.Parse(new byte[100]));
    }

    [Fact]
    public void Kol_PutCutsAtWholeCharacters()
    {
        var r = Sample();
        r.UmaName = "アイウエオカキクケコ"; // 20 バイト: 18 バイトの欄には 9 文字まで
        // ToBytes drops the whole tenth character instead of writing half of its two bytes, so
        // Parse reads back nine characters.
        Assert.Equal("アイウエオカキクケ", KolCommentRecord.Parse(r.ToBytes()).UmaName);
    }

    [Fact]
    public async Task Mcp_AnswersInitializeAndToolsListOverHttp_AndBadArgumentIsToolError()
    {
        // Binding to port 0 lets the OS choose a free port; the listener is then stopped so the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = McpHttpServer.Start(port,
            m => McpProtocol.Handle(m, (name, args) => McpToolRunner.Call(null!, name, args), null), null);
        using var http = new HttpClient();

        async Task<JsonNode> Post(string json)
        {
            var response = await http.PostAsync($"http://127.0.0.1:{port}{McpHttpServer.Path}",
                new StringContent(json, Encoding.UTF8, "application/json"));
            return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        }

        var init = await Post("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""");
        Assert.Equal("jv-ml-keiba", (string?)init["result"]!["serverInfo"]!["name"]);
        var list = await Post("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
        var names = list["result"]!["tools"]!.AsArray().Select(t => (string?)t!["name"]).ToList();
        // Both lists are sorted, so only the set of five tool names is checked, not their order.
        Assert.Equal(new[] { "get_race_list", "get_denma", "get_race_breakdown", "get_odds", "get_result" }.OrderBy(n => n), names.OrderBy(n => n));
        var bad = await Post("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"get_odds","arguments":{"race_code":"123"}}}""");
        // A three-character race_code comes back as a normal result with isError true, not as a
        // JSON-RPC error object.
        Assert.True((bool?)bad["result"]!["isError"]);
    }
}
