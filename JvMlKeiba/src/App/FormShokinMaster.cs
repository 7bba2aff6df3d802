/*
 * Shared base for the owner and breeder profile pages. A subclass supplies the master record and
 * rank through LoadProfile, and its own fields through AddProfile. This class turns them into the
 * page title, the profile panel and a one-row results grid. LoadMaster must run first, because it
 * stores the master and rank that GroupTitles, FillProfile and CellText read.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

// 賞金マスタ（馬主・生産者）の個人ページの共通基台
public abstract class FormShokinMaster : FormMasterProfile
{
    /// <summary>
    /// The two money columns follow CountColumns, so CellText maps item CountColumns.Length to 本賞金
    /// and the item after it to 付加賞金.
    /// </summary>
    private static readonly GridColumn[] Columns = [.. CountColumns,
        new("本賞金", ColWidth.Money, HorizontalAlignment.Right),
        new("付加賞金", ColWidth.Money, HorizontalAlignment.Right)];
    private static readonly string[] Labels = ["中央"];

    private ShokinMaster? _master;
    private int? _rank;

    protected FormShokinMaster(FormMain main, string code) : base(main, code)
    {
    }

    protected override GridColumn[] SetColumns => Columns;
    protected override int BoldRows => 1;

    protected override IReadOnlyList<string> RowLabels() => Labels;

    // 馬主・生産者ごとのマスタと順位
    protected abstract (ShokinMaster? Master, int? Rank) LoadProfile();

    /// <summary>
    /// Returns the display name, or null when LoadProfile finds no master.
    /// </summary>
    protected override string? LoadMaster()
    {
        (ShokinMaster? master, int? rank) = LoadProfile();
        _master = master;
        _rank = rank;
        return master?.Name.ListName();
    }

    /// <summary>
    /// The year, rank and data date may each be null when no master was found; the second group is
    /// the career total.
    /// </summary>
    protected override IReadOnlyList<string> GroupTitles() =>
        [YearTitle(_master?.ThisYear.Year, _rank, _master?.MakeDate), "通算"];

    protected override void FillProfile(FlowLayoutPanel flow)
    {
        // Assumes LoadMaster found a master; _master is not checked here.
        ShokinMaster master = _master!;
        InfoLabels.AddTitle(flow, master.Name.ListName());
        InfoLabels.AddText(flow, master.NameKana.ListKana(), SystemColors.GrayText);
        // The name with company is shown only when present and different from the plain name after
        // ListName formatting.
        if (master.NameWithCo != "" && master.NameWithCo.ListName() != master.Name.ListName())
        {
            InfoLabels.AddPair(flow, "名称", master.NameWithCo.ListName());
        }

        AddProfile(flow, master);

        InfoLabels.AddPair(flow, "データ作成日", master.MakeDateS);
        InfoLabels.AddText(flow, KindName + "コード " + master.Code, SystemColors.GrayText);
    }

    // 馬主独自・生産者独自の項目
    protected abstract void AddProfile(FlowLayoutPanel flow, ShokinMaster master);

    protected override string CellText(int row, int set, int item, ref CellStyle style)
    {
        // The set index picks that group's totals from Seiseki.
        ShokinSet cell = _master!.Seiseki[set];
        if (item < CountColumns.Length)
        {
            return CountText(cell.Count, item, ref style);
        }
        // Money cells are dimmed when the group's total count is zero.
        CellColors.PaintDim(ref style, cell.Count.Total == 0);     // 出走のない列は薄くする
        return Money(item == CountColumns.Length ? cell.HonShokinMan : cell.FukaShokinMan);
    }
}
