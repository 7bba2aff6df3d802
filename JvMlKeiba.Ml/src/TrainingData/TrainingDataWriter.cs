using System;
using System.Collections.Generic;
using System.IO;

namespace JvMlKeiba.Ml.TrainingData;

/// <summary>学習データ（.jvtd）を1レースずつ書く。<see cref="TrainingDataReader"/> の対。閉じるときにフッターを書く。</summary>
public sealed class TrainingDataWriter : IDisposable
{
    private readonly BinaryWriter _writer;
    private readonly List<long> _offsets = [];
    private readonly int _width;
    private long _rows;

    public TrainingDataWriter(string path, IReadOnlyList<string> columns)
    {
        _width = columns.Count;
        _writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16));
        TrainingDataFile.WriteHeader(_writer, columns);
    }

    /// <summary>1レース分。<paramref name="values"/> は (行 × 列) の行優先。</summary>
    public void WriteGroup(int rows, double[] values)
    {
        if (values.Length != rows * _width)
            throw new ArgumentException("値の数が行・列の数と合いません");
        _writer.Flush();
        _offsets.Add(_writer.BaseStream.Position);
        var column = new double[rows];
        var encoded = new (byte Encoding, byte[] Data)[_width];
        for (var c = 0; c < _width; c++)
        {
            for (var r = 0; r < rows; r++) column[r] = values[r * _width + c];
            encoded[c] = TrainingDataFile.Encode(column);
        }
        _writer.Write(rows);
        foreach (var (encoding, data) in encoded)
        {
            _writer.Write(encoding);
            _writer.Write(data.Length);
        }
        foreach (var (_, data) in encoded) _writer.Write(data);
        _rows += rows;
    }

    public void Dispose()
    {
        TrainingDataFile.WriteFooter(_writer, _offsets, _rows);
        _writer.Dispose();
    }
}
