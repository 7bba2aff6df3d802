using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.Tests;

/// <summary>RiService の事前分布と期待値、予想ロジックのバックテストのファイル。RaceUma と LogicModels が入るまで組まない（csproj）。</summary>
public partial class ServiceTests
{
    [Fact]
    public void RiService_PreRaceFromLastEarlierRunAndExpectedWithAdjustment()
    {
        var table = Table(drift: 0.5);
        table.Hinba = -0.3;
        var raceCode = new RaceCode("2025010106010101");
        RaceUmaRi Ri(string code, RiState after) => new() { RaceCode = new RaceCode(code), UmaCode = "A", After = after };
        var pre = RiService.PreRace(table, [Ri("2024010106010101", new RiState(60, 5, 3)), Ri("2025010106010101", new RiState(70, 5, 4))], raceCode);
        Assert.Equal(RiCalculator.Prior(table, new RiState(60, 5, 3), 366), pre);   // 同じレース以降の走りは見ない
        Assert.Equal(new RiState(50, 10, 0), RiService.PreRace(table, [], raceCode));

        var uma = new RaceUma { UmaCode = "A", Kinryo = new Kinryo("550"), Barei = new Barei("3"), Sex = new Sex("2") };
        var (expected, offset) = RiService.Expected(table, pre, uma, raceCode);
        Assert.Equal(-3, offset!.Value, 9);          // 牝馬 −0.3 × 尺度 10
        Assert.Equal(57, expected!.Value, 9);
        Assert.Null(RiService.Expected(table, new RiState(50, 10, 0), uma, raceCode).Expected);   // 未出走は出さない
    }

    [Fact]
    public void YosouBacktestFile_RoundTripsRacesWithValues()
    {
        var race = new YosouBacktestRace { RaceCode = new RaceCode("2024010106010101"), TrackCode = "17", JokenCode = "703", Kyori = 1800, TorokuTosu = 2 };
        race.Umas.Add(new YosouBacktestUma { Umaban = 1, UmaName = "アイ", Chakujun = new Chakujun("01", "01", "0"), Odds = new Odds("0035"), Ninki = new Ninki("01"), TanshoPay = 350, Values = { ["a"] = 1.25, ["b"] = null } });
        race.Umas.Add(new YosouBacktestUma { Umaban = 2, UmaName = "ビー", Chakujun = new Chakujun("00", "00", "1") });
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        using (var w = new StreamWriter(path)) { YosouBacktestFile.Write(w, race); YosouBacktestFile.Write(w, race); }
        var back = YosouBacktestFile.Read(path).ToList();
        Assert.Equal(2, back.Count);
        var u = back[1].Umas[0];
        Assert.Equal((1800, "703", 2), (back[1].Kyori, back[1].JokenCode, back[1].Umas.Count));
        Assert.Equal((3.5, 1, 350L, 1.25), (u.Odds.ToF, u.Chakujun.ToI, u.TanshoPay, u.ValueOf("a")!.Value));
        Assert.True(u.Values.ContainsKey("b") && u.ValueOf("b") == null);
        Assert.True(back[1].Umas[1].IsScratched);
    }
}
