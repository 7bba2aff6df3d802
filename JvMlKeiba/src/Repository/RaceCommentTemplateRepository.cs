/*
 * Persists race comment templates through a private Row type and one shared JsonSerializerOptions
 * instance. FindAll and Save use the same options, so the camelCase property names that are
 * written are the ones read back.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Repository;

/// <summary>定型レースコメント (印 -> コメント) の保存。camelCase の JSON (日本語エスケープなし、UTF-8) で
/// $DataRoot/master/race_comment_templates.json に置く。
/// 欠損/壊れファイルは <c>null</c>。ファイル更新はアトミック置き換え (.tmp → Move)。</summary>
public sealed class RaceCommentTemplateRepository
{
    private readonly string _path;

    public RaceCommentTemplateRepository(string dataRoot) =>
        _path = Path.Combine(dataRoot, "master", "race_comment_templates.json");

    /// <summary>保存済みテンプレートを配列順のまま返す。欠損/壊れ/入力なしは <c>null</c>。</summary>
    public List<RaceCommentTemplate>? FindAll()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var rows = JsonSerializer.Deserialize<List<Row>>(File.ReadAllText(_path), Json);
            // A JSON null array makes rows null and so the result null. Null mark or comment
            // fields become empty strings.
            return rows?.Select(r => new RaceCommentTemplate(r.Mark ?? "", r.Comment ?? "")).ToList();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return null;
        }
    }

    public void Save(IEnumerable<RaceCommentTemplate> templates)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var rows = templates.Select(t => new Row { Mark = t.Mark, Comment = t.Comment }).ToList();
        // Writing to a sibling .tmp file first means a failed write leaves the existing JSON
        // untouched.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rows, Json));
        File.Move(tmp, _path, overwrite: true);
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All), // 日本語を \uXXXX でエスケープしない
    };

    private sealed class Row
    {
        public string Mark { get; set; } = "";
        public string Comment { get; set; } = "";
    }
}
