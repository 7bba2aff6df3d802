/*
 * Owner profile page. It adds buttons that open the race-horse and horse searches filtered by this
 * owner's code, and loads the owner master and rank from the SeisekiMaster service. It also adds
 * the racing colors to the profile panel.
 */
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

// 馬主マスタの個人ページ。成績と賞金、該当馬の検索
public sealed class FormBanushi : FormShokinMaster
{
    public FormBanushi(FormMain main, string banushiCode) : base(main, banushiCode)
    {
        AddHistoryButton("この馬主の馬の出走を、レース馬検索の画面に表示します（そのレースの時点の馬主で検索する。新しいレースから）",
            () => new RaceUmaSearchCondition { BanushiCode = Code });
        AddToolButton("所有馬", ToolIcons.UmaList(ToolIconSize), "この馬主の馬を、馬検索の画面に表示します",
            () => _main.ShowUmaSearch(new UmaSearchCondition { BanushiCode = Code }));
    }

    protected override string KindName => "馬主";

    protected override (ShokinMaster? Master, int? Rank) LoadProfile()
    {
        (BanushiMaster? master, int? rank) = _main.Services.SeisekiMaster.BuildBanushi(Code);
        // The owner master is returned as the base type; FormShokinMaster stores it and later
        // passes it back to AddProfile.
        return (master, rank);
    }

    protected override void AddProfile(FlowLayoutPanel flow, ShokinMaster master)
    {
        // The cast holds because the master passed in is the one LoadProfile returned; the colors
        // are shown only when non-empty.
        string colors = ((BanushiMaster)master).Fukushoku;
        if (colors != "")
        {
            InfoLabels.AddPair(flow, "服色", colors);
        }
    }
}
