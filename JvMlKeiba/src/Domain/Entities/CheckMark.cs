/*
 * Holds a user's check mark on a horse, jockey or trainer code, plus the display label for each
 * kind.
 */
using System.Drawing;

namespace JvMlKeiba.Domain.Entities;

/// <summary>利用者のチェック印（JVMlKeiba.DB の MarkedUma/MarkedKishu/MarkedChokyoshi 行）。
/// Comment はチェック時の情報のコピー。必ず元コードとセットで使う。</summary>
public sealed class CheckMark
{
    public string Code = "";          // ketto3(馬) / 騎手(5) / 調教師(5)
    public string Name = "";
    public string Comment = "";
    public string CreatedAt = "";
    public string UpdatedAt = "";
    public CheckKind Kind;            // 保存元で判別済み（手動で反転させない）
    public Color? Color;              // 印の色（null = 既定黄色）

    /// <summary>
    /// Any value other than Uma or Kishu, including undefined ones, yields the trainer label.
    /// </summary>
    public static string KindName(CheckKind kind) => kind switch
    {
        CheckKind.Uma => "チェック馬",
        CheckKind.Kishu => "チェック騎手",
        _ => "チェック調教師",
    };
}
