/*
 * Holds one trainer's statistics for one race date as an array of ChakuCount groups, looked up by
 * group name through AnalyticsGroups; only the first ChokyoshiCount names apply to trainers.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>KANTOUKEIKO（調教師統計）行: 1 調教師・1 開催日 × 73 まとまり。C# 多次元ファイルの要素。</summary>
public sealed class ChokyoshiAnalytics
{
    public string RaceDate = "";
    public string ChokyoshiCode = "";
    public JvMlKeiba.Domain.Analytics.ChakuCount[] Groups = new Analytics.ChakuCount[Analytics.AnalyticsGroups.ChokyoshiCount];

    public Analytics.ChakuCount this[string group] => Groups[ChokyoshiGroupIndex(group)];

    /// <summary>
    /// All is group 0, the first name in the list.
    /// </summary>
    public Analytics.ChakuCount All => Groups[0];

    /// <summary>調教師を引けるまとまり（persons + baba）。クエリのマッピング判定用。C#のみ。</summary>
    public static bool HasGroup(string group) =>
        Analytics.AnalyticsGroups.Names.Take(Analytics.AnalyticsGroups.ChokyoshiCount).Contains(group);

    internal static int ChokyoshiGroupIndex(string group)
    {
        int i = Analytics.AnalyticsGroups.IndexOf(group);
        // The index must fall below ChokyoshiCount; a later group name throws ArgumentException
        // instead of reading past the array.
        return i < Analytics.AnalyticsGroups.ChokyoshiCount
            ? i
            : throw new ArgumentException($"調教師統計にまとまり {group} はありません");
    }
}
