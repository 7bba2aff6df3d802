/*
 * Reads mcp.json from the plugin assembly's folder and, when enabled, starts the loopback server,
 * whose messages go to McpProtocol while tool calls are run against the host by McpToolRunner.
 * Server log lines and startup failures appear in the host's status line.
 */
using System.IO;
using System.Net.Sockets;
using JvMlKeiba.Plugin;

namespace JvMlKeiba.Extension.Mcp;

/// <summary>
/// MCP サーバーの拡張。アプリの起動に合わせて窓口を開き、閉じれば窓口も閉じる。
/// </summary>
public sealed class McpPlugin : IPlugin, IDisposable
{
    private IPluginHost? _host;
    private McpHttpServer? _server;

    public void Initialize(IPluginHost host)
    {
        _host = host;

        // 設定はこの拡張の置き場所から読む。無効ならポートを開かない。
        var dir = Path.GetDirectoryName(typeof(McpPlugin).Assembly.Location) ?? AppContext.BaseDirectory;
        var settings = McpSettings.Load(dir);
        if (!settings.Enabled) { return; }

        try
        {
            // A SocketException, typically a port already bound, is reported through the host
            // status and leaves _server null, so Dispose has nothing to stop.
            _server = McpHttpServer.Start(settings.Port, Handle, Log);
        }
        catch (SocketException ex)
        {
            // ポートが既に使われている（同じアプリの 2 つ目の起動など）。
            host.SetStatus($"AI エージェントの窓口を開けませんでした（127.0.0.1:{settings.Port}。" +
                           $"ほかのアプリが使用しているかもしれません）: {ex.Message}");
        }
    }

    /// <remarks>
    /// ツールの呼び出しはホストの読み取りへ渡す。
    /// <c>null</c> は通知（返答を返さない）。
    /// </remarks>
    private string? Handle(string message)
        => McpProtocol.Handle(message,
            (name, args) => McpToolRunner.Call(_host!, name, args),
            Log);

    /// <summary>
    /// Does nothing until Initialize has set the host.
    /// </summary>
    private void Log(string message) => _host?.SetStatus("AI エージェント: " + message);

    public void Dispose()
    {
        _server?.Dispose();
        _server = null;
    }
}
