/*
 * Keeps a newest-first record of opened screens in AppConfig, shared by the whole app and capped
 * at a configured limit clamped to 20–50. Record skips a screen equal to the caller's previous
 * one, skips excluded kinds, then pushes the entry and saves. ApplySettings applies exclusions and
 * the limit to the stored list without saving, while Clear and Remove change the list and save.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 最近見た画面の記録。アプリ全体を通して、開いた画面の引数を新しい順に 20〜50 件持つ。
/// 画面の種類: race_list / entries / uma / race_result_list。
/// </summary>
internal static class ScreenHistory
{
    public const int MinLimit = 20;
    public const int MaxLimit = 50;

    // 画面の種類。
    public const string KindRaceList = "race_list";          // レース一覧
    public const string KindEntries = "entries";             // 出馬表
    public const string KindUma = "uma";                     // 馬詳細
    public const string KindRaceResultList = "race_result_list"; // レース成績一覧

    /// <summary>
    /// A configured value of 10 becomes 20, and a value of 100 becomes 50.
    /// </summary>
    public static int Limit => Math.Clamp(AppConfig.Instance.ScreenHistoryLimit, MinLimit, MaxLimit);

    /// <summary>
    /// With no exclusion list, every kind is recorded.
    /// </summary>
    public static bool IsEnabled(string kind) =>
        Array.IndexOf(AppConfig.Instance.ScreenHistoryExcludedKinds ?? Array.Empty<string>(), kind) < 0;

    public static IReadOnlyList<ScreenHistoryEntry> All
    {
        get
        {
            var config = AppConfig.Instance;
            return config.ScreenHistory ?? (config.ScreenHistory = new List<ScreenHistoryEntry>());
        }
    }

    /// <summary>
    /// 画面を開いた記録を入れる（新しい順に 1 件目へ）。直前と同じ画面なら記録しない。
    /// </summary>
    public static void Record(ref string? lastKey, string kind, string args, string title)
    {
        // Kind and arguments joined with "|" identify a screen for the repeat check.
        var key = kind + "|" + args;
        if (string.Equals(lastKey, key, StringComparison.Ordinal)) return;
        // The key is updated before the enabled check, so an excluded screen still counts as the
        // previous one.
        lastKey = key;
        if (!IsEnabled(kind)) return;
        var config = AppConfig.Instance;
        config.ScreenHistory ??= new List<ScreenHistoryEntry>();
        ScreenHistoryEntry.Push(config.ScreenHistory, new ScreenHistoryEntry { Kind = kind, Args = args, Title = title }, Limit);
        config.Save();
    }

    public static void ApplySettings()
    {
        var all = AppConfig.Instance.ScreenHistory;
        if (all == null) return;
        all.RemoveAll(e => !IsEnabled(e.Kind));
        // Only the first Limit entries are kept and the tail is dropped.
        if (all.Count > Limit) all.RemoveRange(Limit, all.Count - Limit);
    }

    /// <summary>一覧の表示「日付 レースの表示」。</summary>
    public static string RaceText(RaceCode raceCode) =>
        $"{Date8.Parse(raceCode.RaceDate):yyyy/MM/dd} {raceCode.ToDisplay()}";

    public static void Clear()
    {
        // An empty list replaces the old one rather than null, so All keeps returning a list.
        AppConfig.Instance.ScreenHistory = new List<ScreenHistoryEntry>();
        AppConfig.Instance.Save();
    }

    public static void Remove(ScreenHistoryEntry entry)
    {
        // Every entry that SameScreen matches is removed, and the config is saved even when no
        // history list exists.
        AppConfig.Instance.ScreenHistory?.RemoveAll(e => e.SameScreen(entry));
        AppConfig.Instance.Save();
    }

    /// <summary>設定で記録対象の選択に使う種類（表示名付き）。</summary>
    public static readonly IReadOnlyList<(string Kind, string Name)> Kinds =
    [
        (KindRaceList, "レース一覧"),
        (KindEntries, "出馬表"),
        (KindUma, "馬詳細"),
        (KindRaceResultList, "レース成績一覧")
    ];
}
