using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>
/// 出馬表のユーザー定義タブの列の行き先と見出しのヒント。表示のルールが指す列
/// （<see cref="EntriesDisplayRule.Column"/>。戦績の列の名前、例: "Kishu"・"Chokyoshi"・"UmaName"、馬主は "Banushi"）から、
/// チェックの対象や賞金マスターの行き先を引く。
/// </summary>
internal static class ColumnsMg
{
    /// <summary>ルールの列がチェックの対象（馬・騎手・調教師）なら、その種類・コード・名前。</summary>
    public static (CheckKind Kind, string? Code, string? Name)? CheckTargetOf(Form owner, RaceUma? h, string? column) =>
        h != null && Enum.TryParse<RaceHistoryCol>(column, out var col) && Checks.TargetOf(col, h) is { } t
            ? (t.Kind, t.Code, t.Name)
            : null;

    /// <summary>ルールの列が馬主なら、馬主マスターの行き先。</summary>
    public static ShokinMasterTarget? ShokinTargetOf(Form owner, RaceUma? h, string? column) =>
        h != null && column == "Banushi" ? ShokinMasterTarget.Banushi(h.BanushiCode) : null;

    /// <summary>時計の列の見出しに出す説明。時計の列でなければ null。</summary>
    public static string? TimeHeaderToolTip(int group, string caption) => caption switch
    {
        "タイム" => "走破タイム",
        "差" => "1着馬とのタイム差（1着は 2着馬との差）",
        "上り" => "上がり 3F のタイム",
        _ => null,
    };
}
