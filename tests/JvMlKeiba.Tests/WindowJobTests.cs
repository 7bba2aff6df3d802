/*
 * Tests rules that the display and settings screens use but that need no window. RaceMarkFilter is
 * applied to a race list plus a comment map by race code. SavedSearchCondition stores a
 * RaceSearchCondition and drops fixed dates when a named period is set, leaving ApplyPeriod to
 * fill them in from a given day. CsvText writes a file and reads it back by header.
 * RiSeedRepository.EnsureTables replaces an older race-level table in a computed folder.
 */
using System.IO;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Tests;

/// <summary>表示・設定の画面が頼る、画面を持たない決まり: レース一覧の印の絞り込み、保存した検索条件、CSV の書き出し。</summary>
public class WindowJobTests
{
    private static Race RaceOf(string code) => new() { RaceCode = new RaceCode(code) };

    [Fact]
    public void RaceList_MarkFilter_KeepsRacesWithAChosenMark_AndNoMarkWhenChosen()
    {
        var races = new[] { RaceOf("2026120606050211"), RaceOf("2026120607040211"), RaceOf("2026120606050212") };
        var comments = new Dictionary<string, RaceComment>
        {
            ["2026120606050211"] = new() { RaceCode = new RaceCode("2026120606050211"), Mark = "◎" },
            ["2026120607040211"] = new() { RaceCode = new RaceCode("2026120607040211"), Mark = "見送" },
        };

        // Only the ◎ race is kept; the race marked 見送 and the race with no comment are dropped.
        var marked = new RaceMarkFilter(true, ["◎"]).Apply(races, comments);
        Assert.Equal(["2026120606050211"], marked.Select(r => r.RaceCode.Value));

        // Adding NoMark also keeps the third race, which has no comment entry at all.
        var noMark = new RaceMarkFilter(true, ["◎", RaceMarkFilter.NoMark]).Apply(races, comments);
        Assert.Equal(["2026120606050211", "2026120606050212"], noMark.Select(r => r.RaceCode.Value));

        // With the filter turned off, every race passes whatever its mark.
        Assert.Equal(3, new RaceMarkFilter(false, []).Apply(races, comments).Count);
        // Describe puts ◎ before （印なし） even though NoMark was given first, and joins them with ・.
        Assert.Equal("◎・（印なし）", new RaceMarkFilter(true, [RaceMarkFilter.NoMark, "◎"]).Describe());
    }

    [Fact]
    public void SavedCondition_RoundTripsTheSearch_AndANamedPeriodWinsOverStoredDates()
    {
        var condition = new RaceSearchCondition
        {
            RaceName = "ジャパンC", TrackShiba = true, KyoriFrom = 2000, KyoriTo = 2400,
            PlaceCodes = ["05"], RaceDateFrom = "20260101", RaceDateTo = "20261231",
        };
        var saved = new SavedSearchCondition { Kind = SavedSearchCondition.KindRace, Name = "東京芝中距離" };
        saved.SetCondition(condition);

        var back = saved.GetCondition<RaceSearchCondition>();
        Assert.Equal("ジャパンC", back.RaceName);
        Assert.True(back.TrackShiba);
        Assert.Equal((2000, 2400), (back.KyoriFrom, back.KyoriTo));
        Assert.Equal(["05"], back.PlaceCodes);
        Assert.Equal(("20260101", "20261231"), (back.RaceDateFrom, back.RaceDateTo));

        condition.Period = SearchPeriod.ThisYear;
        saved.SetCondition(condition);
        var period = saved.GetCondition<RaceSearchCondition>();
        // With a named period set, the stored dates come back empty.
        Assert.Equal(("", ""), (period.RaceDateFrom, period.RaceDateTo));
        period.ApplyPeriod(new DateTime(2026, 12, 6));
        // ThisYear runs from the first day of the given date's year up to that date.
        Assert.Equal(("20260101", "20261206"), (period.RaceDateFrom, period.RaceDateTo));

        var list = new List<SavedSearchCondition> { saved, new() { Kind = SavedSearchCondition.KindRaceUma, Name = "別" } };
        // OfKind keeps only the conditions of the given kind.
        Assert.Equal(["東京芝中距離"], SavedSearchCondition.OfKind(list, SavedSearchCondition.KindRace).Select(s => s.Name));
    }

    [Fact]
    public void CsvExport_QuotesOnlyWhatNeedsIt_AndReadsBackTheSameCells()
    {
        var path = Path.Combine(Path.GetTempPath(), $"window-job-{Guid.NewGuid():N}.csv");
        try
        {
            CsvText.Write(path, ["馬名", "コメント", "単"],
            [
                ["ティアラローズ", "逃げて, 粘る", "7.5"],
                ["レインノヴァ", "\"差し\"\n届かず", ""],
            ]);
            var bytes = File.ReadAllBytes(path);
            // The file starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            var text = File.ReadAllText(path);
            // A cell with a comma is quoted and plain cells are not; rows end in CRLF.
            Assert.Contains("ティアラローズ,\"逃げて, 粘る\",7.5\r\n", text);
            // Inner quotes are doubled and a cell with a newline is quoted, with its inner newline
            // kept as a bare LF.
            Assert.Contains("\"\"\"差し\"\"\n届かず\"", text);

            // Read keys each row's cells by the header row.
            var rows = CsvText.Read(path).ToList();
            Assert.Equal(2, rows.Count);
            Assert.Equal("逃げて, 粘る", rows[0]["コメント"]);
            Assert.Equal("\"差し\"\n届かず", rows[1]["コメント"]);
            // An empty cell reads back as "", not null.
            Assert.Equal("", rows[1]["単"]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RaceLevelKijunWindow_ReadsAgeRowsForEveryCondition_FromTheShippedTableThatReplacesAnOlderCopy()
    {
        var computed = Path.Combine(Path.GetTempPath(), $"window-job-{Guid.NewGuid():N}");
        try
        {
            // 年齢の行の無い古い表が computed にある（サンプルのデータフォルダーと同じ）
            var old = new RaceLevelTable { CreatedAt = "2026-01-01 00:00:00" };
            old.Kijuns["芝a"] = new RaceLevelTable.Kijun { WinnerRi = 68 };
            old.Save(Path.Combine(computed, RaceLevelRepository.TableFile));
            // A table with only a kijun entry and no age rows gives no Rows.
            Assert.Empty(old.Rows());

            // EnsureTables lists the race-level table file among its results, and the table read
            // next has age rows.
            Assert.Contains(RaceLevelRepository.TableFile, new RiSeedRepository().EnsureTables(computed));
            var rows = RaceLevelTable.Load(Path.Combine(computed, RaceLevelRepository.TableFile)).Rows();
            // Age rows cover 18 different track-and-condition pairs.
            Assert.Equal(18, rows.Select(r => r.Track + r.Jouken).Distinct().Count());
            Assert.Contains(rows, r => r is { Track: "芝", Jouken: "G1", Age: "3歳上" } && r.Kijun.WinnerRi == 68);
        }
        finally { Directory.Delete(computed, true); }
    }
}
