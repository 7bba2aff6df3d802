using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JvMlKeiba.Ml.Training;

/// <summary>ジョブ・結果の JSON の書き方（キーは snake_case、日本語はそのまま）。</summary>
internal static class TrainingJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // 正例のないテストの AUC などは NaN
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>1行で書く（進行の行・trials.jsonl）。</summary>
    public static readonly JsonSerializerOptions Line = new(Options) { WriteIndented = false };

    public static T Load<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? throw new InvalidDataException("空のファイルです: " + path);

    public static void Save<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
