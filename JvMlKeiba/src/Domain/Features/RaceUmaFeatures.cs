/*
 * Holds one horse's features under names that are checked against the feature definitions when
 * they are set, then flattens them into one string-to-number dictionary for a model. Plain values,
 * ranked values and finish-count ratios are stored by bare name and only gain the "current_"
 * prefix and their suffixes in Flatten. Past-run values are stored under "{runIndex}_{name}", and
 * first-stage model outputs under "{model}_{name}". The static key lists and the Expand overloads
 * produce the same suffix sets, so column names can be listed without building a value.
 */
namespace JvMlKeiba.Domain.Features;

/// <summary>馬ごとの特徴量。Record 拡張に倣い、実際にセットされた名前だけを持つ。</summary>
public sealed class RaceUmaFeatures
{
    private readonly Dictionary<string, double?> _values = new();
    private readonly Dictionary<string, RankedValue> _ranked = new();
    private readonly Dictionary<string, ChakuRatio> _chaku = new();
    private readonly Dictionary<string, double?> _past = new();
    private readonly Dictionary<string, double?> _stage1 = new();

    /// <summary>
    /// Ranked values are checked through their "_rank" key and ChakuRatio through "_total", but all
    /// three overloads store under the bare name.
    /// </summary>
    public void Set(string name, double? value) => _values[Defined(name, name)] = value;
    public void Set(string name, RankedValue value) => _ranked[Defined(name, name + "_rank")] = value;
    public void Set(string name, ChakuRatio value) => _chaku[Defined(name, name + "_total")] = value;

    // 特徴量名は定義への参照。キーが定義に無ければここで止める。
    private static string Defined(string name, string key)
    {
        if (!FeatureNameMap.IsDefinedCurrent(key))
            throw new InvalidOperationException(
                $"特徴量「{name}」が FeatureDefinitions にありません（日本語名が必要です）");
        return name;
    }

    /// <summary>
    /// Builds the key "runIndex_name", e.g. 2 and "x" give "2_x"; the throw inside the
    /// interpolation stops the write for an undefined name.
    /// </summary>
    public void SetPast(int runIndex, string name, double? value)
        => _past[$"{runIndex}_{(FeatureNameMap.IsDefinedPast(name) ? name : throw new InvalidOperationException($"過去走の特徴量「{name}」が FeatureDefinitions にありません"))}"] = value;

    /// <summary>
    /// Takes the already composed key such as "2_x", not a bare name; a missing key and a stored
    /// null both give null.
    /// </summary>
    public double? GetPast(string key) => _past.GetValueOrDefault(key);

    public void SetStage1(string model, string name, double? value)
        => _stage1[model + "_" + (FeatureNameMap.IsDefinedStage1(name) ? name
            : throw new InvalidOperationException($"1段目のモデルの特徴量「{name}」が FeatureDefinitions にありません"))] = value;

    /// <summary>1段目のモデルの値だけを渡し先へ写す。<c>current_*</c> の展開には手を入れない。</summary>
    public void CopyStage1To(Dictionary<string, double?> flat)
    {
        // Overwrites any key already in flat, and writes only the stage-1 entries.
        foreach (var (k, v) in _stage1) flat[k] = v;
    }

    public double? Get(string name) => _values.GetValueOrDefault(name);
    /// <summary>
    /// A missing name yields RankedValue.Empty rather than null.
    /// </summary>
    public RankedValue Ranked(string name) => _ranked.GetValueOrDefault(name) ?? RankedValue.Empty;
    public ChakuRatio Chaku(string name) => _chaku.GetValueOrDefault(name);

    /// <summary>Dictionary&lt;str,double?&gt; に展開する。</summary>
    public Dictionary<string, double?> Flatten()
    {
        // Later loops overwrite earlier keys, so a ranked "x" replaces a plain value stored as
        // "x_rank"; past and stage-1 keys get no "current_" prefix.
        var dict = new Dictionary<string, double?>();
        foreach (var (name, value) in _values) dict["current_" + name] = value;
        foreach (var (name, r) in _ranked) Expand(dict, "current_" + name, r);
        foreach (var (name, c) in _chaku) Expand(dict, "current_" + name, c);
        foreach (var (key, value) in _past) dict[key] = value;
        foreach (var (key, value) in _stage1) dict[key] = value;
        return dict;
    }

    /// <summary>
    /// Must list the same five keys that Expand(RankedValue) writes.
    /// </summary>
    public static IEnumerable<string> RankedKeys(string prefix)
    {
        yield return prefix;
        yield return prefix + "_rank";
        yield return prefix + "_rank_ratio";
        yield return prefix + "_hensachi";
        yield return prefix + "_std";
    }

    /// <summary>
    /// Must list the same ten keys that Expand(SmoothedRatio) writes.
    /// </summary>
    public static IEnumerable<string> SmoothedKeys(string prefix)
    {
        yield return prefix;
        yield return prefix + "_smoothed";
        yield return prefix + "_logit";
        yield return prefix + "_rank";
        yield return prefix + "_rank_ratio";
        yield return prefix + "_is_top3";
        yield return prefix + "_is_top5";
        yield return prefix + "_hensachi";
        yield return prefix + "_std";
        yield return prefix + "_absolute_rank";
    }

    /// <summary>
    /// Gives 5 count keys plus 3 × 10 smoothed keys, 35 in all, in the order Expand(ChakuRatio)
    /// writes them.
    /// </summary>
    public static IEnumerable<string> ChakuKeys(string prefix)
    {
        foreach (var s in new[] { "_total", "_chaku_1", "_chaku_2", "_chaku_3", "_chakugai" })
            yield return prefix + s;
        foreach (var pair in new[] { "_win_ratio", "_rentai_ratio", "_fukusho_ratio" })
            foreach (var k in SmoothedKeys(prefix + pair))
                yield return k;
    }

    public static void Expand(Dictionary<string, double?> into, string prefix, RankedValue r)
    {
        into[prefix] = r.Value;
        into[prefix + "_rank"] = r.Rank;
        into[prefix + "_rank_ratio"] = r.RankRatio;
        into[prefix + "_hensachi"] = r.Hensachi;
        into[prefix + "_std"] = r.Std;
    }

    public static void Expand(Dictionary<string, double?> into, string prefix, SmoothedRatio s)
    {
        into[prefix] = s.Raw;
        into[prefix + "_smoothed"] = s.Smoothed;
        into[prefix + "_logit"] = s.Logit;
        into[prefix + "_rank"] = s.Rank;
        into[prefix + "_rank_ratio"] = s.RankRatio;
        into[prefix + "_is_top3"] = s.IsTop3;
        into[prefix + "_is_top5"] = s.IsTop5;
        into[prefix + "_hensachi"] = s.Hensachi;
        into[prefix + "_std"] = s.Std;
        into[prefix + "_absolute_rank"] = s.AbsoluteRank;
    }

    public static void Expand(Dictionary<string, double?> into, string prefix, ChakuRatio c)
    {
        into[prefix + "_total"] = c.Total;
        into[prefix + "_chaku_1"] = c.Chaku1;
        into[prefix + "_chaku_2"] = c.Chaku2;
        into[prefix + "_chaku_3"] = c.Chaku3;
        into[prefix + "_chakugai"] = c.Chakugai;
        // Each ratio is expanded by the SmoothedRatio overload under its own sub-prefix, such as
        // "prefix_win_ratio_logit".
        Expand(into, prefix + "_win_ratio", c.Win);
        Expand(into, prefix + "_rentai_ratio", c.Rentai);
        Expand(into, prefix + "_fukusho_ratio", c.Fukusho);
    }
}
