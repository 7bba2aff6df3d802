/*
 * Defines an 出馬表 sort key as a function from RaceUma to an optional number, with a direction and
 * factories for descending (the default) and ascending order. It also defines the grid sort state
 * for RaceUma. Separately, it saves the last sort name and reversed flag in the app config and
 * raises Changed after each effective update.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>出馬表のソートキー</summary>
internal sealed record EntriesSortKey(Func<RaceUma, double?> Key, bool Ascending = false)
    : IGridSortKey<RaceUma>
{
    /// <summary>
    /// Not a constructor parameter, so it is set through an object initializer.
    /// </summary>
    public string Name { get; init; }

    /// <summary>数値の大きい順（降順）</summary>
    public static EntriesSortKey Desc(Func<RaceUma, double?> key) => new(key);
    /// <summary>数値の小さい順（昇順）</summary>
    public static EntriesSortKey Asc(Func<RaceUma, double?> key) => new(key, true);
}

/// <summary>出馬表のソートの状態</summary>
internal sealed class EntriesSortState : GridSortState<RaceUma>;

/// <summary>
/// 最後に使ったソートキーと逆順かどうかを設定に保存し、変わったときに通知する
/// </summary>
internal static class EntriesSortPreference
{
    public static string Name => Store.AppConfig.Instance.EntriesSortName;
    public static bool Reversed => Store.AppConfig.Instance.EntriesSortReversed;

    public static event Action? Changed;

    public static void Set(string name, bool reversed)
    {
        var config = Store.AppConfig.Instance;
        // Setting the same values again neither saves the config nor raises Changed.
        if (config.EntriesSortName == name && config.EntriesSortReversed == reversed)
            return;
        config.EntriesSortName = name;
        config.EntriesSortReversed = reversed;
        config.Save();
        Changed?.Invoke();
    }
}
