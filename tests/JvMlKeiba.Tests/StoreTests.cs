/*
 * Tests the storage layer by writing through one store object, disposing it, and opening a new one
 * on the same folder, so each check reads what the first instance left in its files. ComputedStore
 * is used through the mark and comment repositories. StructStore<T> is tested directly for prefix
 * delete with a secondary index and for a change in record size. JvDataStore is tested with one
 * hand-built RA record plus its state entries. Each test instance gets its own temp folder, which
 * Dispose removes.
 */
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Tests;

/// <summary>データ層（StructStore / ComputedStore / JvDataStore）を一時フォルダで開き、閉じて開き直しても同じものが返るか。</summary>
public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jvml-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // An IOException, which also covers a folder that is already gone, is ignored so cleanup
        // never fails a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static RaceCode Race(string s) => new(s);

    [Fact]
    public void ComputedRepositoriesRoundTripAfterReopen()
    {
        var r1 = Race("2024010506010101");
        var r2 = Race("2024010506010102");
        using (var computed = new ComputedStore(_dir))
        {
            var marks = new UmaMarkRepository(computed);
            // Save returns the number of rows written: three.
            Assert.Equal(3, marks.Save([(r1, "2019100001", "◎"), (r1, "2019100002", "▲"), (r2, "2019100001", "注")]));
            marks.Save([(r1, "2019100002", "△")]);  // 同じキーは置き換え
            new RaceCommentRepository(computed).Save([new RaceComment { RaceCode = r1, Mark = "A", Comment = "逃げ馬多数" }]);
            new RaceUmaCommentRepository(computed).Save([
                new RaceUmaComment { RaceCode = r1, UmaCode = "2019100001", StableComment = "仕上がり良好", PersonalComment = "本命" },
                new RaceUmaComment { RaceCode = r1, UmaCode = "2019100002" },
            ]);
        }

        // This instance is read-only; the Save at the end of the block must throw
        // InvalidOperationException.
        using (var computed = new ComputedStore(_dir, readOnly: true))
        {
            var marks = new UmaMarkRepository(computed);
            // The count stays 3 because the r1 / 2019100002 mark was overwritten, not added.
            Assert.Equal(3, marks.Count());
            Assert.Equal(new Dictionary<string, string> { ["2019100001"] = "◎", ["2019100002"] = "△" }, marks.FindByRaceCode(r1));
            // ByUma 索引はレースの順に並ぶ
            Assert.Equal(new[] { r1.Value, r2.Value }, marks.FindByUmaCode("2019100001").Keys.ToArray());
            Assert.Equal("注", marks.Find(r2, "2019100001"));
            Assert.Null(marks.Find(r2, "2019100002"));

            var rc = new RaceCommentRepository(computed).FindByRaceCode(r1)!;
            Assert.Equal(("A", "逃げ馬多数"), (rc.Mark, rc.Comment));
            Assert.Null(new RaceCommentRepository(computed).FindByRaceCode(r2));

            var uc = new RaceUmaCommentRepository(computed).FindByRaceCode(r1);
            Assert.Equal(["2019100001", "2019100002"], uc.Select(c => c.UmaCode));
            // A comment field that was never set reads back as the empty string.
            Assert.Equal(("仕上がり良好", "本命", ""), (uc[0].StableComment, uc[0].PersonalComment, uc[0].ResultComment));
            // A row with only its keys set reads back as IsEmpty.
            Assert.True(uc[1].IsEmpty);
            Assert.Throws<InvalidOperationException>(() => marks.Save([(r2, "2019100003", "○")]));
        }
    }

    /// <summary>
    /// The primary key is the race code text followed by the horse code text; the ByUma index keys
    /// each row by horse code.
    /// </summary>
    private static StructStore<RaceUmaMarkRecord> MarkStore(string dir) =>
        new(dir, "marks", r => r.RaceCodeS + r.UmaCodeS, new StructIndex<RaceUmaMarkRecord>("ByUma", r => r.UmaCodeS));

    private static RaceUmaMarkRecord Mark(string race, string uma, string mark)
    {
        var r = new RaceUmaMarkRecord();
        // The record fields are fixed-size buffers; FixedAscii copies the codes in and FixedUtf8
        // copies the mark, which may be a non-ASCII sign such as ◎.
        FixedAscii.Write(r.RaceCode.AsSpan(), race);
        FixedAscii.Write(r.UmaCode.AsSpan(), uma);
        FixedUtf8.Write(r.Mark.AsSpan(), mark);
        return r;
    }

    [Fact]
    public void DeletePrefixMovesLastRowAndKeepsIndexes()
    {
        using (var s = MarkStore(_dir))
        {
            s.Put([Mark("20240105A", "U1", "a"), Mark("20240106A", "U1", "b"), Mark("20240105B", "U2", "c"), Mark("20240107A", "U2", "d")]);
            // Only the first and third keys start with "20240105", so 2 rows are deleted.
            Assert.Equal(2, s.DeletePrefix("20240105"));
        }
        using (var s = MarkStore(_dir))
        {
            Assert.Equal(2, s.Count());
            // Only b and d remain, and after the rows moved the ByUma index still finds d under
            // U2.
            Assert.Equal(["b", "d"], s.Scan("").Select(r => r.MarkS));
            Assert.Equal(["d"], s.ScanBy("ByUma", "U2").Select(r => r.MarkS));
            // An index key is the indexed value followed by the row's primary key: "U2" +
            // "20240107A" + "U2".
            Assert.Equal(["U220240107AU2"], s.ScanKeysBy("ByUma", "U2"));
            Assert.False(s.Any("20240105"));
            // The data file shrinks to header plus two rows, so deleted rows leave no gaps.
            Assert.Equal(HeaderAndRows(2), new FileInfo(Path.Combine(_dir, "marks.dat")).Length);
        }
    }

    /// <summary>
    /// The expected file length is a 16-byte header plus rows × the record's unmanaged size.
    /// </summary>
    private static long HeaderAndRows(int rows) => 16 + rows * System.Runtime.CompilerServices.Unsafe.SizeOf<RaceUmaMarkRecord>();

    [Fact]
    public void ChangedRecordSizeRaisesStructSizeChanged()
    {
        using (var s = MarkStore(_dir))
            s.Put([Mark("20240105A", "U1", "a")]);

        // 同じ名前を大きさの違う構造体で開く
        var ex = Assert.Throws<StructSizeChangedException>(() =>
            new StructStore<GraphPagerankRecord>(_dir, "marks", r => r.RaceCodeS + r.UmaCodeS));
        // The exception names the store whose saved record size no longer matches.
        Assert.Equal("marks", ex.Name);
        // Delete removes the old "marks" data, so the next open succeeds and starts empty.
        ex.Delete();
        using var again = new StructStore<GraphPagerankRecord>(_dir, "marks", r => r.RaceCodeS + r.UmaCodeS);
        Assert.Equal(0, again.Count());
    }

    [Fact]
    public void JvDataStoreKeepsRecordsAndStateAfterReopen()
    {
        // A raw RA record of the kind's fixed length, filled with spaces, starting "RA7", then a
        // date-like field and the 16-character race code, and ending in CRLF.
        var raw = new byte[RecordKinds.RA.Length];
        raw.AsSpan().Fill((byte)' ');
        Encoding.ASCII.GetBytes("RA7" + "20240110" + "2024010506010101").CopyTo(raw, 0);
        raw[^2] = (byte)'\r';
        raw[^1] = (byte)'\n';
        using (var store = new JvDataStore(_dir))
        {
            store.BeginImport();
            // Put returns true once the record is stored; it runs between BeginImport and
            // EndImport.
            Assert.True(store.Put(raw));
            store.EndImport();
            store.State.SetLastTimestamp("RACE", "20240110120000");
            new DataStateRepository(store).MarkFixApplied("fix-1");
        }

        using (var store = new JvDataStore(_dir, readOnly: true))
        {
            // Get by kind and race code returns the same bytes, CRLF included.
            Assert.Equal(raw, store.Get(RecordKinds.RA, "2024010506010101"));
            Assert.Single(store.Scan(RecordKinds.RA));
            var state = new DataStateRepository(store);
            // Both the oldest race date and the results-import mark use "20240105", the start of
            // the race code, not the "20240110" field right after the kind.
            Assert.Equal("20240105", state.FindOldestRaceDate());
            Assert.True(state.IsFixApplied("fix-1"));
            Assert.Equal("20240110120000", store.State.LastTimestamp("RACE"));
            Assert.NotNull(store.State.GetResultsImportedAt("20240105"));
            Assert.True(store.State.HasAny);
        }
    }
}
