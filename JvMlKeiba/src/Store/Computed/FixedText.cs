using System.Text;

namespace JvMlKeiba.Store.Computed;

/// <summary>
/// 固定長 ASCII 項目の読み書き。足りないところは 0 で埋め、読むときは最初の 0 までを返す。
/// null は空（全部 0）として書く。項目に収まらない文字列は例外にする（キーを黙って切り詰めない）。
/// </summary>
public static class FixedAscii
{
    public static void Write(Span<byte> field, string? value)
    {
        // Null is written as all zeros, so it reads back as "".
        value ??= "";
        if (value.Length > field.Length)
            throw new ArgumentException($"固定長 {field.Length} バイトの項目に収まりません: \"{value}\"", nameof(value));
        // Each char becomes one byte, so the length check is exact. Characters above 0x7F become
        // '?', so "あ" reads back as "?".
        for (var i = 0; i < value.Length; i++)
            field[i] = value[i] < 0x80 ? (byte)value[i] : (byte)'?';
        // Read stops at this zero padding; a value holding '\0' reads back cut at that point.
        field[value.Length..].Clear();
    }

    public static string Read(ReadOnlySpan<byte> field)
    {
        var n = field.IndexOf((byte)0);
        if (n < 0) n = field.Length;
        var chars = new char[n];
        for (var i = 0; i < n; i++) chars[i] = (char)field[i];
        return new string(chars);
    }
}

/// <summary>固定長 UTF-8 項目の読み書き（印など）。詰め方は <see cref="FixedAscii"/> と同じ。</summary>
public static class FixedUtf8
{
    public static void Write(Span<byte> field, string? value)
    {
        // The limit counts UTF-8 bytes: a 16-byte field fits five 3-byte characters.
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        if (bytes.Length > field.Length)
            throw new ArgumentException($"固定長 {field.Length} バイトの項目に収まりません: \"{value}\"", nameof(value));
        bytes.CopyTo(field);
        field[bytes.Length..].Clear();
    }

    public static string Read(ReadOnlySpan<byte> field)
    {
        var n = field.IndexOf((byte)0);
        return Encoding.UTF8.GetString(field[..(n < 0 ? field.Length : n)].ToArray());
    }
}

/// <summary>
/// 可変長の本文を追記していくだけのファイル。置き場所（先頭からのバイト位置）と長さは呼び出し側の行が持つ。
/// 書き換えた本文は後ろに足され、古い本文はそのまま残る。
/// </summary>
public sealed class TextHeap
{
    /// <summary>
    /// Serializes calls on this instance only.
    /// </summary>
    private readonly object _lock = new();

    public string Path { get; }

    public TextHeap(string path) => Path = path;

    /// <summary>本文をまとめて末尾に足し、それぞれの置き場所を返す。</summary>
    public long[] AppendAll(IReadOnlyList<byte[]> blobs)
    {
        var offsets = new long[blobs.Count];
        // With nothing to write, the file is not created.
        if (blobs.Count == 0) return offsets;
        lock (_lock)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            using var fs = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            // Offsets are absolute byte positions from the start of the file.
            var pos = fs.Seek(0, SeekOrigin.End);
            for (var i = 0; i < blobs.Count; i++)
            {
                offsets[i] = pos;
                fs.Write(blobs[i], 0, blobs[i].Length);
                pos += blobs[i].Length;
            }
        }
        return offsets;
    }

    /// <summary>置き場所と長さの並びから本文を読む（長さ 0 は空の配列）。</summary>
    public List<byte[]> ReadAll(IReadOnlyList<(long Offset, int Length)> spans)
    {
        var result = new List<byte[]>(spans.Count);
        // Zero-length spans need no file. If the file is missing, any non-empty span throws
        // FileNotFoundException.
        if (spans.All(s => s.Length == 0) || !File.Exists(Path))
        {
            result.AddRange(spans.Select(s => s.Length == 0 ? Array.Empty<byte>() : throw new FileNotFoundException(Path)));
            return result;
        }
        lock (_lock)
        {
            using var fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            foreach (var (offset, length) in spans)
            {
                var buf = new byte[length];
                fs.Position = offset;
                var read = 0;
                while (read < length)
                {
                    var n = fs.Read(buf, read, length - read);
                    // A span past the end of the file throws rather than returning a short buffer.
                    if (n == 0) throw new EndOfStreamException($"{Path} offset={offset + read}");
                    read += n;
                }
                result.Add(buf);
            }
        }
        return result;
    }
}
