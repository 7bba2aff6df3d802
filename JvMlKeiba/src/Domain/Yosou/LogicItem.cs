namespace JvMlKeiba.Domain.Yosou;

/// <summary>
/// 予想ロジックで記述できる1項目の定義。
/// </summary>
public sealed record LogicItem(string Key, string Label, LogicItemKind Kind, ValueChoices? Choices = null)
{
    /// <summary>true＝レース単位の値。レースが条件に合うかの判定に使う。</summary>
    public bool IsRace => Kind == LogicItemKind.Race;
}
