/*
 * Builds the JSON tool catalogue. List puts five tool entries into one array. Each entry comes
 * from Tool, which wraps a name, a description, a properties object and the required argument
 * names into an input schema. Text and Integer build the schema for each argument. Every call to
 * List builds new nodes, and nothing is shared or cached between calls.
 */
using System.Text.Json.Nodes;

namespace JvMlKeiba.Extension.Mcp;

/// <summary>ツールの定義を出します。</summary>
public static class McpTools
{
    /// <summary>ツールの一覧と各ツールの引数の説明。</summary>
    /// <returns>ツールの一覧。</returns>
    public static JsonArray List()
    {
        // Ranges and defaults such as 1 to 10 or default 5 appear only in the description text;
        // the schemas have no minimum, maximum or default keys. Each of the five tools requires
        // exactly one argument.
        return new JsonArray(
            Tool("get_race_list", "その日の中央競馬のレースの一覧（レースコード・競馬場・R・競走名・条件・コース・発走・頭数）。",
                new JsonObject { ["date"] = Text("日付 yyyyMMdd（例 20261018）") },
                "date"),
            Tool("get_denma", "出馬表（各馬の基本情報・騎手・調教師・各モデルの偏差値と RPR・指数・厩舎コメントと、過去走とそのコメント）。",
                new JsonObject
                {
                    ["race_code"] = Text("レースコード（16桁。get_race_list の値）"),
                    ["past_races"] = Integer("各馬の過去走を何走まで出力するか（1〜10。既定 5）"),
                },
                "race_code"),
            Tool("get_race_breakdown", "予測の内訳。各馬について、モデルの予測をレースの中で上げている材料・下げている材料の上位と、その中の特徴量の値。値は SHAP 値の出走馬の平均からの差（正が上げている）。馬は偏差値の高い順。",
                new JsonObject
                {
                    ["race_code"] = Text("レースコード（16桁）"),
                    ["model"] = Text("モデル名（fukusho＝メイン（既定）・tansho・rentai・fukusho_ranking など）"),
                    ["top_factors"] = Integer("上げている・下げている材料をそれぞれ何個（1〜10。既定 4）"),
                    ["top_features"] = Integer("材料ごとに出力する特徴量の数（1〜5。既定 2）"),
                },
                "race_code"),
            Tool("get_odds", "オッズ（単勝・複勝・馬連・ワイド）。最新の速報か確定（発表の区分と時刻つき）。組は馬番の小さい順。",
                new JsonObject { ["race_code"] = Text("レースコード（16桁）") },
                "race_code"),
            Tool("get_result", "レースの結果（出馬表の結果のタブと同じ中身）。レース（天候・馬場・出走頭数）・時計（前半3F・前半4F・後半3F・後半4F・ラップタイム）・コーナー通過順（隊列）・払戻（全券種と人気。返還・不成立・特払）と、各馬（着順の順）の着順・タイム・着差・オッズ・人気・馬体重・通過順位・上がり3F・PCI・レーティング・PageRank・各モデルの偏差値と RPR・このレースの RI・FI・LI・過去走の RI。成績の確定したレースだけ。",
                new JsonObject { ["race_code"] = Text("レースコード（16桁）") },
                "race_code"));
    }

    /// <summary>
    /// Each required name is cast to JsonNode so JsonArray receives nodes. If no names are passed,
    /// the required array is empty.
    /// </summary>
    private static JsonObject Tool(string name, string description, JsonObject properties, params string[] required) => new()
    {
        ["name"] = name,
        ["description"] = description,
        ["inputSchema"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(Array.ConvertAll(required, r => (JsonNode)r)),
        },
    };

    /// <summary>
    /// Schema for one string argument, with its description kept beside the type.
    /// </summary>
    private static JsonObject Text(string description) => new() { ["type"] = "string", ["description"] = description };

    /// <summary>
    /// Same shape as Text, but typed integer.
    /// </summary>
    private static JsonObject Integer(string description) => new() { ["type"] = "integer", ["description"] = description };
}
