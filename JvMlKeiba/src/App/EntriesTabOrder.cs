/*
 * Merges a saved tab order with the default tab list, dropping unknown or repeated saved names and
 * inserting missing defaults.
 */
namespace JvMlKeiba.App;

/// <summary>出馬表のタブの並び。保存した並び（<c>AppConfig.EntriesTabOrder</c>）を既定の並びに当てる。</summary>
public static class EntriesTabOrder
{
    /// <summary>
    /// 保存した並びのうち今あるタブをその順に並べ、保存した並びに無いタブ（後から増えたタブ）は、
    /// 既定の並びで直前にあるタブの後ろに差し込む（直前のタブが無ければ先頭）。
    /// </summary>
    public static List<string> Arrange(IReadOnlyList<string> defaults, IEnumerable<string>? saved)
    {
        var known = new HashSet<string>(defaults, StringComparer.Ordinal);
        var result = (saved ?? []).Where(known.Contains).Distinct(StringComparer.Ordinal).ToList();
        for (var i = 0; i < defaults.Count; i++)
        {
            if (result.Contains(defaults[i]))
                continue;
            // Example: defaults A,B,C and saved C,A give C,A, then B goes after A, giving C,A,B.
            var at = i == 0 ? -1 : result.IndexOf(defaults[i - 1]);
            result.Insert(at + 1, defaults[i]);
        }
        return result;
    }
}
