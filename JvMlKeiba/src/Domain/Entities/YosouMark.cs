/*
 * Keeps the horse mark list, the race-level mark list and the default race comment templates in
 * one place, along with mark normalization. FromLogicMark normalizes a mark first and then filters
 * it against UmaMarks. Comparisons of marks should pass through Normalize so that 〇 and ○ count as
 * the same mark.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 予想印の定義（馬の印と、レース単位の印・コメント定型句）と表記ゆれの正規化を1か所に集める。
/// </summary>
public static class YosouMark
{
    /// <summary>旧表記の〇。正規化で ○ へ寄せる。</summary>
    public const string OldMaru = "〇";
    /// <summary>
    /// The normalized form; it is the form that appears in UmaMarks and RaceMarks, so normalized
    /// old marks match those lists.
    /// </summary>
    public const string Maru = "○";

    /// <summary>正規化する（余白を除き、旧表記の〇を ○ へ）。表記ゆれの判定はここを経由する。</summary>
    public static string Normalize(string mark)
    {
        // Null becomes "" and whitespace is trimmed; e.g. " 〇 " becomes "○". Only an exact single
        // 〇 is remapped.
        var value = (mark ?? "").Trim();
        return value == OldMaru ? Maru : value;
    }

    /// <summary>
    /// ロジック側の印を馬の予想印にする。空または <see cref="UmaMarks"/> に載る印ならその印、
    /// それ以外は null。
    /// </summary>
    public static string? FromLogicMark(string logicMark)
    {
        var mark = Normalize(logicMark);
        // An empty mark is returned as "" meaning no mark. A mark outside UmaMarks, such as the
        // race-level "検討", gives null.
        return mark == "" || UmaMarks.Contains(mark) ? mark : null;
    }

    /// <summary>馬の予想印として選べる印（◎ ○ ▲ △ × 注 消 ☆ ★）。</summary>
    public static readonly IReadOnlyList<string> UmaMarks = ["◎", "○", "▲", "△", "×", "注", "消", "☆", "★"];

    /// <summary>レース単位の印。</summary>
    public static readonly IReadOnlyList<string> RaceMarks = ["◎", "○", "検討", "見送", "除外", "混戦", "▲", "△", "×"];

    /// <summary>
    /// 既定のレースコメント定型句（印とコメントの組）。
    /// </summary>
    public static readonly IReadOnlyList<RaceCommentTemplate> DefaultRaceTemplates = new[]
    {
        ("除外", "未勝利につき除外"),
        ("除外", "3歳戦につき除外"),
        ("見送", "安すぎるので見送"),
        ("見送", "混戦のため見送"),
        ("見送", "人気馬が揃っているため見送"),
        ("見送", "ランキング1位が休養明けのため見送り"),
        ("見送", "低ランク騎手多数でペースや位置取りが荒れそうで見送り"),
        ("見送", "1-3着モデルRPRが0.5未満のため見送り"),
        ("見送", "同条件15走以上でクラス大将のため見送り"),
        ("見送", "低レベルのため見送"),
        ("見送", "牝馬限定のため見送"),
        ("検討", "指数差大のため検討"),
        ("検討", "上位馬複数につき検討"),
        ("混戦", "混戦模様"),
    }.Select(t => new RaceCommentTemplate(t.Item1, t.Item2)).ToList();
}
