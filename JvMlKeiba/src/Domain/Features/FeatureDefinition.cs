namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 特徴量名・表示名・kind/replaced_by の単一ソース定義。
/// </summary>
/// <param name="Name">特徴量名のサフィックス（current_* に付くベース名と完全に一致）</param>
/// <param name="Label">表示名ラベル</param>
/// <param name="Kind">特徴量名の展開方法</param>
/// <param name="ReplacedBy">置換特徴量名（無ければ null）</param>
public sealed record FeatureDefinition(
    string Name,
    string Label,
    FeatureKind Kind = FeatureKind.Plain,
    string? ReplacedBy = null);
