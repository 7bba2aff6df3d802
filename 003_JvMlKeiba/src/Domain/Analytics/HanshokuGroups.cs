namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 繁殖（父・母父）の成績のまとめ方。全体・芝ダート障害・競馬場・競馬場×トラック・条件・条件×芝ダート。
/// 名前の付け方は <see cref="Analytics.AnalyticsGroups"/> と同じ（place_01_shiba、jouken_005_dirt …）。
/// </summary>
public static class HanshokuGroups
{
    private static readonly string[] Tracks = ["shiba", "dirt", "shougai"];
    private static readonly string[] Places = ["01", "02", "03", "04", "05", "06", "07", "08", "09", "10"];
    private static readonly string[] Joukens = ["701", "703", "005", "010", "016", "999", "c", "b", "a"];
    private static readonly Dictionary<string, int> IndexByName = new(StringComparer.Ordinal);

    /// <summary>まとまりの名前（列位置の順）。</summary>
    public static IReadOnlyList<string> Names { get; }

    static HanshokuGroups()
    {
        // AnalyticsGroups の並びから枠と障害の条件を除いた 71 通り（HanshokuCounts = 71 × 5、HanshokuKyoriSums = 71 × 3）。
        var names = new List<string> { "" };
        names.AddRange(Tracks);
        foreach (var p in Places) names.Add("place_" + p);
        foreach (var p in Places) foreach (var t in Tracks) names.Add("place_" + p + "_" + t);
        foreach (var j in Joukens) names.Add("jouken_" + j);
        foreach (var j in Joukens) foreach (var t in Tracks.Take(2)) names.Add("jouken_" + j + "_" + t);
        Names = names;
        for (var i = 0; i < names.Count; i++) IndexByName[names[i]] = i;
    }

    public static int Count => Names.Count;

    /// <summary>名前から列位置。無ければ -1。</summary>
    public static int Find(string? name) => name is not null && IndexByName.TryGetValue(name, out var i) ? i : -1;

    /// <summary>レースが入るまとまりを <paramref name="into"/> に足す（全体・トラック・競馬場・競馬場×トラック・条件・条件×芝ダート）。</summary>
    public static void Match(string trackCode, string placeCode, string jokenCode, string gradeCode, List<int> into)
    {
        into.Add(0);
        if (Analytics.AnalyticsGroups.TrackType(trackCode) is not { } track) return;
        into.Add(IndexByName[track]);
        if (Array.IndexOf(Places, placeCode) >= 0) { into.Add(IndexByName["place_" + placeCode]); into.Add(IndexByName["place_" + placeCode + "_" + track]); }
        if (new Joken(jokenCode, gradeCode).AnalyticsKey is not { } jouken || !IndexByName.TryGetValue("jouken_" + jouken, out var j)) return;
        into.Add(j);
        if (IndexByName.TryGetValue("jouken_" + jouken + "_" + track, out var jt)) into.Add(jt);
    }
}
