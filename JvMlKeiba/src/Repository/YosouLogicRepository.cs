/*
 * Stores prediction score logics as one UTF-8 JSON file each, in a "logic" folder under the data
 * directory, with each file named after its logic. FindAll first ensures a default logic exists,
 * then reads every JSON file, skipping unreadable ones, and sorts the results by name. Save writes
 * through a temporary file, and Delete removes a file by name.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using JvMlKeiba.Domain.Yosou;

namespace JvMlKeiba.Repository;

/// <summary>
/// 予想スコアロジックの保存先(domain/yosou/YosouLogic)。1件=1JSON。
/// </summary>
public sealed class YosouLogicRepository
{
    private readonly string _dir;

    public YosouLogicRepository(string dataDir)
    {
        // The folder is not created here; Save creates it, and EnsureDefault reaches Save on the
        // first FindAll.
        _dir = Path.Combine(dataDir, "logic");
    }

    public string Dir => _dir;

    /// <summary>
    /// 保存済みの全ロジック。読めないファイルは読み飛ばす(1件の破損で一覧が
    /// 出なくなる作りを防ぐ)。ファイルが1つもなければ既定の1件を作る
    /// </summary>
    public List<YosouLogic> FindAll()
    {
        EnsureDefault();
        var list = new List<YosouLogic>();
        // Files are read in ordinal path order, but the returned list is re-sorted by name in the
        // current culture.
        foreach (var path in Directory.GetFiles(_dir, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                var logic = YosouLogic.FromJson(File.ReadAllText(path, Encoding.UTF8));
                if (logic == null)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(logic.Name))
                {
                    // A logic with a blank name takes its file name, so saving it again writes
                    // back to a file of that name.
                    logic.Name = Path.GetFileNameWithoutExtension(path);
                }

                list.Add(logic);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                continue;
            }
        }

        return list.OrderBy(l => l.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// 一時ファイルに書いてから、同名のファイルへ置き換える
    /// </summary>
    public void Save(YosouLogic logic)
    {
        Directory.CreateDirectory(_dir);
        var path = PathOf(logic.Name);
        var tmp = path + ".tmp";
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(tmp, logic.ToJson(), new UTF8Encoding(false));
        // Overwrite is true, so an existing file is replaced; a failure while writing leaves the
        // old file untouched.
        File.Move(tmp, path, true);
    }

    public void Delete(string name)
    {
        var path = PathOf(name);
        // Deleting a name with no file does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// 既定ロジックを、まだ1件もないときだけ作る。全て消せば次の表示で復元される
    /// </summary>
    private void EnsureDefault()
    {
        // Any existing *.json file skips creation; leftover .tmp files do not count.
        if (Directory.Exists(_dir) && Directory.GetFiles(_dir, "*.json").Length > 0)
        {
            return;
        }

        Save(YosouLogicDefaults.KeibaWeb());
    }

    /// <summary>
    /// ロジック名はそのままファイル名になるので、ファイル名に使えない文字は
    /// 置き換える
    /// </summary>
    private string PathOf(string name)
    {
        // A blank name becomes "logic", and invalid characters become '_'. For example, "a/b" maps
        // to a_b.json, the same file as "a_b".
        var file = new string((string.IsNullOrWhiteSpace(name) ? "logic" : name.Trim())
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(_dir, file + ".json");
    }
}
