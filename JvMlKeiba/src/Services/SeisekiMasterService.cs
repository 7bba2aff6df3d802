/*
 * Assembles display data for jockey and trainer performance screens and for owner and breeder
 * prize screens, using the four injected repositories as its only state. Each detail builder looks
 * up one master by code and ranks it against the repository's full list. Each list builder fetches
 * the full list once and ranks every row against it. Prize lists first find the latest data year
 * and rank only the masters from that year.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 騎手・調教師の成績一覧（SeisekiMastersForm）/ 成績詳細（SeisekiDetailForm）
/// の組み立てを引き受けるサービス。
/// </summary>
/// <remarks>
/// 成績ランキングは賞金ランキングと独立した別の順位を画面に表示する。
/// 賞金ランキングは <see cref="Domain.Entities.ShokinRanking"/> を使うが、成績ランキングは
/// <see cref="SeisekiRanking"/> を使う点が異なる。
/// </remarks>
public sealed class SeisekiMasterService
{
    private readonly KishuRepository _kishuRepository;
    private readonly ChokyoshiRepository _chokyoshiRepository;
    private readonly BanushiRepository _banushiRepository;
    private readonly BreederRepository _breederRepository;

    public SeisekiMasterService(KishuRepository kishuRepository, ChokyoshiRepository chokyoshiRepository,
        BanushiRepository banushiRepository, BreederRepository breederRepository)
    {
        _kishuRepository = kishuRepository;
        _chokyoshiRepository = chokyoshiRepository;
        _banushiRepository = banushiRepository;
        _breederRepository = breederRepository;
    }

    /// <summary>
    /// 賞金マスター（馬主・生産者）の詳細用データを組み立てる。本年賞金ランキングは
    /// <see cref="Domain.Entities.ShokinRanking.RankOf"/> で算出する。
    /// </summary>
    /// <param name="banushiCode">馬主コード（レースデータの馬主コードに一致）。</param>
    public (BanushiMaster? Banushi, int? ThisYearRank) BuildBanushi(string banushiCode)
    {
        var master = _banushiRepository.FindByBanushiCode(banushiCode);
        // FindAll is not called when the owner is missing, and the rank is then null; otherwise
        // the rank is taken over every owner, with no latest-year filter like the list builders
        // use.
        return (master, master == null ? null : ShokinRanking.RankOf(master, _banushiRepository.FindAll()));
    }

    /// <inheritdoc cref="BuildBanushi"/>
    public (BreederMaster? Breeder, int? ThisYearRank) BuildBreeder(string breederCode)
    {
        var master = _breederRepository.FindByBreederCode(breederCode);
        return (master, master == null ? null : ShokinRanking.RankOf(master, _breederRepository.FindAll()));
    }

    /// <summary>
    /// 賞金マスター一覧（馬主・生産者）の表示用リストを組み立てる。
    /// 「最新データ年」を Max で求め、その年のマスターだけで
    /// <see cref="Domain.Entities.ShokinRanking.RanksOf"/> により本年賞金ランキングを算出する。
    /// </summary>
    public List<ShokinProfile> BuildBanushiList()
    {
        // Casting to the shared ShokinMaster base lets owners and breeders go through the same
        // list and ranking code.
        var masters = _banushiRepository.FindAll().Cast<ShokinMaster>().ToList();
        return BuildShokinList(masters);
    }

    /// <inheritdoc cref="BuildBanushiList"/>
    public List<ShokinProfile> BuildBreederList()
    {
        var masters = _breederRepository.FindAll().Cast<ShokinMaster>().ToList();
        return BuildShokinList(masters);
    }

    /// <remarks>
    /// 「最新データ年」は DefaultIfEmpty で空を吸収する。空のときはどの行も本年扱いにならない。
    /// </remarks>
    private static List<ShokinProfile> BuildShokinList(List<ShokinMaster> masters)
    {
        // Empty years are dropped before the ordinal Max, so "2023", "2024" and "" give "2024";
        // when no year is set, DefaultIfEmpty makes the result "" instead of throwing.
        var latestYear = masters.Select(m => m.ThisYear.Year).Where(y => y != "").DefaultIfEmpty("")
            .Max(StringComparer.Ordinal) ?? "";
        // Only masters of the latest year enter the ranking, so rows from older years never get a
        // rank.
        var thisYearList = masters.Where(m => m.ThisYear.Year == latestYear).ToList();
        var ranks = ShokinRanking.RanksOf(thisYearList);

        // The ranks dictionary is looked up by master, and a master that was not ranked gets a
        // null ThisYearRank.
        return masters.Select(m => new ShokinProfile
        {
            Master = m,
            IsThisYear = latestYear != "" && m.ThisYear.Year == latestYear,
            ThisYearRank = ranks.TryGetValue(m, out var r) ? r : (int?)null
        }).ToList();
    }

    /// <summary>
    /// 成績データ（騎手）の詳細を組み立てる。マスター不在なら null。
    /// </summary>
    public SeisekiProfile<KishuMaster>? BuildKishu(string kishuCode)
    {
        // FindAll is passed as a lambda so the full list is loaded only when the jockey exists.
        return Build(_kishuRepository.FindByKishuCode(kishuCode), () => _kishuRepository.FindAll());
    }

    /// <inheritdoc cref="BuildKishu"/>
    public SeisekiProfile<ChokyoshiMaster>? BuildChokyoshi(string chokyoshiCode)
    {
        return Build(_chokyoshiRepository.FindByChokyoshiCode(chokyoshiCode), () => _chokyoshiRepository.FindAll());
    }

    /// <summary>
    /// 騎手の成績一覧（SeisekiMastersForm）の表示用リストを組み立てる。
    /// 全件を 1 回だけ取得して各行のランキングを算出する。
    /// </summary>
    public List<SeisekiProfile<KishuMaster>> BuildKishuList()
    {
        return BuildList(_kishuRepository.FindAll());
    }

    /// <inheritdoc cref="BuildKishuList"/>
    public List<SeisekiProfile<ChokyoshiMaster>> BuildChokyoshiList()
    {
        return BuildList(_chokyoshiRepository.FindAll());
    }

    private static List<SeisekiProfile<T>> BuildList<T>(List<T> masters)
        where T : SeisekiMaster
    {
        // The base-typed list is built once and shared by every row, which keeps the list to a
        // single FindAll.
        var all = masters.Cast<SeisekiMaster>().ToList();
        // List rows fill only ThisYearRank; LastYearRank is set only by the detail builder.
        return masters.Select(m => new SeisekiProfile<T>
        {
            Master = m,
            ThisYearRank = SeisekiRanking.RankOf(m, all, 0)
        }).ToList();
    }

    private static SeisekiProfile<T>? Build<T>(T? master, Func<List<T>> findAll)
        where T : SeisekiMaster
    {
        if (master == null) return null;

        // As the property assignments below show, the third RankOf argument picks this year with 0
        // and last year with 1, both against the same list.
        var all = findAll().Cast<SeisekiMaster>().ToList();
        return new SeisekiProfile<T>
        {
            Master = master,
            ThisYearRank = SeisekiRanking.RankOf(master, all, 0),
            LastYearRank = SeisekiRanking.RankOf(master, all, 1)
        };
    }
}
