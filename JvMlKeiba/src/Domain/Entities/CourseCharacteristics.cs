/*
 * Builds display text for a course. CourseCharacteristics turns its distances and height
 * differences into label and value pairs formatted with PyMath.Str. FeatureParts joins each pair
 * into one string, and FeatureText joins those strings into one comma-separated line. CourseInfo
 * renders a course description on one line, and CourseStatsView turns smoothed stats into
 * top-three rank markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Features;

namespace JvMlKeiba.Domain.Entities;


/// <summary>コース特性（直線・高低差など）。表示項目は「特性」「値」。</summary>
public sealed class CourseCharacteristics
{
    public CourseKey Course;
    public string BaseDate = "";
    /// <summary>直線距離(m)</summary>
    public double Homestretch;
    /// <summary>坂高低差(m)</summary>
    public double Slope;
    /// <summary>直線坂高低差(m)</summary>
    public double HomestretchSlope;
    /// <summary>1角までの距離(m)</summary>
    public double? FirstCornerKyori;
    /// <summary>芝スタートまでの距離(m)（芝コースのみ）</summary>
    public double? ShibaStartKyori;

    /// <summary>basedate を /区切りにした表示。</summary>
    public string BaseDateS => BaseDate.Length == 8
        ? $"{BaseDate[..4]}/{BaseDate[4..6]}/{BaseDate[6..]}" : BaseDate;

    public static string FeatureText(CourseCharacteristics? c) =>
        string.Join(", ", FeatureParts(c));

    public static List<string> FeatureParts(CourseCharacteristics? c) =>
        FeatureItems(c).Select(i => i.key + i.value).ToList();

    public static List<(string key, string value)> FeatureItems(CourseCharacteristics? c)
    {
        // The straight item is present even for a null course, showing ---m when there is no
        // course or Homestretch is zero. Every other item needs a non-null course.
        var items = new List<(string, string)>
        {
            ("直線", (c != null && c.Homestretch != 0 ? PyMath.Str(c.Homestretch) : "---") + "m")
        };
        if (c != null)
        {
            items.Add(("高低差", PyMath.Str(c.Slope) + "m"));
            items.Add(("直線高低差", PyMath.Str(c.HomestretchSlope) + "m"));
            // FirstCornerKyori is shown whenever it has a value, including zero, whereas
            // ShibaStartKyori is also dropped at zero.
            if (c.FirstCornerKyori is { } fc) items.Add(("1角まで", PyMath.Str(fc) + "m"));
            if (c.ShibaStartKyori is { } sk && sk != 0) items.Add(("芝スタート", PyMath.Str(sk) + "m"));
        }
        return items;
    }
}

/// <summary>コース情報（場・距離・トラックと説明文）。</summary>
public sealed class CourseInfo
{
    public string JyoCD = "";
    public string Kyori = "";
    public string TrackCD = "";
    public string KaishuDate = "";
    public string Description = "";

    public Track Track => new(TrackCD);

    /// <summary>説明文を1行にした表示（空なら ---）。</summary>
    public static string CommentText(string description) =>
        string.IsNullOrWhiteSpace(description) ? "---" : description.ReplaceLineEndings(" ");
}

/// <summary>
/// コース統計値（<see cref="CourseKeyStats"/>[]）の表示用ヘルパー。
/// <see cref="TopRanks"/> は降順順位のうち上位3位までを返し、それ以外は0。
/// </summary>
public static class CourseStatsView
{
    /// <summary>
    /// Seven labels in the same order as CoursePositionGroups.Names, so label i names slot i.
    /// </summary>
    public static readonly IReadOnlyList<string> CornerGroupNames = ["1", "2", "3", "1-3", "4-6", "7-9", "10以下"];

    /// <summary>
    /// Output keeps each stat's position: ranks 1 to 3 pass through, and any other rank or a
    /// missing rank becomes 0. For example, ranks 2, 5 and none give 2, 0 and 0.
    /// </summary>
    public static int[] TopRanks(IReadOnlyList<CourseKeyStats> stats,
                                 Func<CourseKeyStats, double?> smoothed) =>
        RankedValue.RankDescending(stats.Select(smoothed).ToList())
                    .Select(r => r.Rank is { } k && k <= 3 ? k : 0)
                    .ToArray();
}
