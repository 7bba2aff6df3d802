/*
 * Defines a fixed list of analysis groups, each name being a column position, and maps a race
 * entry's track, place, condition, grade and frame codes to the positions it belongs to. The
 * static constructor builds Names and the name-to-position dictionary once, in a fixed order.
 * Match then looks positions up by composing the same name strings, so every name it composes must
 * already exist in that list. TrackType and JoukenGroup reduce raw codes to the short keys used
 * inside those names.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Analytics;

/// <summary>まとまりを決めるための入力。</summary>
public readonly record struct AnalyticsSource(
    string? TrackCD,
    string? JyoCD,
    string? JyokenCD5,
    string? GradeCD,
    string? Wakuban);

/// <summary>
/// 分析のまとめ方。<c>analysis/score_race.py</c> に合わせる。
/// </summary>
public static class AnalyticsGroups
{
    /// <summary>まとまりの名前。列位置そのもの。<see cref="Match"/> が返す位置と対になる。</summary>
    public static IReadOnlyList<string> Names { get; }

    private static readonly string[] Tracks = ["shiba", "dirt", "shougai"];
    private static readonly string[] Places = ["01", "02", "03", "04", "05", "06", "07", "08", "09", "10"];
    /// <summary>
    /// These are condition keys after grouping. 702 never appears because JoukenGroup folds it into
    /// 701, and 999 with grade A, B or C becomes a, b or c.
    /// </summary>
    private static readonly string[] Joukens = ["701", "703", "005", "010", "016", "999", "c", "b", "a"];
    private static readonly Dictionary<string, int> IndexByName = new();

    /// <summary>調教師数。</summary>
    public const int ChokyoshiCount = 73;

    static AnalyticsGroups()
    {
        // Position 0 is the empty name, which Match adds for every entry whose track type is
        // known. The full list has 97 names: 1 + 3 tracks + 10 places + 30 place-track + 9
        // conditions + 20 condition-track + 24 frame-track.
        var names = new List<string> { "" };
        names.AddRange(Tracks);
        foreach (var p in Places) names.Add("place_" + p);
        foreach (var p in Places) foreach (var t in Tracks) names.Add("place_" + p + "_" + t);
        foreach (var j in Joukens) names.Add("jouken_" + j);
        foreach (var j in Joukens)
        {
            names.Add("jouken_" + j + "_shiba");
            names.Add("jouken_" + j + "_dirt");
            // Only 703 and 999 get a jumps column, matching the two raw codes Match checks for
            // jump races.
            if (j is "703" or "999") names.Add("jouken_" + j + "_shougai");
        }
        for (var w = 1; w <= 8; w++)
        {
            foreach (var t in Tracks) names.Add($"waku_{w}_{t}");
        }

        Names = names;
        for (var i = 0; i < names.Count; i++) IndexByName[names[i]] = i;
    }

    /// <summary>まとまりの数。これだけ行を取る。</summary>
    public static int Count => Names.Count;

    /// <summary>名前から列位置。無ければ -1。</summary>
    public static int Find(string? name) =>
        name is not null && IndexByName.TryGetValue(name, out var i) ? i : -1;

    /// <summary>
    /// 名前から列位置。無ければ例外。画面から来る名前には
    /// 使わず <see cref="Find"/> を使う。
    /// </summary>
    public static int IndexOf(string name) =>
        IndexByName.TryGetValue(name, out var i) ? i : throw new ArgumentException("まとまり " + name + " はありません");

    /// <summary>
    /// RA.TrackCD を芝・ダート・障がいの 3 区分にする。どれにも当たらなければ null。
    /// コードは辞書順で比べる必要があるため、Ordinal を使う。
    /// </summary>
    public static string? TrackType(string? trackCD)
    {
        // Codes are compared as strings in ordinal order, so "17" falls in 10–22 and gives shiba.
        if (InRange(trackCD, "10", "22")) return "shiba";
        if (InRange(trackCD, "23", "26")) return "dirt";
        if (InRange(trackCD, "51", "59")) return "shougai";
        return null;
    }

    /// <summary>
    /// A null code compares below any string, so it matches no range and TrackType returns null.
    /// </summary>
    private static bool InRange(string? s, string from, string to) =>
        string.CompareOrdinal(s, from) >= 0 && string.CompareOrdinal(s, to) <= 0;

    private static string? JoukenGroup(string? jyokenCD5, string? gradeCD)
    {
        switch (jyokenCD5)
        {
            case "701":
            case "702":
                return "701";
            case "703":
            case "005":
            case "010":
            case "016":
                return jyokenCD5;
            case "999":
                // Grade only splits 999. 999 with grade B becomes b, while 999 with any other
                // grade keeps 999.
                return gradeCD switch { "A" => "a", "B" => "b", "C" => "c", _ => "999" };
            default:
                return null;
        }
    }

    /// <summary>
    /// まとめて入る列だけを前から順に <paramref name="into"/> に足す（空にはしない）。
    /// </summary>
    public static void Match(in AnalyticsSource s, List<int> into)
    {
        // Example: TrackCD "17", JyoCD "05", JyokenCD5 "999", GradeCD "A", Wakuban "3" appends the
        // positions of "", shiba, place_05, place_05_shiba, jouken_a, jouken_a_shiba and
        // waku_3_shiba. The additions come out in ascending column order.
        var trackType = TrackType(s.TrackCD);
        if (trackType is not null)
        {
            into.Add(0);
            into.Add(IndexByName[trackType]);
        }

        // Place columns are added even when the track type is unknown, but the place-track column
        // needs a track type.
        if (Array.IndexOf(Places, s.JyoCD) >= 0)
        {
            into.Add(IndexByName["place_" + s.JyoCD]);
            if (trackType is not null) into.Add(IndexByName["place_" + s.JyoCD + "_" + trackType]);
        }

        var joukenGroup = JoukenGroup(s.JyokenCD5, s.GradeCD);
        if (joukenGroup is not null)
        {
            into.Add(IndexByName["jouken_" + joukenGroup]);
            // Jump races get no condition-track column here; they are handled below by raw code.
            if (trackType is "shiba" or "dirt") into.Add(IndexByName["jouken_" + joukenGroup + "_" + trackType]);
        }

        if (trackType == "shougai")
        {
            // This checks the raw code, not the group, so a 999 jump race with grade A still lands
            // in jouken_999_shougai.
            if (s.JyokenCD5 == "703") into.Add(IndexByName["jouken_703_shougai"]);
            else if (s.JyokenCD5 == "999") into.Add(IndexByName["jouken_999_shougai"]);
        }

        // Frame values other than exactly "1" to "8", such as padded ones, add nothing.
        if (trackType is not null && s.Wakuban is "1" or "2" or "3" or "4" or "5" or "6" or "7" or "8")
            into.Add(IndexByName["waku_" + s.Wakuban + "_" + trackType]);
    }
}
