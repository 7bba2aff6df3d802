/*
 * Checks how ChakuKaisu folds fourth place and below into one count, and how SeisekiRanking and
 * ShokinRanking rank masters: only against the same year, with ties sharing a rank.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Tests;

/// <summary>マスタの成績の規則（着回数のまとめ方・順位）。レコードの読み取りは JvRecordTests。</summary>
public class JvDataTests
{
    [Fact]
    public void ChakuKaisuFoldsFourthAndBelowIntoChakugai()
    {
        // Fourth, fifth and other places fold together: 6 + 5 + 50 = 61, and the total is 10 + 8 +
        // 7 + 61 = 86.
        var c = new ChakuKaisu(10, 8, 7, 6, 5, 50);
        Assert.Equal((61, 86), (c.Chakugai, c.Total));
        // Top-two rate is (10 + 8) / 86; with no runs (a default value) it is null.
        Assert.Equal(18.0 / 86, c.RentaiRatio);
        Assert.Null(default(ChakuKaisu).RentaiRatio);
    }

    [Fact]
    public void RankingsCountOnlyTheSameYearAndShareTies()
    {
        static KishuMaster K(string year, int wins) { var m = new KishuMaster(); m.Seiseki[0].Year = year; m.Seiseki[0].Heichi = new(wins, 1, 0, 0, 0, 5); return m; }
        var a = K("2024", 30); var b = K("2024", 50); var c = K("2024", 30); var old = K("2023", 99);
        var all = new List<SeisekiMaster> { a, b, c, old };
        // Among the 2024 entries, b (50 wins) ranks 1 and a and c tie at 2; the 2023 entry is
        // ranked only against its own year, so it is 1.
        Assert.Equal(((int?)2, (int?)1, (int?)2, (int?)1), (SeisekiRanking.RankOf(a, all, 0), SeisekiRanking.RankOf(b, all, 0), SeisekiRanking.RankOf(c, all, 0), SeisekiRanking.RankOf(old, all, 0)));

        static BanushiMaster B(long hon) { var m = new BanushiMaster(); m.Seiseki[0].Year = "2024"; m.Seiseki[0].HonShokin = hon; m.Seiseki[0].Count = new(1, 0, 0, 0, 0, 3); return m; }
        var x = B(500); var y = B(900); var z = B(500);
        var ranks = ShokinRanking.RanksOf(new List<ShokinMaster> { x, y, z });
        Assert.Equal((2, 1, 2), (ranks[x], ranks[y], ranks[z]));
        // Among 500, 900, 500 and 700, x has two entries above it (900, 700), so it ranks 3.
        Assert.Equal((int?)3, ShokinRanking.RankOf(x, [x, y, z, B(700)]));
        // 900 in 100-yen units is 90,000 yen, which gives 9.
        Assert.Equal(9, y.ThisYear.HonShokinMan); // 百円単位 → 万円
    }
}
