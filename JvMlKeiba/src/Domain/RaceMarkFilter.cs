/*
 * Filters the race list by the mark on each race's comment. A race with no comment or no mark
 * counts as the empty mark, so selecting NoMark keeps it. When the filter is disabled, every race
 * passes.
 */
namespace JvMlKeiba.Domain;

using JvMlKeiba.Domain.Entities;

/// <summary>
/// レース一覧の印による絞り込み。選択した印を持つレースだけを残す。
/// </summary>
public sealed class RaceMarkFilter
{
    /// <summary>印なしを表す値</summary>
    public const string NoMark = "";

    /// <summary>選べる印の一覧（印なしを含む）</summary>
    public static IReadOnlyList<string> Choices { get; } = [.. YosouMark.RaceMarks, NoMark];

    /// <summary>一覧の表示名（印なしは素の値が紛らわしいため）</summary>
    public static string Caption(string mark) => mark == NoMark ? "（印なし）" : mark;

    /// <summary>
    /// 絞り込みの有無と選択した印（null は印なしとして扱う）。
    /// </summary>
    public RaceMarkFilter(bool enabled, IEnumerable<string> marks)
    {
        Enabled = enabled;
        // A null sequence becomes empty, null marks become NoMark, and duplicates collapse; if the
        // filter is enabled with nothing selected, no race matches.
        Marks = (marks ?? []).Select(m => m ?? NoMark).ToHashSet();
    }

    /// <summary>印で絞り込みを行うか</summary>
    public bool Enabled { get; }

    /// <summary>
    /// Describe shows only the selected marks that appear in Choices, in Choices order.
    /// </summary>
    public ISet<string> Marks { get; }

    /// <summary>印が選択した印に含まれるか（OFF なら true）</summary>
    public bool Matches(string? mark) => !Enabled || Marks.Contains(mark ?? NoMark);

    /// <summary>
    /// 印で絞り込む（<paramref name="comments"/> はレースコードから注釈行。注釈の無いレースは印なし）。
    /// </summary>
    public List<Race> Apply(IEnumerable<Race> races, IReadOnlyDictionary<string, RaceComment> comments)
        => [.. races.Where(r => Matches(comments.GetValueOrDefault(r.RaceCode.Value)?.Mark))];

    /// <summary>選択した印の説明</summary>
    public string Describe() => Marks.Count == 0 ? "印を選択していません" : string.Join("・", Choices.Where(Marks.Contains).Select(Caption));
}
