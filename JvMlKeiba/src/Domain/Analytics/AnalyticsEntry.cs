namespace JvMlKeiba.Domain.Analytics;

/// <summary>
/// 集計の窓（AnalyticsWindow）へ入れる1頭分の入力。Key（騎手・調教師・種牡馬などのコード）の
/// Groups（条件の区分の番号）それぞれに、着順（Result: 1〜4、0 は無し）と距離（Kyori: 1〜3着の距離の和に使う）を数える。
/// Values があれば着順の代わりに、区分の枠ごとの値をそのまま足す。
/// </summary>
public sealed record AnalyticsEntry(string Key, int[] Groups, int Result, int Kyori = 0, int[]? Values = null);
