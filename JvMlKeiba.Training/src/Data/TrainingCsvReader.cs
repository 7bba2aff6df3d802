/*
 * Reads a training CSV into a TrainingTable so that rows, values and per-column rounding match
 * pandas reading the same file. Read maps header names to the requested output order and parses
 * each line field by field into one reused row buffer. That buffer goes to the rounding tracker
 * and, if the keep filter allows, to the chunked store. The early rows also set two flags per
 * column, which pick the columns that get the integer rounding pass at the end.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;

namespace JvMlKeiba.Training.Data;

/// <summary>
/// 学習 CSV（学習に使う列だけを抜いてあるファイル）の読み込み。
/// Python / pandas が読んだものと同じ行・同じ値になることが目的。
///
/// pandas は行を上から <see cref="InferRows"/> 行見て列の型を決め（空の値は飛ばして見る）、
/// その結果で列ごとに扱いを変える:
///
/// - 値が整数しかない列だけ再丸めする
/// - 読み込み後に float32 になる
/// </summary>
public static class TrainingCsvReader
{
    /// <summary>
    /// Only the first this-many non-empty data rows count toward the type flags; later rows are
    /// parsed and stored but never change them.
    /// </summary>
    private const int InferRows = 10000;

    /// <param name="columns">取る列（この順序で結果が並ぶ）</param>
    /// <param name="keep">行を残すかどうか</param>
    /// <param name="progress">進行表示用。処理した行数を、20,000 行ごとと最後に渡す</param>
    /// <param name="pythonRounding">読む列の整数再丸めをする</param>
    public static TrainingTable Read(string path, IReadOnlyList<string> columns,
        Func<double[], bool>? keep = null, Action<long>? progress = null,
        bool pythonRounding = true)
    {
        // シーケンシャルに読む前提のストリームを 1 本だけ開く
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);

        var lineReader = new LineReader(stream);
        // An empty file has no header line, so it fails here instead of producing a table with no
        // columns.
        if (!lineReader.TryReadLine(out var header))
            throw new InvalidDataException("学習データが空です");

        // The header is split on plain commas with no quote handling, and a trailing '\r' from
        // CRLF files is removed first.
        var headerTokens = Encoding.UTF8.GetString(header).TrimEnd('\r').Split(',');
        // If a header name appears more than once, only its first position is kept, so later
        // duplicates are never read.
        var headerIndex = headerTokens
            .Select((h, i) => (h, i))
            .GroupBy(x => x.h, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.Ordinal);

        // Maps each file column position to its output position, or -1 for columns that are
        // skipped; for example, header "a,b,c" with columns ["c","a"] gives [1,-1,0].
        var wanted = new int[headerTokens.Length];
        Array.Fill(wanted, -1);
        for (var i = 0; i < columns.Count; i++)
        {
            if (!headerIndex.TryGetValue(columns[i], out var fileColumn))
                throw new KeyNotFoundException("学習データに列がありません: " + columns[i]);
            wanted[fileColumn] = i;
        }

        var width = columns.Count;
        var row = new double[width];
        var isNumber = new bool[width];              // その列に使った値が 1 つでもあったか
        var isInteger = Enumerable.Repeat(true, width).ToArray(); // 使った値が整数しかなかったか
        var rounding = new PythonFloat32Rounding(width);
        var data = new ChunkedDoubles(width);

        long count = 0;
        while (lineReader.TryReadLine(out var line))
        {
            // A CRLF line ends with '\r', which would otherwise become part of the last field;
            // blank lines are skipped and do not count as rows.
            if (line.Length > 0 && line[^1] == '\r') line = line[..^1];
            if (line.Length == 0) continue;

            var inferring = count < InferRows;
            var span = line;
            for (var file = 0; ; file++)
            {
                var comma = span.IndexOf((byte)',');
                var token = comma < 0 ? span : span[..comma];

                // Fields beyond the header's width are ignored.
                if (file < wanted.Length)
                {
                    var target = wanted[file];
                    if (target >= 0)
                    {
                        var value = Parse(token, out var wasInteger);
                        row[target] = value;
                        // Missing values (NaN) never affect the flags, so a column that is empty
                        // in every early row keeps isNumber false and is not rounded.
                        if (inferring && !double.IsNaN(value))
                        {
                            isNumber[target] = true;
                            if (!wasInteger) isInteger[target] = false;
                        }
                    }
                }

                if (comma < 0) break;
                span = span[(comma + 1)..];
            }

            count++;
            // Every parsed row is observed, including rows that keep later drops.
            rounding.Observe(row);

            if (keep == null || keep(row))
                data.Add(row);

            // The final call after the loop repeats the count when the total is an exact multiple
            // of 20,000.
            if (progress is not null && (count % 20_000 == 0))
                progress(count);
        }

        if (progress is not null)
            progress(count);

        // pandas は整数しかない列だけ再丸めする。行のないファイルも、int64 のまま
        // （NaN の値がないので）再丸めはしない。
        if (pythonRounding)
        {
            // A column is rounded only if it had at least one value and all of its values were
            // integer text; for example, "3", "-7" and an empty field qualify, but a single "3.0"
            // does not.
            for (var i = 0; i < width; i++)
                if (isNumber[i] && isInteger[i])
                    rounding.MarkInteger(i);

            rounding.Apply(data, columns);
        }

        return new TrainingTable([.. columns], data);
    }

    private static double Parse(ReadOnlySpan<byte> token, out bool isInteger)
    {
        isInteger = false;
        if (IsNull(token))
            return double.NaN;
        // A value like "1e3" parses to 1000 but is not treated as an integer, because only
        // optional-sign digit strings count; text that is not a number makes double.Parse throw.
        isInteger = IsIntegerToken(token);
        return double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>空とみなすテキスト（pandas の既定の欠損判定）。</summary>
    private static bool IsNull(ReadOnlySpan<byte> t) =>
        t.Length == 0
        || (t.Length == 1 && t[0] == ' ')
        || t.SequenceEqual("nan"u8)
        || t.SequenceEqual("NaN"u8)
        || t.SequenceEqual("NULL"u8)
        || t.SequenceEqual("null"u8);

    /// <summary>pandas が整数とみなすテキスト（float は '.' や指数を含むので int64 にはならない）。</summary>
    private static bool IsIntegerToken(ReadOnlySpan<byte> t)
    {
        // t is never empty here because IsNull already caught the empty token; a lone "+" or "-"
        // returns false and then fails to parse.
        var i = t[0] is (byte)'-' or (byte)'+' ? 1 : 0;
        if (i >= t.Length) return false;
        for (; i < t.Length; i++)
            if (t[i] is < (byte)'0' or > (byte)'9') return false;
        return true;
    }
}
