using System.Collections.Generic;
using System.Linq;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 廃止予定の特徴量を新しい特徴量へ誘導するシム (D18)。
///
/// 特徴量名は <see cref="FeatureNameMap.DefinitionOf"/> で定義へ解決する。
/// 置換先（<see cref="FeatureDefinition.ReplacedBy"/>）があれば、名前部分をそれに差し替えた名前を返す。
/// 既存の計算経路には一切手を加えない。
/// </summary>
public static class FeatureDeprecation
{
    /// <summary>
    /// <paramref name="feature"/> が廃止予定なら新しい名前を返す。
    /// 置換先が無い場合、または入力に定義の名前が含まれない場合は null。
    /// </summary>
    public static string? ReplacementOf(string feature)
    {
        var def = FeatureNameMap.DefinitionOf(feature);
        var replacement = def?.ReplacedBy;
        // An unresolved name gives a null definition and also returns here, so unknown features
        // are never reported as deprecated.
        if (replacement == null) return null;

        // 入力名の中の定義名の部分を置換先の名前に差し替える（前後はそのまま残す）。
        var idx = feature.IndexOf(def!.Name, System.StringComparison.Ordinal);
        // Only the first ordinal, case-sensitive match is replaced; with Name "old" and ReplacedBy
        // "new", "avg_old_3" becomes "avg_new_3".
        if (idx >= 0)
            return feature[..idx] + replacement + feature[(idx + def.Name.Length)..];
        // This null also makes IsDeprecated false and Note empty, although the definition has a
        // replacement.
        return null; // 入力に定義の名前が含まれない → 置き換わる特徴量なし
    }

    /// <summary><paramref name="feature"/> が廃止予定の特徴量なら true。</summary>
    public static bool IsDeprecated(string feature) => ReplacementOf(feature) != null;

    /// <summary><paramref name="features"/> のうち廃止予定のものを原文の出現順で返す（重複は除く）。</summary>
    public static List<string> DeprecatedIn(IEnumerable<string> features) =>
        features.Where(IsDeprecated).Distinct().ToList();

    /// <summary>UI の特徴量列に表示する備考。廃止予定でなければ空文字列。</summary>
    public static string Note(string feature) =>
        ReplacementOf(feature) is { } r ? "廃止予定（→ " + r + "）" : "";
}
