/*
 * Entities for the jockey and trainer masters (KS/CH) and the owner and breeder masters (BN/BR),
 * with their yearly results, plus helpers that rank them. ChakuKaisu folds 4th, 5th and lower
 * places into one "unplaced" count. SeisekiSet and ShokinSet each hold one year, or the running
 * total. The masters keep these sets in fixed-size arrays whose positions (this year, last year,
 * total) are read by the named properties and by the ranking methods. Both rankers use competition
 * ranking: ties share a rank and the next rank is skipped.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Entities;

/// <summary>着回数（1着・2着・3着・4着・5着・着外 の 6 項目）。表示は 1〜3着と、4着以下をまとめた着外。</summary>
public readonly struct ChakuKaisu(int first, int second, int third, int fourth, int fifth, int rest)
{
    public int First { get; } = first;
    public int Second { get; } = second;
    public int Third { get; } = third;
    /// <summary>4着以下（4着・5着・6着以下）</summary>
    public int Chakugai { get; } = fourth + fifth + rest;
    /// <summary>
    /// With 3, 2 and 1 wins and 19 unplaced, Total is 25, so RentaiRatio is (3 + 2) / 25 = 0.2.
    /// </summary>
    public int Total => First + Second + Third + Chakugai;
    /// <summary>連対率。出走がなければ null。</summary>
    public double? RentaiRatio => Total == 0 ? null : (double)(First + Second) / Total;
}

/// <summary>騎手・調教師の 1 年分（または累計）の成績。KS/CH の本年・前年・累計成績情報。</summary>
public sealed class SeisekiSet
{
    /// <summary>距離別の区分（JV-Data の並び）</summary>
    public static IReadOnlyList<string> KyoriNames { get; } = ["〜芝1600", "〜芝2200", "芝2200〜", "〜ダ1600", "〜ダ2200", "ダ2200〜"];

    /// <summary>設定年（累計は空）</summary>
    public string Year { get; set; } = "";
    public ChakuKaisu Heichi { get; set; }
    public ChakuKaisu Shougai { get; set; }
    /// <summary>競馬場別（競馬場コード 01〜10 の順）</summary>
    public ChakuKaisu[] PlaceHeichi { get; } = new ChakuKaisu[10];
    public ChakuKaisu[] PlaceShougai { get; } = new ChakuKaisu[10];
    /// <summary>距離別（<see cref="KyoriNames"/> の順）</summary>
    public ChakuKaisu[] Kyori { get; } = new ChakuKaisu[6];
}

/// <summary>騎手・調教師マスタの共通部分。成績は 本年（引退者は引退年）・前年・累計 の順。</summary>
public abstract class SeisekiMaster
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameKana { get; set; } = "";
    public string Ryakusho { get; set; } = "";
    /// <summary>データ作成年月日・免許交付・免許抹消・生年月日（yyyyMMdd、なければ空）</summary>
    public string MakeDate { get; set; } = "";
    public string IssueDate { get; set; } = "";
    public string DelDate { get; set; } = "";
    public string BirthDate { get; set; } = "";
    public bool IsDeleted { get; set; }
    /// <summary>性別区分（1:男性 2:女性）</summary>
    public string SexCode { get; set; } = "";
    public Touzai Touzai { get; set; }
    /// <summary>
    /// Always three sets. Position 0 is this year, 1 is last year and 2 is the total; RankOf's set
    /// argument uses the same positions.
    /// </summary>
    public SeisekiSet[] Seiseki { get; } = [new(), new(), new()];

    public SeisekiSet ThisYear => Seiseki[0];
    public SeisekiSet LastYear => Seiseki[1];
    public SeisekiSet Total => Seiseki[2];

    public string MakeDateS => MasterDates.Slash(MakeDate);
    public string BirthDateS => MasterDates.Slash(BirthDate);
    /// <summary>
    /// Any code other than "1" or "2" shows as empty.
    /// </summary>
    public string SexS => SexCode switch { "1" => "男性", "2" => "女性", _ => "" };
    /// <summary>
    /// Empty when the issue date has no readable, nonzero year.
    /// </summary>
    public string IssueYear => MasterDates.Year(IssueDate)?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>今日の満年齢（生年月日がなければ null）</summary>
    public int? Age
    {
        get
        {
            if (!Date8.TryParse(BirthDate, out var birth)) return null;
            var today = DateTime.Today;
            // Subtracts 1 if this year's birthday has not come yet. Example: born 2000-06-15,
            // today 2024-03-01 gives 24 − 1 = 23.
            return today.Year - birth.Year - (today < birth.AddYears(today.Year - birth.Year) ? 1 : 0);
        }
    }

    /// <summary>初免許年から数えて今年が何年目か</summary>
    public int? LicenseYears => MasterDates.Year(IssueDate) is int y ? DateTime.Today.Year - y + 1 : null;
}

/// <summary>騎手マスタ（KS）</summary>
public sealed class KishuMaster : SeisekiMaster
{
    /// <summary>所属調教師（フリーは空）</summary>
    public string ChokyoshiCode { get; set; } = "";
    public string ChokyoshiRyakusho { get; set; } = "";
    /// <summary>騎手見習コード</summary>
    public string MinaraiCode { get; set; } = "";
}

/// <summary>調教師マスタ（CH）</summary>
public sealed class ChokyoshiMaster : SeisekiMaster;

/// <summary>馬主・生産者の 1 年分（または累計）の成績。賞金は百円単位。</summary>
public sealed class ShokinSet
{
    public string Year { get; set; } = "";
    public long HonShokin { get; set; }
    public long FukaShokin { get; set; }
    public ChakuKaisu Count { get; set; }
    /// <summary>万円単位</summary>
    public long HonShokinMan => HonShokin / 100;
    /// <summary>
    /// The stored amounts are in units of 100 yen, so dividing by 100 gives 10,000-yen units.
    /// Integer division truncates: 12345 becomes 123.
    /// </summary>
    public long FukaShokinMan => FukaShokin / 100;
}

/// <summary>馬主・生産者マスタの共通部分。成績は 本年・累計 の順。</summary>
public abstract class ShokinMaster
{
    public string Code { get; set; } = "";
    /// <summary>名前（法人格なし）と法人格つきの名前</summary>
    public string Name { get; set; } = "";
    public string NameWithCo { get; set; } = "";
    public string NameKana { get; set; } = "";
    public string MakeDate { get; set; } = "";
    /// <summary>
    /// Two sets: position 0 is this year, position 1 is the total.
    /// </summary>
    public ShokinSet[] Seiseki { get; } = [new(), new()];

    public ShokinSet ThisYear => Seiseki[0];
    public ShokinSet Total => Seiseki[1];
    public string MakeDateS => MasterDates.Slash(MakeDate);
}

/// <summary>馬主マスタ（BN）</summary>
public sealed class BanushiMaster : ShokinMaster
{
    /// <summary>服色標示</summary>
    public string Fukushoku { get; set; } = "";
}

/// <summary>生産者マスタ（BR）</summary>
public sealed class BreederMaster : ShokinMaster
{
    /// <summary>生産者住所自治省名</summary>
    public string Address { get; set; } = "";
}

/// <summary>騎手・調教師の年間順位。その年の平地・障害の 1 着数で並べ、同数は同順位。</summary>
public static class SeisekiRanking
{
    /// <summary>set 番目の成績（0:本年 1:前年）の順位。同じ設定年のマスタの中で数える。出走がなければ null。</summary>
    public static int? RankOf(SeisekiMaster master, IReadOnlyCollection<SeisekiMaster> all, int set)
    {
        // Only positions 0 to 2 exist; a larger set index throws.
        var s = master.Seiseki[set];
        // A set with no year, or with no flat or obstacle starts, gets no rank.
        if (s.Year == "" || s.Heichi.Total + s.Shougai.Total == 0) return null;
        int wins = Wins(s);
        // The rank is 1 plus the number of masters with the same set year and strictly more wins.
        // Wins of 10, 10 and 8 give ranks 1, 1 and 3.
        return 1 + all.Count(m => m.Seiseki[set].Year == s.Year && Wins(m.Seiseki[set]) > wins);
    }

    /// <summary>
    /// Counts flat and obstacle wins together.
    /// </summary>
    private static int Wins(SeisekiSet s) => s.Heichi.First + s.Shougai.First;
}

/// <summary>馬主・生産者の本年の賞金順位。本賞金の多い順で、同額は同順位。</summary>
public static class ShokinRanking
{
    /// <summary>本年の設定年が同じマスタの中での順位。出走がなければ null。</summary>
    public static int? RankOf(ShokinMaster master, IEnumerable<ShokinMaster> all)
    {
        var y = master.ThisYear;
        if (y.Year == "" || y.Count.Total == 0) return null;
        // Masters without starts are left out of the comparison. Otherwise the rank is 1 plus the
        // number of same-year masters with more main prize money.
        return 1 + all.Count(m => m.ThisYear.Year == y.Year && m.ThisYear.Count.Total > 0 && m.ThisYear.HonShokin > y.HonShokin);
    }

    /// <summary>与えたマスタ（同じ年のもの）の順位。出走のないマスタは含めない。</summary>
    public static Dictionary<ShokinMaster, int> RanksOf(IReadOnlyCollection<ShokinMaster> masters)
    {
        // Does not check the year; the caller passes masters of one year. The sort keeps input
        // order for equal amounts.
        var ranked = masters.Where(m => m.ThisYear.Count.Total > 0).OrderByDescending(m => m.ThisYear.HonShokin).ToList();
        var ranks = new Dictionary<ShokinMaster, int>();
        // A tie takes the previous master's rank, and any other entry gets its position + 1. Prize
        // amounts of 500, 500 and 300 give 1, 1 and 3, matching RankOf.
        for (int i = 0; i < ranked.Count; i++)
            ranks[ranked[i]] = i > 0 && ranked[i].ThisYear.HonShokin == ranked[i - 1].ThisYear.HonShokin ? ranks[ranked[i - 1]] : i + 1;
        return ranks;
    }
}
