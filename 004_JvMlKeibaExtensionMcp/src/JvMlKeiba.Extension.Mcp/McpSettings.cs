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
}
