/*
 * Manages the line-color CSV under the data root. EnsureSeed copies in the bundled file when none
 * exists, Find parses the file into KeitoColors, and Save rewrites it sorted by line ID. Find
 * returns an empty set when the file is missing.
 */
using System.Text;
using JvMlKeiba.Domain;

namespace JvMlKeiba.Repository;

/// <summary>系統IDごとのカラー (data/master/keito_color.csv)。形: keito_id,color,name。</summary>
public sealed class KeitoColorRepository
{
    private const string Header = "keito_id,color,name";
    private readonly string _path;
    private readonly string _seedPath;

    public KeitoColorRepository(string dataRoot, string? seedPath = null)
    {
        _path = Path.Combine(dataRoot, "master", "keito_color.csv");
        _seedPath = seedPath ?? Path.Combine(AppContext.BaseDirectory, "tables", "keito", "keito_color.csv");
    }

    // ファイルが無ければ同梱の原本をコピーする
    public void EnsureSeed()
    {
        // An existing file is never overwritten. A missing seed leaves no file, which Find then
        // reads as an empty color set.
        if (File.Exists(_path) || !File.Exists(_seedPath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.Copy(_seedPath, _path);
    }

    public KeitoColors Find()
    {
        var result = new KeitoColors();
        if (!File.Exists(_path))
        {
            return result;
        }

        // Skip(1) drops the header without checking it. Only the ID and color columns are read,
        // and extra columns such as the name are ignored.
        foreach (var line in File.ReadLines(_path, Encoding.UTF8).Skip(1))
        {
            var cols = line.Split(',');
            if (cols.Length >= 2)
            {
                // 解釈できない16進は除外（スローしない）
                var c = KeitoColors.ParseHex(cols[1]);
                if (c.HasValue)
                {
                    result.Set(cols[0].Trim(), c);
                }
            }
        }

        return result;
    }

    /// <summary>色をkeito_color.csvへ書き戻す。temp→置換。名前列はnamesから取り、行は系統ID順。</summary>
    public void Save(KeitoColors colors, IReadOnlyDictionary<string, string>? names)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var lines = new[] { Header }.Concat(
            colors.ByKeitoId.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
                $"{p.Key},{KeitoColors.ToHex(p.Value)},{(names is not null && names.TryGetValue(p.Key, out var n) ? n : "")}"));
        // The content goes to a .tmp file first and is then moved over the target, so the CSV is
        // replaced only after the whole write succeeds. An ID with no entry in names gets an empty
        // third column.
        var tmp = _path + ".tmp";
        File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
        File.Move(tmp, _path, overwrite: true);
    }
}
