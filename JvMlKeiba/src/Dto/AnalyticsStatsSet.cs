using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Dto;

/// <summary>総合分析で使う「総合 / 芝 / ダ」の (1着, 2着, 3着, 着外) セット。</summary>
public sealed record AnalyticsStatsSet(ChakuCount All, ChakuCount Shiba, ChakuCount Dirt);
