/*
 * Turns a user tab definition into the column groups added to the entries sheet, then works out
 * how those groups are shown. Resolve expands each defined group into one output group per past
 * run. It asks ColumnsOf to turn every item into a rule, feature or tab-reference column, using
 * the caller's sourceOf and featureLabel lookups. FrozenDisplayGroups then counts how many of the
 * resulting groups stay fixed against scrolling, and Titles names each one. Group.Def ties every
 * output group back to its definition row, and both later steps rely on it.
 */
namespace JvMlKeiba.App;

using JvMlKeiba.Store;

/// <summary>
/// [出馬表] シートの「ユーザー」列に、<see cref="EntriesUserTab"/> の定義
/// (<see cref="EntriesUserGroup"/> の一覧)を描く ─その表示形を決める静的関数集。
/// </summary>
internal static class EntriesUserTabLayout
{
    /// <summary>走前の特徴のキー(<c>{run}_{name}</c>)。</summary>
    public static string PastFeatureKey(int run, string name) => $"{run}_{name}";

    /// <summary>規則を持つ列のキャプション(<see cref="RuleColumn"/> にラベルがないときの表示)</summary>
    public const string DefaultRuleCaption = "ルール";

    /// <summary>ユーザー表の定義を、出馬表に足す列へ直す(足す列がなければ空)。</summary>
    /// <remarks>
    /// 走の指定がない(<c>PastRuns</c>=null)グループは走なしで一つ、指定があれば 1 以上の走ごとに
    /// (重複を除き、小さい順に)一つずつ出す。列が一つも出ないグループは足さない。
    /// </remarks>
    public static List<Group> Resolve(EntriesUserTab? def,
        Func<string, IEntriesColumnSource?> sourceOf, Func<string, bool, string?> featureLabel)
    {
        var groups = new List<Group>();
        // A null definition or a null group list gives an empty result.
        var defGroups = def?.Groups ?? [];
        for (var d = 0; d < defGroups.Count; d++)
        {
            var g = defGroups[d];
            // Example: PastRuns of [3, 0, 1, 3] gives runs 1 and 3. A null PastRuns gives a single
            // pass with run null. An empty or all-non-positive list gives no pass and so no group.
            foreach (var run in g.PastRuns == null
                ? new int?[1]
                : g.PastRuns.Where(r => r >= 1).Distinct().OrderBy(r => r).Cast<int?>().ToArray())
            {
                var cols = new List<Column>();
                foreach (var item in g.Items ?? [])
                    cols.AddRange(ColumnsOf(item, run, sourceOf, featureLabel));
                if (cols.Count > 0)
                    groups.Add(new Group(d, g.Name ?? "", run, [.. cols]) { LeftLine = g.LeftLine && !groups.Any(x => x.Def == d) });
            }
        }

        return groups;
    }

    /// <summary>定義の1項目から、走 <paramref name="run"/> のグループに出す列を引く</summary>
    private static IEnumerable<Column> ColumnsOf(EntriesUserItem item, int? run,
        Func<string, IEntriesColumnSource?> sourceOf, Func<string, bool, string?> featureLabel)
    {
        // A blank or whitespace-only label becomes null, so each column kind falls back to its own
        // caption.
        var label = string.IsNullOrWhiteSpace(item.Label) ? null : item.Label.Trim();
        var rules = RulesOf(item);
        if (item.RuleColumn) // 走を指定したグループには出さない
        {
            // A rule column always hides horses that match no rule, whatever the item's own
            // HideUnmatched says.
            if (run is null)
                yield return new RuleColumn(label ?? DefaultRuleCaption) { Rules = rules, HideUnmatched = true };
            yield break;
        }
        if (item.Feature is { } feature)
        {
            // 6走前より古い走や、名前を持たない特徴は出さない
            if (run is > 6 || featureLabel(feature, run is not null) is not { } categoryLabel)
                yield break;
            // For run 2 and feature "x" the key is "2_x"; without a run, the bare feature name is
            // the key. The featureLabel callback was told whether the column is for a past run.
            yield return new FeatureColumn(
                run is { } r ? PastFeatureKey(r, feature) : feature,
                label ?? categoryLabel,
                EntriesFeatureColumns.Style.Of(item)) { Rules = rules, HideUnmatched = item.HideUnmatched };
            yield break;
        }

        // Items with no tab, or whose tab has no source, add nothing.
        if (item.TabId is not { } tab || sourceOf(tab) is not { } src)
            yield break;
        // When a run is given, the source group is chosen by run number alone, and GroupId is not
        // consulted.
        var g = FindGroup(src, item.GroupId, run);
        if (g < 0) // 参照先に該当するグループがない
            yield break;
        var captions = src.Captions(g);
        var ids = src.ColumnIds(g);
        // Ids are matched by exact string comparison, and the first hit wins.
        var c = IndexOf(ids, item.ColumnId);
        // 参照先の列が消えたとき、キャプションが「」のときは足さない
        if (c < 0 || captions[c] == "")
            yield break;
        var rule = new TabColumn(tab, g, c, label ?? captions[c]) { Rules = rules, HideUnmatched = item.HideUnmatched };
        // Example: captions ["A", "B", "", "", "C"] with the item on index 1 yield columns 1, 2
        // and 3, the last two with empty captions, and stop before "C".
        yield return rule;
        // 後ろに続くキャプションが「」の列(結合された列)も一緒に出す
        for (var next = c + 1; next < captions.Count && captions[next] == ""; next++)
            yield return new TabColumn(tab, g, next, "");
    }

    /// <summary>項目の「ルール」(<see cref="EntriesUserItem.Rules"/>)から、有効で条件が空でないものだけを、書かれた順に取る</summary>
    public static IReadOnlyList<EntriesDisplayRule> RulesOf(EntriesUserItem item)
    {
        var rules = (item.Rules ?? []).Where(r => r != null && r.Enabled && r.When is { IsEmpty: false }).ToList();
        // An empty result is returned as an empty array rather than the filtered list.
        return rules.Count == 0 ? Array.Empty<EntriesDisplayRule>() : rules;
    }

    /// <summary>スクロールに乗らず固定する表示グループの数</summary>
    /// <remarks>定義で最初に <c>ScrollFrom</c> が付いたグループより前の定義から出たグループを数える。
    /// 付いたグループがなければ0 ─全グループがスクロールに乗る。</remarks>
    public static int FrozenDisplayGroups(IReadOnlyList<Group> groups, EntriesUserTab? def)
    {
        // A null definition, a null group list or no ScrollFrom flag all give -1 and so zero
        // frozen groups. Example: with ScrollFrom on definition 2, and definitions 0 and 1 giving
        // one and three groups, four groups are frozen.
        var from = def?.Groups?.FindIndex(g => g.ScrollFrom) ?? -1;
        return from < 0 ? 0 : groups.Count(g => g.Def < from);
    }

    /// <summary>
    /// ソースのグループのうち、貸し出せるもので、走を指定したときは走が同じ、
    /// 指定しないときは走を持たずグループIDが一致する最初のグループ(無ければ -1)。
    /// </summary>
    public static int FindGroup(IEntriesColumnSource source, string groupId, int? run)
    {
        // Groups that cannot be lent are skipped whether or not a run is given.
        for (var i = 0; i < source.GroupCount; i++)
            if (source.IsLendable(i)
                && (run is { } r
                    ? source.PastRunNumber(i) == r
                    : source.PastRunNumber(i) is null && source.GroupId(i) == groupId))
                return i;
        return -1;
    }

    private static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        for (var i = 0; i < ids.Count; i++)
            if (ids[i] == id) return i;
        return -1;
    }

    /// <summary>グループの表示名</summary>
    /// <remarks>定義の名前(走を指定したグループは「名前 n走前」)→ 名前がなければ、参照しているタブのグループ見出し、
    /// それもなければタブの見出し → 参照もなければ「n走前」か「」。
    /// 名前のないグループで、同じ表示名が別のタブから来るときは、タブの見出しを前に付ける
    /// (走を指定したグループは、同じ定義の他のグループに付いたときも付ける)。</remarks>
    public static string[] Titles(IReadOnlyList<Group> groups, Func<string, IEntriesColumnSource?> sourceOf)
    {
        var bases = groups.Select(g => g.Name.Trim() switch
        {
            { Length: > 0 } name => g.Run is { } d ? $"{name} {d}走前" : name,
            _ => g.Auto is { } a
                ? sourceOf(a.Tab)?.GroupTitle(a.SourceGroup) is { Length: > 0 } title ? title : TabTitle(a.Tab)
                : g.Run is { } r ? $"{r}走前" : "",
        }).ToArray();
        // An unnamed group gets the tab prefix when its base title is not already the tab's title
        // and some other group with the same base comes from a different tab or from no tab.
        // Example: two unnamed groups both based on "X" from tabs A and B become "A X" and "B X".
        var prefixed = groups.Select((g, i) => TabOf(i) is { } tabi && bases[i] != TabTitle(tabi)
            && Enumerable.Range(0, groups.Count).Any(j => bases[j] == bases[i] && TabOf(j) != tabi)).ToArray();
        // In a second pass, an unnamed past-run group also takes the prefix when any group from
        // the same definition was prefixed, so all runs of one definition read alike.
        for (var i = 0; i < groups.Count; i++)
            if (groups[i].Run is not null && TabOf(i) is { } tab && bases[i] != TabTitle(tab)
                && Enumerable.Range(0, groups.Count).Any(j => groups[j].Def == groups[i].Def && prefixed[j]))
                prefixed[i] = true;
        return groups.Select((g, i) => prefixed[i] ? TabTitle(TabOf(i)!) + " " + bases[i] : bases[i]).ToArray();

        // Named groups count as having no tab here, which keeps them out of prefixing.
        string? TabOf(int i) => groups[i].Name.Trim() == "" ? groups[i].Auto?.Tab : null;
        // Falls back to the tab id when the tab has no source or its source has no title.
        string TabTitle(string tab) => sourceOf(tab)?.Title ?? tab;
    }

    /// <summary>出す列(キャプション付き)</summary>
    internal abstract record Column(string Caption)
    {
        /// <summary>定義の「ルール」── 空なら規則なし</summary>
        public IReadOnlyList<EntriesDisplayRule> Rules { get; init; } = [];

        /// <summary>ルールに合わない馬には値を出さない</summary>
        public bool HideUnmatched { get; init; }

        /// <summary>ルールが1つ以上ある</summary>
        public bool HasRules => Rules.Count > 0;
    }

    /// <summary>ルールを掛けて値を出す列(キャプションは項目のラベル、なければ<see cref="DefaultRuleCaption"/>)</summary>
    internal sealed record RuleColumn(string Caption) : Column(Caption);

    /// <summary>他のタブの列を参照する列</summary>
    /// <param name="Tab">参照しているタブ</param>
    /// <param name="SourceGroup">参照しているタブのグループ番号</param>
    /// <param name="Item">そのグループの中の列番号</param>
    /// <param name="Caption">キャプション</param>
    internal sealed record TabColumn(string Tab, int SourceGroup, int Item, string Caption) : Column(Caption);

    /// <summary>特徴の値を出す列</summary>
    /// <param name="Key">特徴のキー(走前なら <c>{n}_{名}</c>)</param>
    internal sealed record FeatureColumn(string Key, string Caption, EntriesFeatureColumns.Style Style) : Column(Caption);

    /// <summary>ユーザー表の1グループ ─<see cref="EntriesUserTab.Groups"/> の1行の、出力側での表現</summary>
    /// <param name="Def">定義における並び</param>
    /// <param name="Name">定義の表示名</param>
    /// <param name="Run">走前(走を指定しないグループは null)</param>
    /// <param name="Columns">足す列</param>
    internal sealed record Group(int Def, string Name, int? Run, Column[] Columns)
    {
        /// <summary>このグループで最初の、他のタブを参照する列(なければ null)</summary>
        public TabColumn? Auto => Columns.OfType<TabColumn>().FirstOrDefault();

        /// <summary>走を持つ(過去走の)グループか</summary>
        public GroupKind Kind => Run is null ? GroupKind.Plain : GroupKind.PastRun;

        /// <summary>左に仕切り線を引く(定義の <see cref="EntriesUserGroup.LeftLine"/>。走ごとに分かれたときは最初の走だけ)</summary>
        public bool LeftLine { get; init; }
    }

    /// <summary>表示グループの種類</summary>
    internal enum GroupKind
    {
        Plain,
        PastRun,
    }
}
