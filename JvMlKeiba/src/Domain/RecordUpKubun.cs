using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// レコードアップ区分 = JV-Data 競走成績の <c>RecordUpKubun</c> (1 基準タイム更新・
/// 2 コースレコード更新)。
/// </summary>
public readonly struct RecordUpKubun
{
    /// <summary>
    /// Null only for default(RecordUpKubun); Code maps that to "".
    /// </summary>
    private readonly string _code;

    /// <summary>
    /// Trimmed so that " 2" still counts as a course record. A null color result lets the caller
    /// keep its own color.
    /// </summary>
    public RecordUpKubun(string code) => _code = (code ?? "").Trim();

    /// <summary>正規化済み (trim) のコード。</summary>
    public string Code => _code ?? "";

    /// <summary>2 = コースレコード更新。</summary>
    public bool IsCourseRecord => Code == "2";

    /// <summary>1 = 基準タイム更新。</summary>
    public bool IsKijunTime => Code == "1";

    /// <summary>
    /// タイムセルの前景色。コースレコードだけが <see cref="IndexColor.Emphasis"/> になり、
    /// それ以外は null。基準タイム (<see cref="IsKijunTime"/>) 単独では色を付けない。
    /// </summary>
    public Color? TimeColor => IsCourseRecord ? IndexColor.Emphasis : null;
}
