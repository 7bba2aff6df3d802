/*
 * Maps an MCP tool name and its argument object to one of the host's JSON builders, checking and
 * normalizing arguments first. Unknown names and malformed dates or race codes throw
 * ArgumentException, which McpProtocol turns into an isError tool result. Optional integer counts
 * fall back to defaults and are clamped instead of rejected.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using JvMlKeiba.Plugin;

namespace JvMlKeiba.Extension.Mcp;

/// <summary>
/// MCP から呼ばれる道具の実体: ホストの読み取りへ渡す前の入力の形だけここで整える
/// （形が合わなければ ArgumentException → ツールのエラーとして返す。値の不備を黙って直さない）。
/// </summary>
public static class McpToolRunner
{
    /// <summary>ツールを 1 件捌く。予期する不備は ArgumentException（ツールのエラーへ変換）。</summary>
    public static string Call(IPluginHost host, string name, JsonObject args) => name switch
    {
        "get_race_list" => host.BuildRaceListJson(Date(args)),
        "get_denma" => host.BuildDenmaJson(RaceCodeOf(args), IntOf(args, "past_races", 5, 1, 10)),
        "get_race_breakdown" => host.BuildBreakdownJson(RaceCodeOf(args),
            args["model"]?.GetValue<string>() ?? "",
            IntOf(args, "top_factors", 4, 1, 10), IntOf(args, "top_features", 2, 1, 5)),
        "get_odds" => host.BuildOddsJson(RaceCodeOf(args)),
        "get_result" => host.BuildResultJson(RaceCodeOf(args)),
        _ => throw new ArgumentException($"知らない道具です: {name}")
    };

    /// <summary>日付（yyyyMMdd。区切りの - と / は取り除く）。</summary>
    private static string Date(JsonObject args)
    {
        // Separators are removed first, so dashed and slashed forms become yyyyMMdd. The exact
        // parse then also rejects impossible days and stray spaces. A non-string date throws
        // InvalidOperationException, which is also reported as a tool error.
        var date = (args["date"]?.GetValue<string>() ?? "").Replace("-", "").Replace("/", "");
        if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
        {
            throw new ArgumentException($"日付は yyyyMMdd で渡してください: {date}");
        }
        return date;
    }

    /// <summary>レースコード（16 桁の数字）。</summary>
    private static string RaceCodeOf(JsonObject args)
    {
        var code = args["race_code"]?.GetValue<string>() ?? "";
        // The code must be exactly 16 characters and parse as a long; any 16-digit value fits in a
        // long.
        if (code.Length != 16 || !long.TryParse(code, out _))
        {
            throw new ArgumentException($"レースコードは16桁の数字です: {code}");
        }
        return code;
    }

    /// <summary>整数の入力欄（無い・整数でなければ既定値。範囲外は端に寄せる）。</summary>
    private static int IntOf(JsonObject args, string key, int fallback, int min, int max)
    {
        // Missing keys, strings, fractions and non-int numbers give the fallback; for example,
        // past_races 50 is clamped to 10 and 0 to 1.
        if (args[key] is not JsonValue value || !value.TryGetValue<int>(out var n))
        {
            return fallback;
        }
        return Math.Clamp(n, min, max);
    }
}
