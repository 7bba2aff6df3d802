/*
 * Builds jockey running-style features for several categories. Each category stores raw counts per
 * row, plus each corner-average and style-ratio metric ranked across the rows of the race by
 * AnalyticsRank.Of. Every category's group template is filled with the race's track name to look
 * up KishuKyakushitsuStats for each row. Names yields count keys as they are and metric keys
 * expanded by RaceUmaFeatures.RankedKeys, in the same category order that Calculate uses. Rows
 * without analytics get null counts and take part in ranking as null values.
 */
using System.Globalization;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// kishu_kyakushitsu（騎手の脚質内訳 → 件数・コーナー平均・比率の行内ランク）。
/// カテゴリ: 全体 / ninki5 / top70 と、それぞれの同じコース版。
/// コース版は当該レースの芝/ダート/障害に当てる。コースが決まらないレースは全カテゴリ欠損。
/// </summary>
public static class KishuKyakushitsuFeatureCalculator
{
    /// <summary>
    /// Group is a format template: {0} is replaced by shiba, dirt or shougai, and templates without
    /// {0} are returned unchanged. For example, on a dirt race ("ninki5_same_track_", "ninki5_{0}")
    /// looks up "ninki5_dirt".
    /// </summary>
    private static readonly (string Prefix, string Group)[] Categories =
    {
        ("", ""),
        ("same_track_", "{0}"),
        ("ninki5_", "ninki5"),
        ("ninki5_same_track_", "ninki5_{0}"),
        ("top70_", "top70"),
        ("top70_same_track_", "top70_{0}"),
    };

    /// <summary>
    /// Counts are written as plain values and are never ranked.
    /// </summary>
    private static readonly string[] CountKeys = { "total", "nige", "senko", "sashi", "oikomi", "nige_senko" };

    /// <summary>
    /// Each selector pulls one nullable metric, which is then ranked among the rows rather than
    /// stored as a raw value.
    /// </summary>
    private static readonly (string Name, Func<KishuKyakushitsuStats, double?> Value)[] Metrics =
    {
        ("corner3_avg", static (KishuKyakushitsuStats s) => s.Corner3Avg),
        ("corner4_avg", static (KishuKyakushitsuStats s) => s.Corner4Avg),
        ("nige_ratio", static (KishuKyakushitsuStats s) => s.NigeRatio),
        ("senko_ratio", static (KishuKyakushitsuStats s) => s.SenkoRatio),
        ("sashi_ratio", static (KishuKyakushitsuStats s) => s.SashiRatio),
        ("oikomi_ratio", static (KishuKyakushitsuStats s) => s.OikomiRatio),
        ("nige_senko_ratio", static (KishuKyakushitsuStats s) => s.NigeSenkoRatio),
    };

    public static IEnumerable<string> Names()
    {
        foreach (var (prefix, _) in Categories)
        {
            foreach (var c in CountKeys)
            {
                yield return "kishu_kyakushitsu_" + prefix + c;
            }

            foreach (var (metric, _) in Metrics)
            {
                foreach (var key in RaceUmaFeatures.RankedKeys("kishu_kyakushitsu_" + prefix + metric))
                {
                    yield return key;
                }
            }
        }
    }

    public static void Calculate(IReadOnlyList<RaceUma> rows, Race? race, IReadOnlyList<RaceUmaFeatures> features)
    {
        if (race == null)
        {
            return;
        }

        // Null is used here, not an empty string, so the lookup below can skip every category,
        // including those without {0}.
        var track = race.Track.IsShiba ? "shiba" : race.Track.IsDirt ? "dirt" : race.Track.IsShogai ? "shougai" : null;
        foreach (var (prefix, group) in Categories)
        {
            // InvariantCulture keeps the group key independent of the current culture.
            var stats = rows.Select(h => h.KishuKyakushitsuAnalytics is not { } k || track == null ? null : k.Stats(string.Format(CultureInfo.InvariantCulture, group, track))).ToArray();
            for (var i = 0; i < rows.Count; i++)
            {
                var s = stats[i];
                var f = features[i];
                var name = "kishu_kyakushitsu_" + prefix;
                f.Set(name + "total", s?.Total);
                f.Set(name + "nige", s?.Nige);
                f.Set(name + "senko", s?.Senko);
                f.Set(name + "sashi", s?.Sashi);
                f.Set(name + "oikomi", s?.Oikomi);
                f.Set(name + "nige_senko", s?.NigeSenko);
                foreach (var (metric, value) in Metrics)
                {
                    // The metric column for the whole field is rebuilt for every row i, so the
                    // work grows with the square of the field size; AnalyticsRank.Of then ranks
                    // row i within that column.
                    f.Set(name + metric, AnalyticsRank.Of(stats.Select(x => x == null ? default(double?) : value(x)).ToArray(), i));
                }
            }
        }
    }
}
