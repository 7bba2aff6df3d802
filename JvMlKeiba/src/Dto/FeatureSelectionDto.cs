/*
 * Holds a named, editable preset of model inputs: an ordered feature list per model, a tree of
 * feature groups whose names are "/"-separated paths, and a set of categorical features. The edit
 * methods keep stage-1 columns (ModelDefinition.Stage1Columns) at the end of each model's list.
 * They also keep stage-1 columns from being made categorical and from being moved between groups.
 * Renaming, moving and deleting a group also act on every group whose name lies beneath it, using
 * GroupPath's string rules. Moving, deleting or pruning groups leaves Features unchanged.
 */
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Dto;

/// <summary>特徴量集合1つ(名前付きプリセット)。Groups はツリー ("/" 区切り)、Features はモデル別の入力選択。</summary>
public sealed class FeatureSet
{
    public string Name = "";
    public List<FeatureGroup> Groups = [];
    public Dictionary<string, List<string>> Features = [];
    public HashSet<string> Categorical = [];

    /// <summary>
    /// Builds new lists, groups and sets, so later edits to the clone do not reach the original.
    /// </summary>
    public FeatureSet Clone() => new()
    {
        Name = Name,
        Groups = Groups.Select(g => new FeatureGroup { Name = g.Name, Features = [.. g.Features] }).ToList(),
        Features = Features.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
        Categorical = [.. Categorical],
    };

    /// <summary>モデル名で選んだ特徴量のリスト (無ければ空で作る)。返すのは <see cref="Features"/> 内のリストそのもの。</summary>
    public List<string> FeaturesOf(string model)
    {
        // A missing model gets a new empty list stored under its key, so even a read adds an
        // entry; callers change the returned list in place.
        if (!Features.TryGetValue(model, out var fs)) Features[model] = fs = [];
        return fs;
    }

    /// <summary>選択状態を on/off (モデル名をキー、<see cref="FeaturesOf"/> で取る)。
    /// 追加時は同モデルの段1特徴量の直前に入れる (段1特徴量自身は末尾へ)。</summary>
    public void Select(string model, string feature, bool on)
    {
        var fs = FeaturesOf(model);
        if (!on) { fs.Remove(feature); return; }
        if (fs.Contains(feature)) return;

        var stage1 = ModelDefinition.Stage1Columns.Contains(feature);
        // Example: with fs = [a, s1, s2] where s1 and s2 are stage-1, adding b gives [a, b, s1,
        // s2], and adding stage-1 s3 gives [a, s1, s2, s3]; with no stage-1 entry i is -1 and the
        // feature is appended.
        var i = fs.FindIndex(f => ModelDefinition.Stage1Columns.Contains(f)); // 追加後もこの相対順
        if (stage1 || i < 0) fs.Add(feature);
        else fs.Insert(i, feature);
    }

    /// <summary>選択済みの特徴量を名前変換 (null は変換しない)。
    /// グループ内とカテゴリ型の指定も同じく変換する。</summary>
    public void ReplaceFeatures(string model, Func<string, string?> replacement)
    {
        if (!Features.TryGetValue(model, out var fs)) return;

        var replaced = new List<string>();
        foreach (var fi in fs)
        {
            // Names that map to the same result collapse into one entry at the first position,
            // e.g. [x, y] with x→y becomes [y].
            var name = replacement(fi) ?? fi;
            if (!replaced.Contains(name)) replaced.Add(name);
        }
        Features[model] = replaced;

        foreach (var g in Groups)
            for (int i = 0; i < g.Features.Count; i++)
            {
                var to = replacement(g.Features[i]);
                // A group entry is renamed only if the new name is not already in any group;
                // otherwise the old name stays.
                if (to != null && !Groups.Any(x => x.Features.Contains(to)))
                    g.Features[i] = to;
            }

        // ToList takes a snapshot before the set is changed; replacement is called again to get
        // the name to add.
        foreach (var f in Categorical.Where(f => replacement(f) != null).ToList())
        {
            Categorical.Remove(f);
            Categorical.Add(replacement(f)!);
        }
    }

    /// <summary>選択状態をコピー (from の値で上書き)。to が段1モデルなら段1特徴量は除く。</summary>
    public void CopyFeatures(string from, string to)
    {
        if (from == to) return;
        // When the target is a stage-1 model, stage-1 columns are filtered out; the target gets
        // its own new list, and a missing source yields an empty one.
        var toStage1 = ModelDefinition.Of(to).Stage == 1;
        Features[to] = FeaturesOf(from).Where(f => !toStage1 || !ModelDefinition.Stage1Columns.Contains(f)).ToList();
    }

    /// <summary>特徴量をカテゴリ型に (の解除: on=false)。段1特徴量はカテゴリ型にしない。戻り値 = 変更した数。</summary>
    public int SetCategorical(IEnumerable<string> features, bool on)
    {
        var changed = 0;
        // Only real changes are counted, since Add and Remove return false for names already
        // present or absent; stage-1 columns are skipped when turning on but can still be removed.
        foreach (var fi in features.Distinct())
            if (!(on && ModelDefinition.Stage1Columns.Contains(fi))
                && (on ? Categorical.Add(fi) : Categorical.Remove(fi))) changed++;
        return changed;
    }

    public void AddGroup(string name)
    {
        // Group names are full paths and must be unique across the whole tree.
        if (Groups.Any(g => g.Name == name)) throw new ArgumentException("同じ名前のグループがあります: " + name);
        Groups.Add(new FeatureGroup { Name = name });
    }

    /// <summary>グループ名の付け替え。配下のグループも含める。</summary>
    public void RenameGroup(string name, string renamed)
    {
        if (name == renamed) return;
        // Example: renaming "A" to "A/B" is rejected because the target lies under "A".
        if (GroupPath.IsUnder(renamed, name)) throw new ArgumentException("グループを自分の下へは移動できません: " + name);

        var moved = Groups.Where(g => GroupPath.IsSelfOrUnder(g.Name, name)).ToList();
        var others = Groups.Except(moved).Select(g => g.Name).ToHashSet();
        // The new name swaps the prefix, e.g. "A/x" becomes "C/x" when "A" is renamed to "C".
        var renames = moved.Select(g => (g, newName: GroupPath.Replace(g.Name, name, renamed))).ToList();
        // A clash is checked for before any name changes, so a failed rename leaves every group as
        // it was; the tuple default from FirstOrDefault has a null g when there is no clash.
        if (renames.FirstOrDefault(r => others.Contains(r.newName)) is { g: not null } dup)
            throw new ArgumentException("同じ名前のグループがあります: " + dup.newName);

        foreach (var (g, newName) in renames) g.Name = newName;
    }

    /// <summary>グループごと別の親の下へ移す。parent が null か空ならルートへ。</summary>
    public void MoveGroup(string name, string? parent) => RenameGroup(name, GroupPath.Combine(parent, GroupPath.Leaf(name)));

    /// <summary>グループを配下ごと削除。そのグループの特徴量は Groups から外れるだけで、
    /// 段のリスト (Features) には残る。</summary>
    public void DeleteGroup(string name) => Groups.RemoveAll(g => GroupPath.IsSelfOrUnder(g.Name, name));

    /// <summary>配下のグループも含めた、名前の特徴量の並び。</summary>
    public List<string> FeaturesUnder(string name) =>
        Groups.Where(g => GroupPath.IsSelfOrUnder(g.Name, name)).SelectMany(g => g.Features).ToList();

    /// <summary>特徴量をツリーのグループ間で移す。target が null ならどのグループからも外すだけ (段1特徴量は移せない)。
    /// 段のリスト (Features) は変わらない。</summary>
    public void MoveToGroup(IEnumerable<string> features, string? target)
    {
        // Stage-1 columns are dropped from the input, so they keep their current group.
        var fs = features.Where(f => !ModelDefinition.Stage1Columns.Contains(f)).Distinct().ToList();
        var set = fs.ToHashSet();
        // First throws when no group has exactly this name, and the throw comes before anything is
        // removed.
        var dest = target == null ? null : Groups.First(g => g.Name == target);
        // Each feature is removed from every group before being appended, so a moved feature ends
        // up in the target group only.
        foreach (var g in Groups) g.Features.RemoveAll(set.Contains);
        dest?.Features.AddRange(fs);
    }

    /// <summary>データに無い (かつ段から参照されていない) グループの特徴量を、グループから外す。
    /// それで空になったグループは消す (段のリストは変えない)。戻り値 = 外した数。</summary>
    public int PruneUnavailable(ISet<string> dataColumns)
    {
        // Features selected for any model are kept even when the data lacks them.
        var used = Features.Values.SelectMany(f => f).ToHashSet();
        var removed = 0;
        foreach (var g in Groups.ToList())
        {
            // Only groups emptied by this pass are deleted.
            if (g.Features.Count == 0) continue; // 形だけのグループは残す
            removed += g.Features.RemoveAll(f => !dataColumns.Contains(f) && !used.Contains(f));
            if (g.Features.Count == 0) Groups.Remove(g);
        }
        return removed;
    }

    /// <summary>特徴量のグループ名 (どのグループにも無ければ null)。</summary>
    public string? GroupOf(string feature) => Groups.FirstOrDefault(g => g.Features.Contains(feature))?.Name;
}

/// <summary>特徴量グループの名前は "/" で階層をなす (例: 血統/父/代表)。</summary>
public static class GroupPath
{
    public const char Separator = '/';

    /// <summary>
    /// With no separator, LastIndexOf gives -1 and the whole path is returned; "a/b/c" gives "c".
    /// </summary>
    public static string Leaf(string path) => path[(path.LastIndexOf(Separator) + 1)..];

    public static string? Parent(string path)
    {
        var i = path.LastIndexOf(Separator);
        // "a/b" gives "a"; a path with no separator, or one whose only separator is at index 0,
        // gives null.
        return i <= 0 ? null : path[..i];
    }

    public static string Combine(string? parent, string leaf) => string.IsNullOrEmpty(parent) ? leaf : parent + Separator + leaf;

    /// <summary>
    /// Appending the separator keeps "AB" from counting as under "A".
    /// </summary>
    public static bool IsUnder(string path, string ancestor) => path.StartsWith(ancestor + Separator, StringComparison.Ordinal);

    public static bool IsSelfOrUnder(string path, string ancestor) => path == ancestor || IsUnder(path, ancestor);

    /// <summary>
    /// Expects path to be from or under it, e.g. Replace("A/x", "A", "C") gives "C/x".
    /// </summary>
    public static string Replace(string path, string from, string to) => path == from ? to : to + path[from.Length..];

    /// <summary>祖先 (ルートから直近の親まで) と自分。</summary>
    public static IEnumerable<string> SelfAndAncestors(string path)
    {
        // "a/b/c" yields "a", "a/b", then "a/b/c"; a separator at index 0 ends the loop at once.
        for (var i = path.IndexOf(Separator); i > 0; i = path.IndexOf(Separator, i + 1)) yield return path[..i];
        yield return path;
    }
}
