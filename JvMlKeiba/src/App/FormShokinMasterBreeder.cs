/*
 * Breeder profile page. It adds buttons that open the race-horse and horse searches filtered by
 * this breeder's code, and loads the breeder master and rank from the SeisekiMaster service. It
 * also adds the address to the profile panel.
 */
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

// 生産者マスタの個人ページ。成績と賞金、該当馬の検索
public sealed class FormBreeder : FormShokinMaster
{
    public FormBreeder(FormMain main, string breederCode) : base(main, breederCode)
    {
        AddHistoryButton("この生産者の馬の出走を、レース馬検索の画面に表示します（新しいレースから）",
            () => new RaceUmaSearchCondition { BreederCode = Code });
        AddToolButton("生産馬", ToolIcons.UmaList(ToolIconSize), "この生産者の馬を、馬検索の画面に表示します",
            () => _main.ShowUmaSearch(new UmaSearchCondition { BreederCode = Code }));
    }

    protected override string KindName => "生産者";

    protected override (ShokinMaster? Master, int? Rank) LoadProfile()
    {
        (BreederMaster? master, int? rank) = _main.Services.SeisekiMaster.BuildBreeder(Code);
        // The breeder master is returned as the base type; FormShokinMaster stores it and later
        // passes it back to AddProfile.
        return (master, rank);
    }

    protected override void AddProfile(FlowLayoutPanel flow, ShokinMaster master)
    {
        // The cast holds because the master passed in is the one LoadProfile returned; the address
        // is shown only when non-empty.
        string address = ((BreederMaster)master).Address;
        if (address != "")
        {
            InfoLabels.AddPair(flow, "住所", address);
        }
    }
}
