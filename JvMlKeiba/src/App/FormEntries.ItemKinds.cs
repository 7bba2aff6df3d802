/*
 * Declares the private item kinds that FormEntries uses for change-from-last-race, corner,
 * jockey-summary, result-column and summary-column groups. It also declares a record that
 * describes the check-comment tabs. Each tab maps a RaceUma entry to the horse, jockey or trainer
 * code and name chosen by its CheckKind, and looks up that target's comment through Checks.Find.
 */
using JvMlKeiba.Domain.Entities;
using System.Windows.Forms;

namespace JvMlKeiba.App;

public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{
    /// <summary>前走からの変化の項目</summary>
    private enum ChangeItem
    {
        Track,
        FirstTrack,
        KyoriDiff,
        Kishu,
        FirstKishu,
        Kinryo,
        GradeJouken,
        Days,
        Blinker,
        Place,
        Chokyoshi,
        Kigou,
        Tokubetsu,
        Other,
    }

    /// <summary>コーナー・位置取りの項目</summary>
    private enum CornerItem
    {
        Pci,
        Pace,
        Kyakushitsu,
        C1,
        C2,
        C3,
        C4,
        Chakujun,
    }

    /// <summary>騎手の集計の区分</summary>
    private enum KishuBlock
    {
        SamePlaceTrackKyori,
        All,
        Shiba,
        Dirt,
        SamePlaceTrack,
        SameJoukenTrack,
        SameWakuTrack,
        D30,
        D30Shiba,
        D30Dirt,
        D60,
        D60Shiba,
        D60Dirt,
    }

    /// <summary>結果の列グループ</summary>
    private enum ResultGroup
    {
        RaPr,
        Model0,
        /// <summary>
        /// Model0 takes the value 1 and Index is fixed at 7, so the values 2 to 6 have no name and
        /// PastRi becomes 8.
        /// </summary>
        Index = 7,
        PastRi,
    }

    /// <summary>集計の列グループ</summary>
    private enum SummaryGroup
    {
        Tansho,
        Rentai,
        Fukusho,
        Ranking,
        Nige,
        Senko,
        Kishu,
        RaceGroup,
        Track,
        SameJouken,
        Position,
        SlowStart,
        Kyakushitsu,
        Ri,
        Level,
    }
}

/// <summary>チェック馬・騎手・調教師のコメントのタブ</summary>
internal sealed record CheckCommentTab(string Tab, string Label, JvMlKeiba.Domain.Entities.CheckKind Kind)
{
    /// <summary>
    /// There is one tab for each check kind, in the order horse, jockey, trainer. TargetOf gives
    /// the trainer for any kind other than Uma or Kishu. CommentOf yields an empty string when no
    /// check is found or the check's comment is null.
    /// </summary>
    public static readonly CheckCommentTab[] All =
    {
        new("チェック馬", "チェック馬コメント", CheckKind.Uma),
        new("チェック騎手", "チェック騎手コメント", CheckKind.Kishu),
        new("チェック調教師", "チェック調教師コメント", CheckKind.Chokyoshi),
    };

    /// <summary>チェックの対象（コードと名前）</summary>
    public (string Uid, string Name) TargetOf(RaceUma h) => Kind switch
    {
        CheckKind.Uma => (h.UmaCode, h.UmaName),
        CheckKind.Kishu => (h.KishuCode, h.Kishu),
        _ => (h.ChokyoshiCode, h.Chokyoshi),
    };

    /// <summary>対象のチェックに付いているコメント</summary>
    public string CommentOf(RaceUma h) => Checks.Find(Kind, TargetOf(h).Uid)?.Comment ?? "";
}
