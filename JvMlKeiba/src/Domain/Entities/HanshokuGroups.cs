/*
 * Lists the group names used to total sire and dam-sire results and maps each name to its column
 * position. The names are the analytics group names with the frame (waku_) groups and the obstacle
 * condition groups taken out. Match turns one race into the column positions it adds to, always in
 * this order: overall, track, course, course×track, condition, condition×track.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 繁殖（父・母父）の成績のまとめ方。全体・芝ダート障害・競馬場・競馬場×トラック・条件・条件×芝ダート。
/// 名前の付け方は <see cref="Analytics.AnalyticsGroups"/> と同じ（place_01_shiba、jouken_005_dirt …）。
/// </summary>
public static class HanshokuGroups
{
    /// <summary>
    /// Filled by the static constructor from Names, so Find and Match can use it as soon as the
    /// class is touched.
    /// </summary>
    private static readonly Dictionary<string, int> IndexByName = new(StringComparer.Ordinal);

    /// <summary>まとまりの名前（列位置の順）。</summary>
    public static IReadOnlyList<string> Names { get; } =
        // AnalyticsGroups の並びから枠と障害の条件を除いた 71 通り（HanshokuCounts = 71 × 5、HanshokuKyoriSums = 71 × 3）。
        Analytics.AnalyticsGroups.Names
            .Where(n => !n.StartsWith("waku_", StringComparison.Ordinal)
                && !(n.StartsWith("jouken_", StringComparison.Ordinal) && n.EndsWith("_shougai", StringComparison.Ordinal)))
            .ToList();

    static HanshokuGroups()
    {
        // If a name appeared twice, the later position would replace the earlier one.
        for (var i = 0; i < Names.Count; i++) IndexByName[Names[i]] = i;
    }

    public static int Count => Names.Count;

    /// <summary>名前から列位置。無ければ -1。</summary>
    public static int Find(string? name) => name is not null && IndexByName.TryGetValue(name, out var i) ? i : -1;

    /// <summary>レースが入るまとまりを <paramref name="into"/> に足す（全体・トラック・競馬場・競馬場×トラック・条件・条件×芝ダート）。</summary>
    public static void Match(string trackCode, string placeCode, string jokenCode, string gradeCode, List<int> into)
    {
        // Column 0 is the overall group, and it is added for every race, even one whose track type
        // cannot be read.
        into.Add(0);
        // When the track type is unknown, the race counts only toward the overall column.
        if (Analytics.AnalyticsGroups.TrackType(trackCode) is not { } track) return;
        into.Add(IndexByName[track]);
        // A course that is in the list is expected to have a name for each track as well; the
        // indexer throws if that name is missing.
        if (IndexByName.TryGetValue("place_" + placeCode, out var p)) { into.Add(p); into.Add(IndexByName["place_" + placeCode + "_" + track]); }
        // The method stops here if the condition has no analytics key or its name is not in the
        // list.
        if (new Joken(jokenCode, gradeCode).AnalyticsKey is not { } jouken || !IndexByName.TryGetValue("jouken_" + jouken, out var j)) return;
        into.Add(j);
        // This lookup is optional because the obstacle condition names were filtered out. For
        // example, an obstacle race gets its condition column but no condition×track column.
        if (IndexByName.TryGetValue("jouken_" + jouken + "_" + track, out var jt)) into.Add(jt);
    }
}
