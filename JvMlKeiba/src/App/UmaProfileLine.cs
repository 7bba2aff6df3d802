/*
 * Fills a flow panel with a horse's first profile line and returns the name used as the pane
 * title. When a master record exists it adds the title, basic facts, clickable trainer, owner and
 * breeder links, and prize money. It can also add the name origin, sales and crosses, either
 * inline or wrapped onto a second row. Without a master record it falls back to the horse's latest
 * race entry and a gray notice. The horse code label always comes last unless it has already been
 * placed before the second row.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>
/// 馬詳細・馬カード・調教表に共通の馬プロフィール1段目。
/// 性別/生年月日/毛色・調教師・馬主・生産者・賞金・馬名の意味・市場・クロスを同じ形で出すため、ここを一本にしている。
/// </summary>
internal static class UmaProfileLine
{
    /// <summary>
    /// 馬プロフィール1段目を流し込む。馬マスタに引けない馬は最終出走の出馬表から引く。
    /// <paramref name="extrasOnSecondLine"/> は細目（馬名の意味・市場・クロス）を2段目に送る画面向けで、クロスもこのときだけ引く。
    /// <paramref name="withOriginAndSales"/> は馬名の意味と市場を出すか。
    /// <paramref name="beforeUmaCode"/> には馬コードの前に置く1項目。
    ///
    /// 返すのは馬名で、馬プロフィールペインのタイトルは馬名にする。
    /// </summary>
    public static string Fill(FlowLayoutPanel flow, FormMain main, Uma? uma, string umaCode,
        bool extrasOnSecondLine = false, bool withOriginAndSales = false, string? beforeUmaCode = null)
    {
        // Layout is suspended while the controls are rebuilt, so the panel recalculates its size
        // once at ResumeLayout instead of once per added label.
        flow.SuspendLayout();
        flow.Controls.Clear();
        InfoLabels.UseItemFont(flow);
        string name;
        if (uma != null)
        {
            var kigou = uma.UmaKigou.ToS();
            name = uma.Name;
            // The symbol prefix and its space appear only when the symbol text is non-empty. The
            // title label is painted by Checks for this horse code.
            Checks.PaintLabel(InfoLabels.AddTitle(flow, (kigou != "" ? kigou + " " : "") + uma.Name), CheckKind.Uma, umaCode);
            InfoLabels.AddPair(flow, "性別", uma.Sex.ToS());
            InfoLabels.AddPair(flow, "生年月日", uma.BirthDateS);
            InfoLabels.AddPair(flow, "毛色", uma.Keiro.ToS());
            if (uma.IsDeleted) InfoLabels.AddText(flow, $"抹消（{uma.DelDateS}）", IndexColor.Emphasis);
            // A null click action leaves the trainer as plain text; the pair becomes a link only
            // when SeisekiMasterLink resolves the trainer code.
            if (uma.ChokyoshiName != "") InfoLabels.AddLinkPair(flow, "調教師", uma.ChokyoshiName, SeisekiMasterLink.Chokyoshi(uma.ChokyoshiCode) is { } chokyoshi ? () => SeisekiMasterLink.Open(main, chokyoshi) : null);
            // Owner and breeder links use UmaSearchLink only as a test: a blank or all-zero code
            // gives null, and then no click action is set.
            InfoLabels.AddLinkPair(flow, "馬主", uma.BanushiName, UmaSearchLink.Banushi(uma) != null ? () => main.ShowBanushi(uma.BanushiCode) : null);
            InfoLabels.AddLinkPair(flow, "生産者", uma.BreederName, UmaSearchLink.Breeder(uma) != null ? () => main.ShowBreeder(uma.BreederCode) : null);
            // The value is formatted with thousands separators, so a ToI of 12345 shows as
            // 12,345万円.
            InfoLabels.AddPair(flow, "本賞金", $"{uma.HonshoukinHeichi.ToI:#,0}万円");
            InfoLabels.AddPair(flow, "付加賞金", $"{uma.FukashoukinHeichi.ToI:#,0}万円");

            var origin = withOriginAndSales ? main.Services.Uma.GetNameOrigin(umaCode) : null;
            // Sales default to an empty list rather than null, so the loop below can run without a
            // check when sales are not wanted.
            var sales = withOriginAndSales ? main.Services.Uma.GetSales(umaCode) : new List<UmaSale>();
            // Crosses are computed only in second-line mode and are shown whenever BuildInbreeds
            // returns non-null.
            var inbreeds = extrasOnSecondLine ? main.Services.Ketto.BuildInbreeds(umaCode) : null;
            // The row is broken only when at least one extra will actually follow; otherwise the
            // code label is added at the end as usual.
            if (extrasOnSecondLine && (origin is { Length: > 0 } || sales.Count > 0 || inbreeds != null))
            {
                // 馬コードを1段目の末尾に置いて折り返し、細目を2段目に送る
                AddUmaCode(flow, umaCode);
                // The break is set on the code label just added, so every later control, including
                // beforeUmaCode, starts on the next row.
                flow.SetFlowBreak(flow.Controls[flow.Controls.Count - 1], true);
                // Clearing the code stops the final step from adding the code label a second time.
                umaCode = null;
            }
            if (origin is { Length: > 0 }) InfoLabels.AddPair(flow, "馬名の意味", origin);
            foreach (var sale in sales) InfoLabels.AddPair(flow, "市場", sale.ToS());
            if (inbreeds != null) InfoLabels.AddPair(flow, "クロス", Inbreed.Join(inbreeds, withBlood: true));
        }
        else
        {
            // 馬マスタにない馬は、その馬の最後の出走から名前らしきものを出しておく
            var latest = main.Services.Uma.GetLatestRaceUma(umaCode);
            // If there is no past entry either, the raw horse code serves as both the title and
            // the returned name.
            name = latest?.UmaName ?? umaCode;
            Checks.PaintLabel(InfoLabels.AddTitle(flow, name), CheckKind.Uma, umaCode);
            if (latest != null)
            {
                InfoLabels.AddPair(flow, "性齢", latest.SexAge);
                InfoLabels.AddPair(flow, "調教師", latest.Chokyoshi);
                InfoLabels.AddPair(flow, "馬主", latest.BanushiName);
            }
            InfoLabels.AddText(flow, "競走馬マスタ（UM）がありません", System.Drawing.SystemColors.GrayText);
        }

        if (beforeUmaCode != null) InfoLabels.AddText(flow, beforeUmaCode, SystemColors.WindowText);
        // The code label comes after beforeUmaCode, so that item sits directly in front of it.
        if (umaCode != null) AddUmaCode(flow, umaCode);
        flow.ResumeLayout();
        return name;
    }

    private static void AddUmaCode(FlowLayoutPanel flow, string? umaCode) =>
        InfoLabels.AddText(flow, "馬コード " + umaCode, SystemColors.GrayText);

    /// <summary>馬プロフィール1段目（<see cref="Fill"/> を流す先）。上に寄せて中身の高さに合わせる</summary>
    public static FlowLayoutPanel CreatePanel() => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Top,
        Padding = new Padding(8, 6, 8, 2)
    };
}
