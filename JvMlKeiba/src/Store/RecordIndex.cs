/*
 * Maps byte keys to int slot numbers, keeping one named sub-database per name inside a single
 * LightningDB file. The constructor opens the environment with retries, then opens each requested
 * sub-database in a read transaction. Names that fail to open are created in a write transaction,
 * after the map has been grown, unless the index is read-only. Callers get a transaction from
 * BeginRead or BeginWrite and pass it to the lookup, scan and update methods; Count opens its own.
 * Read methods return empty results for unknown names, while Put, Delete and Clear require the
 * name to be in _dbs.
 */
using LightningDB;

namespace JvMlKeiba.Store;

/// <summary>
/// キーからスロット番号を引く索引。1つの LightningDB ファイルに名前付きの副DBを束ねる。
/// 読み取り専用で開くのはファイルが既にあるときだけで、足りない副DBは書き込めるときに作る。
/// </summary>
public sealed class RecordIndex : IDisposable
{
    // マップの伸長単位と上限
    private const long GrowStep = 64L * 1024 * 1024, MaxMapSize = 1536L * 1024 * 1024;

    public string Path { get; }

    private readonly Dictionary<string, LightningDatabase> _dbs = [];
    private readonly LightningEnvironment _env;

    public RecordIndex(string dir, IEnumerable<string> dbNames, string fileName = "index.lmdb", bool readOnly = false)
    {
        Path = System.IO.Path.Combine(dir, fileName);
        // Read-only mode applies only when the file already exists. Asking for read-only on a
        // missing path opens it writable instead, which creates the file.
        IsReadOnly = readOnly && File.Exists(Path);
        _env = OpenEnvironment(Path, IsReadOnly);

        var missing = new List<string>();
        using (var tx = _env.BeginTransaction(TransactionBeginFlags.ReadOnly))
        {
            foreach (var name in dbNames)
            {
                try
                {
                    // With no Create flag, opening a sub-database that does not exist throws, and
                    // that failure is how missing names are collected.
                    _dbs[name] = tx.OpenDatabase(name, new DatabaseConfiguration { Flags = DatabaseOpenFlags.None }, false);
                }
                catch (LightningException)
                {
                    missing.Add(name);
                }
            }
            // LMDB keeps a database handle opened in a transaction private to that transaction
            // until it commits, so the handles stored in _dbs become usable only after this
            // commit.
            tx.Commit().ThrowOnError();
        }
        // When read-only, missing names are simply left out of _dbs, so TryGet, Scan, HasPrefix,
        // Neighbor and Count treat them as empty.
        if (missing.Count == 0 || IsReadOnly) return;

        // Grows the map first if less than one GrowStep is free, so creating the sub-databases has
        // room.
        EnsureRoom();
        using var write = _env.BeginTransaction();
        foreach (var name in missing)
            _dbs[name] = write.OpenDatabase(name, new DatabaseConfiguration { Flags = DatabaseOpenFlags.Create }, false);
        write.Commit().ThrowOnError();
    }

    // 開けなかったときは間を置いて開き直す
    private const int OpenAttempts = 100, OpenRetryMilliseconds = 30;

    private static LightningEnvironment OpenEnvironment(string path, bool readOnly)
    {
        // The loop has no exit condition of its own. The exception filter lets the 100th failure
        // propagate, so at most 99 waits of 30 ms, about 3 seconds, happen before giving up.
        for (var attempt = 1; ; attempt++)
        {
            // Each attempt starts from a 64 MiB map, and EnsureRoom grows it later. MaxDatabases
            // caps how many named sub-databases the file can hold.
            var env = new LightningEnvironment(path, new EnvironmentConfiguration { MapSize = GrowStep, MaxDatabases = 64 });
            try
            {
                // NoSubDir makes the path name the data file itself rather than a directory. The
                // access mode grants read and write to owner, group and others.
                env.Open(EnvironmentOpenFlags.NoThreadLocalStorage | EnvironmentOpenFlags.NoSubDir | (readOnly ? EnvironmentOpenFlags.ReadOnly : EnvironmentOpenFlags.None),
                    UnixAccessMode.OwnerRead | UnixAccessMode.OwnerWrite | UnixAccessMode.GroupRead | UnixAccessMode.GroupWrite | UnixAccessMode.OtherRead | UnixAccessMode.OtherWrite);
                return env;
            }
            catch (LightningException) when (attempt < OpenAttempts)
            {
                // Disposes the failed environment before the next attempt creates a fresh one.
                env.Dispose();
                Thread.Sleep(OpenRetryMilliseconds);
            }
        }
    }

    public bool IsReadOnly { get; }

    private LightningDatabase Db(string name) => _dbs[name];
    private bool Has(string name) => _dbs.ContainsKey(name);

    public LightningTransaction BeginWrite() => IsReadOnly ? throw new InvalidOperationException($"{Path} は読み取り専用で開いています") : _env.BeginTransaction();
    public LightningTransaction BeginRead() => _env.BeginTransaction(TransactionBeginFlags.ReadOnly);

    /// <summary>指定した副DBにキーが存在すればそのスロットを返す</summary>
    public bool TryGet(LightningTransaction tx,string db, byte[] key, out int slot)
    {
        if(!Has(db))
        {
            slot = -1;
            return false;
        }
        var (code, _, v) = tx.Get(Db(db), key);
        if (code == MDBResultCode.Success)
        {
            // Decodes the 4 bytes written by Put with BitConverter, in machine byte order.
            slot = BitConverter.ToInt32(v.AsSpan());
            return true;
        }
        // NotFound is a normal miss; any other non-success code throws.
        if (code != MDBResultCode.NotFound) code.ThrowOnError();
        slot = -1;
        return false;
    }

    /// <summary>
    /// Stores the slot as BitConverter's 4 bytes, replacing any existing value for the key. On a
    /// little-endian machine, slot 5 becomes 05 00 00 00.
    /// </summary>
    public void Put(LightningTransaction tx,string db, byte[] key,int slot) => tx.Put(Db(db), key, BitConverter.GetBytes(slot)).ThrowOnError();
    public void Delete(LightningTransaction tx,string db, byte[] key)
    {
        var code=tx.Delete(Db(db), key);
        // Deleting a key that is absent is not treated as an error.
        if (code != MDBResultCode.NotFound) code.ThrowOnError();
    }

    /// <summary>指定した副DBを接頭辞で走査し、一致するキーとスロットを返す</summary>
    public List<(byte[] Key, int Slot)> Scan(LightningTransaction tx,string db, byte[] prefix)
    {
        var hits = new List<(byte[] Key, int Slot)>();
        if (!Has(db)) return hits;
        using var cur = tx.CreateCursor(Db(db));
        // Keys are kept in bytewise order, so every key with the prefix forms one contiguous run
        // that starts at the first key not less than the prefix. An empty prefix starts at the
        // first key and matches everything.
        var (code, key, val) = prefix.Length == 0 ? cur.First() : SetRange(cur, prefix);
        while (code == MDBResultCode.Success)
        {
            var k = key.AsSpan();
            if (!k.StartsWith(prefix)) break;
            // Key and value bytes point into LMDB memory that is valid only inside the
            // transaction, so the key is copied out.
            hits.Add((k.ToArray(), BitConverter.ToInt32(val.AsSpan())));
            (code, key, val) = cur.Next();
        }
        return hits;
    }

    public bool HasPrefix(LightningTransaction tx,string db, byte[] prefix)
    {
        if (!Has(db)) return false;
        using var cur = tx.CreateCursor(Db(db));
        var (code, key, _) = prefix.Length == 0 ? cur.First() : SetRange(cur, prefix);
        // Looking at the first key at or after the prefix is enough, because any match would sort
        // there.
        return code == MDBResultCode.Success && key.AsSpan().StartsWith(prefix);
    }

    /// <summary>キーの直後（forward）または直前に並ぶキー。なければ null</summary>
    public byte[]? Neighbor(LightningTransaction tx,string db, byte[] key, bool forward)
    {
        if (!Has(db)) return null;
        using var cur = tx.CreateCursor(Db(db));
        // Example with keys A, C, E. Forward from C lands on C and steps to E; forward from B
        // lands on C and returns C. Backward from B or C steps back to A. Backward from F finds no
        // key at or after it and falls back to the last key, E.
        var (code, k, _) = SetRange(cur, key);
        if (forward)
        {
            if (code == MDBResultCode.Success && k.AsSpan().SequenceEqual(key)) (code, k, _) = cur.Next();
            return code == MDBResultCode.Success ? k.CopyToNewArray() : null;
        }
        (code, k, _) = code == MDBResultCode.Success ? cur.Previous() : cur.Last();
        return code == MDBResultCode.Success ? k.CopyToNewArray() : null;
    }

    /// <summary>キー以上で最小のキーへカーソルを合わせ、その位置のキーと値を返す</summary>
    private static (MDBResultCode, MDBValue, MDBValue) SetRange(LightningCursor cur, byte[] key)
    {
        var code = cur.SetRange(key);
        // On failure both values are default, and callers only read them after checking the code.
        return code != MDBResultCode.Success ? (code, default, default) : cur.GetCurrent();
    }

    public long Count(string db)
    {
        if (!Has(db)) return 0;
        using var tx = BeginRead();
        // Uses its own read transaction, so it does not see changes still uncommitted in a
        // caller's write transaction.
        return tx.GetEntriesCount(Db(db));
    }

    /// <summary>
    /// Removes every entry but keeps the sub-database, so its handle in _dbs stays valid.
    /// </summary>
    public void Clear(LightningTransaction tx,string db) => tx.TruncateDatabase(Db(db)).ThrowOnError();

    /// <summary>書き込み前に余裕を確保する。残りが伸長単位に満たなければマップを伸ばす</summary>
    public void EnsureRoom()
    {
        var info = _env.Info;
        // Counts pages from 0, so last page 9999 with 4096-byte pages gives 40,960,000 bytes in
        // use.
        var used = (info.LastPageNumber + 1) * _env.EnvironmentStats.PageSize;
        if (info.MapSize - used >= GrowStep) return;
        // Rounds used plus one GrowStep up to a multiple of GrowStep. With 100 MiB used, 164 MiB
        // rounds up to 192 MiB. The 1536 MiB cap is 24 steps.
        var size = (used + GrowStep + GrowStep - 1) / GrowStep * GrowStep;
        if (size > MaxMapSize) throw new InvalidOperationException("索引が大きくなりすぎました（x86で確保できる上限）");
        // LMDB allows changing the map size only while this process has no open transaction on the
        // environment.
        _env.MapSize = size;
    }

    public void Dispose()
    {
        // Database handles are released before the environment that owns them.
        foreach (var db in _dbs.Values) db.Dispose();
        _env.Dispose();
    }
}
