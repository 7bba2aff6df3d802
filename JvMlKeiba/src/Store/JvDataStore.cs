/*
 * Stores fixed-length records in one .dat file per kind, addressed by slot number, with an LMDB
 * index that maps each record key to its slot and secondary indexes that map other keys to the
 * same slots. An import runs as BeginImport, then any number of Put calls, then EndImport. Put
 * writes record bytes through RecordFile and index entries through one shared write transaction,
 * which is committed every BatchSize accepted records. Kinds that ChokyoStore holds bypass the
 * files and the index. Get, Scan and NeighborKey each open their own read transaction, and the
 * rebuild methods regenerate indexes from the .dat slots when no import is open.
 */
using System.Text;
using LightningDB;

namespace JvMlKeiba.Store;

/// <summary>
/// データ層。
///
/// 配置
///   {dir}/{RA|SE|...}.dat       レコードファイル（固定長スロットに追記）
///   {dir}/index.lmdb            キー索引（一次索引と二次索引）
///
/// 同じキーのレコードは作成日時の新しいものだけを残す。
/// </summary>
public sealed class JvDataStore : IDisposable
{
    /// <summary>
    /// Accepted Put calls per committed index transaction; only records that reach the slot files
    /// count, not Chokyo, rejected or older ones.
    /// </summary>
    private const int BatchSize = 5000;

    public string Dir { get; }
    /// <summary>
    /// Raised after EndImport and RebuildIndex, once LastChange has been set, so handlers can read
    /// it.
    /// </summary>
    public event Action? DataChanged;

    /// <summary>最後に取り込んだときに変わった内容。開き直したあとは全部変わったとみなす。</summary>
    public ImportChange LastChange { get; private set; } = ImportChange.Everything;

    /// <summary>取り込みの状態（最後に取り込んだ日など）。</summary>
    public DataState State { get; }

    public bool IsReadOnly { get; }

    /// <summary>
    /// One RecordFile per kind in RecordKinds.JvKinds, keyed by kind id; indexing it with any other
    /// id throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, RecordFile> _files = new();
    private readonly RecordIndex _index;
    /// <summary>
    /// Open import write transaction, non-null from BeginImport until EndImport or Dispose; its
    /// presence is what blocks index rebuilds during an import.
    /// </summary>
    private LightningTransaction? _tx;
    /// <summary>
    /// Accepted Put calls since the last commit.
    /// </summary>
    private int _pending;

    public ImportStats Stats { get; } = new();

    public JvDataStore(string dir, bool readOnly = false)
    {
        Dir = dir;
        IsReadOnly = readOnly;
        Directory.CreateDirectory(dir);
        State = DataState.Load(dir);
        foreach (var k in RecordKinds.JvKinds)
            _files[k.Id] = new RecordFile(dir, k, readOnly);
        // One named database per kind id for primary keys plus one per secondary index name, all
        // inside index.lmdb.
        _index = new RecordIndex(dir, RecordKinds.JvKinds.Select(k => k.Id)
            .Concat(RecordKinds.AllIndexes.Select(i => i.DbName)),
            "index.lmdb", readOnly);
        Chokyo = new ChokyoStore(dir, readOnly);
    }

    /// <summary>
    /// いま足りない二次索引（件数が一次索引と合わないもの）。
    /// 読み取り専用で開いたときは空を返す。
    /// </summary>
    public List<SecondaryIndex> MissingSecondaryIndexes()
    {
        if (IsReadOnly) return new List<SecondaryIndex>();
        // A secondary counts as missing when its entry count differs from its kind's primary
        // count, for example 1150 entries against 1200 primary keys.
        return RecordKinds.AllIndexes
            .Where(idx => _index.Count(idx.DbName) != _index.Count(idx.Kind.Id))
            .ToList();
    }

    /// <summary>足りない二次索引を作る。作った数を返す。</summary>
    public int BuildMissingSecondaryIndexes(Action<string>? progress)
    {
        // Building commits its own write transactions, so it cannot run while the import
        // transaction is open.
        if (_tx != null) throw new InvalidOperationException("取り込み中は作成できません");
        var missing = MissingSecondaryIndexes();
        foreach (var idx in missing)
            BuildSecondary(idx, progress);
        return missing.Count;
    }

    public RecordFile File(RecordKind kind) => _files[kind.Id];
    public ChokyoStore Chokyo { get; }

    /// <summary>取り込みを始める。</summary>
    public void BeginImport()
    {
        if (IsReadOnly) throw new InvalidOperationException("読み取り専用で開いた保存先には取り込めません");
        // A second call during an import keeps the open transaction and the Stats collected so
        // far.
        if (_tx != null) return;
        Stats.Clear();
        _index.EnsureRoom();
        _tx = _index.BeginWrite();
        _pending = 0;
    }

    /// <summary>
    /// 一件取り込む。受け入れたら true。
    /// 同じキーのレコードが既にあれば作成日時を比べて、古いものは通さない。
    /// </summary>
    public bool Put(byte[] raw)
    {
        if (_tx == null) throw new InvalidOperationException("BeginImport を呼んでいません");
        // The record kind id is the first two bytes, read as ASCII.
        var id = raw != null && raw.Length >= 2 ? Encoding.ASCII.GetString(raw, 0, 2) : "";
        var kind = RecordKinds.Find(id);
        if (kind == null) { Stats.Skipped++; return false; }
        // 長さ一致のふるい
        if (raw.Length != kind.Length
            || raw[^2] != (byte)'\r' || raw[^1] != (byte)'\n')
        {
            // A record must match its kind's fixed length exactly and end in CR LF; otherwise it
            // is counted per id and length and nothing is written.
            Stats.CountBadLength(id, raw.Length);
            return false;
        }
        // Chokyo kinds are handed to ChokyoStore whole and flag OtherChanged, skipping the slot
        // files, the index and the batch counter.
        if (kind.Store == RecordStore.Chokyo)
        {
            Stats.OtherChanged = true;
            Chokyo.Put(kind, raw, Stats);
            return true;
        }
        var file = _files[kind.Id];
        var key = kind.KeyOf(raw);
        // For a known key the stored slot is kept and overwritten in place, so the primary index
        // entry never changes.
        if (_index.TryGet(_tx, kind.Id, key, out var slot))
        {
            // Only a strictly older creation timestamp is rejected; an equal one still replaces
            // the stored record.
            if (IsOlder(file, slot, raw))
            {
                Stats.Older++;
                return false;
            }
            var oldCopy = file.Read(slot);
            // A byte-identical resend changes nothing on disk but still counts as Updated and
            // toward the batch.
            if (!((ReadOnlySpan<byte>)oldCopy).SequenceEqual(raw))
            {
                NoteChange(kind, raw, oldCopy);
                // Secondaries must be updated before file.Write, because UpdateSecondaries reads
                // the old record from the slot to find the keys it removes.
                UpdateSecondaries(kind, file, slot, raw);
                file.Write(slot, raw);
            }
            Stats.Updated++;
        }
        else
        {
            // A new key takes the next slot at the end of the file, and the primary index and
            // every secondary of the kind point at it.
            NoteChange(kind, raw, null);
            slot = file.Append(raw);
            _index.Put(_tx, kind.Id, key, slot);
            foreach (var idx in kind.Indexes)
                _index.Put(_tx, idx.DbName, idx.KeyOf(raw), slot);
            Stats.Added++;
        }
        // Each run of BatchSize accepted records is committed as its own transaction and a fresh
        // one is opened at once.
        if (++_pending >= BatchSize)
            Commit(reopen: true);
        return true;
    }

    /// <summary>
    /// 同じキーでも主キー以外が違うことがある。
    /// 旧レコードが持っていた副次キーを外し、新レコードのぶんを入れる。
    /// </summary>
    private void UpdateSecondaries(RecordKind kind, RecordFile file, int slot, byte[] raw)
    {
        if (kind.Indexes.Count == 0) return;
        var old = file.Read(slot);
        foreach (var idx in kind.Indexes)
        {
            // For example, old key A and new key B delete A and put B pointing at the same slot;
            // indexes whose key is unchanged are left alone.
            var oldKey = idx.KeyOf(old);
            var newKey = idx.KeyOf(raw);
            if (((ReadOnlySpan<byte>)oldKey).SequenceEqual(newKey)) continue;
            _index.Delete(_tx!, idx.DbName, oldKey);
            _index.Put(_tx!, idx.DbName, newKey, slot);
        }
    }

    /// <summary>着順が出て条件が整ったか。確定オッズを取りに行く対象を決めるのに使う。</summary>
    internal static bool IsResult(RecordKind kind, byte[] raw)
    {
        // Byte 2 must lie from '3' to '7', and the two ASCII bytes at offset 19 must fall between
        // "01" and "10" by ordinal comparison, so "05" passes while "00" and "11" do not.
        if (kind != RecordKinds.RA && kind != RecordKinds.SE) return false;
        var status = raw[2];
        if (status < (byte)'3' || status > (byte)'7') return false;
        var progress = Encoding.ASCII.GetString(raw, 19, 2);
        return string.CompareOrdinal(progress, "01") >= 0 && string.CompareOrdinal(progress, "10") <= 0;
    }

    /// <summary>
    /// 取り込みの記録を更新する。
    /// オッズはレース ID を、それ以外は変わったことだけを残し、
    /// 着順や出走表が届いたレースの開催日を記録する。
    /// </summary>
    private void NoteChange(RecordKind kind, byte[] raw, byte[]? old)
    {
        // The odds race code is the kind's key decoded as ASCII.
        if (RecordKinds.IsOdds(kind))
            Stats.OddsRaceCodes.Add(Encoding.ASCII.GetString(kind.KeyOf(raw)));
        else
            Stats.OtherChanged = true;

        // 着順が入ったレースの開催日は確定オッズを取り直す対象に足す。
        if (IsResult(kind, raw))
            Stats.ResultDates.Add(Encoding.ASCII.GetString(raw, 11, 8));

        // Both date sets take the 8 ASCII bytes at offset 11 of the record.
        if (IsEntriesArrival(kind, raw, old))
            Stats.EntryDates.Add(Encoding.ASCII.GetString(raw, 11, 8));
    }

    /// <summary>
    /// 出走表が届いた RA か。新しく入ったものか、既にあるものがその前の段階だったときだけ。
    /// </summary>
    internal static bool IsEntriesArrival(RecordKind kind, byte[] raw, byte[]? old)
    {
        // A resend over a stored RA whose byte 2 is already '2' is not counted again; a new record
        // (old null) or one replacing a '1' is counted.
        if (kind != RecordKinds.RA || raw[2] != (byte)'2') return false;
        if (old != null && old[2] != (byte)'1') return false;
        // Same offset-19 range check as in IsResult.
        var progress = Encoding.ASCII.GetString(raw, 19, 2);
        return string.CompareOrdinal(progress, "01") >= 0 && string.CompareOrdinal(progress, "10") <= 0;
    }

    /// <summary>入ってきたレコードのほうが古いか（作成日時フィールドの 8 バイトで比べる）。</summary>
    internal static bool IsOlder(RecordFile file, int slot, byte[] raw)
    {
        // Compares the 8 bytes at offset 3 of the incoming record with the same bytes of the
        // stored slot, in byte order; ReadPart reads only those 8 bytes, and a result below zero
        // means the incoming one is older.
        Span<byte> buf = stackalloc byte[8];
        file.ReadPart(slot, 3, buf);
        return ((ReadOnlySpan<byte>)raw.AsSpan(3, 8)).SequenceCompareTo(buf) < 0;
    }

    /// <summary>書き出して確定し、必要ならすぐ開き直す。</summary>
    private void Commit(bool reopen)
    {
        // Record bytes are flushed out of the file streams before the index that points at them is
        // committed.
        foreach (var f in _files.Values) f.Flush();
        _tx!.Commit().ThrowOnError();
        _tx.Dispose();
        _tx = null;
        _pending = 0;
        if (reopen)
        {
            _index.EnsureRoom();
            _tx = _index.BeginWrite();
        }
    }

    /// <summary>取り込みを終える。</summary>
    public void EndImport()
    {
        // Without an open import this returns at once and raises no DataChanged.
        if (_tx == null) return;
        // Commit runs even if Chokyo.EndImport throws, closing the transaction; the exception then
        // propagates and the State, LastChange and DataChanged steps below are skipped.
        try
        {
            Chokyo.EndImport();
        }
        finally
        {
            Commit(reopen: false);
        }
        if (Stats.ResultDates.Count > 0 || Stats.ChokyoDates.Count > 0 || Stats.EntryDates.Count > 0)
            State.RecordImported(Stats.ResultDates, Stats.ChokyoDates, Stats.EntryDates);
        // ImportChange copies the odds race codes, so clearing Stats at the next BeginImport
        // leaves LastChange as it is.
        LastChange = new ImportChange(Stats.OtherChanged, Stats.OddsRaceCodes);
        DataChanged?.Invoke();
    }

    /// <summary>
    /// 索引の再作成。一次索引も二次索引も .dat から作り直す。
    /// 途中で止まったときは何度でもやり直せる。
    /// </summary>
    public void RebuildIndex(Action<string>? progress)
    {
        if (_tx != null) throw new InvalidOperationException("取り込み中は再作成できません");
        foreach (var kind in RecordKinds.JvKinds)
        {
            var file = _files[kind.Id];
            _index.EnsureRoom();
            var tx = _index.BeginWrite();
            try
            {
                // The primary database is emptied and refilled from every slot in file order; a
                // later slot with a duplicate key replaces the earlier one unless its timestamp is
                // older.
                _index.Clear(tx, kind.Id);
                var buf = new byte[kind.Length];
                for (int i = 0; i < file.Count; i++)
                {
                    file.Read(i, buf);
                    var key = kind.KeyOf(buf);
                    // 同じキーが並んでいるときは新しいほうを残す（取り込み時と同じ比較）。
                    if (_index.TryGet(tx, kind.Id, key, out var cur) && IsOlder(file, cur, buf)) continue;
                    _index.Put(tx, kind.Id, key, i);
                    // Every 20000 slots the transaction is committed and a new one opened, which
                    // keeps each transaction bounded.
                    if ((i + 1) % 20000 == 0)
                    {
                        progress?.Invoke($"索引を再作成しています… {kind.Id} {i:0} / {file.Count:0}");
                        tx.Commit().ThrowOnError();
                        tx.Dispose();
                        _index.EnsureRoom();
                        tx = _index.BeginWrite();
                    }
                }
                tx.Commit().ThrowOnError();
            }
            finally
            {
                tx.Dispose();
            }
            // Secondaries are built only after the primary commit, because BuildSecondary reads
            // the primary entries.
            foreach (var idx in kind.Indexes)
                BuildSecondary(idx, progress);
        }
        // After a rebuild nothing is known about what changed, so everything is treated as
        // changed.
        LastChange = ImportChange.Everything;
        DataChanged?.Invoke();
    }

    /// <summary>二次索引を一次索引が指すスロットから作り直す。</summary>
    private void BuildSecondary(SecondaryIndex idx, Action<string>? progress)
    {
        var file = _files[idx.Kind.Id];
        // 一次索引が指しているスロットだけを読む。
        List<(byte[] Key, int Slot)> srcAll;
        // Primary entries are collected under a read transaction that closes before writing, so
        // the write loop works from this fixed list, and slots no primary key points to are never
        // indexed.
        using (var tx = _index.BeginRead())
            srcAll = _index.Scan(tx, idx.Kind.Id, Array.Empty<byte>());
        _index.EnsureRoom();
        var txw = _index.BeginWrite();
        try
        {
            _index.Clear(txw, idx.DbName);
            var buf = new byte[idx.Kind.Length];
            for (int i = 0; i < srcAll.Count; i++)
            {
                file.Read(srcAll[i].Slot, buf);
                _index.Put(txw, idx.DbName, idx.KeyOf(buf), srcAll[i].Slot);
                // Commits every 20000 entries, as the primary rebuild does.
                if ((i + 1) % 20000 == 0)
                {
                    progress?.Invoke($"索引を作成しています… {idx.DbName} {i + 1:0} / {srcAll.Count:0}");
                    txw.Commit().ThrowOnError();
                    txw.Dispose();
                    _index.EnsureRoom();
                    txw = _index.BeginWrite();
                }
            }
            txw.Commit().ThrowOnError();
        }
        finally
        {
            txw.Dispose();
        }
    }

    /// <summary>一件取る。</summary>
    public byte[]? Get(RecordKind kind, string key)
    {
        using var tx = _index.BeginRead();
        // The key is encoded as ASCII, and a missing key returns null without reading the file.
        return _index.TryGet(tx, kind.Id, Encoding.ASCII.GetBytes(key), out var slot)
            ? _files[kind.Id].Read(slot) : null;
    }

    /// <summary>キー（の前方一致）で引く。</summary>
    public List<byte[]> Scan(RecordKind kind, string prefix = "") => ScanCore(kind, kind.Id, prefix);

    public List<byte[]> Scan(SecondaryIndex idx, string prefix) => ScanCore(idx.Kind, idx.DbName, prefix);

    private List<byte[]> ScanCore(RecordKind kind, string db, string prefix)
    {
        List<(byte[] Key, int Slot)> hits;
        using (var tx = _index.BeginRead())
            hits = _index.Scan(tx, db, Encoding.ASCII.GetBytes(prefix ?? ""));
        var file = _files[kind.Id];
        var result = new List<byte[]>(hits.Count);
        // Records are read after the read transaction has closed, one file read per hit, in the
        // order the index scan returned them.
        foreach (var (_, slot) in hits)
            result.Add(file.Read(slot));
        return result;
    }

    /// <summary>前のキー（forward=false）／次のキー（forward=true）。無ければ null。</summary>
    public string? NeighborKey(RecordKind kind, string key, bool forward)
    {
        using var tx = _index.BeginRead();
        var k = _index.Neighbor(tx, kind.Id, Encoding.ASCII.GetBytes(key), forward);
        return k == null ? null : Encoding.ASCII.GetString(k);
    }

    /// <summary>件数。</summary>
    public long Count(RecordKind kind)
        => kind.Store == RecordStore.Chokyo ? Chokyo.SlotCount(kind) : _index.Count(kind.Id);

    /// <summary>
    /// Chokyo kinds count ChokyoStore slots and other kinds count primary index entries rather than
    /// .dat slots; MissingSecondaryIndexes compares these index counts.
    /// </summary>
    public long Count(SecondaryIndex idx) => _index.Count(idx.DbName);

    public void Dispose()
    {
        if (_tx != null)
        {
            // An unfinished import is committed rather than dropped, and a LightningException from
            // that commit is swallowed so the stores below still close.
            try { Commit(reopen: false); } catch (LightningException) { }
        }
        Chokyo.Dispose();
        _index.Dispose();
        foreach (var f in _files.Values)
            f.Dispose();
    }
}

/// <summary>最後の取り込みで変わった内容。</summary>
public sealed class ImportChange
{
    private readonly HashSet<string> _oddsRaceCodes;

    public ImportChange(bool otherChanged, IEnumerable<string> oddsRaceCodes)
    {
        OtherChanged = otherChanged;
        // An ordinal set built from the given codes.
        _oddsRaceCodes = new HashSet<string>(oddsRaceCodes, StringComparer.Ordinal);
    }

    /// <summary>オッズ以外に何か変わったか。</summary>
    public bool OtherChanged { get; }

    /// <summary>そのレースのオッズが取り込まれたか。</summary>
    public bool OddsChanged(string raceCode) => _oddsRaceCodes.Contains(raceCode);

    /// <summary>既定値。開いた直後は何が変わったか知らないので、全部変わったとみなす。</summary>
    public static readonly ImportChange Everything = new(otherChanged: true, Array.Empty<string>());
}

/// <summary>
/// 取り込みの件数。
/// </summary>
public sealed class ImportStats
{
    /// <summary>
    /// Counters incremented by Put; Skipped counts unknown kinds and is not shown by ToString.
    /// </summary>
    public int Added;
    public int Updated;
    public int Older;
    public int Skipped;

    /// <summary>長さが合わなかったもの。レコード ID と長さごとの件数。</summary>
    public readonly Dictionary<string, int> BadLength = new();
    /// <summary>着順が入ったレースの開催日＝確定オッズを取り直す対象。</summary>
    public readonly HashSet<string> ResultDates = new();
    /// <summary>出走表が届いたレースの開催日。</summary>
    public readonly HashSet<string> EntryDates = new(StringComparer.Ordinal);
    /// <summary>調教が届いた開催日。</summary>
    public readonly HashSet<string> ChokyoDates = new(StringComparer.Ordinal);
    /// <summary>取り込んだオッズのレース ID。</summary>
    public readonly HashSet<string> OddsRaceCodes = new(StringComparer.Ordinal);
    /// <summary>オッズ以外に何か変わったか。</summary>
    public bool OtherChanged;

    public void CountBadLength(string id, int length)
    {
        // For example, id SE with length 500 gives the key "SE(500)", whose count rises by one per
        // occurrence.
        var key = $"{id}({length})";
        BadLength[key] = BadLength.TryGetValue(key, out var n) ? n + 1 : 1;
    }

    public void Clear()
    {
        // Called by BeginImport, so the counts cover a single import.
        Added = Updated = Older = Skipped = 0;
        BadLength.Clear();
        ResultDates.Clear();
        EntryDates.Clear();
        OddsRaceCodes.Clear();
        OtherChanged = false;
        ChokyoDates.Clear();
    }

    public override string ToString()
    {
        var sb = new StringBuilder($"追加 {Added:0} 件 / 更新 {Updated:0} 件");
        // Older appears only when non-zero, followed by one part per BadLength entry.
        if (Older > 0) sb.Append($" / 古いため見送り {Older:0} 件");
        foreach (var kv in BadLength)
            sb.Append($" / 長さ不一致 {kv.Key} {kv.Value:0} 件");
        return sb.ToString();
    }
}
