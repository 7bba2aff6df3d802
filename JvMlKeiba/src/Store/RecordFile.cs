/*
 * Stores records of one fixed length back to back in a single file, so slot n starts at byte n ×
 * Length and a slot number is all an index needs to hold. Writes go through a buffered read-write
 * stream and reads through a second read-only handle under a lock. Pending writes are flushed
 * before any read so that handle sees them. Count is derived from the file size on opening and
 * grows with Append.
 */
namespace JvMlKeiba.Store;

/// <summary>
/// レコード本文を保存する生ファイル。
/// 先頭にヘッダを持たない。レコードは固定長でぴったり並ぶから、
/// スロット番号 × 長さで頭出しできる。
/// </summary>
public sealed class RecordFile : IDisposable
{
    /// <summary>
    /// Null when opened read-only on an existing file; IsReadOnly and CheckWritable test for this.
    /// </summary>
    private readonly FileStream? _fs;
    private readonly int _length;
    /// <summary>
    /// Set by Write and Append so ReadAt knows the write buffer may hold bytes the read handle
    /// cannot see yet.
    /// </summary>
    private bool _dirty;
    // net48/Mono には File.OpenHandle/RandomAccess が無いので、共有読みの FileStream を lock して読む
    private readonly FileStream _readHandle;

    public string Path { get; }
    public int Length => _length;
    public int Count { get; private set; }

    /// <summary>保存先のディレクトリとレコード種別から開く。</summary>
    public RecordFile(string dir, RecordKind kind, bool readOnly = false)
        : this(System.IO.Path.Combine(dir, kind.Id + ".dat"), kind.Length, readOnly) { }

    public bool IsReadOnly => _fs == null;

    public RecordFile(string path, int length, bool readOnly = false)
    {
        _length = length;
        Path = path;
        long len;
        // A read-only request for a file that does not exist takes the writable branch, creating
        // the file with IsReadOnly false.
        if (readOnly && File.Exists(Path))
        {
            // 読むだけのときは書き込み用のストリームを開かず、読み専用のハンドルだけを持つ。
            _readHandle = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            // A partial record at the end is ignored by integer division but left in the file.
            len = _readHandle.Length / length;
        }
        else
        {
            // FileShare.Read lets the second read handle below, and other readers, open the file.
            _fs = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1 << 16);
            len = _fs.Length / _length;
            // A trailing partial record is cut off: with Length 100 and a 1050-byte file, Count is
            // 10 and the file shrinks to 1000 bytes.
            if (len * _length != _fs.Length) _fs.SetLength(len * _length);
            // 読み専用のハンドル
            _readHandle = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        }
        // Slots are int, so a file with more than int.MaxValue records is refused.
        if (len > int.MaxValue)
            throw new InvalidDataException(Path + " のレコード数が多すぎます");
        Count = (int)len;
    }

    /// <summary>スロットを 1 件読む。</summary>
    public byte[] Read(int slot)
    {
        var buf = new byte[_length];
        Read(slot, buf);
        return buf;
    }

    public void Read(int slot, Span<byte> buffer)
    {
        CheckSlot(slot);
        // Slicing throws if the buffer is shorter than one record; any extra space is left
        // untouched.
        ReadAt((long)slot * _length, buffer[.._length]);
    }

    /// <summary>連続した複数スロットをまとめて読む（<paramref name="buffer"/> は <c>count × Length</c> 以上）。
    /// ファイル全体を走査するときにシステムコールの回数を減らす。</summary>
    public void ReadRange(int firstSlot, int count, Span<byte> buffer)
    {
        CheckSlot(firstSlot);
        // Checking both ends keeps the whole range inside Count.
        CheckSlot(firstSlot + count - 1);
        ReadAt((long)firstSlot * _length, buffer[..(count * _length)]);
    }

    /// <summary>スロットの一部だけを読む（取り込みの「古いものを通さない」判定など）。</summary>
    public void ReadPart(int slot, int offset, Span<byte> buffer)
    {
        CheckSlot(slot);
        ReadAt((long)slot * _length + offset, buffer);
    }

    /// <summary>既存スロットの本文を書き換える（同じキーで新しい日時のレコード）。</summary>
    public void Write(int slot, ReadOnlySpan<byte> record)
    {
        CheckWritable();
        CheckSlot(slot);
        _fs!.Position = (long)slot * _length;
        // The slice throws on a shorter span and writes only the first Length bytes of a longer
        // one.
        _fs.Write(record[.._length]);
        _dirty = true;
    }

    /// <summary>新しいスロットを付け足す。</summary>
    public int Append(ReadOnlySpan<byte> record)
    {
        CheckWritable();
        int slot = Count;
        _fs!.Position = (long)slot * _length;
        _fs.Write(record[.._length]);
        _dirty = true;
        // Count grows only after the write succeeds, so a failed write adds no slot.
        Count++;
        return slot;
    }

    public void Flush()
    {
        if (_fs == null) return;
        _fs.Flush();
        _dirty = false;
    }

    private void ReadAt(long offset, Span<byte> buffer)
    {
        // The write stream buffers up to 64 KB that the separate read handle cannot see until
        // flushed.
        if (_dirty) Flush();
        int total = 0;
        // Read may return fewer bytes than asked, so it loops until the span is full; zero bytes
        // means the file ended early.
        while (total < buffer.Length)
        {
            int n;
            // Setting Position and reading must happen together, since callers share this one
            // handle.
            lock (_readHandle)
            {
                _readHandle.Position = offset + total;
                n = _readHandle.Read(buffer[total..]);
            }
            if (n == 0) throw new EndOfStreamException($"{Path} offset={offset + total}");
            total += n;
        }
    }

    private void CheckSlot(int slot)
    {
        // The unsigned cast also rejects negatives: slot -1 becomes 4294967295, which is never
        // below Count.
        if ((uint)slot >= (uint)Count)
            throw new ArgumentOutOfRangeException(nameof(slot), $"{Path} slot={slot} count={Count}");
    }

    private void CheckWritable()
    {
        if (_fs == null) throw new InvalidOperationException(Path + " は読み取り専用で開いています");
    }

    public void Dispose()
    {
        _readHandle.Dispose();
        _fs?.Dispose();
    }
}
