/*
 * Tests the domain calculators and services under the app. These are the RI rating model
 * (RiCalculator, RiTable, RiService), UmaRatingCalculator and its seed file, RPCI shinba shift
 * rows saved through RpciKijunRepository, and IPAT account checks. Also covered are BacktestRunner
 * spreading races over worker processes and the YosouBacktestFile text format. Each test builds
 * its input in memory or under a new temp folder. The Table helper sets scale 10 around 50 with
 * unit sigmas, so a raw value of 1 shows as 60 and the expected numbers can be traced by hand.
 */
using JvMlKeiba.App;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Rating;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Repository;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.Tests;

/// <summary>RI の表と計算、レーティング、種ファイル、RPCI の新馬戦のずれ、IPAT 口座の検査。</summary>
public class ServiceTests
{
    /// <summary>
    /// Only course "c" is in the table, with effect 0, and drift defaults to 0, so the prior never
    /// widens unless a test asks for it.
    /// </summary>
    static RiTable Table(double drift = 0) => new()
    {
        ScaleFactor = 10, ScaleBase = 50, SigmaE = 1, SigmaR = 1, SigmaA = 1, DriftPerYear = drift,
        Course = new() { ["c"] = 0 },
    };

    /// <summary>
    /// Arguments are horse, course, age-season 0, not a filly, weight 55 and the raw value y.
    /// </summary>
    static RiRun Run(string uma, double y, string course = "c") => new(uma, course, 0, false, 55, y);

    [Fact]
    public void RiCalculator_SplitsRaceEffectAndShrinksDebutAbilities()
    {
        var table = Table();
        // With no earlier state and 0 days, the prior is the scale centre 50, sd 10 (one sigma on
        // the scale) and no runs.
        var prior = RiCalculator.Prior(table, null, 0);
        Assert.Equal(new RiState(50, 10, 0), prior);

        // 2頭とも初出走。差 ±1 は半分だけ能力に移り、レース効果は 0。
        var post = RiCalculator.Race(table, [Run("A", 1), Run("B", -1), Run("C", 3, course: "unknown")], _ => prior);
        Assert.Equal(2, post.Count);   // 表に無いコースの走りは解かない
        var a = post.Single(p => p.UmaCode == "A");
        // A's RI is its raw +1 on the scale, 50 + 10 × 1 = 60, since the race effect is 0.
        Assert.Equal(60, a.Ri, 9);
        Assert.Equal(0, a.RaceEffect, 9);
        Assert.Equal(55, a.After.Ability, 9);
        // After one run the sd falls from 10 to √0.5 × 10, about 7.07.
        Assert.Equal(Math.Sqrt(0.5) * 10, a.After.Sd, 9);
        Assert.Equal(1, a.After.Runs);
        Assert.Equal(45, post.Single(p => p.UmaCode == "B").After.Ability, 9);

        // 2頭とも +1: 平均の一部（0.5）はレース効果（尺度で −5）になる。
        var fast = RiCalculator.Race(table, [Run("A", 1), Run("B", 1)], _ => prior);
        // RI is the run less the race effect, 60 − 5 = 55, while each ability moves only 0.25 raw,
        // 50 → 52.5.
        Assert.All(fast, p => Assert.Equal(-5, p.RaceEffect, 9));
        Assert.All(fast, p => Assert.Equal(55, p.Ri, 9));
        Assert.All(fast, p => Assert.Equal(52.5, p.After.Ability, 9));
    }

    [Fact]
    public void RiCalculator_PriorWidensWithDriftPerYear()
    {
        // Drift 0.5 over a full year adds 0.5² = 0.25 raw variance to the old (5 / 10)² = 0.25, so
        // the sd becomes √0.5 × 10; ability and run count stay the same.
        var p = RiCalculator.Prior(Table(drift: 0.5), new RiState(60, 5, 3), 365);
        Assert.Equal(60, p.Ability);
        Assert.Equal(Math.Sqrt(0.25 + 0.25) * 10, p.Sd, 9);
        Assert.Equal(3, p.Runs);
    }

    [Fact]
    public void RiTable_FixedEffectsAndJsonRoundTrip()
    {
        var table = Table();
        table.Course["c"] = 1;
        var age = RiRun.AgeSeasonOf(3, "20240415");
        Assert.Equal(5, age);                              // 3歳 × 4〜6月
        Assert.Equal(19, RiRun.AgeSeasonOf(9, "20241201")); // 6歳以上 × 10〜12月
        table.AgeSeason[age] = 0.2;
        table.Hinba = -0.3;
        table.KinryoSlope = -0.1;
        var run = new RiRun("A", "c", age, true, 57, 0);
        Assert.Equal(-0.3, table.Adjustment(in run), 9);
        // Fixed adds course "c"'s effect 1 to the adjustment, 1 − 0.3 = 0.7; a course key missing
        // from the table gives null instead.
        Assert.Equal(0.7, table.Fixed(in run)!.Value, 9);
        Assert.Null(table.Fixed(run with { CourseKey = "x" }));
        // ToScale and FromScale undo each other.
        Assert.Equal(1.5, table.FromScale(table.ToScale(1.5)), 9);

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ri_table.json");
        // CreatedAt gets a fixed text so the round trip can compare it exactly.
        table.CreatedAt = "2026-01-01 00:00:00";
        table.Save(path);
        var back = RiTable.Load(path);
        Assert.Equal(0.7, back.Fixed(in run)!.Value, 9);
        Assert.Equal(table.CreatedAt, back.CreatedAt);
        // Loading a file that does not exist returns null instead of throwing.
        Assert.Null(RiTable.Load(path + ".none"));
    }

    [Fact]
    public void UmaRatingCalculator_WinnerGainsAndStateCarriesOver()
    {
        // The calculator keeps each horse's state between Rate calls; KeibaWeb supplies the
        // TrueSkill settings.
        var calc = new UmaRatingCalculator(TrueSkill.KeibaWeb());
        // The list is in finishing order, so A beats B here.
        var first = calc.Rate(new RaceCode("2024010106010101"), ["A", "B"]);
        var (a, b) = (first[0], first[1]);
        Assert.True(a.UmaRateAfter > a.UmaRateBefore);
        Assert.True(b.UmaRateAfter < b.UmaRateBefore);
        Assert.True(a.RaceUmaRate > 0 && b.RaceUmaRate < 0);
        Assert.Equal(1, a.TotalRaces);
        Assert.Equal(a.UmaRateAfter, a.PreRaceRating);
        Assert.Equal(a.UmaRateAfter, a.MaxMu);

        var second = calc.Rate(new RaceCode("2024010806010101"), ["B", "A"]);
        // A is listed second this time, and its rating before this race equals its rating after
        // the first, so state carries over and TotalRaces reaches 2.
        Assert.Equal(a.UmaRateAfter, second[1].UmaRateBefore, 9);
        Assert.Equal(2, second[1].TotalRaces);
    }

    [Fact]
    public void UmaRatingSeed_FindsLastRatingBeforeRaceAndChecksStartDate()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var r1 = new UmaRating { RaceCode = new RaceCode("2024010106010101"), UmaCode = "2019100001", UmaRateAfter = 12.5, TotalRaces = 1 };
        var r2 = new UmaRating { RaceCode = new RaceCode("2024020106010101"), UmaCode = "2019100001", UmaRateAfter = 14.0, TotalRaces = 2 };
        // Write receives the ratings out of order and returns the number written, 2.
        Assert.Equal(2, UmaRatingSeedFile.Write(Path.Combine(dir, UmaRatingSeedRepository.SeedFileName), "20000101", [r2, r1]));

        var seed = new UmaRatingSeedRepository(dir, "20000101");
        // FindBefore picks the latest rating from a race strictly earlier than the one given: for
        // the second race only the first race's 12.5 qualifies.
        Assert.Equal(12.5, seed.FindBefore("2019100001", new RaceCode("2024020106010101"))!.UmaRateAfter);
        Assert.Equal(2, seed.FindBefore("2019100001", new RaceCode("2025010106010101"))!.TotalRaces);
        // Asking at the first race itself finds nothing earlier, and an unknown horse also gives
        // null.
        Assert.Null(seed.FindBefore("2019100001", new RaceCode("2024010106010101")));
        Assert.Null(seed.FindBefore("2019100002", new RaceCode("2025010106010101")));
        // A repository opened with a start date other than the one written finds nothing.
        Assert.Null(new UmaRatingSeedRepository(dir, "20100101").FindBefore("2019100001", new RaceCode("2025010106010101")));
    }

    [Fact]
    public void RpciShinbaShift_CsvRoundTripThroughRepository()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Fields are track type, distance, race count and shift; an empty distance gives a null
        // Kyori and a key that ends in a bare bar.
        var s = RpciShinbaShift.Parse(["1", "", "120", "1.5"])!;
        Assert.Null(s.Kyori);
        Assert.Equal("1|", s.Key);
        // A non-numeric track type makes Parse return null.
        Assert.Null(RpciShinbaShift.Parse(["x", "1200", "1", "1"]));

        var repo = new RpciKijunRepository(root, seedDir: Path.Combine(root, "none"));
        repo.SaveAll([], [new RpciShinbaShift { TrackType = 1, Kyori = 1400, Races = 30, Shift = 2.25 }, s,
            new RpciShinbaShift { TrackType = 0, Kyori = 1600, Races = 10, Shift = -0.5 }]);
        var back = repo.FindShinbaShift();
        // The rows come back ordered by Key text, not by the order they were saved in.
        Assert.Equal(["0|1600", "1|", "1|1400"], back.Select(x => x.Key).ToArray());
        Assert.Equal(2.25, back[2].Shift);
        Assert.Equal(120, back[1].Races);
    }

    [Fact]
    public void IpatAccountDraft_ValidatesFilledAccountsOnly()
    {
        // Every default is valid, so each case below changes a single field to make the draft
        // invalid.
        IpatAccountDraft D(string name, string inet = "ABCD1234", string no = "12345678", string pin = "1234", string pars = "5678")
            => new() { Name = name, Credential = new IpatCredential(inet, no, pin, pars) };
        // A blank draft is skipped when another draft is filled in; null means no error.
        Assert.Null(IpatAccountDraft.Validate([D("本口座"), new IpatAccountDraft()], enabled: true));
        // When IPAT is enabled, having only blank drafts is an error, but the same list passes
        // when it is disabled.
        Assert.NotNull(IpatAccountDraft.Validate([new IpatAccountDraft()], enabled: true));
        Assert.Null(IpatAccountDraft.Validate([new IpatAccountDraft()], enabled: false));
        // Duplicate names, a short PIN or an empty number are errors even while IPAT is disabled.
        Assert.NotNull(IpatAccountDraft.Validate([D("a"), D("a")], enabled: false));
        Assert.NotNull(IpatAccountDraft.Validate([D("a", pin: "12")], enabled: false));
        Assert.NotNull(IpatAccountDraft.Validate([D("a", no: "")], enabled: false));

        var accounts = new List<IpatAccount> { new() { Id = "x", Name = "X" }, new() { Id = "y", Name = "Y" } };
        // Current returns the account with the given id, falls back to the first account when that
        // id is gone, and gives null for an empty list.
        Assert.Equal("y", IpatAccount.Current(accounts, "y")!.Id);
        Assert.Equal("x", IpatAccount.Current(accounts, "gone")!.Id);
        Assert.Null(IpatAccount.Current([], "x"));
    }

    [Fact]
    public void BacktestRunner_SplitsRacesOverWorkersAndCollectsTheirFiles()
    {
        if (Path.DirectorySeparatorChar != '/') return;   // ワーカーの代わりに sh のスクリプトを使う
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var script = Path.Combine(dir, "worker.sh");
        // 引数: 保存先 世代 レースコードのファイル 出力ファイル 追加の引数（コマンドの語がスクリプト）
        File.WriteAllText(script, "n=0\nwhile read c; do n=$((n+1)); echo \"$c $2 $5\" >> \"$4\"; echo \"@@race $n\"; done < \"$3\"\necho \"@@done $n\"\n");
        var runner = new BacktestRunner("/bin/sh", dir, script, ["extra"]);
        var codes = Enumerable.Range(1, 10).Select(i => $"20240101060101{i:D2}").ToList();
        var seen = new List<string>();
        var last = (0, 0);
        Assert.True(runner.Run(codes, "", 2, 4, f => seen.AddRange(File.ReadAllLines(f)), (i, n) => last = (i, n)));
        // An empty generation reaches the worker as "-", so each collected line reads "code -
        // extra"; sorting removes any effect of worker order.
        Assert.Equal(codes.Select(c => c + " - extra"), seen.OrderBy(s => s, StringComparer.Ordinal));
        // Progress ends at (10, 10), counting the races of all workers together.
        Assert.Equal((10, 10), last);
        // The last argument is a stop check that always answers true, so Run returns false and
        // never calls the callback that would clear seen.
        Assert.False(runner.Run(codes, "g", 2, 4, _ => seen.Clear(), null, () => true));
        Assert.NotEmpty(seen);   // 止めたので出力は受け取っていない
    }

    [Fact]
    public void RiService_PreRaceFromLastEarlierRunAndExpectedWithAdjustment()
    {
        var table = Table(drift: 0.5);
        table.Hinba = -0.3;
        var raceCode = new RaceCode("2025010106010101");
        RaceUmaRi Ri(string code, RiState after) => new() { RaceCode = new RaceCode(code), UmaCode = "A", After = after };
        // Horse A has one run a year before the asked race and one in that race itself.
        var pre = RiService.PreRace(table, [Ri("2024010106010101", new RiState(60, 5, 3)), Ri("2025010106010101", new RiState(70, 5, 4))], raceCode);
        // 366 is the day gap between the two races, since the year in between is a leap year.
        Assert.Equal(RiCalculator.Prior(table, new RiState(60, 5, 3), 366), pre);   // 同じレース以降の走りは見ない
        // With no runs, PreRace falls back to the table's default prior.
        Assert.Equal(new RiState(50, 10, 0), RiService.PreRace(table, [], raceCode));

        var uma = new RaceUma { UmaCode = "A", Kinryo = new Kinryo("550"), Barei = new Barei("3"), Sex = new Sex("2") };
        var (expected, offset) = RiService.Expected(table, pre, uma, raceCode);
        Assert.Equal(-3, offset!.Value, 9);          // 牝馬 −0.3 × 尺度 10
        // Expected is the prior ability 60 plus the offset −3, which gives 57.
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
        // The same race is written twice to one file, so Read has to find where one record ends.
        using (var w = new StreamWriter(path)) { YosouBacktestFile.Write(w, race); YosouBacktestFile.Write(w, race); }
        var back = YosouBacktestFile.Read(path).ToList();
        Assert.Equal(2, back.Count);
        var u = back[1].Umas[0];
        Assert.Equal((1800, "703", 2), (back[1].Kyori, back[1].JokenCode, back[1].Umas.Count));
        // The odds text "0035" reads back as 3.5 and the finish as 1; payout and value "a" keep
        // their numbers.
        Assert.Equal((3.5, 1, 350L, 1.25), (u.Odds.ToF, u.Chakujun.ToI, u.TanshoPay, u.ValueOf("a")!.Value));
        // A null value keeps its key through the round trip.
        Assert.True(u.Values.ContainsKey("b") && u.ValueOf("b") == null);
        // The second horse, built with Chakujun("00", "00", "1"), reads back as scratched.
        Assert.True(back[1].Umas[1].IsScratched);
    }
}
