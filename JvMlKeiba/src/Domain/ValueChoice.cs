/*
 * Defines a set of numeric options with display names, built through Of, OrderedOf or OfCodes.
 * NameOf, Text and IndexOf look options up by value using double.Equals, and each takes the first
 * matching item in list order.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace JvMlKeiba.Domain;

/// 数値と表示名の組からなる選択肢。
public sealed record ValueChoice(double Value, string Name);

/// 選択肢の一式。
public sealed class ValueChoices
{
    /// 順序つきで受け取るか。
    public IReadOnlyList<ValueChoice> Items { get; }
    public bool Ordered { get; }
    /// <summary>
    /// ToArray runs the factories' Select once here, so Items is a fixed array and later lookups do
    /// not re-enumerate the source.
    /// </summary>
    private ValueChoices(IEnumerable<ValueChoice> items, bool ordered) { Items = items.ToArray(); Ordered = ordered; }
    public static ValueChoices Of(IEnumerable<(double Value, string Name)> items) => new(items.Select(x => new ValueChoice(x.Value, x.Name)), false);
    public static ValueChoices OrderedOf(IEnumerable<(double Value, string Name)> items) => new(items.Select(x => new ValueChoice(x.Value, x.Name)), true);
    /// コード（数字）を数として値にする。
    public static ValueChoices OfCodes(IEnumerable<string> codes, Func<string, string> name)
        => Of(codes.Select(c => ((double)int.Parse(c, NumberStyles.None, CultureInfo.InvariantCulture), name(c))));

    /// 値に当たる選択肢の名前（無ければ null）。
    public string? NameOf(double value) => Items.FirstOrDefault(i => i.Value.Equals(value))?.Name;

    /// 表示用の文字列（選択肢に無い値は数値の書き方で）。
    public string Text(double value) => NameOf(value) ?? NumberText.Setting(value);

    /// 値に当たる選択肢の位置（無ければ -1）。
    public int IndexOf(double value)
    {
        // Returns the position in Items order, which is the order the source sequence supplied, or
        // -1 when no value is equal.
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Value.Equals(value)) return i;
        return -1;
    }

    /// <summary>
    /// Lists 1 (はい) before 0 (いいえ), so index 0 is the "yes" choice.
    /// </summary>
    public static ValueChoices Flag { get; } = Of([(1, "はい"), (0, "いいえ")]);
}
