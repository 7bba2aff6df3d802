/*
 * Decides, for each column of a user-defined entries tab that has rules, which display rule
 * applies to each horse, and then turns that choice into cell text and background. Evaluate builds
 * one ConditionMatcher from the race and the non-scratched horses. It tests each column's rules in
 * order against every horse, so the result is keyed by column instance and then by horse. Apply
 * takes one such hit per cell to replace the text and restyle it, with Paint mapping the rule
 * color onto the cell. Describe, HeaderToolTip and WidestText derive header help and a width
 * sample from the same rule lists.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>出馬表のユーザ定義タブの列に付ける表示のルール</summary>
/// <remarks>
/// 行ごとに値を上から順に判定して最初に一致したルールで表示し、どれにも一致しなければ元の表示。
/// ルールに指定する色は印の分類色（良い／注意）であって任意のRGBではない。
/// </remarks>
internal static class EntriesDisplayRules
{
    /// <summary>印に付けられる色とその名前</summary>
    public static readonly IReadOnlyList<(EntriesRuleColor Color, string Name)> ColorNames =
    [
        (EntriesRuleColor.None, "なし"),
        (EntriesRuleColor.Good, "よい"),
        (EntriesRuleColor.Warning, "注意")
    ];

    /// <summary>色の名前</summary>
    public static string NameOf(EntriesRuleColor color) => ColorNames.FirstOrDefault(c => c.Color == color).Name ?? "";

    /// <summary>出馬表の馬ごとに、列のルールのうち最初に一致したもの（一致するものが無い列はキーに無い）</summary>
    public static Dictionary<object, Dictionary<RaceUma, EntriesDisplayRule>> Evaluate(
        Race race, IReadOnlyList<RaceUma> entries, IEnumerable<EntriesUserTabLayout.Column> columns)
    {
        // Columns are compared by reference, so callers must look up with the same column objects
        // they passed in.
        var hits = new Dictionary<object, Dictionary<RaceUma, EntriesDisplayRule>>(ReferenceEqualityComparer.Instance);
        var withRules = columns.Where(c => c.HasRules).ToList();
        if (withRules.Count == 0)
        {
            return hits;
        }

        // 取消は判定の対象に含めない（見送った馬に出走馬と同じ色が付いては紛らわしい）
        var logicUmas = entries.Where(h => !h.IsScratched).Select(h => new RaceUmaLogicSource(h)).ToList();
        // The matcher is built once from the non-scratched horses and is reused for every column
        // and every rule.
        var matcher = new ConditionMatcher(race, logicUmas.Cast<ILogicUma>().ToList());
        foreach (var column in withRules)
        {
            var row = new Dictionary<RaceUma, EntriesDisplayRule>();
            foreach (var logicUma in logicUmas)
            {
                // Rule order matters: the first matching rule wins, and later rules are not tested
                // for that horse.
                var hit = column.Rules.FirstOrDefault(r => matcher.Match(r.When, logicUma));
                if (hit != null)
                {
                    // Horses with no matching rule, and all scratched horses, have no entry in the
                    // row.
                    row[logicUma.Uma] = hit;
                }
            }

            // A column with rules gets a row even when no horse matched, so an empty row is
            // possible.
            hits[column] = row;
        }

        return hits;
    }

    /// <summary>
    /// 表示のルールを当てて列の表示と背景色を決める。
    /// ルールが無い列はそのまま、一致するルールの無い馬は列の設定に従う。
    /// </summary>
    public static string Apply(EntriesUserTabLayout.Column column, EntriesDisplayRule? hit, string text,
        CellStyle before, ref CellStyle style)
    {
        if (!column.HasRules)
        {
            return text;
        }

        if (hit == null)
        {
            if (!column.HideUnmatched)
            {
                return text;
            }

            // With HideUnmatched, the cell is blanked and its style reset to the pre-feature
            // style, dropping any coloring applied since.
            style = before;
            return "";
        }

        // The style is reset first so only the rule's color shows; with color None the cell keeps
        // the before style.
        style = before;
        Paint(ref style, hit.Color);
        return string.IsNullOrEmpty(hit.Text) ? text : hit.Text;
    }

    /// <summary>印の色を背景色に写す</summary>
    public static void Paint(ref CellStyle style, EntriesRuleColor color)
    {
        // Good paints the same background as rank 1; None and any other value leave the style
        // unchanged.
        switch (color)
        {
            case EntriesRuleColor.Good:
                CellColors.PaintRank(ref style, 1);
                break;
            case EntriesRuleColor.Warning:
                CellColors.PaintWarning(ref style);
                break;
        }
    }

    /// <summary>ルールの説明</summary>
    public static string Describe(EntriesDisplayRule rule)
    {
        var showing = string.IsNullOrEmpty(rule.Text) ? "（元の値）" : rule.Text;
        return $"{showing}（{NameOf(rule.Color)}）: {YosouLogicText.Describe(rule.When)}";
    }

    /// <summary>列のルールの説明（列ヘッダへマウスを当てたときの説明文）</summary>
    public static string? HeaderToolTip(EntriesUserTabLayout.Column column)
        => column.HasRules
            ? "表示のルール（上から順に判定し、最初に一致したもので表示）\n" + string.Join("\n", column.Rules.Select(Describe))
            : null;

    /// <summary>欄幅に当てる代表の文字列（一番広い表示を目安にする）</summary>
    public static string WidestText(IEnumerable<EntriesDisplayRule> rules)
    {
        // ASCII characters count as width 1 and all others as 2, so "A永" has width 3.
        static int Width(string s) => s.Sum(c => c < 128 ? 1 : 2);
        // Rules without text are ignored, and the full-width "永" is the fallback; among equal
        // widths, the earlier rule wins.
        return rules.Select(r => r.Text ?? "").Where(t => t != "").OrderByDescending(Width).FirstOrDefault() ?? "永";
    }

    /// <summary>ルールの一覧の複製</summary>
    public static List<EntriesDisplayRule> Clone(IEnumerable<EntriesDisplayRule> rules)
        => System.Text.Json.JsonSerializer.Deserialize<List<EntriesDisplayRule>>(
            System.Text.Json.JsonSerializer.Serialize((rules ?? Enumerable.Empty<EntriesDisplayRule>()).ToList())) ?? [];
}
