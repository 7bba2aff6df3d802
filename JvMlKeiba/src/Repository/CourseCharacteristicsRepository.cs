/*
 * Keeps hand-maintained course characteristics in a single JSON file under the user data folder.
 * On first read, that file is seeded by copying a file shipped beside the executable. Each change
 * reads the whole file through Load, edits the row list in memory and rewrites the whole file
 * through Write. Write sorts the rows ordinally by place, track, distance and base date, then
 * swaps the file in through a temporary file. Rows are matched on those four fields, and Save
 * carries over a row's hand-written comment, which the entity itself does not hold.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Repository;

/// <summary>
/// マスタのリポジトリ（コース適性データ）。
///
/// ★ 自動更新では触らない（手で入れる手動マスタ）。
///
/// 1 つの JSON ファイルに置き、書き出すときは開催場・トラック・距離・基準日の順に並べる。
/// </summary>
public sealed class CourseCharacteristicsRepository
{
    // コース適性データはリポジトリの JSON を初期値とする。
    // 実行時はユーザーデータフォルダにコピーしたものを直接編集する。
    private readonly string _path;
    /// <summary>
    /// Read only when the user file does not exist yet.
    /// </summary>
    private readonly string _seedPath;

    /// <param name="dataRoot">ユーザーデータフォルダ（AppData\Roaming\JvMlKeiba）</param>
    public CourseCharacteristicsRepository(string dataRoot, string? seedPath = null)
    {
        _path = System.IO.Path.Combine(dataRoot, "master", "course_characteristics.json");
        // 初回起動時にリポジトリの初期 JSON をコピーする元（exe と同じフォルダの "tables"）
        _seedPath = seedPath
                    ?? System.IO.Path.Combine(AppContext.BaseDirectory, "tables", "course", "course_characteristics.json");
    }

    public string FilePath => _path;

    /// <summary>
    /// Sorts in the same order as Write, so a seed copy that has never been rewritten is still
    /// returned in order.
    /// </summary>
    public List<CourseCharacteristics> FindAll() =>
        Load().Select(ToEntity)
            .OrderBy(e => e.Course.JyoCD, StringComparer.Ordinal).ThenBy(e => e.Course.TrackCD, StringComparer.Ordinal).ThenBy(e => e.Course.Kyori, StringComparer.Ordinal).ThenBy(e => e.BaseDate, StringComparer.Ordinal)
            .ToList();

    /// <summary>コースキーと基準日が一致するものがあれば更新、なければ挿入する。</summary>
    public void Save(CourseCharacteristics e)
    {
        List<Row> rows = Load();
        Row row = ToRow(e);
        // The entity has no comment, so the note is copied from the matching row before that row
        // is removed; without this step, saving would drop it. When nothing matches, Comment stays
        // null and is omitted from the JSON.
        row.Comment = rows.Find(r => SameKey(r, e.Course, e.BaseDate))?.Comment;
        // Removes every matching row, so duplicate keys in the file collapse into the single new
        // row.
        rows.RemoveAll(r => SameKey(r, e.Course, e.BaseDate));
        rows.Add(row);
        Write(rows);
    }

    public bool Delete(CourseKey course, string baseDate)
    {
        List<Row> rows = Load();
        // When nothing matched, this returns false without rewriting the file.
        if (rows.RemoveAll(r => SameKey(r, course, baseDate)) == 0)
        {
            return false;
        }
        Write(rows);
        return true;
    }

    /// <summary>
    /// Uses plain string equality, so the comparison is case-sensitive and exact.
    /// </summary>
    private static bool SameKey(Row r, CourseKey c, string baseDate) =>
        r.JyoCD == c.JyoCD && r.TrackCD == c.TrackCD && r.Kyori == c.Kyori && r.BaseDate == baseDate;

    private List<Row> Load()
    {
        // The seed is copied only when the user file is missing, so later edits are never replaced
        // by the seed. With neither file present, Load returns an empty list.
        if (!System.IO.File.Exists(_path) && System.IO.File.Exists(_seedPath))
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            System.IO.File.Copy(_seedPath, _path);
        }

        // A file holding the JSON literal null deserializes to null, which becomes an empty list.
        return System.IO.File.Exists(_path)
            ? JsonSerializer.Deserialize<List<Row>>(System.IO.File.ReadAllText(_path, System.Text.Encoding.UTF8), Json) ?? []
            : new List<Row>();
    }

    private void Write(List<Row> rows)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        List<Row> sorted = rows
            .OrderBy(r => r.JyoCD, StringComparer.Ordinal).ThenBy(r => r.TrackCD, StringComparer.Ordinal).ThenBy(r => r.Kyori, StringComparer.Ordinal).ThenBy(r => r.BaseDate, StringComparer.Ordinal)
            .ToList();
        // The full JSON goes to a temporary file first and is then moved over the target, so the
        // target is replaced as a whole. A leftover .tmp file is overwritten on the next write.
        string tmp = _path + ".tmp";
        // Written as UTF-8 without a byte order mark, with a trailing newline.
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(sorted, Json) + "\n",
            new System.Text.UTF8Encoding(false));
        System.IO.File.Move(tmp, _path, overwrite: true);
    }

    private static CourseCharacteristics ToEntity(Row r) => new()
    {
        BaseDate = r.BaseDate,
        Course = new CourseKey(r.JyoCD, r.TrackCD, r.Kyori),
        Homestretch = r.Homestretch,
        Slope = r.Slope,
        HomestretchSlope = r.HomestretchSlope,
        FirstCornerKyori = r.FirstCornerKyori,
        ShibaStartKyori = r.ShibaStartKyori,
    };

    private static Row ToRow(CourseCharacteristics e) => new()
    {
        BaseDate = e.BaseDate,
        JyoCD = e.Course.JyoCD,
        TrackCD = e.Course.TrackCD,
        Kyori = e.Course.Kyori,
        Homestretch = e.Homestretch,
        Slope = e.Slope,
        HomestretchSlope = e.HomestretchSlope,
        FirstCornerKyori = e.FirstCornerKyori,
        ShibaStartKyori = e.ShibaStartKyori,
    };

    /// <summary>
    /// Uses camelCase property names and indented output; allowing all Unicode ranges keeps
    /// Japanese text readable instead of escaping it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    /// <summary>JSON の1行。</summary>
    private sealed class Row
    {
        public string BaseDate { get; set; } = "";
        public string JyoCD { get; set; } = "";
        public string TrackCD { get; set; } = "";
        public string Kyori { get; set; } = "";
        public double Homestretch { get; set; }
        public double Slope { get; set; }
        public double HomestretchSlope { get; set; }
        /// <summary>
        /// These two values may be absent, in which case they are null.
        /// </summary>
        public double? FirstCornerKyori { get; set; }
        public double? ShibaStartKyori { get; set; }

        // 手で入れる注記。null のときは書き出さない。
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Comment { get; set; }
    }
}
