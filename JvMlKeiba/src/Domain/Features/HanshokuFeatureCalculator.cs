/*
 * Builds pedigree features for each horse in a race, once keyed by sire and once by broodmare
 * sire. For seven categories, Run resolves a group index from the race's track, venue and
 * conditions, and gathers each horse's stats for those groups. It then writes finish-count
 * features, average win, top-two and top-three distances, and their difference from the race
 * distance. Names yields the same keys in the same order Run writes them, so the two must change
 * together.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

public static class HanshokuFeatureCalculator
{
    /// <summary>生成する7カテゴリ。</summary>
    private static readonly (string Suffix, string Label)[] Categories =
    [
        ("", ""),
        ("_shiba", "shiba"),
        ("_dirt", "dirt"),
        ("_shougai", "shougai"),
        ("_same_track", ""),
        ("_same_place_same_track", ""),
        ("_same_jouken_same_track", "")
    ];

    private static readonly string[] AvgKeys = ["_avg_kyori_win", "_avg_kyori_rentai", "_avg_kyori_fukusho"];

    public static IEnumerable<string> Names()
    {
        foreach (var prefix in new[] { "sire", "bms" })
            foreach (var (suffix, _) in Categories)
            {
                var name = prefix + suffix;
                foreach (var key in RaceUmaFeatures.ChakuKeys(name)) yield return key;
                foreach (var avgKey in AvgKeys)
                {
                    yield return name + avgKey;
                    yield return name + avgKey + "_diff";
                }
            }
    }

    public static void Calculate(
        IReadOnlyList<RaceUma> rows, Race race, IReadOnlyList<RaceUmaFeatures> features)
    {
        // A null race writes nothing, so every pedigree feature stays unset for both groups.
        if (race is null) return;
        Run(rows, race, features, HanshokuKind.Sire, "sire", h => h.FCode, h => h.SireAnalytics);
        Run(rows, race, features, HanshokuKind.Bms, "bms", h => h.MfCode, h => h.BmsAnalytics);
    }

    /// <summary>
    /// 1グループ分の血統集計を展開します。
    /// </summary>
    private static void Run(
        IReadOnlyList<RaceUma> rows, Race race, IReadOnlyList<RaceUmaFeatures> features,
        HanshokuKind kind, string prefix,
        Func<RaceUma, string> codeOf, Func<RaceUma, HanshokuAnalytics?> analyticsOf)
    {
        // グループの決定順は全体 → 芝 → ダート → 障害 → 同馬場 → 同開催場同馬場 → 同条件同馬場。
        var trackCol = race.Track.ColumnPrefix;
        var jouken = race.Joken.AnalyticsKey;
        // Entries align by index with Categories, so reordering either one writes values under the
        // wrong feature names. When the race condition has no analytics key, the last entry is
        // null and is looked up as such.
        var cols = new[]
        {
            "",
            "shiba", "dirt", "shougai",
            trackCol,
            "place_" + race.RaceCode.Place.Code + "_" + trackCol,
            jouken is null ? null : "jouken_" + jouken + "_" + trackCol
        };

        var groups = cols.Select(HanshokuGroups.Find).ToArray();
        // Each horse gets one Category per column. chaku then holds, per category, one result per
        // horse, built by ChakuRatioBuilder from that category's stats across the whole field.
        var categories = rows.Select(h => CategoriesOf(kind, codeOf(h), analyticsOf(h), groups)).ToArray();
        double raceKyori = race.Kyori.ToI;
        var chaku = Enumerable.Range(0, Categories.Length)
            .Select(c => ChakuRatioBuilder.BuildAll(
                rows.Count, r => categories[r][c].Stats, Categories[c].Label))
            .ToArray();

        for (var i = 0; i < rows.Count; i++)
            for (var c = 0; c < Categories.Length; c++)
            {
                var (suffix, _) = Categories[c];
                var name = prefix + suffix;
                // features must have at least rows.Count entries, matched to rows by index.
                features[i].Set(name, chaku[c][i]);
                for (var k = 0; k < 3; k++)
                {
                    var avg = categories[i][c].Avg[k];
                    features[i].Set(name + AvgKeys[k], avg);
                    // A null average gives a null difference. For example, a 1600 race with a 1800
                    // average gives -200.
                    features[i].Set(name + AvgKeys[k] + "_diff",
                        raceKyori - avg);
                }
            }
    }

    /// <summary>
    /// 不明コードは全カテゴリ（平均距離も含む）null、集計が無いコードは全件0埋め（着数0・平均距離null）。
    /// </summary>
    private static readonly Category Unknown = new(AnalyticsStats.Unknown, new double?[3]);
    private static readonly Category Zero = new(AnalyticsStats.FromCounts(0, 0, 0, 0, 0), new double?[3]);

    private static Category[] CategoriesOf(
        HanshokuKind kind, string code, HanshokuAnalytics? analytics, int[] groups)
    {
        // A missing code gives Unknown for every group, while a known code without analytics gives
        // zero counts.
        if (string.IsNullOrEmpty(code)) return Enumerable.Repeat(Unknown, groups.Length).ToArray();
        if (analytics is null) return Enumerable.Repeat(Zero, groups.Length).ToArray();

        // Stats are computed once for the distinct non-negative groups, then taken for this
        // horse's HanshokuNum.
        var stats = HanshokuStats.Calculate(kind, [analytics], groups.Where(g => g >= 0).Distinct())[analytics.HanshokuNum];
        return groups.Select(g =>
        {
            // A group that could not be resolved (negative index) counts as zero finishes rather
            // than unknown.
            if (g < 0) return Zero;
            var s = stats[g];
            return new Category(new AnalyticsStats(
                s.Total, s.Chaku1, s.Chaku2, s.Chaku3, s.Chakugai,
                s.WinRatio, s.RentaiRatio, s.FukushoRatio),
                [s.AvgKyoriWin, s.AvgKyoriRentai, s.AvgKyoriFukusho]);
        }).ToArray();
    }

    private readonly record struct Category(AnalyticsStats Stats, double?[] Avg);
}
