/*
 * Reads a column-oriented training file grouped per race. The constructor loads column names,
 * group offsets and the total row count. ReadGroups lazily decodes only the requested columns of
 * each group into a row-major array, moving one shared stream as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JvMlKeiba.Ml.TrainingData;

/// <summary>学習データ（.jvtd）を列ごとに読み込む。学習時に必要な列だけを復号する用。</summary>
public sealed class TrainingDataReader : IDisposable
{
    private readonly FileStream _stream;
    private readonly BinaryReader _reader;
    private readonly long[] _groupOffsets;

    public IReadOnlyList<string> Columns { get; }
    public long RowCount { get; }
    public int GroupCount => _groupOffsets.Length;

    public TrainingDataReader(string path)
    {
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        _reader = new BinaryReader(_stream);
        try
        {
            this.Columns = TrainingDataFile.ReadHeader(_reader);
            (var offsets, var rows) = TrainingDataFile.ReadFooter(_stream, _reader);
            _groupOffsets = offsets;
            this.RowCount = rows;
        }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// レース単位で列ごとに復号した値を取り出す列挙を返す。Values は (行 × 列) の行優先で、
    /// columns で与えた順に並ぶ。
    /// </summary>
    public IEnumerable<TrainingDataGroup> ReadGroups(IReadOnlyList<int> columns)
    {
        var n = this.Columns.Count;
        // Scratch arrays are sized to all columns and reused for every group.
        var encodings = new byte[n];
        var lengths = new int[n];
        var starts = new long[n];

        foreach (var offset in _groupOffsets)
        {
            _stream.Seek(offset, SeekOrigin.Begin);
            var rows = _reader.ReadInt32();
            // Each group starts with its row count, then one encoding byte and one byte length per
            // column. The payloads follow back to back in header order, so each start is the sum
            // of the earlier lengths.
            for (var c = 0; c < n; c++)
            {
                encodings[c] = _reader.ReadByte();
                lengths[c] = _reader.ReadInt32();
            }
            var pos = _stream.Position;
            for (var c = 0; c < n; c++)
            {
                starts[c] = pos;
                pos += lengths[c];
            }

            var values = new double[rows * columns.Count];
            var decoded = new double[rows];
            for (var k = 0; k < columns.Count; k++)
            {
                var c = columns[k];
                _stream.Seek(starts[c], SeekOrigin.Begin);
                TrainingDataFile.Decode(encodings[c], _reader.ReadBytes(lengths[c]), rows, decoded);
                // Interleaves the values into row-major order. With requested columns [5, 1], row
                // 0 holds column 5 then column 1, and row 1 starts at index 2.
                for (var r = 0; r < rows; r++)
                    values[r * columns.Count + k] = decoded[r];
            }

            yield return new TrainingDataGroup(rows, values);
        }
    }

    /// <summary>指定した列名の、ヘッダー内の位置を返す。</summary>
    public int ColumnIndex(string name)
    {
        // Returns the first exact name match and throws when none matches.
        for (var i = 0; i < this.Columns.Count; i++)
            if (this.Columns[i] == name)
                return i;
        throw new KeyNotFoundException("学習データに列がありません: " + name);
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>1レース分の学習データ。Values は (RowCount × 読み込んだ列数) の行優先。</summary>
public sealed record TrainingDataGroup(int RowCount, double[] Values);
