/*
 * Static helpers that set the background, text color, bold and emphasis fields of one cell's style
 * before it is drawn, each helper handling one kind of column value. The style is passed by ref,
 * so every helper edits the caller's variable in place, and several helpers can be applied to the
 * same cell in turn, with later calls overwriting fields set by earlier ones. Most helpers leave
 * the style unchanged when the value is null or its color lookup returns an empty color. Helpers
 * that return a string also produce the text the cell shows. The horse, jockey and trainer cells
 * look up check-mark colors through Checks.Find.
 */
using System;
using System.Drawing;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// 入力欄の色規則（描画層。差異配色はDomainの DiffRow/Warning に寄る）。
internal static class CellColors
{
    /// 期待値帯色。既定バンドに当たらない/未設定はそのまま。
    public static void PaintExpectedValue(ref CellStyle style, double? ev)
    {
        if (ev is not { } v) return;
        // When no configured band contains v, ColorFor gives an empty color, and the IsEmpty test
        // below keeps the existing background.
        var color = ExpectedValueColors.ColorFor(AppConfig.Instance.ExpectedValueBands, v);
        if (!color.IsEmpty) style.Back = color;
    }

    /// 指数・偏差値の表示。丸め後の値で水準色・太字
    public static string IndexText(this ref CellStyle style, double? raw, int digits, Func<double, Color> color)
    {
        // A null value returns empty text and leaves the style untouched, so the cell is not set
        // to bold.
        if (raw is not { } v) return "";
        // The color is chosen from the rounded value so that it matches the shown text; for
        // example, 59.96 with digits 1 is shown as 60.0 and gets the color for 60.0.
        var r = PyMath.Round(v, digits);
        style.Bold = true;
        style.Text = color(r);
        return PyMath.FormatFloat(r, digits);
    }

    /// 馬Lap。速いラップを強調
    public static void PaintFastLap(ref CellStyle style, double? sec, Track? track)
    {
        // The text is only emphasized when both the time and the track are present and IsFast
        // accepts them.
        if (sec is { } v && track is { } tr && RaceUmaLap.IsFast(v, tr))
            style.Text = IndexColor.Emphasis;
    }

    /// 調教偏差値の文字色
    public static void PaintChokyoHensachi(ref CellStyle style, double? hensachi)
    {
        // TextColor receives the nullable value directly, and an empty result keeps the current
        // text color.
        var color = ChokyoHensachi.TextColor(hensachi);
        if (!color.IsEmpty) style.Text = color;
    }

    /// グレー文字（dim が false なら何もしない）
    public static void PaintDim(ref CellStyle style, bool dim = true)
    {
        // The flag lets callers pass a condition, for example PaintDim(ref s, r.IsKiri), instead
        // of writing an if.
        if (dim) style.Text = SystemColors.GrayText;
    }

    /// 着順色帯（背景色と文字色。-1も塗る）
    public static void PaintRank(ref CellStyle style, int rank)
    {
        // -1 is painted even though HasColor rejects it; its colors come from Rank.BackColor(-1)
        // and Rank.TextColor(-1).
        if (!Rank.HasColor(rank) && rank != -1) return;
        style.Back = Rank.BackColor(rank);
        style.Text = Rank.TextColor(rank);
    }

    /// 人気の色
    public static void PaintNinki(ref CellStyle style, Ninki ninki)
    {
        if (!ninki.HasRankColor) return;
        style.Back = ninki.BackColor;
        style.Text = ninki.TextColor;
    }

    /// 着順の色
    public static void PaintChakujun(ref CellStyle style, Chakujun chakujun)
    {
        if (!chakujun.HasRankColor) return;
        style.Back = chakujun.BackColor;
        style.Text = chakujun.TextColor;
    }

    /// ブリンカー。初装着なら着色し、表示文字"B"を返す
    public static string PaintBlinker(ref CellStyle style, RaceUma h)
    {
        // A horse without blinkers gets empty text and no color. Any blinker gives "B", and only
        // the first fitting also gets the rank-1 colors.
        if (!h.Blinker.IsBlinker) return "";
        if (h.IsFirstBlinker) PaintRank(ref style, 1);
        return "B";
    }

    /// コメント欄の高強度用語ハイライト
    public static void PaintCommentHighlight(ref CellStyle style, string? text)
    {
        // Emphasis is overwritten on every call, including when text is null.
        style.Emphasis = CommentHighlight.Spans(text);
        style.EmphasisColor = IndexColor.Emphasis;
    }

    /// コメント欄の背景（フラグ／高強度ハイライト。種別ごとの処理）
    public static void PaintComment(ref CellStyle style, CommentKind kind, string? text)
    {
        // Kinds that read flags only get a background when CommentFlags matches, and never get a
        // highlight. Other kinds only get the highlight.
        if (!kind.ReadsFlags) { PaintCommentHighlight(ref style, text); return; }
        if (CommentFlags.Matches(text)) style.Back = CommentFlags.MatchedBackColor;
    }

    /// 買い目一覧の行背景（投票対象）
    public static void PaintBakenPicked(ref CellStyle style) => style.Back = BakenColor.Picked;

    /// 買い目一覧の券種欄の色
    public static void PaintBetType(ref CellStyle style, BetType type)
    {
        style.Back = type.BackColor;
        style.Text = type.TextColor;
    }

    /// 買い目一覧の状態欄（的中は目立たせる／未確定・的外れは淡色）
    public static void PaintBakenStatus(ref CellStyle style, string statusName)
    {
        // The status is compared as an exact string. 的中 becomes bold in the hit color, 未確定 and 不的中
        // are dimmed, and any other name leaves the style as it was.
        if (statusName == "的中") { style.Text = BakenColor.Hit; style.Bold = true; }
        else PaintDim(ref style, statusName == "未確定" || statusName == "不的中");
    }

    /// 集計欄の収支の文字色
    public static void PaintBakenProfit(ref CellStyle style, long value)
    {
        if (BakenColor.Profit(value) is { } c) style.Text = c;
    }

    /// 枠番の色
    public static void PaintWakuban(ref CellStyle style, Wakuban wakuban)
    {
        if (wakuban.HasValue)
        {
            style.Back = wakuban.BackColor;
            style.Text = wakuban.TextColor;
        }
    }

    /// 対戦成績（勝ち越しは1着色、負け越しは淡色）
    public static void PaintTaisenRecord(ref CellStyle style, TaisenRecord record)
    {
        // A winning record gets the rank-1 colors and stops here. A losing record is dimmed, and a
        // record that is neither keeps its style.
        if (record.IsWinning) { PaintRank(ref style, 1); return; }
        PaintDim(ref style, record.IsLosing);
    }

    /// チェックマークの色。無ければ false
    public static bool PaintCheck(this ref CellStyle style, CheckMark? mark)
    {
        // Returns false, leaving the style as it was, when there is no mark or the mark has no
        // color. The text color is derived from the fill so it stays readable.
        if (mark?.Color is not { } c) return false;
        style.Back = c;
        style.Text = KeitoColors.TextColorOn(c);
        return true;
    }

    /// コース種別のバッジ色
    public static void PaintTrackType(ref CellStyle style, int typeCode)
    {
        var back = Track.BadgeBackColorOf(typeCode);
        if (back.IsEmpty) return;
        style.Back = back;
        style.Text = UiColors.OnFill;
    }

    /// 開催場のバッジ色
    public static void PaintTrack(this ref CellStyle style, Track track)
    {
        if (track.BadgeBackColor.IsEmpty) return;
        style.Back = track.BadgeBackColor;
        style.Text = track.BadgeTextColor;
    }

    public static bool PaintKeito(ref CellStyle style, Keito keito, KeitoColors? colors)
    {
        // A null palette or a keito without a color returns false and changes nothing.
        if (colors?.Of(keito) is not { } c) return false;
        style.Back = c;
        style.Text = KeitoColors.TextColorOn(c);
        return true;
    }

    /// 騎手（当日乗替は太字、チェック色を付けて騎手名を返す）
    public static string PaintKishu(ref CellStyle style, RaceUma h)
    {
        // Bold and the check color are applied independently, so a same-day jockey change can be
        // bold on a check-colored background.
        if (h.IsToujitsuKishuChanged) style.Bold = true;
        PaintCheck(ref style, Checks.Find(CheckKind.Kishu, h.KishuCode));
        return h.Kishu;
    }

    /// 馬名（太字・チェック色。馬名を返す）
    public static string PaintUmaName(ref CellStyle style, RaceUma h)
    {
        style.Bold = true;
        PaintCheck(ref style, Checks.Find(CheckKind.Uma, h.UmaCode));
        return h.UmaName;
    }

    public static string PaintChokyoshi(ref CellStyle style, RaceUma h)
    {
        PaintCheck(ref style, Checks.Find(CheckKind.Chokyoshi, h.ChokyoshiCode));
        return h.Chokyoshi;
    }

    /// コーナー順位（JRAの2コーナー以降のみ着順色）
    public static void PaintCornerPosition(ref CellStyle style, int corner, int position, bool isJra)
    {
        // Example: corner 1, or any race that is not JRA, is skipped; corner 3 with position 2
        // gets the rank-2 colors.
        if (!(isJra && corner >= 2)) return;
        PaintRank(ref style, position);
    }

    /// 曜日の文字色
    public static void PaintYoubi(ref CellStyle style, string date8)
    {
        if (Youbi.TextColor(date8) is { } c) style.Text = c;
    }

    /// 投票済（警告色・太字。的中は背景も強調）
    public static void PaintBakenPurchased(ref CellStyle style, bool highlightHit)
    {
        style.Text = Theme.Warn;
        style.Bold = true;
        if (highlightHit) style.Back = Rank.Back1;
    }

    /// 発走時刻。変更ありなら警告色
    public static void PaintHassoTime(ref CellStyle style, Race race)
    {
        if (race.HassoChanged) style.Text = Theme.Warn;
    }

    /// ロジック欄の「消」を淡色
    public static void PaintLogic(ref CellStyle style, Domain.Yosou.UmaLogicResult r)
    {
        PaintDim(ref style, r.IsKiri);
    }

    /// 1着でレコード更新なら時計色・太字
    public static void PaintRecordTime(ref CellStyle style, RaceUma h)
    {
        // Three conditions must all hold: the horse finished first, Race is not null, and RecordUp
        // has a time color.
        if (h.Chakujun.ToI != 1 || h.Race?.RecordUp.TimeColor is not { } c) return;
        style.Bold = true;
        style.Text = c;
    }

    /// G1条件は強調色
    public static void PaintG1Jouken(ref CellStyle style, Joken joken)
    {
        if (joken.IsG1) style.Text = IndexColor.Emphasis;
    }

    /// 外部オッズは専用の文字色
    public static string PaintOdds(ref CellStyle style, RaceUma h)
    {
        if (h.IsExternalOdds) style.Text = ExternalOdds.TextColor;
        return h.Odds.ToCappedS();
    }

    public static string PaintNinki(ref CellStyle style, RaceUma h)
    {
        // External odds take priority, so such a horse never gets popularity rank colors.
        if (h.IsExternalOdds) style.Text = ExternalOdds.TextColor;
        else if (h.Ninki.HasRankColor) { style.Back = h.Ninki.BackColor; style.Text = h.Ninki.TextColor; }
        return h.Ninki.ToS();
    }

    public static string PaintChakujun(ref CellStyle style, RaceUma h)
    {
        PaintChakujun(ref style, h.Chakujun);
        return h.Chakujun.ToShort();
    }

    /// 貢献度（閾値で文字色。太字）
    public static void PaintContribution(ref CellStyle style, double value)
    {
        // Bold is set even when Contribution gives no color for the value.
        style.Bold = true;
        if (IndexColor.Contribution(value) is { } c) style.Text = c;
    }

    /// 差分の文字色
    public static void PaintScoreDiff(ref CellStyle style, double diff)
    {
        if (IndexColor.ScoreDiff(diff) is { } c) style.Text = c;
    }

    /// レースの水準（高い/低い）
    public static void PaintRaceLevel(ref CellStyle style, double value)
    {
        if (IndexColor.RaceLevel(value) is { } c) style.Text = c;
    }

    /// 回収率100%以上
    public static void PaintReturn(ref CellStyle style, double? percent)
    {
        // Exactly 100 counts as a positive return; 99.9 does not.
        if (percent is { } v && v >= 100) style.Text = IndexColor.Emphasis;
    }

    /// 条件違い行の色
    public static void PaintDiffRow(ref CellStyle style) => style.Back = DiffRow.BackColor;

    /// 全体警告
    public static void PaintWarning(ref CellStyle style)
    {
        style.Back = Warning.BackColor;
        style.Text = Warning.TextColor;
    }
}
