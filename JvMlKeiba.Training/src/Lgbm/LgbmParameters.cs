/*
 * Collects LightGBM parameters as ordered name/value pairs and renders them as the space-separated
 * "name=value" string given to dataset and booster creation. Set replaces an existing name by
 * removing it and appending, so a re-set parameter moves to the end. The overloads format numbers
 * with the invariant culture.
 */
using System.Globalization;

namespace JvMlKeiba.Training.Lgbm;

/// <summary>LightGBMへ渡すパラメータ。設定した順に「名前=値」を空白でつなぐ。</summary>
public sealed class LgbmParameters
{
    private readonly List<KeyValuePair<string, string>> _items = [];

    public LgbmParameters Set(string name, string value)
    {
        Remove(name);
        _items.Add(new KeyValuePair<string, string>(name, value));
        return this;
    }

    public LgbmParameters Set(string name, int value) =>
        Set(name, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The "R" format round-trips the double, e.g. 0.1 gives "0.1" and 1e-5 gives "1E-05".
    /// </summary>
    public LgbmParameters Set(string name, double value) =>
        Set(name, value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Lists are joined with commas, e.g. [1, 3, 5] gives "1,3,5".
    /// </summary>
    public LgbmParameters Set(string name, IEnumerable<int> values) =>
        Set(name, string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture))));

    public static LgbmParameters From(IEnumerable<KeyValuePair<string, string>> values)
    {
        var parameters = new LgbmParameters();
        foreach (var item in values)
        {
            parameters.Set(item.Key, item.Value);
        }

        return parameters;
    }

    public void Remove(string name) => _items.RemoveAll(kv => kv.Key == name);

    /// <summary>
    /// A missing name returns null, the Value of the default pair.
    /// </summary>
    public string? Get(string name) => _items.FirstOrDefault(kv => kv.Key == name).Value;

    public LgbmParameters Clone()
    {
        var copy = new LgbmParameters();
        // The pairs hold strings, so the copy's list can change without touching this one.
        copy._items.AddRange(_items);
        return copy;
    }

    public override string ToString() => string.Join(" ", _items.Select(kv => kv.Key + "=" + kv.Value));
}
