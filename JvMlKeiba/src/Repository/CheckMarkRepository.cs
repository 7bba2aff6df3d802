/*
 * Keeps every check mark in a single checks.json under commentDir. FindAll reads the file whole
 * and Save replaces it whole, so Save must be given the complete list. Kinds are stored as the
 * strings from KindCode and colors as hex text through KeitoColors.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace JvMlKeiba.Repository;

/// <summary>
/// コメントと同じフォルダのchecks.jsonに、馬・騎手・調教師のチェック印を保存する。
/// </summary>
public sealed class CheckMarkRepository(string commentDir)
{
    private readonly string _path = Path.Combine(commentDir, "checks.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    /// <summary>
    /// Any kind other than Uma or Kishu is written as chokyoshi.
    /// </summary>
    private static string KindCode(CheckKind kind) => kind switch
    {
        CheckKind.Uma => "uma",
        CheckKind.Kishu => "kishu",
        _ => "chokyoshi",
    };

    public List<CheckMark> FindAll()
    {
        if (!File.Exists(_path)) return [];
        try
        {
            var rows = ReadRows();
            // Rows whose kind string is not one of the three known codes, or whose Code is empty,
            // are dropped instead of failing the read.
            return rows
                .Select(r => (Kind: r.Kind switch
                {
                    "uma" => CheckKind.Uma,
                    "kishu" => CheckKind.Kishu,
                    "chokyoshi" => CheckKind.Chokyoshi,
                    _ => (CheckKind?)null,
                }, r))
                .Where(x => x.Kind is not null && x.r.Code != "")
                .Select(x => new CheckMark
                {
                    Kind = x.Kind!.Value,
                    Code = x.r.Code,
                    Name = x.r.Name ?? "",
                    Color = KeitoColors.ParseHex(x.r.Color),
                    Comment = x.r.Comment ?? "",
                    CreatedAt = x.r.CreatedAt ?? "",
                    UpdatedAt = x.r.UpdatedAt ?? "",
                })
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException) { return []; }
    }

    /// <summary>
    /// Throws on malformed JSON; a file holding just null yields an empty list.
    /// </summary>
    private List<Row> ReadRows() => JsonSerializer.Deserialize<List<Row>>(File.ReadAllText(_path), Json) ?? [];

    public void Save(IEnumerable<CheckMark> marks)
    {
        // 読めないファイルを空として読んだ一覧で上書きしない（ほかのチェックを消さない）
        if (File.Exists(_path)) ReadRows();
        // Creates commentDir if needed, since the temporary file is written beside checks.json.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A mark without a color is stored as an empty string.
        var rows = marks.Select(m => new Row
        {
            Kind = KindCode(m.Kind), Code = m.Code, Name = m.Name,
            Color = m.Color.HasValue ? KeitoColors.ToHex(m.Color.Value) : "", Comment = m.Comment,
            CreatedAt = m.CreatedAt, UpdatedAt = m.UpdatedAt,
        }).ToList();
        // Written to a temporary file and moved over checks.json, so a failed write leaves the
        // previous file whole.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rows, Json));
        File.Move(tmp, _path, overwrite: true);
    }

    private sealed class Row
    {
        public string Kind { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Color { get; set; } = "";
        public string Comment { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }
}
