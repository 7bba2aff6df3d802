namespace JvMlKeiba.Domain;

/// <summary>
/// コース区分 (JV-Data コース区分)。Code は trim 済みの文字列をそのまま返し、
/// 区分体系の解釈は呼び出し側に任せる。
/// </summary>
public readonly struct CourseKubun
{
    /// <summary>
    /// Holds null only for default(CourseKubun); Code maps that to "".
    /// </summary>
    private readonly string _code;

    /// <summary>
    /// Trimmed once here, so "A " and "A" give the same Code and HasValue.
    /// </summary>
    public CourseKubun(string code) => _code = (code ?? "").Trim();

    /// <summary>trim 済みのコード。</summary>
    public string Code => _code ?? "";

    /// <summary>コード値があるかどうか。</summary>
    public bool HasValue => Code != "";

    /// <summary>"Aコース" 形式の表示文字列。値が無い場合は空文字 (これも呼び出し側は空で扱うのが慣習)。</summary>
    public string ToS() => HasValue ? Code + "コース" : "";

    /// <summary>短い表示 (表示上はそのまま)。値が無い場合も空文字を返す。</summary>
    public string ToShort() => Code;
}
