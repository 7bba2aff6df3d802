/*
 * Turns one JSON-RPC message into a reply for a tools-only MCP server. It parses the message,
 * treats messages without an id as notifications with a null reply, and dispatches initialize,
 * ping, tools/list and tools/call. The outcome is wrapped as a result or error envelope carrying
 * the request's id. Tool execution goes to the callTool delegate, whose expected failure types
 * become tool results flagged isError instead of protocol errors. IsToolCall and ToolError let
 * callers classify a message and build an error result for it without running the handler.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JvMlKeiba.Extension.Mcp;

/// <summary>
/// MCP のサーバー情報（名前・バージョン・ツール一覧・利用の案内）。
/// 既定値は <see cref="McpProtocol.Default"/>。
/// </summary>
public sealed record McpServerInfo(
    string Name,
    string Version,
    Func<JsonArray> Tools,
    string Instructions);

/// <summary>
/// MCP の JSON-RPC（ツールだけを公開するサーバー。プロトコルバージョンの既定は 2025-06-18）。
/// 能力は tools だけを名乗る。
/// </summary>
public static class McpProtocol
{
    public const string ServerName = "jv-ml-keiba";

    private const string DefaultProtocolVersion = "2025-06-18";

    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        // 日本語（レース名・競馬場名）をエスケープしない。
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>サーバー情報の既定値。</summary>
    public static readonly McpServerInfo Default = new(
        ServerName,
        "0.2.0",
        McpTools.List,
        "Jv ML Keiba（中央競馬の出馬表と予測モデル）のデータを参照する道具。" +
        "アプリ（Jv ML Keiba）が起動している間だけ使用できる。" +
        "レースの一覧 → 出馬表 → 予測の内訳 → オッズの順に使用する。" +
        "値は道具が返したものだけを根拠にする。");

    /// <summary>
    /// JSON-RPC メッセージ（1 件）を受けて返答。通知（id が無い）は <c>null</c>。
    /// </summary>
    public static string? Handle(string message, Func<string, JsonObject, string>? callTool,
        Action<string>? log) => Handle(message, callTool, log, Default);

    /// <summary>
    /// McpServerInfo lets callers replace the name, version, tool list and instructions; Tools is
    /// invoked on each tools/list, so the array is rebuilt per request.
    /// </summary>
    public static string? Handle(string message, Func<string, JsonObject, string>? callTool,
        Action<string>? log, McpServerInfo server)
    {
        JsonNode? id = null;
        try
        {
            var request = JsonNode.Parse(message)!.AsObject();
            // The id is cloned because a node that already belongs to the parsed request cannot be
            // added to the reply object. Reading it before any dispatch lets the parse-error path
            // still echo it.
            id = request["id"]?.DeepClone();
            var method = request["method"]?.GetValue<string>() ?? "";
            var parameters = request["params"] as JsonObject;

            // A missing id and an explicit "id": null both read as null here, so both are treated
            // as notifications.
            if (id is null) { return null; } // 通知には返答しない

            // Only the fallback arm yields null, because Initialize and CallTool always build an
            // object, so null means an unknown method (-32601).
            JsonObject? result = method switch
            {
                "initialize" => Initialize(parameters, server),
                "ping" => new JsonObject(),
                "tools/list" => new JsonObject { ["tools"] = server.Tools() },
                "tools/call" => CallTool(parameters, callTool, log),
                _ => null
            };
            return result is null
                ? Error(id, -32601, $"知らないメソッドです: {method}")
                : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }
                    .ToJsonString(JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Covers invalid JSON and wrong shapes, such as a top-level array rejected by AsObject
            // or a numeric method or protocolVersion rejected by GetValue<string>. The id stays
            // null if the failure came before it was read.
            return Error(id, -32700, $"JSON-RPC のメッセージとして読み込めません: {ex.Message}");
        }
    }

    /// <summary>道具の実行（tools/call）に当たるか。</summary>
    public static bool IsToolCall(string message)
    {
        try
        {
            // A parse failure or a non-string method counts as not a tool call.
            return JsonNode.Parse(message)?["method"]?.GetValue<string>() == "tools/call";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>道具の結果を返せなかった時の返答（id は要求のまま）。</summary>
    public static string ToolError(string message, string text)
    {
        JsonNode? id = null;
        // On invalid JSON the id stays null and the reply carries a null id.
        try { id = JsonNode.Parse(message)?["id"]?.DeepClone(); }
        catch (JsonException) { }
        return new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["result"] = ToolResult(text, true)
        }.ToJsonString(JsonOptions);
    }

    private static string Error(JsonNode? id, int code, string message)
        => new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        }.ToJsonString(JsonOptions);

    /// <summary>
    /// initialize: クライアントの求めた版をそのまま返す（無ければ既定の版）。
    /// </summary>
    private static JsonObject Initialize(JsonObject? parameters, McpServerInfo server)
        => new()
        {
            ["protocolVersion"] =
                parameters?["protocolVersion"]?.GetValue<string>() ?? DefaultProtocolVersion,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
            ["serverInfo"] = new JsonObject { ["name"] = server.Name, ["version"] = server.Version },
            ["instructions"] = server.Instructions
        };

    /// <summary>道具の実行。道具が返した値はテキストそのまま。</summary>
    private static JsonObject CallTool(JsonObject? parameters, Func<string, JsonObject, string>? callTool,
        Action<string>? log)
    {
        var name = parameters?["name"]?.GetValue<string>() ?? "";
        var args = parameters?["arguments"] as JsonObject ?? new JsonObject();
        // With no delegate the call still succeeds at the protocol level and reports the problem
        // as a tool error.
        if (callTool is null)
        {
            return ToolResult("Jv ML Keiba のアプリにつながっていません（アプリを起動してください）", true);
        }
        try
        {
            // Any exception type not listed propagates out of Handle to its caller, which in the
            // HTTP server means a logged 500.
            return ToolResult(callTool(name, args), false);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or KeyNotFoundException or FormatException)
        {
            log?.Invoke($"{name}: {ex.Message}");
            return ToolResult(ex.Message, true);
        }
    }

    /// <summary>
    /// The result holds one text content block plus the isError flag.
    /// </summary>
    private static JsonObject ToolResult(string text, bool isError)
        => new()
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError
        };
}
