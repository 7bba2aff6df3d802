/*
 * Keeps the user-defined tab definitions for the entries screen inside the shared AppConfig. Each
 * new tab gets an id made of "user:" and a counter that is also stored in the config. Add, Update
 * and Remove each change the list, save the config and then raise Changed, so listeners only hear
 * about a change once it has been written. LabelOf and CheckName read the same list to show tab
 * names and to reject names that clash with built-in tabs or other user tabs.
 */
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 「一覧」画面の利用者定義タブ。定義は <see cref="AppConfig.EntriesUserTabs"/> に持ち、
/// 追加・変更・削除のたびに設定を保存して <see cref="Changed"/> で知らせる。
/// </summary>
internal static class EntriesUserTabs
{
    public static event Action? Changed;

    /// <summary>追加できる利用者定義タブの上限。</summary>
    public const int Max = 10;

    /// <summary>
    /// IsUserKey checks only this prefix, so any key that starts with it is looked up as a user tab
    /// id.
    /// </summary>
    private const string IdPrefix = "user:";

    /// <summary>定義済みのタブ（設定の値をそのまま返す。呼び出し側で Add/Update する）。</summary>
    public static IReadOnlyList<EntriesUserTab> All => AppConfig.Instance.EntriesUserTabs ??= [];

    public static bool IsFull => All.Count >= Max;

    /// <summary>キーが利用者定義タブのものか（その場合キーは定義の Id）。</summary>
    public static bool IsUserKey(string key) => key is not null && key.StartsWith(IdPrefix, StringComparison.Ordinal);

    public static EntriesUserTab? Find(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>表示上のタブ名。利用者定義タブは定義の名前、
    /// それ以外のタブと見つからないものはキーのまま。</summary>
    public static string LabelOf(string key)
    {
        if (!IsUserKey(key)) return key;
        // If the id no longer matches a definition, for example after Remove, the raw key such as
        // "user:3" is shown instead of a name.
        return Find(key)?.Name ?? key;
    }

    /// <summary>タブ名の妥当性（組み込み名・他の利用者定義タブと重複しない）。OK なら null。</summary>
    public static string? CheckName(string name, string? id)
    {
        if (string.IsNullOrWhiteSpace(name)) return "タブの名前を入力してください。";
        // Passing the edited tab's id skips that tab, so keeping a tab's current name passes; pass
        // null for a new tab so every existing tab is compared.
        if (FormEntries.TabNames.Contains(name) || All.Any(t => t.Id != id && t.Name == name))
            return $"「{name}」というタブはすでにあります。別の名前にしてください。";
        return null;
    }

    public static EntriesUserTab Add(EntriesUserTab tab)
    {
        var c = AppConfig.Instance;
        // The counter is incremented before use and Remove never lowers it, so when the last id is
        // 2 the new tab gets "user:3", and ids of removed tabs are not reused.
        tab.Id = IdPrefix + ++c.EntriesUserTabLastId;
        (c.EntriesUserTabs ??= []).Add(tab);
        SaveAndNotify();
        return tab;
    }

    /// <summary>定義を置き換える（名前・絞り込み・表示する列・並びなど）。</summary>
    public static void Update(EntriesUserTab tab)
    {
        // Assumes the list already exists; an id that is not found is ignored, with no save and no
        // Changed event.
        var all = AppConfig.Instance.EntriesUserTabs!;
        var at = all.FindIndex(t => t.Id == tab.Id);
        if (at < 0) return;
        all[at] = tab;
        SaveAndNotify();
    }

    public static void Remove(string id)
    {
        var c = AppConfig.Instance;
        if (c.EntriesUserTabs!.RemoveAll(t => t.Id == id) == 0) return;
        // Also removes the id from the hidden-tab list and from the tab order, so no stale key is
        // left behind; if no tab matched, the method returned earlier without saving.
        c.HiddenEntriesTabs = (c.HiddenEntriesTabs ?? []).Where(t => t != id).ToArray();
        c.EntriesTabOrder = c.EntriesTabOrder?.Where(t => t != id).ToArray();
        SaveAndNotify();
    }

    private static void SaveAndNotify()
    {
        AppConfig.Instance.Save();
        Changed?.Invoke();
    }
}
