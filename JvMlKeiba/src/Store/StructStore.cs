using System.Runtime.InteropServices;
using System.Text;
using LightningDB;

namespace JvMlKeiba.Store;

/// <summary>
/// 固定長の構造体を 1 行として置くストア。
///
/// 配置
///   {dir}/{name}.dat    頭に 16 バイト（"JVMLSTRC" + 構造体のバイト数 + 予備）、続けて行をぴったり並べる
///   {dir}/{name}.lmdb   索引。"key" はキー → 行番号、二次索引は（二次キー + キー）→ 行番号
///
/// ファイルは操作のたびに開いて閉じる（別のプロセスが書いた分がすぐ見える）。
/// まとめて読むときは <see cref="KeepOpen"/> の間だけ開いたままにする。
/// </summary>
public sealed class StructStore<T> : IDisposable where T : unmanaged
{
    private const string KeyDb = "key";
    private const int HeaderSize = 16, BatchSize = 5000;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("JVMLSTRC");
    /// <summary>
    /// The struct size is written into the header so that a later layout change is detected on
    /// open.
    /// </summary>
    private static readonly int RecordSize = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();

    private readonly Func<T, string> _key;
    private readonly StructIndex<T>[] _indexes;
    private readonly object _gate = new();
    private Handle? _open;
    private int _keep;

    public string Name { get; }
    public string DataPath { get; }
    public string IndexPath { get; }

    /// <summary>読むだけ。書き込みは例外、ファイルが無ければ空として読む</summary>
    public bool ReadOnly { get; set; }

    public StructStore(string dir, string name, Func<T, string> key, params StructIndex<T>[] indexes)
    {
        Name = name;
        DataPath = Path.Combine(dir, name + ".dat");
        IndexPath = Path.Combine(dir, name + ".lmdb");
        _key = key;
        _indexes = indexes;
        CheckSize();
    }

    /// <summary>ファイルの行の大きさが今の構造体と違えば <see cref="StructSizeChangedException"/></summary>
    private void CheckSize()
    {
        if (!File.Exists(DataPath)) return;
        // Sharing ReadWrite|Delete avoids blocking other processes that write or delete the file.
        using var fs = new FileStream(DataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
        CheckHeader(fs);
    }

    private void CheckHeader(FileStream fs)
    {
        if (fs.Length == 0) return;
        var head = new byte[HeaderSize];
        // A header that is short or has the wrong magic gives size -1, which never matches. An
        // empty file passes and gets a header when it is next opened for writing.
        var size = fs.Read(head, 0, HeaderSize) == HeaderSize && head.AsSpan(0, 8).SequenceEqual(Magic)
            ? BitConverter.ToInt32(head, 8) : -1;
        if (size != RecordSize)
            throw new StructSizeChangedException(Name, size, RecordSize, DataPath, IndexPath);
    }

    // ---- 書く ----

    /// <summary>行を入れる。同じキーの行は置き換える。入れた数を返す</summary>
    public int Put(IEnumerable<T> records)
    {
        lock (_gate)
        {
            using var h = Acquire(write: true)!;
            var tx = h.BeginWrite();
            var n = 0;
            var buf = new byte[RecordSize];
            try
            {
                foreach (var rec in records)
                {
                    var r = rec;
                    var key = Encoding.ASCII.GetBytes(_key(r));
                    // For an existing key, only the secondary entries whose key actually changed
                    // are moved.
                    if (h.Index.TryGet(tx, KeyDb, key, out var slot))
                    {
                        h.Read(slot, buf);
                        var old = MemoryMarshal.Read<T>(buf);
                        foreach (var idx in _indexes)
                        {
                            var oldKey = SecondaryKey(idx, old, key);
                            var newKey = SecondaryKey(idx, r, key);
                            if (oldKey.AsSpan().SequenceEqual(newKey)) continue;
                            h.Index.Delete(tx, idx.Name, oldKey);
                            h.Index.Put(tx, idx.Name, newKey, slot);
                        }
                    }
                    else
                    {
                        // A new row takes slot Count. Writing at that position extends the file.
                        slot = h.Count++;
                        h.Index.Put(tx, KeyDb, key, slot);
                        foreach (var idx in _indexes)
                            h.Index.Put(tx, idx.Name, SecondaryKey(idx, r, key), slot);
                    }
                    MemoryMarshal.Write(buf, ref r);
                    h.Write(slot, buf);
                    if (++n % BatchSize == 0)
                    {
                        // Data is flushed before each index commit, so committed index entries
                        // never point past the written rows.
                        h.Fs.Flush();
                        tx.Commit().ThrowOnError();
                        tx.Dispose();
                        tx = h.BeginWrite();
                    }
                }
                h.Fs.Flush();
                tx.Commit().ThrowOnError();
            }
            finally
            {
                tx.Dispose();
            }
            return n;
        }
    }

    /// <summary>キーが前方一致する行を消す。空いた行には末尾の行を詰める。消した数を返す</summary>
    public int DeletePrefix(string prefix)
    {
        lock (_gate)
        {
            using var h = Acquire(write: true)!;
            var tx = h.BeginWrite();
            List<(byte[] Key, int Slot)> hits;
            try
            {
                hits = h.Index.Scan(tx, KeyDb, Encoding.ASCII.GetBytes(prefix));
                var buf = new byte[RecordSize];
                foreach (var (key, slot) in hits)
                {
                    h.Read(slot, buf);
                    var rec = MemoryMarshal.Read<T>(buf);
                    // Every index entry of each hit is removed before any row moves, so the moved
                    // rows' re-pointing below is not undone.
                    h.Index.Delete(tx, KeyDb, key);
                    foreach (var idx in _indexes)
                        h.Index.Delete(tx, idx.Name, SecondaryKey(idx, rec, key));
                }
                // 大きい行番号から消すと、詰めるために動かす末尾の行は必ず残す行になる
                foreach (var slot in hits.Select(x => x.Slot).OrderByDescending(s => s))
                {
                    // Example: with Count 5 and slots 1 and 4 deleted, slot 4 is the last and is
                    // simply dropped (Count becomes 4). Slot 1 then receives row 3 (Count becomes
                    // 3).
                    var last = h.Count - 1;
                    if (slot != last)
                    {
                        h.Read(last, buf);
                        var moved = MemoryMarshal.Read<T>(buf);
                        var key = Encoding.ASCII.GetBytes(_key(moved));
                        // The moved row's primary and secondary keys are re-pointed to the slot it
                        // now occupies.
                        h.Index.Put(tx, KeyDb, key, slot);
                        foreach (var idx in _indexes)
                            h.Index.Put(tx, idx.Name, SecondaryKey(idx, moved, key), slot);
                        h.Write(slot, buf);
                    }
                    h.Count--;
                }
                // The file is cut to the header plus the remaining rows.
                h.Fs.SetLength(HeaderSize + (long)h.Count * RecordSize);
                h.Fs.Flush();
                tx.Commit().ThrowOnError();
            }
            finally
            {
                tx.Dispose();
            }
            return hits.Count;
        }
    }

    // ---- 読む ----

    /// <summary>キーが一致する行。無ければ null</summary>
    public T? Find(string key)
    {
        lock (_gate)
        {
            using var h = Acquire(write: false);
            if (h == null) return null;
            using var tx = h.Index.BeginRead();
            return h.Index.TryGet(tx, KeyDb, Encoding.ASCII.GetBytes(key), out var slot) ? h.ReadRecord(slot) : null;
        }
    }

    /// <summary>キーが前方一致する行（キー順）。空文字列で全部</summary>
    public List<T> Scan(string prefix) => ScanCore(KeyDb, prefix);

    /// <summary>二次索引のキーが前方一致する行（二次キー、キーの順）</summary>
    public List<T> ScanBy(string indexName, string prefix) => ScanCore(IndexName(indexName), prefix);

    /// <summary>二次索引のキー（二次キー + キー）で前方一致するもの。行は読まない</summary>
    public List<string> ScanKeysBy(string indexName, string prefix)
    {
        lock (_gate)
        {
            using var h = Acquire(write: false);
            if (h == null) return [];
            using var tx = h.Index.BeginRead();
            return h.Index.Scan(tx, IndexName(indexName), Encoding.ASCII.GetBytes(prefix))
                .Select(x => Encoding.ASCII.GetString(x.Key)).ToList();
        }
    }

    /// <summary>キーが前方一致する行が 1 つでもあるか</summary>
    public bool Any(string prefix)
    {
        lock (_gate)
        {
            using var h = Acquire(write: false);
            if (h == null) return false;
            using var tx = h.Index.BeginRead();
            return h.Index.HasPrefix(tx, KeyDb, Encoding.ASCII.GetBytes(prefix));
        }
    }

    public long Count()
    {
        lock (_gate)
        {
            using var h = Acquire(write: false);
            return h == null ? 0 : h.Index.Count(KeyDb);
        }
    }

    private List<T> ScanCore(string db, string prefix)
    {
        lock (_gate)
        {
            using var h = Acquire(write: false);
            if (h == null) return [];
            List<(byte[] Key, int Slot)> hits;
            using (var tx = h.Index.BeginRead())
                hits = h.Index.Scan(tx, db, Encoding.ASCII.GetBytes(prefix ?? ""));
            var result = new List<T>(hits.Count);
            foreach (var (_, slot) in hits) result.Add(h.ReadRecord(slot));
            return result;
        }
    }

    private string IndexName(string name) => _indexes.Any(i => i.Name == name)
        ? name : throw new ArgumentException($"{Name} に二次索引 {name} はありません", nameof(name));

    private static byte[] SecondaryKey(StructIndex<T> idx, T rec, byte[] key)
        => [.. Encoding.ASCII.GetBytes(idx.Key(rec)), .. key];

    // ---- 開く・閉じる ----

    /// <summary>返した値を破棄するまでファイルを開いたままにする（入れ子にできる）</summary>
    public IDisposable KeepOpen()
    {
        lock (_gate)
        {
            _keep++;
            return new Keep(this);
        }
    }

    private sealed class Keep(StructStore<T> owner) : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            lock (owner._gate)
            {
                // Disposing twice does not decrement _keep twice.
                if (_done) return;
                _done = true;
                if (--owner._keep == 0) owner.CloseOpen();
            }
        }
    }

    /// <summary>開いた状態を取る。読むだけでファイルが無いときは null。KeepOpen 中は同じものを返し、破棄しても閉じない</summary>
    private Handle? Acquire(bool write)
    {
        if (write && ReadOnly) throw new InvalidOperationException($"{Name} は読み取り専用で開いています");
        // A kept handle is reused, except when a write is asked for and the kept handle is
        // read-only. In that case it is closed and reopened writable.
        if (_open != null && (!write || !_open.ReadOnly)) { _open.Refresh(); return _open; }
        CloseOpen();
        // For reads with no file, null is returned, and callers treat that as an empty store.
        if (!write && !File.Exists(DataPath)) return null;
        // Writes always open writable. Reads open read-only only when the store is ReadOnly.
        var h = new Handle(this, readOnly: !write && ReadOnly);
        if (_keep > 0) { h.Kept = true; _open = h; }
        return h;
    }

    private void CloseOpen()
    {
        var h = _open;
        _open = null;
        // Kept is cleared first, otherwise Handle.Dispose would return without closing.
        if (h != null) { h.Kept = false; h.Dispose(); }
    }

    public void Dispose()
    {
        lock (_gate) CloseOpen();
    }

    /// <summary>データファイルと索引の組</summary>
    private sealed class Handle : IDisposable
    {
        public readonly FileStream Fs;
        public readonly RecordIndex Index;
        public readonly bool ReadOnly;
        public bool Kept;
        public int Count;

        public Handle(StructStore<T> s, bool readOnly)
        {
            ReadOnly = readOnly;
            if (!readOnly) Directory.CreateDirectory(Path.GetDirectoryName(s.DataPath)!);
            Fs = readOnly
                ? new FileStream(s.DataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1)
                : new FileStream(s.DataPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 1);
            try
            {
                s.CheckHeader(Fs);
                // A new file gets its header: the magic in bytes 0–7, the row size as an int32 in
                // bytes 8–11, and zeros in bytes 12–15.
                if (Fs.Length == 0 && !readOnly)
                {
                    var head = new byte[HeaderSize];
                    Magic.CopyTo(head, 0);
                    BitConverter.GetBytes(RecordSize).CopyTo(head, 8);
                    Fs.Write(head, 0, HeaderSize);
                    Fs.Flush();
                }
                Index = new RecordIndex(Path.GetDirectoryName(s.IndexPath)!,
                    new[] { KeyDb }.Concat(s._indexes.Select(i => i.Name)), Path.GetFileName(s.IndexPath), readOnly);
            }
            catch
            {
                Fs.Dispose();
                throw;
            }
            Refresh();
        }

        /// <summary>行数をファイルの長さから取り直す（別のプロセスが足した分）</summary>
        public void Refresh() => Count = (int)(Math.Max(0, Fs.Length - HeaderSize) / RecordSize);

        public LightningTransaction BeginWrite()
        {
            Index.EnsureRoom();
            var tx = Index.BeginWrite();
            Refresh();  // 書き込みトランザクションの間は他のプロセスが足さない
            return tx;
        }

        public void Read(int slot, byte[] buf)
        {
            if ((uint)slot >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(slot), $"{Fs.Name} slot={slot} count={Count}");
            Fs.Position = HeaderSize + (long)slot * RecordSize;
            var read = 0;
            while (read < buf.Length)
            {
                var n = Fs.Read(buf, read, buf.Length - read);
                if (n == 0) throw new EndOfStreamException($"{Fs.Name} slot={slot}");
                read += n;
            }
        }

        public T ReadRecord(int slot)
        {
            var buf = new byte[RecordSize];
            Read(slot, buf);
            return MemoryMarshal.Read<T>(buf);
        }

        public void Write(int slot, byte[] buf)
        {
            Fs.Position = HeaderSize + (long)slot * RecordSize;
            Fs.Write(buf, 0, buf.Length);
        }

        public void Dispose()
        {
            // A kept handle stays open until CloseOpen clears Kept.
            if (Kept) return;
            Index.Dispose();
            Fs.Dispose();
        }
    }
}

/// <summary>
/// 保存されている行の大きさが今の構造体と違う（項目を足したなど）。<see cref="Delete"/> で消して作り直す。
/// </summary>
public sealed class StructSizeChangedException : Exception
{
    private readonly string[] _files;

    public string Name { get; }
    public int StoredSize { get; }
    public int CurrentSize { get; }

    public StructSizeChangedException(string name, int storedSize, int currentSize, params string[] files)
        : base($"{name}: 保存されている行の大きさ {storedSize} バイトが今の {currentSize} バイトと違います")
    {
        Name = name;
        StoredSize = storedSize;
        CurrentSize = currentSize;
        _files = files;
    }

    /// <summary>そのストアのファイル（データと索引）を消す</summary>
    public void Delete()
    {
        foreach (var f in _files)
        {
            File.Delete(f);
            // The "-lock" companion of each listed file is removed as well.
            File.Delete(f + "-lock");
        }
    }
}
