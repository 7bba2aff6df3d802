/*
 * Formats and colors feature-value cells in the entries table and defines how those columns sort.
 * Text reads one key from a horse's feature values and returns an empty cell when the value is
 * missing, null or NaN. Otherwise Paint picks the background from the column Style's color mode:
 * automatic by hensachi or by a companion "_rank" value, by rank within the race against the other
 * values, or by threshold. The text then uses the Style's fixed digits or a default chosen from
 * the key's suffix. LabelOf, CurrentFeatures and PastFeatures list selectable columns from
 * FeatureNameMap and FeatureDefinitions. SortKey orders rank-like keys ascending and all others
 * descending.
 */
using System.Globalization;

using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>出馬表の特徴量の列（保存用の特徴量パックの列）の並びの決まり</summary>
internal static class EntriesFeatureColumns
{
    /// <summary>小数点以下の桁数の上限</summary>
    public const int MaxDigits = 3;

    /// <summary>色を当てる方法の名前</summary>
    public static readonly IReadOnlyList<(EntriesFeatureColor Color, string Name)> ColorNames =
    [
        (EntriesFeatureColor.Auto, "自動（偏差値・順位）"),
        (EntriesFeatureColor.None, "なし"),
        (EntriesFeatureColor.RankDesc, "順位（大きい順）"),
        (EntriesFeatureColor.RankAsc, "順位（小さい順）"),
        (EntriesFeatureColor.AtLeast, "しきい値以上（よい）"),
        (EntriesFeatureColor.AtLeastWarning, "しきい値以上（注意）"),
        (EntriesFeatureColor.AtMost, "しきい値以下（よい）"),
        (EntriesFeatureColor.AtMostWarning, "しきい値以下（注意）")
    ];

    /// <summary>この色ではしきい値を使う</summary>
    public static bool NeedsThreshold(EntriesFeatureColor color)
        => color is EntriesFeatureColor.AtLeast or EntriesFeatureColor.AtLeastWarning
            or EntriesFeatureColor.AtMost or EntriesFeatureColor.AtMostWarning;

    /// <summary>特徴量の列の短縮名（定義に無い列は null）</summary>
    public static string? LabelOf(string feature, bool past)
    {
        // Past features get a label only if FeatureNameMap knows them as past, and the label comes
        // from FeatureDefinitions.Past.
        if (past)
        {
            return FeatureNameMap.IsDefinedPast(feature)
                ? FeatureDefinitions.Past.First(d => d.Name == feature).Label
                : null;
        }

        // A non-past key needs both the "current_" prefix and an entry in the static map; anything
        // else returns null.
        return feature.StartsWith("current_", StringComparison.Ordinal)
            && FeatureNameMap.Static.TryGetValue(feature, out var label)
                ? label
                : null;
    }

    /// <summary>そのレースの出馬表で作る特徴量（「current_」で始まる列）の一覧（列名と短縮名）</summary>
    public static IEnumerable<(string Key, string Label)> CurrentFeatures()
        => FeatureNameMap.Static
            .Where(x => x.Key.StartsWith("current_", StringComparison.Ordinal))
            .Select(x => (x.Key, x.Value));

    /// <summary>過去の特徴量の一覧（列名と短縮名）</summary>
    public static IEnumerable<(string Key, string Label)> PastFeatures()
        => FeatureDefinitions.Past.Select(d => (d.Name, d.Label));

    /// <summary>サンプルの値からセルの文字列を作り、特徴量列の見た目と合わせて色を決める</summary>
    /// <remarks>サンプルが無い馬は空欄。特徴量が無い・値が欠損値（NaN）のときも同じ。</remarks>
    public static string Text(IReadOnlyDictionary<string, double?>? values, string key, ref CellStyle style)
        => Text(values, key, Style.Default, null, ref style);

    /// <summary>サンプルの値からセルの文字列を作り、特徴量列の見た目と合わせて色を決める</summary>
    /// <remarks>
    /// <paramref name="others"/> はレース内で順位と色を決めるときの比べる相手の一覧。
    /// 順位を使う色（順位大・小）のときだけ渡す。null なら順位で色を付けない。
    /// </remarks>
    public static string Text(IReadOnlyDictionary<string, double?>? values, string key, Style format,
        IEnumerable<double>? others, ref CellStyle style)
    {
        // Any of four cases yields a blank cell: no values for the horse, no such key, a null
        // value, or NaN.
        if (values is null || !values.TryGetValue(key, out var raw) || raw is not { } value || double.IsNaN(value))
        {
            return "";
        }

        // Coloring depends only on the raw value and the Style, never on the formatted text.
        Paint(values, key, value, format, others, ref style);
        // Explicit digits override the suffix rules below; Style.Of has already clamped them to
        // 0..MaxDigits.
        if (format.Digits is { } digits)
        {
            return PyMath.Format(value, digits);
        }

        // For example, "x_hensachi" 52.346 gets 2 decimals, "x_progress" gets 1, and any other key
        // falls through to Format.
        return key.EndsWith("_hensachi", StringComparison.Ordinal)
                || key.EndsWith("_rank_ratio", StringComparison.Ordinal)
            ? PyMath.Format(value, 2)
            : key.EndsWith("_progress", StringComparison.Ordinal) ? PyMath.Format(value, 1) : Format(value);
    }

    /// <summary>見方に従って値の背景色を決める</summary>
    private static void Paint(IReadOnlyDictionary<string, double?> values, string key, double v,
        Style format, IEnumerable<double>? others, ref CellStyle style)
    {
        switch (format.Color)
        {
            case EntriesFeatureColor.None:
                break;
            case EntriesFeatureColor.Auto:
                // 偏差値は値の大きいほどよく、ランク順位は小さいほどよい
                if (key.EndsWith("_hensachi", StringComparison.Ordinal))
                {
                    // Hensachi is converted to a rank by Rank.OfHensachi, where higher values give
                    // better ranks.
                    CellColors.PaintRank(ref style, Rank.OfHensachi(v));
                }
                else if (IsRankedValue(key) && values.TryGetValue(key + "_rank", out var rank) && rank.HasValue)
                {
                    // For other keys, Auto uses the precomputed companion "<key>_rank" value,
                    // truncated to int, but only for ranked current features (see IsRankedValue).
                    CellColors.PaintRank(ref style, (int)rank.GetValueOrDefault());
                }
                break;
            case EntriesFeatureColor.RankDesc:
            case EntriesFeatureColor.RankAsc:
                // Without the other horses' values there is nothing to rank against, so rank modes
                // paint nothing.
                if (others != null)
                {
                    // The last argument is true only for RankAsc, so the same call serves both
                    // directions.
                    CellColors.PaintRank(ref style, Rank.InRace(v, others, format.Color == EntriesFeatureColor.RankAsc));
                }
                break;
            case EntriesFeatureColor.AtLeast:
            case EntriesFeatureColor.AtMost:
                // A missing threshold paints nothing; Style.Of already turns such a column into
                // None.
                if (format.Threshold is { } threshold
                    && Rank.OfThreshold(v, threshold, format.Color == EntriesFeatureColor.AtMost))
                {
                    CellColors.PaintRank(ref style, 1);
                }
                break;
            case EntriesFeatureColor.AtLeastWarning:
            case EntriesFeatureColor.AtMostWarning:
                // Same test as the good variants, but a passing value gets the warning color
                // instead of rank 1.
                if (format.Threshold is { } warnThreshold
                    && Rank.OfThreshold(v, warnThreshold, format.Color == EntriesFeatureColor.AtMostWarning))
                {
                    CellColors.PaintWarning(ref style);
                }
                break;
        }
    }

    /// <summary>既定の表示（整数はそのまま、他は小数点以下の丸め）</summary>
    public static string Format(double v)
    {
        // A value within 1e-9 of an integer, and below 1e15 so it fits a long, prints as an
        // integer: 3.0000000001 gives "3".
        if (Math.Abs(v - Math.Round(v)) < 1e-9 && Math.Abs(v) < 1e15)
        {
            return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        }

        // Non-integers use 3 decimals below magnitude 1 (0.25 gives 3 places) and 2 otherwise
        // (12.345 gives 2 places).
        return PyMath.Format(v, Math.Abs(v) < 1 ? 3 : 2);
    }

    /// <summary>特徴量の列ヘッダを押したときの、出馬表の並び替えの決まり</summary>
    public static EntriesSortKey SortKey(string key, Func<RaceUma, IReadOnlyDictionary<string, double?>?> valuesOf)
    {
        // Missing, null and NaN values become null for the sort key. Keys ending in "_rank" sort
        // ascending because a smaller rank is better, all other keys sort descending, and the key
        // is named "feature:" plus the column key.
        double? Value(RaceUma h)
        {
            var sampleValues = valuesOf(h);
            return sampleValues is not null && sampleValues.TryGetValue(key, out var value) && value.HasValue
                && !double.IsNaN(value.GetValueOrDefault())
                    ? value.GetValueOrDefault()
                    : null;
        }

        // 順位は小さい方が上
        return (key.EndsWith("_rank", StringComparison.Ordinal) || key.EndsWith("_absolute_rank", StringComparison.Ordinal)
            ? EntriesSortKey.Asc(Value)
            : EntriesSortKey.Desc(Value)) with
        {
            Name = "feature:" + key
        };
    }

    /// <summary>順位を使える値（値の短縮名の列に対応した順位があるもの）</summary>
    private static bool IsRankedValue(string key)
    {
        // Only Ranked definitions whose key is exactly "current_" plus the definition name
        // qualify, so for example a key that is itself a "_rank" column does not.
        var definition = FeatureNameMap.DefinitionOf(key);
        return definition is not null && definition.Kind == FeatureKind.Ranked && key == "current_" + definition.Name;
    }

    /// <summary>
    /// 特徴量の列の見方（小数点以下の桁数と色の決め方）
    /// </summary>
    internal sealed record Style(int? Digits, EntriesFeatureColor Color, double? Threshold)
    {
        /// <summary>見方の保存値からの組み立て（しきい値が無いのに値を使う色は、何も付けない色に倒す）</summary>
        public static Style Of(EntriesUserItem item)
            => new(
                item.Digits is { } n ? Math.Clamp(n, 0, MaxDigits) : null,
                NeedsThreshold(item.Color) && item.Threshold is null ? EntriesFeatureColor.None : item.Color,
                item.Threshold);

        /// <summary>
        /// Used by the short Text overload: no fixed digits, Auto coloring and no threshold.
        /// </summary>
        public static readonly Style Default = new(null, EntriesFeatureColor.Auto, null);
    }
}
