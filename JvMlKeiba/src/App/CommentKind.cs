/*
 * Each record describes one comment field of a RaceUmaComment: a key, tab and label text, and a
 * getter and setter delegate. Callers can loop over All instead of naming each property.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>
/// 馬のコメントの種別の一覧。
/// ReadsFlags: フラグを読む種別。
/// </summary>
internal sealed record CommentKind(
    string Key, string Tab, string Label,
    Func<RaceUmaComment, string> Get,
    Action<RaceUmaComment, string> Set,
    bool ReadsFlags = false)
{
    /// <summary>
    /// There are five kinds, in this order. Only the two additional-memo kinds set ReadsFlags.
    /// </summary>
    public static readonly CommentKind[] All =
    [
        new("stable", "厩舎コメント", "厩舎コメント",
            c => c.StableComment, (c, v) => c.StableComment = v),
        new("result", "結果コメント", "結果コメント",
            c => c.ResultComment, (c, v) => c.ResultComment = v),
        new("next_race", "次走メモ", "次走へのメモ",
            c => c.NextRaceComment, (c, v) => c.NextRaceComment = v),
        // 追加メモはフラグを読む。
        new("additional", "追加メモ1", "追加メモ1",
            c => c.AdditionalComment, (c, v) => c.AdditionalComment = v, ReadsFlags: true),
        new("personal", "追加メモ2", "追加メモ2",
            c => c.PersonalComment, (c, v) => c.PersonalComment = v, ReadsFlags: true),
    ];
}
