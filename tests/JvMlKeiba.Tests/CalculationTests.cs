/*
 * Runs the data menu's calculation steps over the imported sample and checks the values the
 * entries window reads, using the same AppServices wiring as the app. The constructor imports the
 * sample into a fresh store under a per-instance temp folder and points the shared data-folder
 * setting at the sample. Each test then drives RaceDayWork, the course table or the shipped tables
 * through _app. Dispose restores the setting and deletes the folder. Sharing a collection with
 * JvLinkSampleTests keeps xUnit from running the two classes in parallel, since both overwrite the
 * same AppConfig property.
 */
using JvMlKeiba.App;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Rating;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Jv;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.Tests;

/// <summary>
/// データメニューの計算（全期間の計算・レース前の準備・レース後の更新・個別の計算）を、セットアップで取り込んだ
/// stubs/JvLink/sample の上で、アプリと同じ AppServices.Create の組み立てから流し、出馬表が読む値を確かめる。
/// 表（tables/ri・rating・course・keito）はアプリの出力と同じくテストの実行フォルダーにコピーされたものを読む。
/// </summary>
[Collection("JvLinkDataDir")]   // AppConfig.JvLinkDataDir is shared with JvLinkSampleTests
public sealed class CalculationTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder per test instance, so tests never see each other's store or computed
    /// output.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jvml-calc-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the setting before the
    /// constructor overwrites it, and Dispose puts it back.
    /// </summary>
    private readonly string _savedDataDir = AppConfig.Instance.JvLinkDataDir;
    private readonly JvDataStore _store;
    private readonly ComputedStore _computed;
    private readonly AppServices _app;

    // 12/06 中京12R（2勝クラス）には 11/28・29 に走った馬がいる。
    private const string ChukyoR12 = "2026120607040212";

    public CalculationTests()
    {
        AppConfig.Instance.JvLinkDataDir = JvLinkSampleTests.SampleDir();
        _store = new JvDataStore(Path.Combine(_dir, "data"));
        // Setup must finish without the abort message, or every test below would run against a
        // partial store.
        using (var client = new JvLinkClient(AppInfo.SoftwareId))
            Assert.DoesNotContain("中止", new JvImporter(client, _store).Setup(RecordKinds.Accumulated, new DateTime(2020, 1, 1)));
        // The computed store shares the same data folder as the raw store.
        _computed = new ComputedStore(Path.Combine(_dir, "data"));
        _app = AppServices.Create(_store, _computed);
    }

    public void Dispose()
    {
        AppConfig.Instance.JvLinkDataDir = _savedDataDir;
        _computed.Dispose();
        _store.Dispose();
        // An IOException while deleting the temp folder is ignored, so cleanup does not change the
        // test outcome.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Runs every step over the fixed date range. The progress callback discards messages, and the
    /// cancel check always returns false so no step is interrupted. The returned list holds the log
    /// lines checked below.
    /// </summary>
    private List<string> RunAll() => _app.RaceDayWork.RunAll("20261128", "20261206", _ => { }, () => false);

    [Fact]
    public void WholePeriodComputeRunsEveryStepAndTheEntriesWindowReadsTheResults()
    {
        var log = RunAll();
        // 一つも止まらず、派生・RI・FI・LI・レースレベル・レーティングは 11/28・29 の 8 レース 85 頭ぶん
        Assert.Equal(_app.RaceDayWork.RunAllSteps.Count, log.Count);
        Assert.Contains("RI: 85 頭", log);
        Assert.Contains("FI（先行）: 85 頭", log);
        Assert.Contains("LI（上がり）: 85 頭", log);
        Assert.Contains("レースレベル: 8 レース", log);
        Assert.Contains("推定ラップ: 85 頭", log);
        Assert.Contains("PageRank: 6 頭", log);

        // Builds the entries window exactly as the app would, reading the results RunAll just
        // wrote.
        var denma = _app.Denma.Build(new RaceCode(ChukyoR12));
        var race = denma.Race!;
        // Homestretch and slope come from the shipped course table for this race's course.
        Assert.Equal((410.7, 3.4), (race.CourseCharacteristics!.Homestretch, race.CourseCharacteristics.Slope));
        Assert.Equal(14.0, race.RatingPercentiles!.Value.P50);
        // Only horses with a known pre-race RI are checked for FI, LI and rating, because horses
        // without past runs in the range have none.
        var ran = denma.RaceUmaList.Where(h => RiState.KnownAbility(h.PreRaceRi) != null).ToList();
        Assert.NotEmpty(ran);
        Assert.All(ran, h => Assert.True(RiState.KnownAbility(h.PreRaceFi).HasValue && RiState.KnownAbility(h.PreRaceLi).HasValue));
        Assert.All(ran, h => Assert.NotNull(h.PreRaceRating));
        // The jockey code is passed as the assertion message, so a failure names the jockey.
        Assert.All(denma.RaceUmaList, h => Assert.True(h.KishuAnalytics!.All.Total > 0, h.KishuCode));
        Assert.All(denma.RaceUmaList, h => Assert.True(h.KishuKyakushitsuAnalytics!.Stats("").Total > 0, h.KishuCode));
        Assert.All(denma.RaceUmaList, h => Assert.NotNull(h.ChokyoshiAnalytics));
        // At least one runner must have sire stats with a nonzero first group; not every runner
        // needs sire stats.
        Assert.Contains(denma.RaceUmaList, h => h.SireAnalytics != null && h.SireAnalytics.Groups[0].Total > 0);
        // 父の全体の成績（sire_total）は芝・ダートを問わない全体のまとまりから
        Assert.All(denma.RaceUmaList.Where(h => h.SireAnalytics != null), h => Assert.Equal(h.SireAnalytics!.Groups[0].Total, h.Features.Chaku("sire")?.Total));
        Assert.Contains(denma.RaceUmaList, h => h.GraphPagerank != null);
        // 騎手＋脚質の率は順位つきの値として入る（出馬表はそれを読む）
        Assert.All(denma.RaceUmaList, h => Assert.NotNull(h.Features.Ranked("kishu_kyakushitsu_nige_ratio").Value));
    }

    [Fact]
    public void RaceDayPhasesRunForThePickedDateAndLeaveItDone()
    {
        var work = _app.RaceDayWork;
        var before = work.RunPhase(WorkPhase.Before, "20261205", _ => { }, () => false);
        var after = work.RunPhase(WorkPhase.After, "20261128", _ => { }, () => false);
        Assert.DoesNotContain(before.Concat(after), l => l.Contains("中止") || l.Contains("できません"));
        // The cache is cleared so GetStatus re-reads state after the steps just run.
        work.ClearStatusCache();
        var status = work.GetStatus("20261128");
        // The rating step is left out of the Done check for the After phase.
        foreach (var step in work.StepsOf(WorkPhase.After).Where(s => s.Id != "rating"))
            Assert.Equal(WorkStatus.Done, status.Status[RaceDayWorkService.Key(step)]);
        Assert.Equal(WorkStatus.Done, work.GetStatus("20261205").Status["Before:kishu"]);

        // 計算したあとに出馬表が届き直したら、レース前の工程は古い
        _store.State.RecordImported([], [], ["20261205"]);
        // The import below marks that day's entries as newly delivered, so the Before step
        // computed earlier must now read as Stale.
        work.ClearStatusCache();
        Assert.Equal(WorkStatus.Stale, work.GetStatus("20261205").Status["Before:kishu"]);
    }

    [Fact]
    public void CourseEditReplacesTheRowAndKeepsItsHandWrittenNote()
    {
        var courses = _app.CourseCharacteristics;
        // Takes the last row for this course. The next assert ties it to the first element of the
        // JSON file.
        var row = courses.GetAllByCourse(new CourseKey("05", "11", "1400")).Last();
        var rows = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(courses.FilePath))!.AsArray();
        Assert.Equal((row.BaseDate, "1400"), ((string?)rows[0]!["baseDate"], (string?)rows[0]!["kyori"]));
        // Adds a key that Save does not manage, to check that a save keeps fields written by hand.
        rows[0]!["comment"] = "手で入れた注記";
        File.WriteAllText(courses.FilePath, rows.ToJsonString());

        row.Homestretch = 526.0;
        // The test expects null from Save when the row is stored.
        Assert.Null(courses.Save(row));
        Assert.Equal(526.0, courses.GetAllByCourse(row.Course).Last().Homestretch);
        // The hand-written note must survive the rewrite of the replaced row.
        Assert.Contains("手で入れた注記", File.ReadAllText(courses.FilePath));
    }

    [Fact]
    public void ShippedTablesCoverEveryJraCourseAndClass()
    {
        // RI・FI・LI はどの場・芝ダ・良〜不良でも同じ距離の行を持ち、レースレベルは芝・ダの全条件の基準を持つ
        var computedDir = Path.Combine(_dir, "data", "computed");
        foreach (var kind in RiKinds.All)
        {
            // Each RI kind has its own table file in the computed folder.
            var table = RiTable.Load(Path.Combine(computedDir, kind.TableFile()));
            Assert.True(table.SigmaE > 0 && table.SigmaA > 0 && table.ScaleFactor > 0, kind.Name());
            // Keys are two-digit place, surface digit, distance and going digit. For example,
            // place 5, "01600" and going 3 give "05016003".
            for (var place = 1; place <= 10; place++)
                foreach (var key in new[] { "0" + "1600", "1" + "1800" })
                    for (var baba = 1; baba <= 4; baba++)
                        Assert.True(table.Course.ContainsKey($"{place:00}{key}{baba}"), $"{kind.Name()} {place:00}{key}{baba}");
        }
        var level = RaceLevelTable.Load(Path.Combine(computedDir, "race_level_table.json"));
        foreach (var (key, _) in RaceLevelTable.JoukenNames)
            Assert.True(level.Kijuns.ContainsKey("芝" + key) && level.Kijuns.ContainsKey("ダ" + key), key);
        // Beta holds one more coefficient than there are feature names.
        Assert.Equal(PaceTable.FeatureNames.Length + 1, PaceTable.Load(Path.Combine(computedDir, "pace_table.json"))!.Beta.Length);

        var japanCup = _app.Denma.Build(new RaceCode("2026112905051011")).Race!;
        // Find picks the race's rating percentiles from the shipped rating table.
        Assert.Equal(new RatingPercentiles(31, 27, 23), RatingTable.Load().Find(japanCup));
    }
}
