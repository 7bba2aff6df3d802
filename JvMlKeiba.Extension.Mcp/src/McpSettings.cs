using System.Text.Json;

namespace JvMlKeiba.Extension.Mcp;

/// <summary>
/// MCP サーバーの設定（<c>mcp.json</c>）。
/// </summary>
/// <remarks>
/// - <see cref="Enabled"/>: <c>false</c> ならポートを開かない（既定は <c>true</c>）
/// - <see cref="Port"/>: 待ち受けるポート（既定は 51874）
/// </remarks>
public sealed class McpSettings
{
    public bool Enabled { get; set; } = true;

    public int Port { get; set; } = DefaultPort;

    public const int DefaultPort = 51874;

    public const string FileName = "mcp.json";

    /// <summary><paramref name="dir"/> の <c>mcp.json</c> を読む。ファイルがなければ既定値。</summary>
    public static McpSettings Load(string dir)
    {
        var path = Path.Combine(dir, FileName);
        // A missing file gives the defaults: enabled, on port 51874. Properties absent from the
        // file keep their defaults too, and names match regardless of case.
        if (!File.Exists(path)) { return new McpSettings(); }
        return JsonSerializer.Deserialize<McpSettings>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new McpSettings();
    }
}
