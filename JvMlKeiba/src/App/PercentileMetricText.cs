using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>追加指標（パーセンタイル集計）の見出し・説明文。Form に依存しない純粋な文言。</summary>
public static class PercentileMetricText
{
    /// <summary>集計タブの見出し。</summary>
    public static string Title(this PercentileMetric m) => m switch
    {
        PercentileMetric.Rating => "レーティング集計",
        PercentileMetric.Ri => "RI 集計",
        _ => "PageRank 集計",
    };

    /// <summary>指標の短い名称（説明文中での呼称）。</summary>
    public static string ShortName(this PercentileMetric m) => m switch
    {
        PercentileMetric.Rating => "レーティング",
        PercentileMetric.Ri => "RI",
        _ => "PageRank",
    };

    /// <summary>「指標値の出所」説明文の本文（前段のフレーズ）。</summary>
    public static string Source(this PercentileMetric m) => m switch
    {
        PercentileMetric.Rating => "レース前のレーティング（そのレースの前のレート）",
        PercentileMetric.Ri => "そのレースの RI",
        _ => "PageRank スコア",
    };

    /// <summary>指標値がない場合の表記。</summary>
    public static string NoValueLabel(this PercentileMetric m) => m switch
    {
        PercentileMetric.Rating => "なし（初出走）",
        PercentileMetric.Ri => "なし（RI の出走なし）",
        _ => "なし",
    };

    /// <summary>表示するランクの基本名。RI 以外は null。</summary>
    public static IReadOnlyList<string>? RankBaseNames(this PercentileMetric m)
        => m == PercentileMetric.Ri ? PercentileAnalysisService.RiRankBases.Select(b => b.Item1).ToList() : null;

    /// <summary>着順別の平均に差分を併記するか（RI のみ）。</summary>
    public static bool HasTrackDiff(this PercentileMetric m) => m == PercentileMetric.Ri;
}
