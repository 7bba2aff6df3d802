using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JvMlKeiba.Ml.TrainingData;

/// <summary>
/// 学習データ（.jvtd）のバイナリの形。
/// <para>
/// ヘッダー: "JVTD"・版（int32）・列の数（int32）・列名（長さ付き UTF-8）。<br/>
/// レースの塊: 行数（int32）・列ごとに符号化の種類（byte）と長さ（int32）・列ごとの本体を列の順に。<br/>
/// フッター: 塊の数（int32）・塊の位置（int64 × 塊の数）・全行数（int64）、最後に
/// フッターの位置（int64）と "JVTD"。
/// </para>
/// </summary>
public static class TrainingDataFile
{
    private static readonly byte[] Magic = "JVTD"u8.ToArray();
    private const int Version = 1;

    // 列の符号化の種類。値は全部 double に戻す（NaN は欠損）。
    public const byte AllNaN = 0;     // 本体なし
    public const byte Constant = 1;   // double 1つを全行に
    public const byte Int8 = 2;       // sbyte、sbyte.MinValue が欠損
    public const byte Int16 = 3;      // short、short.MinValue が欠損
    public const byte Int32 = 4;      // int、int.MinValue が欠損
    public const byte Float32 = 5;    // float のまま戻る値だけの列
    public const byte Float64 = 6;

    public static void WriteHeader(BinaryWriter writer, IReadOnlyList<string> columns)
    {
        writer.Write(Magic);
        writer.Write(Version);
        writer.Write(columns.Count);
        foreach (var c in columns) writer.Write(c);
    }

    public static IReadOnlyList<string> ReadHeader(BinaryReader reader)
    {
        if (!IsMagic(reader.ReadBytes(4)))
            throw new InvalidDataException("学習データのファイルではありません");
        var version = reader.ReadInt32();
        if (version != Version)
            throw new InvalidDataException($"学習データの版が違います（{version}。作り直してください）");
        var count = reader.ReadInt32();
        var columns = new string[count];
        for (var i = 0; i < count; i++) columns[i] = reader.ReadString();
        return columns;
    }

    public static void WriteFooter(BinaryWriter writer, IReadOnlyList<long> groupOffsets, long rows)
    {
        writer.Flush();
        var start = writer.BaseStream.Position;
        writer.Write(groupOffsets.Count);
        foreach (var o in groupOffsets) writer.Write(o);
        writer.Write(rows);
        writer.Write(start);
        writer.Write(Magic);
    }

    /// <summary>塊の位置と全行数。書きかけ（フッターのない）ファイルは読めない。</summary>
    public static (long[] Offsets, long Rows) ReadFooter(Stream stream, BinaryReader reader)
    {
        if (stream.Length < 12)
            throw new InvalidDataException("学習データが途中で切れています");
        stream.Seek(-12, SeekOrigin.End);
        var start = reader.ReadInt64();
        if (!IsMagic(reader.ReadBytes(4)) || start < 0 || start > stream.Length - 12)
            throw new InvalidDataException("学習データが途中で切れています（作り直してください）");
        stream.Seek(start, SeekOrigin.Begin);
        var offsets = new long[reader.ReadInt32()];
        for (var i = 0; i < offsets.Length; i++) offsets[i] = reader.ReadInt64();
        return (offsets, reader.ReadInt64());
    }

    /// <summary>1列分の値を、値が戻るいちばん小さい形にする。</summary>
    public static (byte Encoding, byte[] Data) Encode(ReadOnlySpan<double> values)
    {
        bool allNaN = true, constant = true, integer = true, single = true;
        double min = double.MaxValue, max = double.MinValue;
        var first = values.Length > 0 ? values[0] : double.NaN;
        foreach (var v in values)
        {
            if (!(v.Equals(first))) constant = false;
            if (double.IsNaN(v)) continue;
            allNaN = false;
            if (v < min) min = v;
            if (v > max) max = v;
            if (integer && (v != Math.Floor(v) || double.IsInfinity(v) || (v == 0 && 1 / v < 0))) integer = false;
            if (single && (double)(float)v != v) single = false;
        }
        if (allNaN) return (AllNaN, []);
        if (constant) return (Constant, BitConverter.GetBytes(first));
        if (integer && min > sbyte.MinValue && max <= sbyte.MaxValue)
            return (Int8, Pack(values, 1, (w, v) => w.Write(double.IsNaN(v) ? sbyte.MinValue : (sbyte)v)));
        if (integer && min > short.MinValue && max <= short.MaxValue)
            return (Int16, Pack(values, 2, (w, v) => w.Write(double.IsNaN(v) ? short.MinValue : (short)v)));
        if (integer && min > int.MinValue && max <= int.MaxValue)
            return (Int32, Pack(values, 4, (w, v) => w.Write(double.IsNaN(v) ? int.MinValue : (int)v)));
        if (single) return (Float32, Pack(values, 4, (w, v) => w.Write((float)v)));
        return (Float64, Pack(values, 8, (w, v) => w.Write(v)));
    }

    /// <summary><paramref name="data"/> を <paramref name="rows"/> 行の double に戻して <paramref name="into"/> の先頭から書く。</summary>
    public static void Decode(byte encoding, byte[] data, int rows, double[] into)
    {
        switch (encoding)
        {
            case AllNaN:
                into.AsSpan(0, rows).Fill(double.NaN);
                break;
            case Constant:
                into.AsSpan(0, rows).Fill(BitConverter.ToDouble(data, 0));
                break;
            case Int8:
                for (var r = 0; r < rows; r++) { var v = (sbyte)data[r]; into[r] = v == sbyte.MinValue ? double.NaN : v; }
                break;
            case Int16:
                for (var r = 0; r < rows; r++) { var v = BitConverter.ToInt16(data, r * 2); into[r] = v == short.MinValue ? double.NaN : v; }
                break;
            case Int32:
                for (var r = 0; r < rows; r++) { var v = BitConverter.ToInt32(data, r * 4); into[r] = v == int.MinValue ? double.NaN : v; }
                break;
            case Float32:
                for (var r = 0; r < rows; r++) into[r] = BitConverter.ToSingle(data, r * 4);
                break;
            case Float64:
                for (var r = 0; r < rows; r++) into[r] = BitConverter.ToDouble(data, r * 8);
                break;
            default:
                throw new InvalidDataException($"学習データの列の形がわかりません（{encoding}）");
        }
    }

    private static byte[] Pack(ReadOnlySpan<double> values, int width, Action<BinaryWriter, double> write)
    {
        using var memory = new MemoryStream(values.Length * width);
        using (var w = new BinaryWriter(memory))
            foreach (var v in values) write(w, v);
        return memory.ToArray();
    }

    private static bool IsMagic(byte[] bytes) => bytes.Length == 4 && bytes.AsSpan().SequenceEqual(Magic);
}
