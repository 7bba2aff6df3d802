/*
 * Keeps training records in fixed-length record files, one per kind, that stay open for the
 * store's life, and finds them through LMDB index files kept per year. Put picks the year from
 * four characters at offset 12 of each record. It appends new records and rewrites changed ones in
 * place, counting each outcome in ImportStats. At most two years are open for writing, each with
 * its own write transaction that is committed every 5000 records; EndImport or Dispose commits
 * whatever is left. The scan methods reopen each year's index on every call and read it in a read
 * transaction.
 */
using System.Text;
using LightningDB;

namespace JvMlKeiba.Store;

/// <summary>調教データのストア。年別のインデックスと記録ファイル</summary>
public sealed class ChokyoStore : IDisposable
{
    /// <summary>読み込み中にコミットする間隔の件数</summary>
    private const int BatchSize = 5000;

    /// <summary>同時に開いている索引の上限(通常は当年と前年の2つ)</summary>
    private const int MaxOpenYears = 2;

    /// <summary>年別索引のファイル名(chokyo_YYYY.lmdb)</summary>
    private static string IndexFileName(string year) => $"chokyo_{year}.lmdb";

    /// <summary>
    /// Byte offset in a raw record: Put reads 4 characters here as the year, NoteChange reads 8,
    /// and the scan methods sort on 12.
    /// </summary>
    private const int YearOffset = 12;
    private readonly string _dir;
    private readonly bool _readOnly;
    /// <summary>
    /// One record file per training kind, keyed by kind id and shared by all years; a year's index
    /// holds only slots into these files.
    /// </summary>
    private readonly Dictionary<string, RecordFile> _files = [];

    /// <summary>いま読み込み中の年の索引</summary>
    private readonly List<ImportYear> _importing = [];

    /// <summary>
    /// Creates the chokyo folder even in read-only mode and opens every record file at once; year
    /// indexes are opened later, only when needed.
    /// </summary>
    public ChokyoStore(string dataRoot, bool readOnly = false)
    {
        _readOnly = readOnly;
        _dir = Path.Combine(dataRoot, "chokyo");
        Directory.CreateDirectory(_dir);
        foreach (var kind in RecordKinds.ChokyoKinds)
        {
            _files[kind.Id] = new RecordFile(_dir, kind, readOnly);
        }
    }

    /// <summary>年の索引を開く(毎回開き直し、いまの内容を読む)</summary>
    private RecordIndex OpenYear(string year)
    {
        // Returns a new index each time, covering every training kind id; the caller must dispose
        // it.
        return new RecordIndex(_dir, RecordKinds.ChokyoKinds.Select(k => k.Id), IndexFileName(year), _readOnly);
    }

    /// <summary>いまある年の一覧(古い順)</summary>
    private List<string> Years()
    {
        // The four-character wildcard keeps only names such as chokyo_2023.lmdb, giving "2023";
        // ordinal order is chronological for four-digit years.
        var files = Directory.EnumerateFiles(_dir, "chokyo_????.lmdb");
        var years = files.Select(p => Path.GetFileNameWithoutExtension(p)["chokyo_".Length..]);
        return years.OrderBy(y => y, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// HC・WCの調教日を控える。
    /// </summary>
    private static void NoteChange(RecordKind kind, byte[] raw, ImportStats stats)
    {
        if (kind == RecordKinds.HC || kind == RecordKinds.WC)
        {
            stats.ChokyoDates.Add(Encoding.ASCII.GetString(raw, YearOffset, 8));
        }
    }

    public void Put(RecordKind kind, byte[] raw, ImportStats stats)
    {
        // YearFor may close and commit another open year before this record is stored.
        var year = YearFor(Encoding.ASCII.GetString(raw, YearOffset, 4));
        var file = _files[kind.Id];
        var key = kind.KeyOf(raw);
        // For a known key, an older record is skipped, and the slot is rewritten only when the
        // bytes differ. Updated is counted even when nothing was written.
        if (year.Index.TryGet(year.Tx, kind.Id, key, out var slot))
        {
            if (JvDataStore.IsOlder(file, slot, raw))
            {
                stats.Older++; return;
            }
            if (!file.Read(slot).AsSpan().SequenceEqual(raw))
            {
                NoteChange(kind, raw, stats);
                file.Write(slot, raw);
            }
            stats.Updated++;
        }
        else
        {
            NoteChange(kind, raw, stats);
            // The record is appended first, then its new slot is put into the year's open write
            // transaction.
            slot = file.Append(raw);
            year.Index.Put(year.Tx, kind.Id, key, slot);
            stats.Added++;
        }
        // 一年分がひとつのトランザクションに載らないことがあるため、
        // 数千件ごとにコミットして書き込みトランザクションを開き直す。
        if (++year.Pending >= BatchSize)
        {
            CommitYear(year);
            year.Index.EnsureRoom();
            year.Tx = year.Index.BeginWrite();
        }
    }

    /// <summary>取り込み中の年の索引を開く(同時に開けるのは<see cref="MaxOpenYears"/>つまで)</summary>
    private ImportYear YearFor(string year)
    {
        // A linear search is enough because the list never holds more than two years.
        var open = _importing.FirstOrDefault(i => i.Year == year);
        if (open != null)
        {
            return open;
        }
        // Evicts the year opened first, not the one used least recently: importing 2022, then
        // 2023, then 2024 closes 2022, and a later 2022 record reopens it and closes 2023.
        while (_importing.Count >= MaxOpenYears)
        {
            CloseYear(_importing[0]);
        }
        open = new ImportYear { Year = year, Index = OpenYear(year) };
        open.Index.EnsureRoom();
        open.Tx = open.Index.BeginWrite();
        _importing.Add(open);
        return open;
    }

    private void CommitYear(ImportYear y)
    {
        // Every record file is flushed, not only this year's kind, before the index commit makes
        // new slots visible.
        foreach (var f in _files.Values)
        {
            f.Flush();
        }
        // If the commit throws, Tx stays set and Pending is not reset; CloseYear's finally block
        // still disposes it.
        y.Tx!.Commit().ThrowOnError();
        y.Tx.Dispose();
        y.Tx = null;
        y.Pending = 0;
    }

    /// <summary>年の索引を閉じる(記録ファイルは開いたまま)。残っている分はコミットする</summary>
    private void CloseYear(ImportYear y)
    {
        try
        {
            if (y.Tx != null)
            {
                CommitYear(y);
            }
        }
        finally
        {
            // This cleanup runs even when the commit fails, so the year always leaves the list and
            // the loops in YearFor and EndImport always end.
            y.Tx?.Dispose();
            y.Index.Dispose();
            _importing.Remove(y);
        }
    }

    /// <summary>読み込みを終える。残っている分はコミットする</summary>
    public void EndImport()
    {
        // Tries to close every open year and keeps only the first LMDB or IO error, rethrowing it
        // once all are closed; any other exception type stops at once.
        Exception? first = null;
        while (_importing.Count > 0)
        {
            try
            {
                CloseYear(_importing[0]);
            }
            catch (Exception e) when (e is LightningDB.LightningException or IOException)
            {
                first ??= e;
            }
        }
        if (first != null)
        {
            throw first;
        }
    }

    /// <summary>馬を指定して一覧を返す(年の範囲で絞る)</summary>
    public List<byte[]> ScanByUma(RecordKind kind, string umaCode, string? fromYear = null, string? toYear = null)
    {
        var result = new List<byte[]>();
        var file = _files[kind.Id];
        // Keys begin with the horse code, so its ASCII bytes serve as a prefix for the index scan.
        var codePrefix = Encoding.ASCII.GetBytes(umaCode);
        foreach (var year in Years())
        {
            // A null bound leaves that end of the year range open; both bounds are inclusive.
            if (fromYear != null && string.CompareOrdinal(year, fromYear) < 0)
            {
                continue;
            }
            if (toYear != null && string.CompareOrdinal(year, toYear) > 0)
            {
                continue;
            }
            using var index = OpenYear(year);
            List<(byte[] Key, int Slot)> entries;
            using (var tx = index.BeginRead())
            {
                // Only keys and slots are collected inside the transaction; the records are read
                // from the file after it ends.
                entries = index.Scan(tx, kind.Id, codePrefix);
            }
            result.AddRange(entries.Select(e => file.Read(e.Slot)));
        }
        // Results from all years are sorted together on the 12 characters at YearOffset.
        return [.. result.OrderBy(r => Encoding.ASCII.GetString(r, YearOffset, 12), StringComparer.Ordinal)];
    }

    /// <summary>
    /// 馬ごとの結果を一度に返す(何頭も引くとき用)。
    /// 年の索引をひとつずつ開き、そのなかで全部の馬を探す。
    /// 戻り値は馬の番号ごとの一覧。
    /// </summary>
    public Dictionary<string, List<byte[]>> ScanByUmas(RecordKind kind, IEnumerable<string> umaCodes,
        string fromYear, string toYear)
    {
        // Blank and duplicate codes are dropped, and each year's index is opened once for all
        // horses instead of once per horse.
        var codes = umaCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        var result = codes.ToDictionary(c => c, _ => new List<byte[]>());
        var file = _files[kind.Id];
        foreach (var year in Years())
        {
            if (string.CompareOrdinal(year, fromYear) < 0 || string.CompareOrdinal(year, toYear) > 0)
            {
                continue;
            }
            using var index = OpenYear(year);
            using var tx = index.BeginRead();
            foreach (var code in codes)
            {
                var entries = index.Scan(tx, kind.Id, Encoding.ASCII.GetBytes(code));
                result[code].AddRange(entries.Select(e => file.Read(e.Slot)));
            }
        }
        foreach (var list in result.Values)
        {
            list.Sort((a, b) => string.CompareOrdinal(
                Encoding.ASCII.GetString(a, YearOffset, 12),
                Encoding.ASCII.GetString(b, YearOffset, 12)));
        }
        return result;
    }

    /// <summary>年月日の範囲で一覧を返す</summary>
    public List<byte[]> ScanByDate(RecordKind kind, string fromDate, string toDate)
    {
        var result = new List<byte[]>();
        var file = _files[kind.Id];
        foreach (var year in Years())
        {
            // Dates are compared as ordinal strings; their first four characters choose the years,
            // so a date shorter than four characters throws.
            if (string.CompareOrdinal(year, fromDate[..4]) < 0 || string.CompareOrdinal(year, toDate[..4]) > 0)
            {
                continue;
            }
            using var index = OpenYear(year);
            List<(byte[] Key, int Slot)> entries;
            using (var tx = index.BeginRead())
            {
                // An empty prefix scans every key of this kind in the year.
                entries = index.Scan(tx, kind.Id, []);
            }
            foreach (var (key, slot) in entries)
            {
                // The date is taken from the key at offset 10, and the range is inclusive. Results
                // come in year order, then index order, and are not sorted afterwards.
                var date = Encoding.ASCII.GetString(key, 10, 8);
                if (string.CompareOrdinal(date, fromDate) >= 0 && string.CompareOrdinal(date, toDate) <= 0)
                {
                    result.Add(file.Read(slot));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The slot count of the record file across all years.
    /// </summary>
    public long SlotCount(RecordKind kind) => _files[kind.Id].Count;

    public IEnumerable<byte[]> ReadAll(RecordKind kind)
    {
        var file = _files[kind.Id];
        int length = kind.Length;
        int total = file.Count;
        // Reads 4096 records at a time into one reused buffer and copies each one out; 10000
        // records are read as blocks of 4096, 4096 and 1808.
        var block = new byte[4096 * length];
        for (int first = 0; first < total; first += 4096)
        {
            int count = Math.Min(4096, total - first);
            file.ReadRange(first, count, block);
            for (int i = 0; i < count; i++)
            {
                yield return block.AsSpan(i * length, length).ToArray();
            }
        }
    }

    /// <summary>
    /// Commits any open years, ignoring LMDB and IO errors, then closes the record files.
    /// </summary>
    public void Dispose()
    {
        try
        {
            EndImport();
        }
        catch (Exception e) when (e is LightningDB.LightningException or IOException)
        {
            // 破棄時は例外を出さない
        }
        foreach (var f in _files.Values)
        {
            f.Dispose();
        }
    }

    /// <summary>取り込み中の年ごとの状態</summary>
    private sealed class ImportYear
    {
        /// <summary>
        /// Tx is null only between a commit and the next BeginWrite, which CloseYear checks before
        /// committing.
        /// </summary>
        public string Year = "";
        public RecordIndex Index = null!;
        public LightningDB.LightningTransaction? Tx;
        public int Pending;
    }
}
